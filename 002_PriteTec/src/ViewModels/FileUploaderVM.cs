using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using PriteTec.Helpers;
using PriteTec.Models;
using PriteTec.Properties;
using PriteTec.Views;
using PriteTec.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace PriteTec.ViewModels
{
    /// <summary>
    /// The uploader: the files to upload as notes, and the tags, categories, users and entities
    /// offered when editing them.
    /// </summary>
    public class FileUploaderVM : BaseViewModel
    {
        MainVM mainVM;
        NoteUploader noteUploader;
        Timer uploadRevisionTimer;

        public static List<Tag> TagsDetails;
        public static List<TagCategory> TagCategoryDetails;

        public List<string> UserGroupData { get; set; }
        public List<string> CategoryData { get; set; }
        public List<string> TagsData { get; set; }

        public List<NoteToSendInfoBase> FilesToUploadList { get; set; }

        public FileUploaderView fileUploaderViewControl;

        public bool IsUploading { get; set; }

        public ICommand AddFilesCmd { get; set; }
        public ICommand EditUploadInfoCmd { get; set; }
        public ICommand AddToNoteCmd { get; set; }
        public ICommand UploadCmd { get; set; }
        public ICommand RemoveCmd { get; set; }

        public FileUploaderVM(MainVM MainVM)
        {
            mainVM = MainVM;
            noteUploader = new NoteUploader(mainVM.liteDbHelper);
            FilesToUploadList = new List<NoteToSendInfoBase>();
            AddFilesCmd = new DelegateCommand(AddFiles);
            EditUploadInfoCmd = new DelegateCommand(EditUploadInfo);
            AddToNoteCmd = new DelegateCommand(AddToNote);
            UploadCmd = new DelegateCommand(() => UploadToServerBG(false));
            RemoveCmd = new DelegateCommand(Remove);
        }

        #region tags, users and entities

        /// <summary>
        /// Loads the tags at once; the users and the rest follow on a pool thread while they are
        /// still missing.
        /// </summary>
        public void GetTagsData()
        {
            LoadTagsData();
            if (UserGroupData == null)
                FetchUserAndTagsBG(null, false);
        }

        public void FetchUserAndTagsBG(object state, bool showPrompt)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    GetUserData();
                    LoadTagsData();
                    GetCategoryData();
                    GetUserEntityData();
                    GetUsedTags();
                    GetNotebookSettings();
                    if (showPrompt)
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(OfficeConstants.tagSyncedMsg, "Dalreto", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        });
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
            });
        }

        internal void GetUserData()
        {
            try
            {
                string url = Settings.Default.UserDomain + "/user/get_username_with_group_details/";
                RequestsOld rq = new RequestsOld(url, new Dictionary<string, string>(), Helper.DecryptedUsid, false);
                JObject recd_json = rq.GetJObject();
                if (recd_json != null && recd_json["result"] != null)
                {
                    JObject recdUserData = (JObject)recd_json["response"]["result"]["user_data"];
                    JObject recdGroupData = (JObject)recd_json["response"]["result"]["group_data"];
                    List<string> userGroupData = new List<string>();
                    // "@key, First Last" per user and "@key(Group), Name" per group; an entry that
                    // cannot be read is skipped.
                    foreach (var item in recdUserData)
                    {
                        try
                        {
                            userGroupData.Add("@" + item.Key + ", " + item.Value[0]?.ToString() + " " + item.Value[1]?.ToString());
                        }
                        catch
                        {
                        }
                    }
                    foreach (var item in recdGroupData)
                    {
                        try
                        {
                            userGroupData.Add("@" + item.Key + "(Group), " + item.Value[0]?.ToString());
                        }
                        catch
                        {
                        }
                    }
                    UserGroupData = userGroupData;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        void LoadTagsData()
        {
            try
            {
                string url = Settings.Default.UserDomain + "/api/get_all_tags/";
                RequestsOld rq = new RequestsOld(url, new Dictionary<string, string>(), Helper.DecryptedUsid, false);
                JObject recd_json = rq.GetJObject();
                if (recd_json != null && recd_json["result"] != null && recd_json["result"]["tags"] != null)
                {
                    List<string> tagsData = new List<string>();
                    List<Tag> tagsDetails = new List<Tag>();
                    // A tag missing a field is skipped and the rest still load.
                    foreach (var item in (JArray)recd_json["result"]["tags"])
                    {
                        try
                        {
                            tagsDetails.Add(new Tag
                            {
                                Id = item["id"].ToString(),
                                Name = item["name"].ToString(),
                                CategoryId = item["category_id"].ToString(),
                                ParentCategory = string.IsNullOrEmpty(item["category_id"].ToString()) ? "" : item["parent_category"].ToString(),
                                IsPrivate = (bool)item["private"],
                                Group = item["group"].ToString()
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                    foreach (Tag tag in tagsDetails)
                    {
                        if (!string.IsNullOrEmpty(tag.CategoryId))
                            tagsData.Add("#" + tag.ParentCategory + ": " + tag.Name);
                        else
                            tagsData.Add("#" + tag.Name);
                    }
                    TagsDetails = tagsDetails;
                    TagsData = tagsData;
                }
                if (recd_json != null && recd_json["result"] != null && recd_json["result"]["categories"] != null)
                {
                    List<TagCategory> tagCategoryDetails = new List<TagCategory>();
                    foreach (var item in (JArray)recd_json["result"]["categories"])
                    {
                        tagCategoryDetails.Add(new TagCategory()
                        {
                            Id = item["id"].ToString(),
                            Name = item["name"].ToString(),
                            Group = item["group"].ToString()
                        });
                    }
                    TagCategoryDetails = tagCategoryDetails;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        internal void GetCategoryData()
        {
            List<string> categoryList = new ApiCaller().GetAllNoteTypeForUser();
            if (categoryList != null && categoryList.Any())
            {
                // The uncategorized entry always goes first.
                categoryList.Insert(0, OfficeConstants.uncategorized);
                CategoryData = categoryList;
            }
            else CategoryData = null;
        }

        internal void GetUserEntityData()
        {
            List<UserEntity> firstPage = new ApiCaller().FetchUserCompaniesTicker();
            Helper.UserEntityData = firstPage != null && firstPage.Any() ? firstPage : null;
        }

        internal void GetUsedTags()
        {
            List<TickerInfo> firstPage = new ApiCaller().GetAllUsedTags();
            Helper.UsedTickers = firstPage != null && firstPage.Any() ? firstPage : null;
        }

        internal void GetNotebookSettings()
        {
            try
            {
                JObject response = new ApiCaller().FetchNotebookSettings().Result;
                OfficeConstants.show_pvt_companies = bool.Parse(response["result"]["show_pvt_companies"].ToString());
            }
            catch (Exception e)
            {
                Helper.LogExceptionOnSystem(e.ToString());
            }
        }

        #endregion

        #region files to upload

        /// <summary>
        /// Fills the list with the files stored for the uploader, showing their tags by name, then
        /// sends the files changed since as new revisions.
        /// </summary>
        public void ProcessPreviousUploadedNotes(List<NoteToSendInfoBase> filesToUploadList)
        {
            try
            {
                filesToUploadList.Clear();
                foreach (var row in mainVM.liteDbHelper.GetAllUploaderFileInfo(OfficeConstants.uploaderDbKey))
                {
                    if (TagsDetails != null && !string.IsNullOrEmpty(row.TagIds))
                        row.Tags = mainVM.commonHelper.ConvertHashTagIdsToHashTags(TagsDetails, row.TagIds);
                    filesToUploadList.Add(row);
                    SaveOnAutoUploadChange(row);
                }
                ThreadPool.QueueUserWorkItem(state => UploadRevisions());
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Stores the row when its auto upload box changes, so its revisions go on after a restart.
        /// </summary>
        void SaveOnAutoUploadChange(NoteToSendInfoBase row)
        {
            row.PropertyChanged += (sender, e) =>
            {
                try
                {
                    if (e.PropertyName == "IsSelectedForAutoUpload")
                        mainVM.liteDbHelper.DbUpdateUploaderFileInfo(row);
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
            };
        }

        public void SetUploadRevisionTimer(string intervalMinutes)
        {
            try
            {
                int minutes = int.Parse(intervalMinutes);
                uploadRevisionTimer?.Dispose();
                uploadRevisionTimer = new Timer(state =>
                {
                    if (!IsUploading)
                        UploadRevisions();
                }, null, TimeSpan.FromMinutes(minutes), TimeSpan.FromMinutes(minutes));
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Sends each changed file chosen for automatic upload as a new revision of its note and
        /// lists the result in the history.
        /// </summary>
        void UploadRevisions()
        {
            try
            {
                UploadStatusVM status = mainVM.UploadStatusViewModel;
                foreach (var row in FilesToUploadList.ToList())
                {
                    UploadLogInfo log = noteUploader.UploadRevision(row);
                    if (log == null) continue;
                    if (status.AllUploadsList == null) status.AllUploadsList = new List<UploadLogInfo>();
                    status.AllUploadsList.Insert(0, log);
                    status.RefreshMailStatusDatagrid();
                }
                RefreshView();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// On a pool thread, uploads the selected rows not yet uploaded (on a retry, the failed
        /// ones) one at a time, showing each in the upload status lists.
        /// </summary>
        public void UploadToServerBG(bool isRetry)
        {
            if (IsUploading) return;
            IsUploading = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    UploadStatusVM status = mainVM.UploadStatusViewModel;
                    if (status.SendStatusList == null) status.SendStatusList = new List<UploadLogInfo>();
                    if (status.AllUploadsList == null) status.AllUploadsList = new List<UploadLogInfo>();
                    foreach (var row in NoteUploader.RowsToUpload(FilesToUploadList, status.SendStatusList, isRetry))
                    {
                        int listed = status.SendStatusList.Count;
                        UploadLogInfo log = NoteUploader.LogEntry(row, status.SendStatusList, status.AllUploadsList);
                        status.totalUploadsCount += status.SendStatusList.Count - listed;
                        RefreshStatus(status);
                        noteUploader.Upload(row, log);
                        RefreshStatus(status);
                        RefreshView();
                    }
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
                finally
                {
                    IsUploading = false;
                }
            });
        }

        void RefreshStatus(UploadStatusVM status)
        {
            status.RefreshProgressBarWithoutClear();
            status.RefreshMailStatusDatagrid();
        }

        List<NoteToSendInfoBase> SelectedRows()
        {
            return FilesToUploadList.Where(row => row.IsSelected).ToList();
        }

        void RefreshView()
        {
            fileUploaderViewControl?.Dispatcher.Invoke(() => fileUploaderViewControl.RefreshDataGridBindings());
        }

        /// <summary>
        /// Picks files (or a folder's files), lets the user confirm them, and adds them with the
        /// saved default upload info, or asks for it.
        /// </summary>
        void AddFiles()
        {
            try
            {
                FileFolderDialog dialog = new FileFolderDialog();
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                List<string> paths = dialog.SelectedPaths != null ? dialog.SelectedPaths.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                    : Directory.Exists(dialog.SelectedPath) ? Directory.GetFiles(dialog.SelectedPath).ToList() : new List<string> { dialog.SelectedPath };
                List<NoteToSendInfoBase> rows = paths.Where(File.Exists).Select(path => new NoteToSendInfoBase
                {
                    FileName = Path.GetFileName(path),
                    FileSystemPath = path,
                    CheckSum = new CheckSumHelper().GetHashSha256(path),
                    AppKey = OfficeConstants.uploaderDbKey,
                    TimeStamp = DateTime.Now,
                    Progress = OfficeConstants.UploadStatus.Queued.ToString()
                }).ToList();

                ImportNotesWindow importNotesWindow = new ImportNotesWindow();
                importNotesWindow.ImportFilesDatagrid.ItemsSource = rows;
                if (!rows.Any() || importNotesWindow.ShowDialog() != true) return;

                if (Settings.Default.IsDefaultUploadInfoSaved)
                {
                    foreach (var row in rows)
                    {
                        row.Ticker = mainVM.DefaultTickers;
                        row.TagIds = mainVM.DefaultTagIds;
                        row.Tags = mainVM.commonHelper.ConvertHashTagIdsToHashTags(TagsDetails, row.TagIds);
                        row.ShareSettings = mainVM.DefaultShareSettings;
                    }
                }
                else
                    EditRows(rows);

                foreach (var row in rows)
                {
                    mainVM.liteDbHelper.DbUpdateUploaderFileInfo(row);
                    FilesToUploadList.Add(row);
                    SaveOnAutoUploadChange(row);
                }
                RefreshView();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        void EditRows(List<NoteToSendInfoBase> rows)
        {
            EditUploadInfoVM editUploadInfoVM = new EditUploadInfoVM(mainVM, rows);
            if (new EditUploadDetailWindow { DataContext = editUploadInfoVM }.ShowDialog() == true)
                editUploadInfoVM.Save();
        }

        void EditUploadInfo()
        {
            try
            {
                var rows = SelectedRows();
                if (!rows.Any()) return;
                EditRows(rows);
                RefreshView();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Lets the user pick an existing note; the selected files are then added to it as
        /// attachments when uploaded.
        /// </summary>
        void AddToNote()
        {
            try
            {
                var rows = SelectedRows();
                if (!rows.Any()) return;
                var notes = new ApiCaller().FetchNotesListView("").SearchedNotes.Select(note => new Attachment
                {
                    ParentNoteId = note.NoteId,
                    ParentNoteTitle = note.NoteTitle,
                    ParentNoteOwner = note.NoteOwner,
                    LastUpdated = note.LastUpdatedDate,
                    ParentTickers = note.NoteTickers,
                    ParentTags = note.NoteTags,
                    IsDisabled = note.IsDisabled
                }).ToList();
                NoteQueueWindow noteQueueWindow = new NoteQueueWindow();
                noteQueueWindow.FieldSuggestionDG.ItemsSource = notes;
                if (noteQueueWindow.ShowDialog() != true) return;
                var note = notes.FirstOrDefault(n => n.IsSelected);
                if (note == null) return;
                foreach (var row in rows)
                {
                    row.ParentNoteId = note.ParentNoteId;
                    row.IsAddAttachment = true;
                    mainVM.liteDbHelper.DbUpdateUploaderFileInfo(row);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        void Remove()
        {
            try
            {
                foreach (var row in SelectedRows())
                {
                    mainVM.liteDbHelper.DbDeleteFileEntryForUploader(row.NoteToSendInfoID);
                    FilesToUploadList.Remove(row);
                }
                RefreshView();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion
    }
}
