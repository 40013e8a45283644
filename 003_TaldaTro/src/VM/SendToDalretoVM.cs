using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Office.Interop.OneNote;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using OneNoteSelectedText;
using TaldaTro.Helpers;
using TaldaTro.Windows;

namespace TaldaTro.VM
{
    /// <summary>
    /// Sends the pages selected in OneNote as notes: each page is exported to a PDF with its
    /// inserted files, tagged in SendToDalretoWindow (all pages at once, or page by page when
    /// the user picks individual tagging) and uploaded on a pool thread. With a note to retry
    /// it resends that note without a window. The upload of one note, and its bookkeeping, are
    /// static methods that name neither the add-in nor a window.
    /// </summary>
    public class SendToDalretoVM : BaseViewModel
    {
        private readonly AddIn ribbon;
        private List<NoteToSendInfoBase> pages;
        private List<DataToSendVM> dataToSendList;
        private readonly Dictionary<NoteToSendInfoBase, List<Attachment>> attachments = new Dictionary<NoteToSendInfoBase, List<Attachment>>();
        private int currentIndex;
        private bool queued;

        public ICommand SendCmd { get; set; }
        public ICommand NextCmd { get; set; }
        public ICommand BackCmd { get; set; }
        public ICommand IndividualTaggingCmd { get; set; }
        public ICommand BulkTaggingCmd { get; set; }

        public bool IsIndividualTagging { get; set; }

        private string _PageInfo;
        public string PageInfo
        {
            get { return _PageInfo; }
            set { _PageInfo = value; NotifyPropertyChanged("PageInfo"); }
        }

        public string BulkTagMessage { get; set; }

        private string _UploadStatusText;
        public string UploadStatusText
        {
            get { return _UploadStatusText; }
            set { _UploadStatusText = value; NotifyPropertyChanged("UploadStatusText"); }
        }

        public SendToDalretoVM(AddIn ribbon, NoteToSendInfoBase retryNote)
        {
            this.ribbon = ribbon;
            SendCmd = new DelegateCommand(() => OnSendClick(false));
            NextCmd = new DelegateCommand(() => OnPageClick(1));
            BackCmd = new DelegateCommand(() => OnPageClick(-1));
            IndividualTaggingCmd = new DelegateCommand(() => OnTaggingClick(true));
            BulkTaggingCmd = new DelegateCommand(() => OnTaggingClick(false));
            try
            {
                EnsureLists();
                if (retryNote != null)
                {
                    // A saved note (offline queue) is resent as it is: its PDF and the other
                    // files still in its folder.
                    if (!ribbon.SendStatusList.Any(n => n.NoteToSendInfoID == retryNote.NoteToSendInfoID))
                    {
                        ribbon.SendStatusList.Add(retryNote);
                        AddIn.totalUploadsCount++;
                    }
                    if (!ribbon.AllUploadsList.Any(n => n.NoteToSendInfoID == retryNote.NoteToSendInfoID))
                        ribbon.AllUploadsList.Add(retryNote);
                    UploadInBackground(new List<NoteToSendInfoBase>() { retryNote });
                    return;
                }
                using (ApplicationManager appManager = new ApplicationManager())
                    pages = ExportSelectedPages(appManager.Application);
                if (!pages.Any())
                {
                    MessageBox.Show("Please select the pages to send.", "Dalreto", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                foreach (NoteToSendInfoBase page in pages)
                    attachments[page] = Directory.GetFiles(page.FileAppDataPath).Where(f => f != page.FileSystemPath)
                        .Select(f => new Attachment() { AttName = Path.GetFileName(f), IsSelected = true }).ToList();
                if (pages.Count > 1)
                {
                    BulkTagMessage = pages.Count + " pages are selected. Tag each page individually, or all pages together in bulk?";
                    ribbon.RunOnThread(() =>
                    {
                        AddIn.bulkSelectionInputWindow = new BulkSelectionInputWindow() { DataContext = this, Topmost = true };
                        AddIn.bulkSelectionInputWindow.ShowDialog();
                    });
                }
                else
                    OnTaggingClick(false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Exports each page selected in the current section (one:Page selected="all") into its
        /// own folder Dir#guid: the page as PDF and its inserted files under their names. Gives one
        /// note per page holding its title, page id, PDF and folder.
        /// </summary>
        internal static List<NoteToSendInfoBase> ExportSelectedPages(Microsoft.Office.Interop.OneNote.Application oneNoteApp)
        {
            List<NoteToSendInfoBase> pages = new List<NoteToSendInfoBase>();
            oneNoteApp.GetHierarchy(oneNoteApp.Windows.CurrentWindow.CurrentSectionId, HierarchyScope.hsPages, out string sectionXml);
            XElement section = XDocument.Parse(sectionXml).Root;
            foreach (XElement page in section.Elements(section.Name.Namespace + "Page").Where(p => (string)p.Attribute("selected") == "all"))
            {
                string pageId = (string)page.Attribute("ID");
                string folder = Path.Combine(OfficeConstants.dalretoOneNoteFilesDir, "Dir#" + Guid.NewGuid().ToString());
                Directory.CreateDirectory(folder);
                string pdfPath = Path.Combine(folder, Guid.NewGuid().ToString() + "MainPage.pdf");
                oneNoteApp.Publish(pageId, pdfPath, PublishFormat.pfPDF);
                oneNoteApp.GetPageContent(pageId, out string pageXml, Microsoft.Office.Interop.OneNote.PageInfo.piBasic);
                XElement content = XDocument.Parse(pageXml).Root;
                foreach (XElement file in content.Descendants(content.Name.Namespace + "InsertedFile"))
                    File.Copy((string)file.Attribute("pathCache"), Path.Combine(folder, (string)file.Attribute("preferredName")), true);
                pages.Add(new NoteToSendInfoBase() { FileName = (string)page.Attribute("name"), ReferenceId = pageId, FileSystemPath = pdfPath, FileAppDataPath = folder });
            }
            return pages;
        }

        /// <summary>
        /// Puts the user's input on an exported page's note. Shares end in a comma (CreateNote
        /// drops the last entry); the uncategorized entry is sent as no category.
        /// </summary>
        internal static void FillNote(NoteToSendInfoBase note, string tickers, string tags, string tagIds, string shares, string category, int batchId)
        {
            note.Ticker = tickers ?? "";
            note.Tags = tags ?? "";
            note.TagIds = tagIds;
            note.ShareSettings = string.IsNullOrEmpty(shares) || shares.EndsWith(",") ? shares ?? "" : shares + ",";
            note.Category = category == OfficeConstants.uncategorized ? "" : category ?? "";
            note.Progress = OfficeConstants.UploadStatus.Queued.ToString();
            note.TimeStamp = DateTime.UtcNow;
            note.BatchId = batchId;
        }

        /// <summary>
        /// Uploads the note's PDF and the other files of its folder, then creates the note on
        /// them. A note that exists already (same page) gives that note's id.
        /// </summary>
        internal static bool UploadNote(NoteToSendInfoBase note, DataToSendVM dataToSendVM)
        {
            ApiCaller apiCaller = new ApiCaller(dataToSendVM);
            UploadApiResponse pdf = apiCaller.CreateFileID(note.FileSystemPath);
            if (!pdf.IsSuccess)
                return false;
            List<string> fileIds = new List<string>();
            foreach (string file in Directory.GetFiles(note.FileAppDataPath).Where(f => f != note.FileSystemPath))
            {
                UploadApiResponse uploaded = apiCaller.CreateFileID(file);
                if (!uploaded.IsSuccess)
                    return false;
                fileIds.Add(uploaded.FileId);
            }
            NotesApiResponse created = apiCaller.CreateNote(pdf.FileId, fileIds, note);
            note.ParentNoteId = created.ParentNoteId;
            return created.IsSuccess;
        }

        /// <summary>
        /// A sent note is Completed, leaves the failed lists and its folder is deleted. A failed
        /// one is listed once for Retry, and while offline (Helper.noInternet) also once in the
        /// offline queue that the add-in resends and saves at shutdown.
        /// </summary>
        internal static void SetResult(NoteToSendInfoBase note, bool sent, List<NoteToSendInfoBase> failedItemList, List<NoteToSendInfoBase> failedNoteDueToInternetList)
        {
            if (sent)
            {
                note.Progress = OfficeConstants.UploadStatus.Completed.ToString();
                note.FailureReason = "";
                failedItemList.RemoveAll(n => n.NoteToSendInfoID == note.NoteToSendInfoID);
                failedNoteDueToInternetList.RemoveAll(n => n.FileAppDataPath == note.FileAppDataPath);
                if (Directory.Exists(note.FileAppDataPath))
                    Directory.Delete(note.FileAppDataPath, true);
                return;
            }
            note.Progress = OfficeConstants.UploadStatus.Failed.ToString();
            if (Helper.noInternet)
            {
                note.FailureReason = "NoInternet";
                if (!failedNoteDueToInternetList.Any(n => n.FileAppDataPath == note.FileAppDataPath))
                    failedNoteDueToInternetList.Add(note);
            }
            if (!failedItemList.Any(n => n.NoteToSendInfoID == note.NoteToSendInfoID))
                failedItemList.Add(note);
        }

        private void EnsureLists()
        {
            if (ribbon.SendStatusList == null)
                ribbon.SendStatusList = new List<NoteToSendInfoBase>();
            if (ribbon.AllUploadsList == null)
                ribbon.AllUploadsList = new List<NoteToSendInfoBase>();
            if (ribbon.FailedItemList == null)
                ribbon.FailedItemList = new List<NoteToSendInfoBase>();
            if (ribbon.FailedNoteDueToInternetList == null)
                ribbon.FailedNoteDueToInternetList = new List<NoteToSendInfoBase>();
            if (ribbon.entityIdQueue == null)
                ribbon.entityIdQueue = new List<string>();
        }

        private void OnTaggingClick(bool individual)
        {
            IsIndividualTagging = individual;
            dataToSendList = pages.Take(individual ? pages.Count : 1).Select(p => new DataToSendVM(ribbon.TagsData, ribbon.UserGroupData, ribbon.CategoryData)).ToList();
            AddIn.bulkSelectionInputWindow?.Close();
            ribbon.RunOnThread(() =>
            {
                AddIn.sendToDalretoWindow = new SendToDalretoWindow() { DataContext = this, Topmost = true };
                AddIn.sendToDalretoWindow.SendToDalretoInnerControl.DataContext = dataToSendList[0];
                AddIn.sendToDalretoWindow.ShowDialog();
            });
        }

        private void OnPageClick(int step)
        {
            if (currentIndex + step < 0 || currentIndex + step >= dataToSendList.Count)
                return;
            currentIndex += step;
            SetControl(AddIn.sendToDalretoWindow);
        }

        /// <summary>Shows the current page's input and attachments (all pages' in bulk).</summary>
        public void SetControl(SendToDalretoWindow window)
        {
            PageInfo = IsIndividualTagging ? pages[currentIndex].FileName + " (" + (currentIndex + 1) + " out of " + pages.Count + ")" : string.Join(", ", pages.Select(p => p.FileName));
            window.FieldSuggestionDG.ItemsSource = IsIndividualTagging ? attachments[pages[currentIndex]] : attachments.Values.SelectMany(a => a).ToList();
            window.SendToDalretoInnerControl.DataContext = dataToSendList[currentIndex];
            window.SendToDalretoInnerControl.dataContext = dataToSendList[currentIndex];
            dataToSendList[currentIndex].SetControl(window.SendToDalretoInnerControl);
        }

        /// <summary>
        /// Send (false): checks the shares, drops unticked attachments, queues one note per page
        /// and closes the window. Retry (true, status window): resends the failed notes that are
        /// not being sent already.
        /// </summary>
        public void OnSendClick(bool isRetry)
        {
            try
            {
                EnsureLists();
                List<NoteToSendInfoBase> notes;
                if (isRetry)
                {
                    notes = ribbon.FailedItemList.Where(n => n.Progress == OfficeConstants.UploadStatus.Failed.ToString() && !ribbon.entityIdQueue.Contains(n.FileAppDataPath)).ToList();
                    foreach (NoteToSendInfoBase note in notes)
                        note.Progress = OfficeConstants.UploadStatus.Queued.ToString();
                }
                else
                {
                    foreach (DataToSendVM data in dataToSendList)
                    {
                        if (!ribbon.IsInputDataValid(data.NoteShareSettings ?? ""))
                        {
                            UploadStatusText = ribbon.InvalidDataText;
                            return;
                        }
                    }
                    foreach (var page in attachments)
                        foreach (Attachment attachment in page.Value.Where(a => !a.IsSelected))
                            File.Delete(Path.Combine(page.Key.FileAppDataPath, attachment.AttName));
                    int batchId = Environment.TickCount;
                    for (int i = 0; i < pages.Count; i++)
                    {
                        DataToSendVM data = DataFor(pages[i]);
                        FillNote(pages[i], data.NoteTickers, data.NoteTags, ribbon.commonHelper.ConvertHashTagsToHashTagIds(AddIn.TagsDetails, data.NoteTags), data.NoteShareSettings, data.NoteCategory, batchId);
                    }
                    notes = pages;
                    ribbon.SendStatusList.AddRange(notes);
                    ribbon.AllUploadsList.AddRange(notes);
                    AddIn.totalUploadsCount += notes.Count;
                    queued = true;
                    AddIn.sendToDalretoWindow?.Close();
                    if (!ribbon.HideMailStatusWindow)
                        ribbon.OnSyncClick(null);
                }
                ribbon.entityIdQueue.AddRange(notes.Select(n => n.FileAppDataPath));
                UploadInBackground(notes);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private DataToSendVM DataFor(NoteToSendInfoBase note)
        {
            int index = pages == null ? -1 : pages.IndexOf(note);
            return index < 0 ? null : dataToSendList[IsIndividualTagging ? index : 0];
        }

        /// <summary>One note at a time on a pool thread; the status window follows each step.</summary>
        private void UploadInBackground(List<NoteToSendInfoBase> notes)
        {
            ribbon.RefreshProgressBarWithoutClear();
            ribbon.RefreshMailStatusDatagrid();
            ThreadPool.QueueUserWorkItem(o =>
            {
                foreach (NoteToSendInfoBase note in notes)
                {
                    try
                    {
                        note.Progress = OfficeConstants.UploadStatus.Uploading.ToString();
                        ribbon.RefreshMailStatusDatagrid();
                        bool sent = UploadNote(note, DataFor(note));
                        // Merges the input onto a note that existed already (CreateNote gave its id).
                        if (sent)
                            Helper.UpdateNoteTickerTagAndUser(note.ParentNoteId, note.Ticker, note.TagIds, note.ShareSettings, note.Category);
                        SetResult(note, sent, ribbon.FailedItemList, ribbon.FailedNoteDueToInternetList);
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                    ribbon.entityIdQueue.Remove(note.FileAppDataPath);
                    ribbon.RefreshProgressBarWithoutClear();
                    ribbon.RefreshMailStatusDatagrid();
                }
            });
        }

        /// <summary>On closing the window: the exported folders of pages that were not queued go.</summary>
        public void DeleteAttachmentsFromDisk()
        {
            try
            {
                if (queued || pages == null)
                    return;
                foreach (NoteToSendInfoBase page in pages.Where(p => Directory.Exists(p.FileAppDataPath)))
                    Directory.Delete(page.FileAppDataPath, true);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
    }
}
