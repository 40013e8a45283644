using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using GalmeLix.Misc;
using GalmeLix.Models;
using GalmeLix.Properties;
using GalmeLix.Windows;

namespace GalmeLix.VM
{
    /// <summary>
    /// Uploads mails as notes. Manual mode opens the send window over the selected mails; automatic
    /// mode sends the ribbon's copied mail at once (ItemSend, or a saved offline failure). A worker
    /// thread converts each mail to .eml and uploads it; building a note (DataToSendVM) and uploading
    /// it and recording the result (NoteToSendInfo) name neither the ribbon nor a window.
    /// </summary>
    public class SendToDalretoVM : BaseViewModel
    {
        private readonly OutlookRibbon ribbon;
        private readonly NoteToSendInfoBase savedNote;
        // Copied at once: ItemSend and SendFailedItems overwrite the ribbon's hand-off fields.
        private readonly MailItemWrapper autoSendMailItem;
        private readonly int autoNoteToSendInfoID;
        private readonly List<MailItemWrapper> currentSelection;
        private Action closeWindow;
        private int currentDataContextIndex = 0;

        public List<DataToSendVM> DataToSendList { get; set; }

        private DataToSendVM _CurrentDataContext;
        public DataToSendVM CurrentDataContext { get { return _CurrentDataContext; } set { if (value != _CurrentDataContext) { _CurrentDataContext = value; NotifyPropertyChanged("CurrentDataContext"); } } }

        private string _PageInfo;
        public string PageInfo { get { return _PageInfo; } set { if (value != _PageInfo) { _PageInfo = value; NotifyPropertyChanged("PageInfo"); } } }

        public bool AreNextBackButtonVisible { get { return DataToSendList != null && DataToSendList.Count > 1; } }

        public ICommand SendCmd { get; set; }
        public ICommand NextCmd { get; set; }
        public ICommand BackCmd { get; set; }

        public SendToDalretoVM(OutlookRibbon ribbon, bool isManualWindow, NoteToSendInfoBase savedNote = null)
        {
            this.ribbon = ribbon;
            this.savedNote = savedNote;
            autoSendMailItem = ribbon.autoSendMailItem;
            autoNoteToSendInfoID = ribbon.autoNoteToSendInfoID;
            currentSelection = ribbon.CurrentSelection;
            SendCmd = new DelegateCommand(new Action<object>(OnSendClick));
            NextCmd = new DelegateCommand(OnNextClick);
            BackCmd = new DelegateCommand(OnBackClick);
            try
            {
                if (isManualWindow)
                {
                    CreateChildVMForSelection();
                    ShowSendWindow();
                }
                else
                    SendNotes(new List<NoteToSendInfo> { CreateAutoNote() });
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// One entry per selected mail, filled with the manual defaults of the settings window.
        /// </summary>
        private void CreateChildVMForSelection()
        {
            DataToSendList = new List<DataToSendVM>();
            foreach (MailItemWrapper mail in currentSelection.Where(w => w.MailItem != null))
            {
                DataToSendList.Add(new DataToSendVM()
                {
                    Mail = mail,
                    EmailSubject = mail.MailItem.Subject ?? "No Subject",
                    NoteTitle = !string.IsNullOrEmpty(Settings.Default.userManualNoteTitle) ? Settings.Default.userManualNoteTitle : mail.MailItem.Subject ?? "",
                    NoteComment = Settings.Default.userManualNoteComment,
                    NoteTickers = Settings.Default.userManualTickers,
                    NoteTags = ribbon.commonHelper.ConvertHashTagIdsToHashTags(OutlookRibbon.TagsDetails, Settings.Default.userManualTags),
                    NoteShareSettings = Settings.Default.userManualShares,
                    NoteCategory = Settings.Default.userManualNoteCategory,
                    KeepAttachments = Settings.Default.keepManualAttachments,
                    UseEmailDate = Settings.Default.manualUseEmailDate,
                    CategoryData = ribbon.CategoryData,
                    TagsData = ribbon.TagsData,
                    UserGroupData = ribbon.UserGroupData
                });
            }
            // Throws when no selected item had a MailItem; the constructor's catch then opens nothing.
            CurrentDataContext = DataToSendList[0];
            PageInfo = DataToSendList.Count > 1 ? "1 out of " + DataToSendList.Count : "";
            NotifyPropertyChanged("AreNextBackButtonVisible");
        }

        private void ShowSendWindow()
        {
            SendToDalretoWindow sendWindow = new SendToDalretoWindow
            {
                DataContext = this,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            closeWindow = sendWindow.Close;
            sendWindow.Show();
        }

        /// <summary>
        /// The single automatic note: a saved failure keeps its own fields, a sent mail takes the
        /// automatic defaults (tags stored as ids). No e-mail date unless the saved note had one.
        /// </summary>
        private NoteToSendInfo CreateAutoNote()
        {
            DataToSendVM data = new DataToSendVM() { Mail = autoSendMailItem, KeepAttachments = Settings.Default.keepAutoAttachments };
            string tagIds;
            if (savedNote != null)
            {
                data.NoteTitle = savedNote.Title;
                data.NoteComment = savedNote.Comment;
                data.NoteTickers = savedNote.Tickers;
                data.NoteShareSettings = savedNote.ShareSettings;
                data.NoteCategory = savedNote.Category;
                data.UseEmailDate = !string.IsNullOrEmpty(savedNote.MailDateUtcISO);
                tagIds = savedNote.TagIds;
            }
            else
            {
                data.NoteTitle = !string.IsNullOrEmpty(Settings.Default.userAutoNoteTitle) ? Settings.Default.userAutoNoteTitle : autoSendMailItem.MailItem.Subject ?? "";
                data.NoteComment = Settings.Default.userAutoNoteComment;
                data.NoteTickers = Settings.Default.userAutoTickers;
                data.NoteShareSettings = Settings.Default.userAutoShares;
                data.NoteCategory = Settings.Default.userAutoNoteCategory;
                tagIds = Settings.Default.userAutoTags;
            }
            NoteToSendInfo noteToSend = data.CreateNoteToSend(tagIds);
            // A resent failure keeps its id, so its status rows are matched again.
            if (autoNoteToSendInfoID != 0)
                noteToSend.NoteToSendInfoID = autoNoteToSendInfoID;
            return noteToSend;
        }

        /// <summary>
        /// From the window (CommandParameter "False") or the status window's Retry (true). A retry
        /// resends the failed notes that are not already on their way.
        /// </summary>
        public void OnSendClick(object fromRetry)
        {
            try
            {
                List<NoteToSendInfo> notesToSend = new List<NoteToSendInfo>();
                if (bool.Parse(fromRetry.ToString()))
                {
                    if (ribbon.FailedItemList == null)
                        return;
                    if (ribbon.entryIDQueue == null)
                        ribbon.entryIDQueue = new List<KeyValuePair<string, int>>();
                    foreach (NoteToSendInfo failedNote in ribbon.FailedItemList)
                    {
                        if (failedNote.Progress != OfficeConstants.UploadStatus.Failed.ToString() || ribbon.entryIDQueue.Any(ss => ss.Key == failedNote.MailItemWrapperId && ss.Value == failedNote.NoteToSendInfoID))
                            continue;
                        failedNote.Progress = OfficeConstants.UploadStatus.Queued.ToString();
                        failedNote.FailureReason = null;
                        ribbon.entryIDQueue.Add(new KeyValuePair<string, int>(failedNote.MailItemWrapperId, failedNote.NoteToSendInfoID));
                        notesToSend.Add(failedNote);
                    }
                    if (notesToSend.Count == 0)
                        return;
                }
                else
                {
                    foreach (DataToSendVM data in DataToSendList)
                    {
                        if (!ribbon.IsInputDataValid(data.NoteShareSettings))
                        {
                            MessageBox.Show(ribbon.InvalidDataText, "Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            return;
                        }
                    }
                    foreach (DataToSendVM data in DataToSendList)
                        notesToSend.Add(data.CreateNoteToSend(ribbon.commonHelper.ConvertHashTagsToHashTagIds(OutlookRibbon.TagsDetails, data.NoteTags)));
                    closeWindow();
                }
                SendNotes(notesToSend);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Lists the notes in both status lists (a row already there for the same mail and id is
        /// replaced), shows the status window unless hidden, and starts the upload.
        /// </summary>
        private void SendNotes(List<NoteToSendInfo> notesToSend)
        {
            if (ribbon.SendStatusList == null)
                ribbon.SendStatusList = new List<NoteToSendInfo>();
            if (ribbon.AllUploadsList == null)
                ribbon.AllUploadsList = new List<NoteToSendInfo>();
            if (ribbon.FailedItemList == null)
                ribbon.FailedItemList = new List<NoteToSendInfo>();
            if (ribbon.SavedNoteInfoList == null)
                ribbon.SavedNoteInfoList = new List<NoteToSendInfoBase>();
            foreach (NoteToSendInfo noteToSend in notesToSend)
            {
                noteToSend.ReplaceOrAddTo(ribbon.SendStatusList);
                noteToSend.ReplaceOrAddTo(ribbon.AllUploadsList);
            }
            // Newest first.
            ribbon.SendStatusList.Sort((ps1, ps2) => DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
            ribbon.AllUploadsList.Sort((ps1, ps2) => DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
            ribbon.totalUploadsCount += notesToSend.Count;
            ribbon.RefreshProgressBarWithoutClear();
            ribbon.RefreshMailStatusDatagrid();
            if (!Settings.Default.hideMailStatusWindow)
                ribbon.OnSyncClick(null);

            ThreadPool.QueueUserWorkItem((unusedState) =>
            {
                foreach (NoteToSendInfo noteToSend in notesToSend)
                {
                    try
                    {
                        noteToSend.Progress = OfficeConstants.UploadStatus.Uploading.ToString();
                        ribbon.RefreshMailStatusDatagrid();
                        string emlFile = Path.ChangeExtension(noteToSend.MailFileDiskLocation, ".eml");
                        bool uploaded = ribbon.ConvertMSGToEML(noteToSend.MailFileDiskLocation, emlFile, noteToSend.EmailHtml) && noteToSend.UploadNote();
                        noteToSend.RecordUploadResult(uploaded, ribbon.FailedItemList, ribbon.SavedNoteInfoList);
                        ribbon.RefreshProgressBarWithoutClear();
                        ribbon.RefreshMailStatusDatagrid();
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                    finally
                    {
                        // The note leaves the in-flight queue whatever the outcome, so a later retry can pick it up.
                        if (ribbon.entryIDQueue != null)
                            ribbon.entryIDQueue.RemoveAll(ss => ss.Key == noteToSend.MailItemWrapperId && ss.Value == noteToSend.NoteToSendInfoID);
                    }
                    ThreadPool.QueueUserWorkItem(ribbon.SaveAllUploadsToDisc, "SaveAllUploadsToDiskBG");
                    ThreadPool.QueueUserWorkItem(ribbon.SaveFailedNotesToDisc, "SaveFailedNotesToDiscBG");
                }
            });
        }

        private void OnNextClick()
        {
            if (currentDataContextIndex >= DataToSendList.Count - 1)
                return;
            CurrentDataContext = DataToSendList[++currentDataContextIndex];
            PageInfo = (currentDataContextIndex + 1) + " out of " + DataToSendList.Count;
        }

        private void OnBackClick()
        {
            if (currentDataContextIndex == 0)
                return;
            CurrentDataContext = DataToSendList[--currentDataContextIndex];
            PageInfo = (currentDataContextIndex + 1) + " out of " + DataToSendList.Count;
        }
    }
}
