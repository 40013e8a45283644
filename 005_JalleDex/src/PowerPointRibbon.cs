/*
 * Backs the add-in's PowerPoint ribbon. Office calls GetCustomUI, Ribbon_Load and the per-control
 * callbacks, and the class answers with labels, images and enabled states read from the saved
 * login and update settings, calling invalidateRibbon so Office asks again. The same instance is
 * handed to the mail status, save prompt, tag creation and settings windows, so its notifying
 * properties and commands are what those windows bind to. Upload results live in SendStatusList,
 * AllUploadsList and FailedNoteDueToInternetList; the click handlers trim them, and the disk
 * methods persist them as JSON under the PowerPoint files directory inside a SingleGlobalInstance
 * block. The Get* methods pull user, tag, category, entity and notebook data from the server,
 * usually on a pool thread through FetchUserAndTagsBG, into instance lists, static lists and
 * Helper fields.
 */
using System;
using System.Net;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using System.Windows;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;

using JalleDex.Windows;
using JalleDex.Misc;
using JalleDex.Models;
using JalleDex.VM;
using JalleDex.Forms;
using System.ComponentModel;
using System.Threading;
using OfficeCommon.Misc;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using OfficeCommon.Models;
using OfficeCommon;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.PowerPoint;
using OfficeCommon.Windows;

namespace JalleDex
{
    /// <summary>
    /// COM-visible so Office can create the class through IRibbonExtensibility and call its public
    /// callbacks, which take an IRibbonControl and return labels, images, tips or enabled states.
    /// </summary>
    [ComVisible(true)]
    public class PowerPointRibbon : IRibbonExtensibility, INotifyPropertyChanged
    {
        /// <summary>
        /// Static so the static invalidateRibbon can reach it. It stays null until Office calls
        /// Ribbon_Load, and until then invalidation does nothing.
        /// </summary>
        private static IRibbonUI ribbon;
        /// <summary>
        /// Holds the last label text given to Office. Both LoginLabel and AutoSendLabel write it,
        /// and ShowLoginForm reads it to detect a ribbon that still shows a login label while the
        /// saved state says logged in.
        /// </summary>
        private string loginLabel;
        /// <summary>
        /// Shared by every instance. It stays null until OnSyncClick first builds it, and the
        /// close, OK and retry handlers close whatever window it currently holds.
        /// </summary>
        private static MailStatusWindow mailStatusWindow;
        public UpdatesAvailableForm UpdatesAvailableForm { get; set; }
        public ICommand RetryCmd { get; set; }
        public ICommand CloseMailStatusCmd { get; set; }
        public ICommand ClearLogsCmd { get; set; }
        public ICommand OKCmd { get; set; }
        public List<string> UserGroupData;
        /// <summary>
        /// Display strings built from TagsDetails: "#Parent: Name" for tags that have a category
        /// id, otherwise "#Name".
        /// </summary>
        public List<string> TagsData;
        /// <summary>
        /// Static, so every instance sees the same tags. GetTagsData refills it, and
        /// CreateNewTagClick searches it for duplicates before calling the API.
        /// </summary>
        public static List<Tag> TagsDetails;
        public static List<TagCategory> TagCategoryDetails;
        public ICommand CreateNewTagCmd { get; set; }
        public TagCreationWindow tagCreationWindow;
        public List<string> CategoryData;
        private SendToDalretoVM sendToDalretoVM;
        private SettingsWindow settingsWindow;
        internal string InvalidDataText;
        private JalleDex.User_Controls.UpdatesAvailableWPFUserControl updatesAvailableWPFUserControl;
        /// <summary>
        /// Notes whose upload failed for lack of a connection. SaveFailedNotesToDisc writes them
        /// out, LoadFailedNotesFromDisc reads them back, and SendFailedNotesFromInternetList
        /// resends them.
        /// </summary>
        public List<NoteToSendInfoBase> FailedNoteDueToInternetList;
        /// <summary>
        /// Holds the FileAppDataPath of every note already handed to a SendToDalretoVM for resend,
        /// so the same path is not queued twice.
        /// </summary>
        public List<string> entityIdQueue;
        public LiteDbHelperNew liteDbHelperNew; //to avoid mutliple instances of LiteDbHelper
        public CommonHelper commonHelper;

        private List<NoteToSendInfoBase> _SendStatusList;
        /// <summary>
        /// Notification fires only when a different list object is assigned. Adding to or removing
        /// from the current list raises nothing, which is why the handlers call
        /// RefreshMailStatusDatagrid after editing it in place.
        /// </summary>
        public List<NoteToSendInfoBase> SendStatusList
        {
            get
            {
                return _SendStatusList;
            }
            set
            {
                if (!Equals(value, _SendStatusList))
                {
                    _SendStatusList = value;
                    NotifyPropertyChanged("SendStatusList");
                }
            }
        }

        private List<NoteToSendInfoBase> _FailedItemList;
        public List<NoteToSendInfoBase> FailedItemList
        {
            get
            {
                return _FailedItemList;
            }
            set
            {
                if (!Equals(value, _FailedItemList))
                {
                    _FailedItemList = value;
                    NotifyPropertyChanged("FailedItemList");
                }
            }
        }

        private List<NoteToSendInfoBase> _AllUploadsList;
        public List<NoteToSendInfoBase> AllUploadsList
        {
            get
            {
                return _AllUploadsList;
            }
            set
            {
                if (!Equals(value, _AllUploadsList))
                {
                    _AllUploadsList = value;
                    NotifyPropertyChanged("AllUploadsList");
                }
            }
        }

        private float _ProgressPercent;
        /// <summary>
        /// Percent of successful tasks, from 0 to 100, computed by the two RefreshProgressBar
        /// methods.
        /// </summary>
        public float ProgressPercent
        {
            get
            {
                return _ProgressPercent;
            }
            set
            {
                if (value != _ProgressPercent)
                {
                    _ProgressPercent = value;
                    NotifyPropertyChanged("ProgressPercent");
                }
            }
        }
        private string _ProgressText;
        public string ProgressText
        {
            get
            {
                return _ProgressText;
            }
            set
            {
                if (value != _ProgressText)
                {
                    _ProgressText = value;
                    NotifyPropertyChanged("ProgressText");
                }
            }
        }

        private bool _HideMailStatusWindow = false;
        public bool HideMailStatusWindow
        {
            get
            {
                return _HideMailStatusWindow;
            }
            set
            {
                if (value != _HideMailStatusWindow)
                {
                    _HideMailStatusWindow = value;
                    NotifyPropertyChanged("HideMailStatusWindow");
                }
            }
        }

        public string ActivePresentationName
        {
            get
            {
                return Globals.ThisAddIn.Application.ActivePresentation.Name;
            }
        }

        /// <summary>
        /// Backed by the saved settings rather than a field. Every set saves the settings, notifies
        /// and invalidates the whole ribbon, so the update button image is fetched again through
        /// updateButtonImage.
        /// </summary>
        public bool IsNewVersionAvailable
        {
            get
            {
                return Properties.Settings.Default.isNewVersionAvailable;
            }
            set
            {
                Properties.Settings.Default.isNewVersionAvailable = value;
                Properties.Settings.Default.Save();
                NotifyPropertyChanged("IsNewVersionAvailable");
                invalidateRibbon();
            }
        }

        private string _RetryButtonText;
        /// <summary>
        /// Reads "Retry" while any entry in SendStatusList has failed status, otherwise "OK".
        /// OnRetryClick branches on this text.
        /// </summary>
        public string RetryButtonText
        {
            get
            {
                return _RetryButtonText;
            }
            set
            {
                if (value != _RetryButtonText)
                {
                    _RetryButtonText = value;
                    NotifyPropertyChanged("RetryButtonText");
                }
            }
        }

        private string _TagNameToCreateTag;
        public string TagNameToCreateTag
        {
            get
            {
                return _TagNameToCreateTag;
            }
            set
            {
                if (value != _TagNameToCreateTag)
                {
                    // Stores the cleaned form of the input, not the raw text. The inequality check
                    // compares the raw value with the cleaned stored value, so input that cleans
                    // to the same text still raises the notification.
                    _TagNameToCreateTag = commonHelper.GetValidHashTagName(value);
                    NotifyPropertyChanged("TagNameToCreateTag");
                }
            }
        }

        private List<KeyValuePair<string, string>> _UserGroupsToShareTag;
        public List<KeyValuePair<string, string>> UserGroupsToShareTag
        {
            get
            {
                return _UserGroupsToShareTag;
            }
            set
            {
                if (!Equals(value, _UserGroupsToShareTag))
                {
                    _UserGroupsToShareTag = value;
                    NotifyPropertyChanged("UserGroupsToShareTag");
                }
            }
        }

        private string _SelectedGroupToShareTag;
        public string SelectedGroupToShareTag
        {
            get
            {
                return _SelectedGroupToShareTag;
            }
            set
            {
                if (value != _SelectedGroupToShareTag)
                {
                    _SelectedGroupToShareTag = value;
                    NotifyPropertyChanged("SelectedGroupToShareTag");
                    // The category list and the selected category depend on the group, so both are
                    // announced. Bindings then re-read ParentCategoryToCreateTag, which rebuilds
                    // the list for the new group.
                    NotifyPropertyChanged("ParentCategoryToCreateTag");
                    NotifyPropertyChanged("SelectedCategoryToCreateTag");
                }
            }
        }

        /// <summary>
        /// Rebuilt on every read from the categories whose Group equals the selected group, with
        /// duplicate and empty names skipped. A ("", "No Group") entry is always present.
        /// </summary>
        public List<KeyValuePair<string, string>> ParentCategoryToCreateTag
        {
            get
            {
                List<KeyValuePair<string, string>> ParentCategoryToCreateTag = new List<KeyValuePair<string, string>>();
                if (TagCategoryDetails != null)
                {
                    foreach (TagCategory tagCategory in TagCategoryDetails)
                    {
                        if (tagCategory.Group == SelectedGroupToShareTag)
                        {
                            if (!ParentCategoryToCreateTag.Any(c => c.Key == tagCategory.Name))
                            {
                                if (!string.IsNullOrEmpty(tagCategory.Name))
                                    ParentCategoryToCreateTag.Add(new KeyValuePair<string, string>(tagCategory.Name, tagCategory.Name));
                            }
                        }
                    }
                }
                if (!ParentCategoryToCreateTag.Any(c => c.Key == ""))
                    ParentCategoryToCreateTag.Add(new KeyValuePair<string, string>("", "No Group"));
                // Sorted by display text. For example, with group categories "B", "A", "B", the
                // result is A, B, No Group, and the "No Group" entry sorts among the names by its
                // text.
                ParentCategoryToCreateTag = ParentCategoryToCreateTag.OrderBy(o => o.Value).ToList();

                // The empty-key entry is always in the list at this point, so every read of this
                // property resets SelectedCategoryToCreateTag to "", the "No Group" choice.
                KeyValuePair<string, string> FirstDefaultCategory = ParentCategoryToCreateTag.FirstOrDefault(u => u.Key == "");
                if (!FirstDefaultCategory.Equals(default(KeyValuePair<string, string>)))
                    SelectedCategoryToCreateTag = FirstDefaultCategory.Key;
                else
                    SelectedCategoryToCreateTag = "";
                return ParentCategoryToCreateTag;
            }
        }

        private string _SelectedCategoryToCreateTag;
        public string SelectedCategoryToCreateTag
        {
            get
            {
                return _SelectedCategoryToCreateTag;
            }
            set
            {
                if (value != _SelectedCategoryToCreateTag)
                {
                    _SelectedCategoryToCreateTag = value;
                    NotifyPropertyChanged("SelectedCategoryToCreateTag");
                }
            }
        }

        public int deletethis = 0;
        /// <summary>
        /// Denominator of the progress bar. RefreshProgressBarWithClear resets it to the size of
        /// SendStatusList, and OnCloseMailStatusWindowClick lowers it by one for each successful
        /// entry it removes.
        /// </summary>
        public int totalUploadsCount = 0;

        /// <summary>
        /// The TLS flags are added with OR, so protocols already enabled stay on. The shared
        /// database and helper objects are built before Init wires the commands.
        /// </summary>
        public PowerPointRibbon()
        {
            //https://social.msdn.microsoft.com/Forums/en-US/55f66b60-51d5-4ccd-9871-472e07b854ce/issue-in-calling-amazon-aws-web-service-from-net-application?forum=asmxandxml&prof=required
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            liteDbHelperNew = new LiteDbHelperNew(OfficeConstants.dalretoDatabaseDir);
            commonHelper = new CommonHelper(OfficeConstants.pptDbKey);
            Init();

        }

        /// <summary>
        /// Creates the local files directory, restores the decrypted credentials when the saved
        /// state says logged in, and binds the window commands to their handlers. Any failure is
        /// only logged.
        /// </summary>
        private void Init()
        {
            try
            {
                if (!Directory.Exists(OfficeConstants.dalretoPowerPointFilesDir))
                    Directory.CreateDirectory(OfficeConstants.dalretoPowerPointFilesDir);

                //load encrypted usid and api id to decyrpt and store for use
                if (JalleDex.Properties.Settings.Default.login_status)
                {
                    // this is a fallback mechanism if the program upgrades, there may not be encrypted Usid stored in property, hence cpoying from normal property, later removed the normal property
                    if (Helper.DecryptedApid == "")
                    {
                        // A value that fails to decrypt leaves the decrypted field empty instead
                        // of stopping Init. The same holds for the usid just below.
                        try { Helper.DecryptedApid = Helper.Decrypt(JalleDex.Properties.Settings.Default.apid, Helper.encryptKey); } catch { Helper.DecryptedApid = ""; }
                    }

                    // this is a fallback mechanism if the program upgrades, there may not be encrypted Usid stored in property, hence cpoying from normal property, later removed the normal property
                    if (Helper.DecryptedUsid == "")
                    {
                        try { Helper.DecryptedUsid = Helper.Decrypt(JalleDex.Properties.Settings.Default.usid, Helper.encryptKey); } catch { Helper.DecryptedUsid = ""; }
                    }

                }

                // Starts with an empty status list, so the progress and grid code can count it
                // before any upload has run.
                SendStatusList = new List<NoteToSendInfoBase>();
                RetryCmd = new DelegateCommand(OnRetryClick);
                CloseMailStatusCmd = new DelegateCommand(OnCloseMailStatusWindowClick);
                ClearLogsCmd = new DelegateCommand(ClearLogsClick);
                OKCmd = new DelegateCommand(OKClick);
                CreateNewTagCmd = new DelegateCommand(CreateNewTagClick);
                RetryButtonText = "OK";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Closes the shared status window if one was ever created. It does not touch the lists.
        /// </summary>
        private void OKClick()
        {
            try
            {
                if (mailStatusWindow != null) mailStatusWindow.Close();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Drops entries whose Progress equals the name of UploadStatus value 0 from the in-memory
        /// log, refreshes the grids, then removes the same ids from the log file through ClearLogs.
        /// Entries with any other status stay in both.
        /// </summary>
        private void ClearLogsClick()
        {
            try
            {
                if (AllUploadsList != null && AllUploadsList.Any())
                {
                    List<string> LogsToClear = new List<string>();
                    // The matches are copied into a separate list first, because removing items
                    // from AllUploadsList while enumerating it would throw.
                    List<NoteToSendInfoBase> successUploads = AllUploadsList.Where(sst => sst.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), 0)).ToList();
                    foreach (NoteToSendInfoBase nts in successUploads)
                    {
                        AllUploadsList.Remove(nts);
                        LogsToClear.Add(nts.NoteToSendInfoID);
                    }
                    RefreshMailStatusDatagrid();
                    ClearLogs(LogsToClear);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Validates the comma-separated tag names against known tags, then calls the API with the
        /// whole input string, the selected category and the selected group. On success it
        /// refetches tags so the new ones join TagsDetails.
        /// </summary>
        private void CreateNewTagClick()
        {
            try
            {
                if (string.IsNullOrEmpty(TagNameToCreateTag))
                {
                    MessageBox.Show(OfficeConstants.EmptyHashTagMessage, OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                // For example, "alpha, beta" becomes "alpha" and " beta". Each part is trimmed
                // only for the duplicate check and the message; the API still receives the
                // original string.
                List<string> tagNamesToCreate = TagNameToCreateTag.Split(',').ToList();
                string AlreadyExistdMsg = "";
                foreach (string tagToCreate in tagNamesToCreate)
                {
                    // A tag counts as a duplicate only when name, parent category and group all
                    // match the current selection, so the same name under another category or
                    // group is allowed.
                    if (TagsDetails.FirstOrDefault(tag => tag.Name == tagToCreate.Trim(' ') && tag.ParentCategory == SelectedCategoryToCreateTag && tag.Group == SelectedGroupToShareTag) != null)
                    {
                        AlreadyExistdMsg += "#" + tagToCreate.Trim(' ') + ",";
                    }
                }
                // Any duplicate stops the whole request. For example, existing alpha and beta give
                // "#alpha,#beta already exist." and nothing is sent.
                if (AlreadyExistdMsg != "")
                {
                    AlreadyExistdMsg = AlreadyExistdMsg.TrimEnd(',');
                    AlreadyExistdMsg += " already exist.";
                    MessageBox.Show(AlreadyExistdMsg, OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                PleaseWaitCommonWindow pleaseWaitWindow = new PleaseWaitCommonWindow()
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false
                };
                pleaseWaitWindow.Show();

                ApiCaller apiCaller = new ApiCaller();
                CategoryTagsResponse Response = apiCaller.CategoryTags(TagNameToCreateTag, SelectedCategoryToCreateTag, SelectedGroupToShareTag);
                if (Response.IsSuccess == true)
                {
                    GetTagsData();
                    pleaseWaitWindow.Close();
                    string tagCreatedMessage = "";
                    // With several created tags they are listed as "Tags #a,#b created
                    // successfully"; with one, only TagsInfo[0] is named.
                    if (Response.TagsInfo.Count > 1)
                    {
                        tagCreatedMessage = "Tags ";
                        foreach (KeyValuePair<string, string> tag in Response.TagsInfo)
                            tagCreatedMessage += "#" + tag.Value + ",";
                        tagCreatedMessage = tagCreatedMessage.TrimEnd(',');
                        tagCreatedMessage += " created successfully";
                    }
                    else
                        tagCreatedMessage = "Tag #" + Response.TagsInfo[0].Value + " created successfully";
                    MessageBox.Show(tagCreatedMessage, OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    pleaseWaitWindow.Close();
                    MessageBox.Show(OfficeConstants.HashTagCreationFailedMessage, OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// The parameter arrives as an object, and its text is parsed as a boolean, so "True" or
        /// "False" are expected. Text that does not parse throws, is logged, and leaves the window
        /// open.
        /// </summary>
        private void OnCloseMailStatusWindowClick(object dont_close_window)
        {
            try
            {
                bool dontClose = bool.Parse(dont_close_window.ToString());
                if (SendStatusList != null && SendStatusList.Any())
                {
                    List<NoteToSendInfoBase> successUploads = SendStatusList.Where(sst => sst.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), 0)).ToList();
                    foreach (NoteToSendInfoBase nts in successUploads)
                    {
                        SendStatusList.Remove(nts);
                        // The total shrinks with each removal, so the bar then shows only what is
                        // left. For example, 5 tasks with 3 successes become "0 of 2" at 0
                        // percent.
                        totalUploadsCount--;
                    }
                    RefreshProgressBarWithoutClear();
                    RefreshMailStatusDatagrid();
                }
                if (!dontClose && mailStatusWindow != null) mailStatusWindow.Close();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

        }
        /// <summary>
        /// The button's text picks the action. "OK" closes the status window, and anything else
        /// resends through the last SendToDalretoVM built, which does nothing if none exists yet.
        /// </summary>
        public void OnRetryClick()
        {
            try
            {
                if (RetryButtonText == "OK")
                    mailStatusWindow.Close();
                else
                {
                    if (sendToDalretoVM == null) return;
                    sendToDalretoVM.OnSendClick(true);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Appends the in-memory no-connection failures to the JSON file instead of overwriting it.
        /// Nothing is written when the list is empty.
        /// </summary>
        internal void SaveFailedNotesToDisc()
        {
            try
            {
                if (FailedNoteDueToInternetList == null || FailedNoteDueToInternetList.Count() == 0) return;
                string Dir = OfficeConstants.dalretoPowerPointFilesDir + "\\InternetFailedNotes.txt";

                // The wrapper holds the same list object as FailedNoteDueToInternetList, so the
                // AddRange below also puts the saved entries into that field.
                NoteToSendInfoBaseWrapper failedNote = new NoteToSendInfoBaseWrapper()
                {
                    SavedNoteInfoList = FailedNoteDueToInternetList
                };
                using (SingleGlobalInstance SGI = new SingleGlobalInstance(10000)) //timeout of 10 seconds
                {
                    //add to existing failed note list instead of over-riding it.
                    if (File.Exists(Dir))
                    {
                        NoteToSendInfoBaseWrapper SavedNote = null;
                        // A file that isn't valid JSON for the wrapper is treated as having no
                        // saved entries, and the write below replaces it.
                        try { SavedNote = JsonConvert.DeserializeObject<NoteToSendInfoBaseWrapper>(File.ReadAllText(Dir)); } catch (JsonException) { SavedNote = null; }
                        if (SavedNote != null && SavedNote.SavedNoteInfoList != null && SavedNote.SavedNoteInfoList.Count() > 0)
                            failedNote.SavedNoteInfoList.AddRange(SavedNote.SavedNoteInfoList);
                    }
                    File.WriteAllText(Dir, JsonConvert.SerializeObject(failedNote));
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Merges finished uploads into the log file. Successes and failures for any reason other
        /// than "NoInternet" are kept, while no-connection failures and other states are left out
        /// because they belong to the resend path.
        /// </summary>
        internal void SaveAllUploadsToDisc(object o = null)
        {
            try
            {
                using (SingleGlobalInstance SGI = new SingleGlobalInstance(10000)) //timeout of 10 seconds
                {
                    if (AllUploadsList == null || AllUploadsList.Count == 0) return;
                    string Dir = OfficeConstants.dalretoPowerPointFilesDir + "/all_upload_logs.txt";
                    // Creates an empty file when none exists. Deserializing its empty text yields
                    // null, which the check below turns into an empty list.
                    if (!File.Exists(Dir))
                    {
                        FileStream fs = File.Create(Dir);
                        fs.Close();
                    }
                    string content = File.ReadAllText(Dir);
                    List<NoteToSendInfoBase> AllUploadsListFromFile = JsonConvert.DeserializeObject<List<NoteToSendInfoBase>>(content);
                    if (AllUploadsListFromFile == null)
                        AllUploadsListFromFile = new List<NoteToSendInfoBase>();
                    foreach (NoteToSendInfoBase uploadItem in AllUploadsList)
                    {
                        if ((uploadItem.Progress == ((OfficeConstants.UploadStatus)0).ToString() || //success
                            (uploadItem.Progress == ((OfficeConstants.UploadStatus)2).ToString() && uploadItem.FailureReason != "NoInternet"))) //failed due to any reason other than noInternet
                        {
                            // Matching is by NoteToSendInfoID. An id not yet on file gets a new
                            // object with the listed fields copied over, so later changes to the
                            // in-memory item do not alter the entry written here.
                            NoteToSendInfoBase existingUploadItem = AllUploadsListFromFile.FirstOrDefault(au => au.NoteToSendInfoID == uploadItem.NoteToSendInfoID);
                            if (existingUploadItem != null)
                            {
                                // An entry already on file takes the status and reason of the
                                // in-memory item. No other fields are updated.
                                existingUploadItem.Progress = uploadItem.Progress;
                                existingUploadItem.FailureReason = uploadItem.FailureReason;
                            }
                            else
                            {
                                AllUploadsListFromFile.Add(
                                    new NoteToSendInfoBase
                                    {
                                        NoteToSendInfoID = uploadItem.NoteToSendInfoID,
                                        FileName = uploadItem.FileName,
                                        Progress = uploadItem.Progress,
                                        FileSystemPath = uploadItem.FileSystemPath,
                                        FileAppDataPath = uploadItem.FileAppDataPath,
                                        FailureReason = uploadItem.FailureReason,
                                        TimeStamp = uploadItem.TimeStamp,
                                        ParentNoteId = uploadItem.ParentNoteId,
                                        AttachmentNoteId = uploadItem.AttachmentNoteId,
                                        BatchId = uploadItem.BatchId,
                                        InternalDocId = uploadItem.InternalDocId,
                                        Ticker = uploadItem.Ticker,
                                        TagIds = uploadItem.TagIds,
                                        ShareSettings = uploadItem.ShareSettings,
                                        Category = uploadItem.Category
                                    });
                            }
                        }
                    }
                    File.WriteAllText(Dir, JsonConvert.SerializeObject(AllUploadsListFromFile));
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Reads the saved no-connection failures into FailedNoteDueToInternetList and then deletes
        /// the file. A later save therefore starts a fresh file rather than appending to entries
        /// already loaded.
        /// </summary>
        internal void LoadFailedNotesFromDisc()
        {
            try
            {
                string Dir = OfficeConstants.dalretoPowerPointFilesDir + "\\InternetFailedNotes.txt";
                if (!File.Exists(Dir)) return;
                if (File.Exists(Dir))
                {
                    using (SingleGlobalInstance SGI = new SingleGlobalInstance(10000)) //timeout of 10 seconds
                    {
                        NoteToSendInfoBaseWrapper failedNote = null;
                        try { failedNote = JsonConvert.DeserializeObject<NoteToSendInfoBaseWrapper>(File.ReadAllText(Dir)); } catch (JsonException) { failedNote = null; }
                        if (failedNote != null && failedNote.SavedNoteInfoList != null && failedNote.SavedNoteInfoList.Count() > 0)
                            FailedNoteDueToInternetList = failedNote.SavedNoteInfoList;
                        // The file is deleted even when it could not be parsed or held no entries;
                        // in those cases the list keeps its earlier value.
                        File.Delete(Dir);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Replaces AllUploadsList with the contents of the log file, or with an empty list when
        /// there is no file.
        /// </summary>
        internal void LoadAllSavedUploads()
        {
            try
            {
                using (SingleGlobalInstance SGI = new SingleGlobalInstance(10000)) //timeout of 10 seconds
                {
                    string Dir = OfficeConstants.dalretoPowerPointFilesDir + "/all_upload_logs.txt";
                    if (File.Exists(Dir))
                    {
                        string content = File.ReadAllText(Dir);
                        AllUploadsList = JsonConvert.DeserializeObject<List<NoteToSendInfoBase>>(content);
                        // Arguments are compared in reverse order, so the newest TimeStamp comes
                        // first.
                        AllUploadsList.Sort((ps1, ps2) => DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
                    }
                    else AllUploadsList = new List<NoteToSendInfoBase>();
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Removes the given ids from the log file only. Ids not found are ignored, and the list is
        /// written back even when nothing matched.
        /// </summary>
        public void ClearLogs(List<string> LogsToClear)
        {
            try
            {
                if (LogsToClear == null || !LogsToClear.Any()) return;
                using (SingleGlobalInstance SGI = new SingleGlobalInstance(10000)) //timeout of 10 seconds
                {
                    string Dir = OfficeConstants.dalretoPowerPointFilesDir + "/all_upload_logs.txt";
                    if (File.Exists(Dir))
                    {
                        string content = File.ReadAllText(Dir);
                        // The ids are removed from the file's own list; AllUploadsList was
                        // already cleared by the caller.
                        List<NoteToSendInfoBase> uploadsFromFile = JsonConvert.DeserializeObject<List<NoteToSendInfoBase>>(content);
                        if (uploadsFromFile != null && uploadsFromFile.Any())
                        {
                            foreach (string id in LogsToClear)
                            {
                                var itemToRemove = uploadsFromFile.FirstOrDefault(au => au.NoteToSendInfoID == id);
                                if (itemToRemove != null)
                                    uploadsFromFile.Remove(itemToRemove);
                            }
                        }
                        File.WriteAllText(Dir, JsonConvert.SerializeObject(uploadsFromFile));
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Resends no-connection failures once a connection check passes. Each note gets its own
        /// SendToDalretoVM, and its path goes into entityIdQueue so a later call skips it.
        /// </summary>
        internal void SendFailedNotesFromInternetList(object o)
        {
            Helper.CheckInternetConnection();
            if (Helper.noInternet || FailedNoteDueToInternetList == null || FailedNoteDueToInternetList.Count == 0)
                return;
            if (entityIdQueue == null) entityIdQueue = new List<string>();
            try
            {
                if (FailedNoteDueToInternetList != null && FailedNoteDueToInternetList.Count > 0)
                {
                    // Walks from the end of the list backwards. For example, with three notes,
                    // index 2 is handled first, then 1, then 0.
                    for (int i = FailedNoteDueToInternetList.Count - 1; i >= 0; i--)
                    {
                        var noteToSend = FailedNoteDueToInternetList[i];
                        // Hitting a note that is already queued or already successful returns from
                        // the method, so notes at lower indexes are not reached on this call.
                        if (entityIdQueue.Contains(noteToSend.FileAppDataPath) || noteToSend.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), 0))
                            return;
                        else entityIdQueue.Add(noteToSend.FileAppDataPath);
                        // Each note builds a new view model, and the field keeps the last one
                        // built. OnRetryClick uses that one.
                        sendToDalretoVM = new VM.SendToDalretoVM(this, false, noteToSend);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Office passes the ribbon id, but the same embedded XML is returned for every id.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("JalleDex.PowerPointRibbon.xml");
        }
        /// <summary>
        /// With no control name the whole ribbon is invalidated; otherwise only that control, so
        /// Office calls its callbacks again.
        /// </summary>
        public static void invalidateRibbon(string control = null)
        {
            try
            {
                if (ribbon != null)
                {
                    if (string.IsNullOrEmpty(control))
                        ribbon.Invalidate();
                    else
                        ribbon.InvalidateControl(control);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }
        /// <summary>
        /// Toggles login. When logged in, it logs out and saves the setting; when logged out, it
        /// shows the modal login window. Either way the ribbon is invalidated so labels and images
        /// follow the new state.
        /// </summary>
        public void ShowLoginForm(IRibbonControl control)
        {
            try
            {
                // If the saved state is logged in but the last label given out still mentions
                // login, the ribbon is only refreshed and no logout happens. For example, "Login
                // to Dalreto" lowercased contains "login", while "Logout" does not.
                if (Properties.Settings.Default.login_status && loginLabel.ToLower().Contains("login"))
                {
                    ribbon.Invalidate();
                    return;
                }
                if (JalleDex.Properties.Settings.Default.login_status)
                {
                    Properties.Settings.Default.login_status = false;
                    Helper.LogoutUser();
                    Properties.Settings.Default.Save();
                }
                else
                {
                    LoginWindow lw = new LoginWindow();
                    lw.ShowDialog();
                }
                ribbon.Invalidate();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Brings the shared status window forward, creating it when needed. A null window throws
        /// on the first member access, and the catch block then builds and shows a new one bound to
        /// this instance.
        /// </summary>
        public void OnSyncClick(IRibbonControl control = null)
        {
            try
            {
                if (!mailStatusWindow.IsVisible)
                {
                    mailStatusWindow.Show();
                }
                if (mailStatusWindow.WindowState == WindowState.Minimized)
                {
                    mailStatusWindow.WindowState = WindowState.Normal;
                }

                mailStatusWindow.Activate();
                // Setting Topmost on and then off lifts the window above others without keeping it
                // pinned there.
                mailStatusWindow.Topmost = true;
                mailStatusWindow.Topmost = false;
                mailStatusWindow.Focus();
            }
            catch
            {
                try
                {
                    mailStatusWindow = new MailStatusWindow(this) { DataContext = this };
                    mailStatusWindow.Show();
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Requires a saved file outside Protected View and offers to save unsaved changes. After
        /// saving, it starts a manual send by building a SendToDalretoVM with true.
        /// </summary>
        public void SendManually(IRibbonControl control)
        {
            try
            {
                SaveDocWindow saveDocWindow = null;

                if (string.IsNullOrEmpty(Globals.ThisAddIn.Application.ActivePresentation.Path))
                {
                    System.Windows.MessageBox.Show("Please save the file.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    // Reading the Protected View window can itself throw, so the check sits in its
                    // own try and a failure there lets the send go on.
                    if (Globals.ThisAddIn.Application.ActiveProtectedViewWindow != null)
                    {
                        MessageBox.Show("Document is in Protected Mode. Please enable editing and then try again.", "Protected Mode", System.Windows.MessageBoxButton.OK);
                        return;
                    }
                }catch { }
                if (Globals.ThisAddIn.Application.ActivePresentation.Saved == MsoTriState.msoFalse)
                {
                    saveDocWindow = new SaveDocWindow()
                    {
                        DataContext = this,
                        Topmost = true
                    };
                    saveDocWindow.ShowDialog();
                }
                // The prompt's ProceedWithSave decides whether to go on. When the presentation was
                // already saved no prompt is built, and the send proceeds.
                if (saveDocWindow != null && !saveDocWindow.ProceedWithSave) return;
                try
                {
                    Globals.ThisAddIn.Application.ActivePresentation.Save();
                }
                catch { }
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }

            // Sits outside the try block, so a logged exception above still leads to a send. The
            // early returns inside the try block skip it.
            sendToDalretoVM = new VM.SendToDalretoVM(this, true);
        }
        /// <summary>
        /// Picks each control's image by id, with the login and auto-send images following their
        /// saved flags. Each call returns a new Bitmap, and unknown ids get null.
        /// </summary>
        public Bitmap RibbonImage(IRibbonControl control)
        {
            try
            {
                switch (control.Id)
                {
                    case "LoginButton":
                        if (Properties.Settings.Default.login_status)
                        {
                            return new Bitmap(global::JalleDex.Properties.Resources.logout);
                        }
                        else
                        {
                            return new Bitmap(global::JalleDex.Properties.Resources.login);
                        }
                    case "AutoSendButton":
                        if (Properties.Settings.Default.isAutoSendOn)
                        {
                            return new Bitmap(global::JalleDex.Properties.Resources.AutoSendOn);
                        }
                        else
                        {
                            return new Bitmap(global::JalleDex.Properties.Resources.AutoSendOff);
                        }
                    case "SettingsMenu":
                        return new Bitmap(global::JalleDex.Properties.Resources.settings);
                    case "SendManuallyButton":
                        return new Bitmap(global::JalleDex.Properties.Resources.upload);
                    case "maintenenceButton":
                        return updateButtonImage();
                    case "uploadButton":
                        return new Bitmap(global::JalleDex.Properties.Resources.upload);
                    case "SyncButton":
                        return new Bitmap(global::JalleDex.Properties.Resources.Sync);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Shows or brings forward the settings window. With no window yet, the deliberate
        /// exception sends control to the catch block, which creates one.
        /// </summary>
        public void OnDefaultSettingsClick(IRibbonControl control)
        {
            try
            {
                if (settingsWindow != null && !settingsWindow.IsVisible)
                {
                    settingsWindow.Show();
                }
                if (settingsWindow == null) throw new ArgumentNullException();
                if (settingsWindow.WindowState == WindowState.Minimized)
                {
                    settingsWindow.WindowState = WindowState.Normal;
                }

                settingsWindow.Activate();
                settingsWindow.Topmost = true;
                settingsWindow.Topmost = false;
                settingsWindow.Focus();
            }
            catch
            {
                try
                {
                    settingsWindow = new SettingsWindow(this);
                    settingsWindow.Show();
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Checks for updates in a form shown before the server call. Restart-pending and
        /// logged-out states stop early with a message, and the fetched metadata picks the
        /// control's message selector.
        /// </summary>
        public void UpdateAndMaintenence(IRibbonControl control)
        {
            if (Helper.IsRestartRequired) // plugin updated but not restarted.
            {
                MessageBoxResult mr = System.Windows.MessageBox.Show("Update already downloaded. Application needs to be restarted for changes to take effect.","Update downloaded", MessageBoxButton.OK);
                return;
            }
            if (!Properties.Settings.Default.login_status)
            {
                MessageBoxResult mr = System.Windows.MessageBox.Show("Please login to update plugin.", "Update Plugin", MessageBoxButton.OK);
                return;
            }
            try
            {
                // A status code of -1 clears the shared HTTP client before the fetch.
                if (Helper.testStatusCode == -1) Helper.httpClient = null;
                UpdatesAvailableForm = new UpdatesAvailableForm();
                updatesAvailableWPFUserControl = UpdatesAvailableForm.elementHost1.Child as User_Controls.UpdatesAvailableWPFUserControl;
                UpdatesAvailableForm.Show();
                // Runs between showing the form and the blocking metadata fetch.
                Helper.ProcessUITasks();
                DalretoPowerPointMeta meta = Helper.FetchPowerPointMeta();
                if (meta != null)
                {
                    // Newest version with a restart pending gives selector 6; an older version
                    // gives 7 with the server's message; otherwise 3.
                    if (meta.IsNewestVersion && Helper.IsRestartRequired)//plugin updated but not restarted.
                    {
                        updatesAvailableWPFUserControl.UpdateMsgSelector = 6;
                    }
                    else
                    {
                        if (!meta.IsNewestVersion)
                        {
                            updatesAvailableWPFUserControl.UpdateMsgSelector = 7;
                            updatesAvailableWPFUserControl.UpdateMsg = meta.UpdateMessage;
                            // The flag is set only when it is not already true, since each set
                            // saves settings and invalidates the ribbon, which switches the update
                            // button to its notification image.
                            if(!IsNewVersionAvailable)
                            {
                                Dispatcher.CurrentDispatcher.Invoke(()=> {
                                    IsNewVersionAvailable = true;
                                });
                            }
                        }
                        else
                        {
                            updatesAvailableWPFUserControl.UpdateMsgSelector = 3;
                        }
                    }
                    updatesAvailableWPFUserControl.PowerPointVersion = meta.PowerPointVersion;
                    Helper.ProcessUITasks();
                }
                else
                {
                    // No metadata appends a connection hint to the failure text and shows selector
                    // 5. An exception instead replaces the text with its message.
                    updatesAvailableWPFUserControl.UpdateFailedMsgTextBlock.Text += " Please check your INTERNET connection.";
                    updatesAvailableWPFUserControl.UpdateMsgSelector = 5;
                }
            }
            catch (Exception ex)
            {
                updatesAvailableWPFUserControl.UpdateFailedMsgTextBlock.Text=ex.Message;
                updatesAvailableWPFUserControl.UpdateMsgSelector = 5;
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Asks for confirmation, then runs the plugin download with the force flag while a wait
        /// window is open.
        /// </summary>
        public void ForceUpdatePlugin(IRibbonControl control)
        {
            try
            {
                MessageBoxResult result = System.Windows.MessageBox.Show("Do you want to force update the plugin.", "Force Update", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes) { PleaseWaitCommonWindow pw = new PleaseWaitCommonWindow(); pw.Show(); Helper.DownloadNewPowerPointPlugin("", fromForceUpdate: true); pw.Close(); }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        public void SetProxy(IRibbonControl control)
        {
            try
            {
                ProxyURLForm PRF = new ProxyURLForm() { TopMost = true };
                PRF.ShowDialog();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Runs six server fetches in order on a pool thread. GetCategoryData, GetUserEntityData
        /// and GetUsedTags have no try of their own, so an exception in one skips the later fetches
        /// and the prompt and is only logged here.
        /// </summary>
        public void FetchUserAndTagsBG(IRibbonControl control = null, bool showPrompt = true)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    GetUserData();
                    GetTagsData();
                    GetCategoryData();
                    GetUserEntityData();
                    GetUsedTags();
                    GetNotebookSettings();
                    // Dispatcher.CurrentDispatcher belongs to the calling thread, so this delegate
                    // runs on the pool thread itself.
                    if (showPrompt)
                        Dispatcher.CurrentDispatcher.Invoke(() =>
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
        /// <summary>
        /// Sets the retry label from the current statuses, then refreshes both grids on the status
        /// window's own thread. When no window exists, only the label changes.
        /// </summary>
        public void RefreshMailStatusDatagrid()
        {
            try
            {
                // Status value 2 marks failures: if even one entry in SendStatusList has it, the
                // button reads "Retry".
                RetryButtonText = (SendStatusList != null && SendStatusList.Any(ss => ss.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), 2))) ? "Retry" : "OK";
                if (mailStatusWindow == null) return;

                mailStatusWindow.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (mailStatusWindow != null && mailStatusWindow.mailStatusDataGrid.Items != null)
                        {
                            // Any pending edit is committed first, because refreshing a WPF item
                            // collection during an edit transaction throws.
                            mailStatusWindow.mailStatusDataGrid.CommitEdit();
                            mailStatusWindow.mailStatusDataGrid.Items.Refresh();
                        }
                        if (mailStatusWindow != null && mailStatusWindow.allUploadsDataGrid.Items != null)
                        {
                            mailStatusWindow.allUploadsDataGrid.CommitEdit();
                            mailStatusWindow.allUploadsDataGrid.Items.Refresh();
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                }, System.Windows.Threading.DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #region helpers
        /// <summary>
        /// Matches manifest resource names case-insensitively and returns the first match's text.
        /// It returns null when there is no match or when reading fails.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string[] resourceNames = asm.GetManifestResourceNames();
                for (int i = 0; i < resourceNames.Length; ++i)
                {
                    if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                        {
                            if (resourceReader != null)
                            {
                                return resourceReader.ReadToEnd();
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Splits on every character Windows forbids in file names and rejoins with underscores.
        /// For example, "a/b:c.pptx" becomes "a_b_c.pptx".
        /// </summary>
        public string GetSafeFilename(string filename)
        {
            return string.Join("_", filename.Split(System.IO.Path.GetInvalidFileNameChars()));
        }

        #endregion

        #region getdata from server helpers
        /// <summary>
        /// Rebuilds UserGroupData from the server's user and group maps. The list is replaced only
        /// when the response has a result, so a failed call keeps the previous list.
        /// </summary>
        internal void GetUserData()
        {
            try
            {
                string url = Properties.Settings.Default.user_domain + "/user/get_username_with_group_details/?apikey = " + Helper.DecryptedUsid;
                Dictionary<string, string> myParameters = new Dictionary<string, string>();
                RequestsOld rq = new RequestsOld(url, myParameters, Helper.DecryptedUsid, false);
                JObject recd_json = rq.GetJObject();
                if (recd_json != null && recd_json["result"] != null)
                {
                    JObject recdUserData = (JObject)recd_json["response"]["result"]["user_data"];
                    JObject recdGroupData = (JObject)recd_json["response"]["result"]["group_data"];
                    UserGroupData = new List<string>();
                    foreach (var item in recdUserData)
                    {
                        try
                        {
                            // Each user value is read as at least two parts after the key. An
                            // entry that can't be read this way throws, and only that entry is
                            // skipped.
                            UserGroupData.Add("@" + item.Key + ", " + item.Value[0]?.ToString() + " " + item.Value[1]?.ToString());
                        }
                        catch
                        {

                        }
                    }
                    foreach (var item in recdGroupData)
                    {
                        try
                        {
                            // Group entries carry "(Group)" after the key, so in IsInputDataValid
                            // a group is accepted only as "@key(Group)" or "key(Group)".
                            UserGroupData.Add("@" + item.Key + "(Group), " + item.Value[0]?.ToString());
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Replaces TagsDetails and TagsData from the tag array, and TagCategoryDetails from the
        /// category array, each only when its array is present in the response.
        /// </summary>
        internal void GetTagsData()
        {
            try
            {
                string url = Properties.Settings.Default.user_domain + "/api/get_all_tags/";
                Dictionary<string, string> myParameters = new Dictionary<string, string>();
                RequestsOld rq = new RequestsOld(url, myParameters, Helper.DecryptedUsid, false);
                JObject recd_json = rq.GetJObject(); ;
                if (recd_json != null && recd_json["result"] != null && recd_json["result"]["tags"] != null)
                {
                    JArray recdTagsData = (JArray)recd_json["result"]["tags"];
                    TagsData = new List<string>();
                    TagsDetails = new List<Tag>();                                            // storing tags data result in TagsDetails
                    foreach (var item in recdTagsData)
                    {
                        Tag tag = null;
                        try
                        {
                            // A tag missing any field, or with a non-boolean private flag, throws
                            // here and is left out. ParentCategory is forced to "" when the tag
                            // has no category id.
                            tag = new Tag
                            {
                                Id = item["id"].ToString(),
                                Name = item["name"].ToString(),
                                CategoryId = item["category_id"].ToString(),
                                ParentCategory = string.IsNullOrEmpty(item["category_id"].ToString()) ? "" : item["parent_category"].ToString(),
                                IsPrivate =(bool)item["private"],
                                Group = item["group"].ToString()
                            };
                        }
                        catch (Exception)
                        {
                        }
                        if (tag != null) TagsDetails.Add(tag);
                    }
                    foreach (Tag tag in TagsDetails)
                    {
                        if (!string.IsNullOrEmpty(tag.CategoryId))
                            TagsData.Add("#" + tag.ParentCategory.ToString() + ": " + tag.Name.ToString());
                        else
                            TagsData.Add("#" + tag.Name.ToString());
                    }
                }
                if (recd_json != null && recd_json["result"] != null && recd_json["result"]["categories"] != null)
                {
                    JArray recdCategoryData = (JArray)recd_json["result"]["categories"];
                    TagCategoryDetails = new List<TagCategory>();
                    // Categories have no per-item try, so a malformed entry stops the loop, leaves
                    // the entries read so far in TagCategoryDetails, and is logged by the outer
                    // catch.
                    foreach (var item in recdCategoryData)
                    {
                        TagCategory Category = new TagCategory()
                        {
                            Id = item["id"].ToString(),
                            Name = item["name"].ToString(),
                            Group = item["group"].ToString()
                        };
                        TagCategoryDetails.Add(Category);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        public void SetUserGroupsToShareTag()
        {
        }
        /// <summary>
        /// Puts the uncategorized label at index 0 of the fetched list. An empty or null result
        /// sets CategoryData to null rather than to an empty list.
        /// </summary>
        internal void GetCategoryData()
        {
            List<string> categoryList = new ApiCaller().GetAllNoteTypeForUser();
            if (categoryList != null && categoryList.Any())
            {
                CategoryData = categoryList;
                CategoryData.Insert(0, OfficeConstants.uncategorized);
            }
            else CategoryData = null;
        }
        /// <summary>
        /// Stores the fetched entities in Helper.UserEntityData, or null when the call returns
        /// nothing.
        /// </summary>
        internal void GetUserEntityData()
        {
            List<UserEntity> firstPage = new ApiCaller().FetchUserCompaniesTicker();
            if (firstPage != null && firstPage.Any())
                Helper.UserEntityData = firstPage;
            else Helper.UserEntityData = null;
        }
        /// <summary>
        /// Stores the fetched used-ticker list in Helper.UsedTickers, or null when it is empty.
        /// </summary>
        internal void GetUsedTags()
        {
            List<TickerInfo> firstPage = new ApiCaller().GetAllUsedTags();
            if (firstPage != null && firstPage.Any())
                Helper.UsedTickers = firstPage;
            else Helper.UsedTickers = null;
        }

        /// <summary>
        /// Blocks on the settings request through Result and copies the private-companies flag into
        /// the shared constant. A missing or non-boolean value is logged, and the flag keeps its
        /// earlier value.
        /// </summary>
        internal void GetNotebookSettings()
        {
            try
            {
                var apiCaller = new ApiCaller();
                JObject response = apiCaller.FetchNotebookSettings().Result;
                OfficeCommon.OfficeConstants.show_pvt_companies = bool.Parse(response["result"]["show_pvt_companies"].ToString());
            }
            catch (Exception e)
            {
                Helper.LogExceptionOnSystem(e.ToString());
            }
        }
        internal bool IsInputDataValid(string inputShareSettings)
        {
            try
            {
                List<string> validNames = new List<string>();
                foreach (string item in UserGroupData)
                {
                    // Both the "@key" form and the bare key are allowed. Input parts are not
                    // trimmed, so "ab, ab" fails on " ab".
                    string x = item.Split(',')[0];
                    validNames.Add(x);
                    validNames.Add(x.TrimStart('@'));
                }
                List<string> inputNames = inputShareSettings.Split(',').ToList();
                bool flag = true;
                foreach (string x in inputNames)
                {
                    // Empty parts from a trailing or doubled comma are ignored, so "ab," passes.
                    if (x == "") continue;
                    bool flag2 = false;
                    if (validNames.Contains(x)) { flag2 = true; }
                    flag &= flag2;
                    if (flag == false)
                    {
                        InvalidDataText = "Invalid user to share, Please check and try again";
                        break;
                    }
                }
                if (flag == true) InvalidDataText = "";
                return flag;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // Any exception, including a null UserGroupData, logs and reports the input as
                // valid.
                return true;
            }
        }

        #endregion
        /// <summary>
        /// Always labels the control "AutoSend" and also overwrites loginLabel with that text.
        /// </summary>
        public string AutoSendLabel(IRibbonControl control)
        {
            try
            {
                loginLabel = "AutoSend";
                return loginLabel;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return "Please contact support";
            }
        }

        /// <summary>
        /// Controls using this callback are enabled only while the saved state is logged in.
        /// </summary>
        public bool ButtonEnable(IRibbonControl control)
        {
            if (JalleDex.Properties.Settings.Default.login_status)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the notification image while the saved new-version flag is set, otherwise the
        /// plain update image. It is chosen again after each ribbon invalidation.
        /// </summary>
        private System.Drawing.Bitmap updateButtonImage()
        {
            if (JalleDex.Properties.Settings.Default.isNewVersionAvailable)
            {
                return new System.Drawing.Bitmap(global::JalleDex.Properties.Resources.UpdateNotification);
            }
            else
            {
                return new System.Drawing.Bitmap(global::JalleDex.Properties.Resources.Update);
            }
        }

        /// <summary>
        /// Only the login button gets a tip, worded for the current login state. Every other
        /// control gets null.
        /// </summary>
        public string SupertipCallback(IRibbonControl control)
        {
            try
            {
                switch (control.Id)
                {
                    case "LoginButton":


                        if (Properties.Settings.Default.login_status)
                        {
                            return "Logout from Dalreto Power Point Plug-in.";
                        }
                        else
                        {
                            return "Login to Dalreto Power Point Plug-in.";
                        }

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Returns "Logout" while logged in, else the login text. It records the choice in
        /// loginLabel, which ShowLoginForm reads.
        /// </summary>
        public string LoginLabel(IRibbonControl control)
        {
            try
            {
                if (Properties.Settings.Default.login_status)
                {
                    loginLabel = "Logout";
                    return loginLabel;
                }
                else
                {
                    loginLabel = "Login to Dalreto";
                    return loginLabel;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return "Please contact support";
            }
        }

        /// <summary>
        /// Recounts successes against the current totalUploadsCount without resetting it. For
        /// example, 3 of 4 gives 75 percent and "3 of 4 Tasks have completed successfully".
        /// </summary>
        internal void RefreshProgressBarWithoutClear()
        {
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                int c = SendStatusList.Count(nts => nts.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), 0));
                ProgressPercent = totalUploadsCount > 0 ? ((float)c / totalUploadsCount) * 100 : 0;
                ProgressText = c + " of " + totalUploadsCount + " Tasks have completed successfully";
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
        /// <summary>
        /// Resets the total to the current size of SendStatusList before computing, so each new
        /// batch starts from its own count.
        /// </summary>
        public void RefreshProgressBarWithClear()
        {
            try
            {
                totalUploadsCount = SendStatusList.Count();
                int c = SendStatusList.Count(nts => nts.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), 0));
                // With an empty list the percent is left at its earlier value, while the text
                // still reads "0 of 0".
                if (totalUploadsCount > 0) ProgressPercent = ((float)c / totalUploadsCount) * 100;
                ProgressText = c + " of " + totalUploadsCount + " Tasks have completed successfully";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Resets the group choices and the tag name first, so each new window opens on the "Only
        /// me" group and an empty name.
        /// </summary>
        public void OnCreateTagClick(IRibbonControl ribbonControl)
        {
            try
            {
                InitialiseTagCreationWindow();
                tagCreationWindow = new TagCreationWindow() { DataContext = this };
                tagCreationWindow.Show();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Builds the group choices from the distinct groups in TagCategoryDetails, showing the
        /// empty group as "Only me" and always including it.
        /// </summary>
        public void InitialiseTagCreationWindow()
        {
            UserGroupsToShareTag = new List<KeyValuePair<string, string>>();
            if (TagCategoryDetails != null)
            {
                foreach (TagCategory tagCategory in TagCategoryDetails)
                {
                    if (!UserGroupsToShareTag.Any(c => c.Key == tagCategory.Group))
                    {
                        if (string.IsNullOrEmpty(tagCategory.Group))
                            UserGroupsToShareTag.Add(new KeyValuePair<string, string>("", "Only me"));
                        else
                            UserGroupsToShareTag.Add(new KeyValuePair<string, string>(tagCategory.Group, tagCategory.Group));
                    }
                }
            }
            if (!UserGroupsToShareTag.Any(c => c.Key == ""))
                UserGroupsToShareTag.Add(new KeyValuePair<string, string>("", "Only me"));
            // Sorted by display text. For example, groups "Team", "" and "Board" give Board, Only
            // me, Team; the empty key is then selected, which also rebuilds the category list.
            UserGroupsToShareTag = UserGroupsToShareTag.OrderBy(o => o.Value).ToList();

            KeyValuePair<string, string> FirstDefaultUserGroup = UserGroupsToShareTag.FirstOrDefault(u => u.Key == "");
            if (!FirstDefaultUserGroup.Equals(default(KeyValuePair<string, string>)))
                SelectedGroupToShareTag = FirstDefaultUserGroup.Key;
            else
                SelectedGroupToShareTag = "";
            TagNameToCreateTag = "";
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the named property when anyone is subscribed; the property
        /// setters call it only when their value actually changes.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
