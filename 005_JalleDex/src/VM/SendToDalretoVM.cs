using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using JalleDex.Misc;
using JalleDex.Properties;
using JalleDex.Windows;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;

namespace JalleDex.VM
{
    /// <summary>
    /// The send flow. From the ribbon's Send button (isManualWindow) it opens the send window with
    /// the notes this deck was already sent to; Send makes the deck a new note, or the new attachment
    /// of each checked note. With a saved note (the offline resend) it sends that note at once, on
    /// the caller's thread. SendItem, the upload of one item, names neither the ribbon nor a window.
    /// The ribbon is the add-in's one ribbon, Helper.ribbon: a field of its type would keep this class
    /// from loading under Mono (see ThisAddIn).
    /// </summary>
    public class SendToDalretoVM : BaseViewModel
    {
        private DataToSendVM dataToSendVM;
        private NoteToSendInfoBase note;
        private string presentationPath;
        private string presentationName;
        private Action closeWindow;

        public ICommand SendCmd { get; set; }
        public List<Attachment> ExistingNotes { get; set; }

        private string _StatusText;
        public string StatusText
        {
            get { return _StatusText; }
            set { if (value != _StatusText) { _StatusText = value; NotifyPropertyChanged("StatusText"); } }
        }

        public SendToDalretoVM(PowerPointRibbon ribbon, bool isManualWindow, NoteToSendInfoBase note = null)
        {
            try
            {
                this.note = note;
                SendCmd = new DelegateCommand(OnSendClick);
                if (isManualWindow)
                    OpenSendWindow();
                else
                    OnSendClick(false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Reading the active presentation throws when none is open; an unsaved one (empty Path) is
        /// not sent.
        /// </summary>
        private void OpenSendWindow()
        {
            PowerPointRibbon ribbon = Helper.ribbon;
            Presentation presentation = Globals.ThisAddIn.Application.ActivePresentation;
            if (string.IsNullOrEmpty(presentation.Path)) return;
            presentationPath = presentation.Path;
            presentationName = presentation.Name;

            if (ribbon.TagsData == null) ribbon.GetTagsData();
            if (ribbon.UserGroupData == null) ribbon.GetUserData();
            if (ribbon.CategoryData == null) ribbon.GetCategoryData();

            dataToSendVM = new DataToSendVM(ribbon)
            {
                NoteTickers = Settings.Default.userManualTickers,
                NoteTags = ribbon.commonHelper.ConvertHashTagIdsToHashTags(PowerPointRibbon.TagsDetails, Settings.Default.userManualTags),
                NoteShareSettings = Settings.Default.userManualShares,
                NoteCategory = Settings.Default.userManualNoteCategory
            };
            try
            {
                ExistingNotes = GetExistingNotes();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                ExistingNotes = new List<Attachment>();
            }

            SendToDalretoWindow sendToDalretoWindow = new SendToDalretoWindow { DataContext = this };
            sendToDalretoWindow.SendToDalretoInnerControl.DataContext = dataToSendVM;
            closeWindow = sendToDalretoWindow.Close;
            sendToDalretoWindow.Show();
        }

        /// <summary>
        /// The notes this deck was sent to (its document property: note id → unix time of the send),
        /// each with its parent note's title and tickers. Notes that cannot be read are left out.
        /// </summary>
        internal static List<Attachment> GetExistingNotes()
        {
            List<Attachment> existingNotes = new List<Attachment>();
            string savedNotes = new CustomPropertyHandler().GetCustomPropertyFromKey(OfficeConstants.customDocPropertyKey);
            if (string.IsNullOrEmpty(savedNotes)) return existingNotes;

            ApiCaller apiCaller = new ApiCaller();
            foreach (KeyValuePair<string, int> savedNote in JsonConvert.DeserializeObject<Dictionary<string, int>>(savedNotes))
            {
                GetNoteHtmlWithParentAttributesResponse noteResponse = apiCaller.GetNoteHtmlWithParentAttributes(savedNote.Key);
                if (!noteResponse.IsSuccess) continue;
                existingNotes.Add(new Attachment
                {
                    AttNoteId = savedNote.Key,
                    ParentNoteId = noteResponse.ParentNoteId,
                    ParentNoteTitle = noteResponse.NoteTitle,
                    IsDisabled = noteResponse.DisableAddNewAttachment,
                    LastUpdated = CommonHelper.ConvertUnixTimeStampToShortDateTime(savedNote.Value)
                });
            }
            if (existingNotes.Any())
            {
                FetchDocsMetaDataResponse metaData = apiCaller.FetchDocsMetaData(existingNotes.Select(n => n.ParentNoteId).Distinct().ToList());
                if (metaData.IsSuccess)
                    foreach (Attachment existingNote in existingNotes)
                        existingNote.ParentTickers = metaData.NoteToTickers[existingNote.ParentNoteId];
            }
            return existingNotes;
        }

        /// <summary>
        /// Send (from the window): one item per checked note, or one new note, each with its own copy
        /// of the deck. Retry (from the status window): the failed items of the ribbon's list, as the
        /// ribbon keeps only the last VM. Resend: the saved note. The items are uploaded on the
        /// thread pool, a resend on the calling thread.
        /// </summary>
        internal void OnSendClick(object fromRetry)
        {
            try
            {
                PowerPointRibbon ribbon = Helper.ribbon;
                bool retry = bool.Parse(fromRetry.ToString());
                if (ribbon.SendStatusList == null) ribbon.SendStatusList = new List<NoteToSendInfoBase>();
                if (ribbon.AllUploadsList == null) ribbon.AllUploadsList = new List<NoteToSendInfoBase>();
                if (ribbon.FailedNoteDueToInternetList == null) ribbon.FailedNoteDueToInternetList = new List<NoteToSendInfoBase>();
                if (ribbon.entityIdQueue == null) ribbon.entityIdQueue = new List<string>();

                List<NoteToSendInfoBase> itemsToSend = new List<NoteToSendInfoBase>();
                if (retry)
                    itemsToSend = ribbon.SendStatusList.Where(s => s.Progress == OfficeConstants.UploadStatus.Failed.ToString() && !ribbon.entityIdQueue.Contains(s.FileAppDataPath)).ToList();
                else if (note != null)
                    itemsToSend.Add(note);
                else
                {
                    if (!ribbon.IsInputDataValid(dataToSendVM.NoteShareSettings))
                    {
                        StatusText = ribbon.InvalidDataText;
                        return;
                    }
                    List<Attachment> checkedNotes = ExistingNotes.Where(n => n.IsSelected).ToList();
                    if (!checkedNotes.Any()) checkedNotes.Add(null);
                    foreach (Attachment checkedNote in checkedNotes)
                    {
                        // The deck is read shared, as PowerPoint keeps it open.
                        string copyPath = Path.Combine(OfficeConstants.dalretoPowerPointFilesDir, Guid.NewGuid().ToString(), ribbon.GetSafeFilename(presentationName));
                        Directory.CreateDirectory(Path.GetDirectoryName(copyPath));
                        using (FileStream deck = new FileStream(Path.Combine(presentationPath, presentationName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (FileStream copy = File.Create(copyPath))
                            deck.CopyTo(copy);

                        itemsToSend.Add(new NoteToSendInfoBase
                        {
                            FileName = presentationName,
                            FileSystemPath = Path.Combine(presentationPath, presentationName),
                            FileAppDataPath = copyPath,
                            TimeStamp = DateTime.Now,
                            Ticker = dataToSendVM.NoteTickers,
                            Tags = dataToSendVM.NoteTags,
                            TagIds = ribbon.commonHelper.ConvertHashTagsToHashTagIds(PowerPointRibbon.TagsDetails, dataToSendVM.NoteTags),
                            ShareSettings = dataToSendVM.NoteShareSettings,
                            Category = dataToSendVM.NoteCategory,
                            AttachmentNoteName = string.IsNullOrEmpty(Settings.Default.userManualNoteTitle) ? presentationName : Settings.Default.userManualNoteTitle,
                            NoteIdToUpdate = checkedNote?.AttNoteId,
                            ParentNoteId = checkedNote?.ParentNoteId
                        });
                    }
                }

                foreach (NoteToSendInfoBase item in itemsToSend)
                {
                    item.Progress = OfficeConstants.UploadStatus.Uploading.ToString();
                    if (!ribbon.SendStatusList.Any(s => s.NoteToSendInfoID == item.NoteToSendInfoID)) ribbon.SendStatusList.Insert(0, item);
                    if (!ribbon.AllUploadsList.Any(s => s.NoteToSendInfoID == item.NoteToSendInfoID)) ribbon.AllUploadsList.Insert(0, item);
                    if (!ribbon.entityIdQueue.Contains(item.FileAppDataPath)) ribbon.entityIdQueue.Add(item.FileAppDataPath);
                }
                ribbon.RefreshProgressBarWithClear();
                ribbon.RefreshMailStatusDatagrid();

                if (!retry && note != null)
                {
                    SendItems(itemsToSend);
                    return;
                }
                if (!retry)
                {
                    closeWindow?.Invoke();
                    ribbon.OnSyncClick(null);
                }
                ThreadPool.QueueUserWorkItem(unusedState => SendItems(itemsToSend));
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// After a good send the note id goes into the document properties of the deck it came from,
        /// if that deck is still the active one (saving it also saves the deck).
        /// </summary>
        private void SendItems(List<NoteToSendInfoBase> itemsToSend)
        {
            PowerPointRibbon ribbon = Helper.ribbon;
            foreach (NoteToSendInfoBase item in itemsToSend)
            {
                try
                {
                    if (SendItem(item, ribbon.FailedNoteDueToInternetList, ribbon.entityIdQueue))
                    {
                        ThisAddIn.UiDispatcher.Invoke(() =>
                        {
                            Presentation presentation = Globals.ThisAddIn.Application.ActivePresentation;
                            if (Path.Combine(presentation.Path, presentation.Name) == item.FileSystemPath)
                                Helper.SaveCustomDocProperties(item.AttachmentNoteId, CommonHelper.GetCurrentUnixTimeStamp());
                        });
                    }
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
                ribbon.RefreshProgressBarWithoutClear();
                ribbon.RefreshMailStatusDatagrid();
            }
        }

        /// <summary>
        /// Uploads the item's copy of the deck and makes it a new note, or the new attachment of
        /// NoteIdToUpdate; then adds the tickers, tags, shares and kind. The item leaves the send
        /// queue either way. Success takes it out of the offline queue and deletes the copy; a
        /// failure while offline puts it in the offline queue once and keeps the copy for the resend.
        /// </summary>
        internal static bool SendItem(NoteToSendInfoBase item, List<NoteToSendInfoBase> failedNoteDueToInternetList, List<string> entityIdQueue)
        {
            string noteId = null;
            try
            {
                ApiCaller apiCaller = new ApiCaller();
                UploadApiResponse uploadResponse = apiCaller.CreateFileID(item.FileAppDataPath);
                if (uploadResponse.IsSuccess)
                {
                    if (string.IsNullOrEmpty(item.NoteIdToUpdate))
                    {
                        CreateNoteForAttachmentResponse noteResponse = apiCaller.CreateNoteForAttachments(item.FileAppDataPath, item.AttachmentNoteName, uploadResponse.FileId, item.FileName, uploadResponse.ContentType);
                        if (noteResponse.IsSuccess) noteId = noteResponse.NoteId;
                    }
                    else if (apiCaller.UpdateAttachement(item.NoteIdToUpdate, uploadResponse.S3Id, item.FileName))
                        noteId = item.NoteIdToUpdate;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            entityIdQueue.Remove(item.FileAppDataPath);

            if (noteId == null)
            {
                item.Progress = OfficeConstants.UploadStatus.Failed.ToString();
                if (Helper.noInternet)
                {
                    item.FailureReason = "NoInternet";
                    if (!failedNoteDueToInternetList.Any(n => n.NoteToSendInfoID == item.NoteToSendInfoID))
                        failedNoteDueToInternetList.Add(item);
                }
                return false;
            }

            Helper.UpdateNoteTickerTagAndUser(noteId, item.Ticker, item.TagIds, item.ShareSettings, item.Category);
            item.AttachmentNoteId = noteId;
            item.LastUploadDateTime = DateTime.Now;
            item.Progress = OfficeConstants.UploadStatus.Completed.ToString();
            failedNoteDueToInternetList.RemoveAll(n => n.NoteToSendInfoID == item.NoteToSendInfoID);
            File.Delete(item.FileAppDataPath);
            return true;
        }
    }
}
