/*
 * Main-window view model. It keeps login state and default upload values in application settings,
 * wires the logout, update, tag-sync and tag-creation commands, and owns the file-uploader and
 * upload-status child view models, which each receive this instance. The update path starts with
 * CheckForUpdatesBG, which sets IsNewVersionAvailable. Update then opens a dialog bound to this
 * object, and DownloadUpdate queues UpdateBG on the thread pool. UpdateBG replaces files while
 * keeping _old copies for rollback, and sends its UI work back through the dispatcher. Tag
 * creation goes from CreateTags through InitialiseTagCreationWindow to CreateNewTagClick, which
 * checks for duplicates against the static tag lists on FileUploaderVM. Logout and session loss
 * both end in ShowLoginControl.
 */
using OfficeCommon;
using OfficeCommon.Models;
using OfficeCommon.Windows;
using PriteTec.Helpers;
using PriteTec.Models;
using PriteTec.Properties;
using PriteTec.Views;
using PriteTec.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows;

namespace PriteTec.ViewModels
{
    /// <summary>
    /// Settings-backed properties write through to Settings.Default and call Save, so their values
    /// persist across restarts. The other properties live only in the fields below.
    /// </summary>
    public class MainVM : BaseViewModel
    {
        private LoginVM _loginVM;
        private bool _IsUpdating;
        private string _UpdateInformation;
        private string _TagNameToCreateTag;
        /// <summary>
        /// Key is the group value sent to the tag API and Value is the label shown in the list. The
        /// empty key stands for the private "Only me" choice.
        /// </summary>
        private List<KeyValuePair<string, string>> _UserGroupsToShareTag;
        /// <summary>
        /// Starts as null. Until InitialiseTagCreationWindow runs, ParentCategoryToCreateTag
        /// therefore matches only categories whose Group is null.
        /// </summary>
        private string _SelectedGroupToShareTag = null;
        /// <summary>
        /// Category chosen for new tags. The ParentCategoryToCreateTag getter overwrites it every
        /// time that list is read.
        /// </summary>
        private string _SelectedCategoryToCreateTag;



        #region Public properties
        /// <summary>
        /// Assigned through SetControl.
        /// </summary>
        public PrimaryWindow PrimaryWindowControl;

        public LoginVM loginVM
        {
            get { return _loginVM; }
            set
            {
                if (value != _loginVM)
                {
                    _loginVM = value;
                    NotifyPropertyChanged("loginVM");
                }
            }
        }

        /// <summary>
        /// Shown in upper case, but stored exactly as entered.
        /// </summary>
        public string UserName
        {
            get
            {
                return Settings.Default.UserName.ToString().ToUpper();
            }
            // Saves and notifies on every assignment, even when the value is unchanged.
            set
            {
                Settings.Default.UserName = value;
                Settings.Default.Save();
                NotifyPropertyChanged("UserName");
            }
        }

        /// <summary>
        /// Login flag persisted in settings, so it survives an application restart.
        /// </summary>
        public bool IsUserLoggedIn
        {
            get
            {
                return Settings.Default.LoginStatus;
            }
            set
            {
                if (value != Settings.Default.LoginStatus)
                {
                    Settings.Default.LoginStatus = value;
                    Settings.Default.Save();
                    NotifyPropertyChanged("IsUserLoggedIn");
                }

                // Runs on every assignment, not only on a change. The primary window is widened to
                // 1100 when logged in and narrowed to 400 otherwise. Any exception from the resize
                // is ignored.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        ((PriteTec.App)System.Windows.Application.Current).primaryWindow.Width = value ? 1100 : 400;
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// True while UpdateBG is downloading. CancelUpdate, DownloadUpdate and Update read it to
        /// block a second download or closing the dialog mid-download.
        /// </summary>
        public bool IsUpdating
        {
            get
            {
                return _IsUpdating;
            }
            set
            {
                if (value != _IsUpdating)
                {
                    _IsUpdating = value;
                    NotifyPropertyChanged("IsUpdating");
                }
            }
        }

        public bool IsNewVersionAvailable
        {
            get
            {
                return Settings.Default.isNewVersionAvailable;
            }
            // Also raises UpdateButtonImage, so the update button swaps to the notifying image as
            // soon as CheckForUpdatesBG finds a newer version.
            set
            {
                Settings.Default.isNewVersionAvailable = value;
                Settings.Default.Save();
                NotifyPropertyChanged("IsNewVersionAvailable");
                NotifyPropertyChanged("UpdateButtonImage");

            }
        }
        /// <summary>
        /// Pack URI into this assembly's resources, chosen by IsNewVersionAvailable.
        /// </summary>
        public string UpdateButtonImage
        {
            get
            {
                if (IsNewVersionAvailable)
                    return "/PriteTec;component/Resources/UpdateWithNotify.png";
                else
                    return "/PriteTec;component/Resources/UpdateWithoutNotify.png";


            }
        }


        public string SyncButtonImage
        {
            get
            {

                return "/PriteTec;component/Resources/Sync.png";


            }
        }
        public string TagButtonImage
        {
            get
            {

                return "/PriteTec;component/Resources/tag.png";


            }
        }
        /// <summary>
        /// Holds the id string produced by ConvertHashTagsToHashTagIds in SaveDefaultUploadInfo,
        /// not the tag names.
        /// </summary>
        public string DefaultTagIds
        {
            get
            {

                return Settings.Default.DefaultUploadTagIds;


            }
            set
            {
                if (value != Settings.Default.DefaultUploadTagIds)
                {
                    Settings.Default.DefaultUploadTagIds = value;
                    Settings.Default.Save();
                    NotifyPropertyChanged("DefaultTagIds");
                }
            }


        }


        /// <summary>
        /// Written by SaveDefaultUploadInfo, which clears it to empty when defaults are not being
        /// kept.
        /// </summary>
        public string DefaultShareSettings
        {
            get
            {

                return Settings.Default.DefaultUploadShareSetting;


            }
            set
            {
                if (value != Settings.Default.DefaultUploadShareSetting)
                {
                    Settings.Default.DefaultUploadShareSetting = value;
                    Settings.Default.Save();
                    NotifyPropertyChanged("DefaultShareSettings");
                }
            }


        }

        public string DefaultTickers
        {
            get
            {

                return Settings.Default.DefaultUploadTicker;


            }
            set
            {
                if (value != Settings.Default.DefaultUploadTicker)
                {
                    Settings.Default.DefaultUploadTicker = value;
                    Settings.Default.Save();
                    NotifyPropertyChanged("DefaultTickers");
                }
            }


        }


        /// <summary>
        /// Text shown in the update dialog. FetchHelperMeta sets it, possibly on a thread-pool
        /// thread when called from CheckForUpdatesBG.
        /// </summary>
        public string UpdateInformation
        {
            get
            {
                return _UpdateInformation;
            }
            set
            {
                if (value != _UpdateInformation)
                {
                    _UpdateInformation = value;
                    NotifyPropertyChanged("UpdateInformation");
                }
            }
        }

        public List<string> TickerList { get; set; }

        public string TagNameToCreateTag
        {
            get
            {
                return _TagNameToCreateTag;
            }
            // The change check compares the raw input with the stored value. The stored value is
            // whatever GetValidHashTagName makes of the input, so it may differ from what was
            // typed.
            set
            {
                if (value != _TagNameToCreateTag)
                {
                    _TagNameToCreateTag = commonHelper.GetValidHashTagName(value);
                    NotifyPropertyChanged("TagNameToCreateTag");
                }
            }
        }

        public List<KeyValuePair<string, string>> UserGroupsToShareTag
        {
            get
            {
                return _UserGroupsToShareTag;
            }
            set
            {
                if (value != _UserGroupsToShareTag)
                {
                    _UserGroupsToShareTag = value;
                    NotifyPropertyChanged("UserGroupsToShareTag");
                }
            }
        }

        public string SelectedGroupToShareTag
        {
            get
            {
                return _SelectedGroupToShareTag;
            }
            // Raising ParentCategoryToCreateTag makes the bound category list call its getter
            // again. That rebuilds the list for the new group and resets the selected category to
            // "".
            set
            {
                if (value != _SelectedGroupToShareTag)
                {
                    _SelectedGroupToShareTag = value;
                    NotifyPropertyChanged("SelectedGroupToShareTag");
                    NotifyPropertyChanged("ParentCategoryToCreateTag");
                    NotifyPropertyChanged("SelectedCategoryToCreateTag");
                }
            }
        }

        /// <summary>
        /// Built fresh on each read from the static FileUploaderVM.TagCategoryDetails. It keeps the
        /// distinct non-empty category names of the selected group. For example, group "Team" with
        /// categories Zeta, Alpha, Alpha gives Alpha, No Group, Zeta after sorting by label.
        /// </summary>
        public List<KeyValuePair<string, string>> ParentCategoryToCreateTag
        {
            get
            {

                List<KeyValuePair<string, string>> returnVal = new List<KeyValuePair<string, string>>();
                if (FileUploaderVM.TagCategoryDetails != null)
                {
                    foreach (var category in FileUploaderVM.TagCategoryDetails)
                    {
                        if (category.Group == SelectedGroupToShareTag)
                        {
                            // Skips a name that is already in the list, since the same category
                            // can occur more than once in the details.
                            if (!returnVal.Any(c => c.Key == category.Name))
                            {
                                if (!string.IsNullOrEmpty(category.Name))
                                    returnVal.Add(new KeyValuePair<string, string>(category.Name, category.Name));

                            }
                        }

                    }

                }

                // The empty "No Group" entry is always present, so a category can be chosen even
                // when the group has none.
                if (!returnVal.Any(c => c.Key == ""))
                    returnVal.Add(new KeyValuePair<string, string>("", "No Group"));
                returnVal = returnVal.OrderBy(o => o.Value).ToList();
                var valueToSelect = returnVal.FirstOrDefault(u => u.Key == "");
                // A side effect of reading the getter: the selection returns to the empty "No
                // Group" key every time the list is rebound. The default fallback also yields "",
                // so the result is the same either way.
                SelectedCategoryToCreateTag = valueToSelect.Equals(default(KeyValuePair<string, string>)) ? "" : valueToSelect.Key;

                var returnList = returnVal;
                return returnList;



            }
        }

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

        /// <summary>
        /// Each command is created in InitData and calls the private handler of the same purpose.
        /// </summary>
        public System.Windows.Input.ICommand LogOutCmd { get; set; }
        public System.Windows.Input.ICommand UpdateCmd { get; set; }
        public System.Windows.Input.ICommand SyncTagsCmd { get; set; }
        public System.Windows.Input.ICommand CreateTagsCmd { get; set; }

        public System.Windows.Input.ICommand CreateNewTagCmd { get; set; }

        public System.Windows.Input.ICommand DownloadUpdateCmd { get; set; }

        public System.Windows.Input.ICommand CancelUpdateCmd { get; set; }

        public FileUploaderVM FileUploaderViewModel { get; set; }

        public UploadStatusVM UploadStatusViewModel { get; set; }
        #endregion

        #region Protected and Private properties

        /// <summary>
        /// Set to true only in UpdateBG, just before the uploads are saved and the application
        /// restarts.
        /// </summary>
        public bool isClosingForRestart = false;
        /// <summary>
        /// Shared by every step of UpdateBG to carry a failure forward. It is reset to false once
        /// the failure has been reported.
        /// </summary>
        public bool ErrorDuringUpdate = false;
        /// <summary>
        /// Created by Update. It is closed by CancelUpdate or after a successful download.
        /// </summary>
        UpdateInfoWindow updateInfoWindow;

        #endregion
        public DalretoHelperMeta dalretoHelperMeta;

        public OfficeCommon.Misc.LiteDbHelperNew liteDbHelper;
        public TagCreationWindow tagCreationWindow;

        public CommonHelper commonHelper;

        public MainVM()
        {
            // Created before InitData runs, so TagNameToCreateTag can use it from the first
            // assignment.
            commonHelper = new CommonHelper(OfficeConstants.uploaderDbKey);

            InitData();

        }

        #region public methods


        /// <summary>
        /// If any step throws, the exception is logged and the later steps are skipped. For
        /// example, a failing database helper leaves both child view models null.
        /// </summary>
        private void InitData()
        {
            try
            {

                LogOutCmd = new OfficeCommon.Misc.DelegateCommand(LogOut);
                UpdateCmd = new OfficeCommon.Misc.DelegateCommand(Update);
                SyncTagsCmd = new OfficeCommon.Misc.DelegateCommand(SyncTags);
                CreateTagsCmd = new OfficeCommon.Misc.DelegateCommand(CreateTags);
                CreateNewTagCmd = new OfficeCommon.Misc.DelegateCommand(CreateNewTagClick);
                DownloadUpdateCmd = new OfficeCommon.Misc.DelegateCommand(DownloadUpdate);
                CancelUpdateCmd = new OfficeCommon.Misc.DelegateCommand(CancelUpdate);
                liteDbHelper = new OfficeCommon.Misc.LiteDbHelperNew(OfficeConstants.dalretoDatabaseDir);



                isClosingForRestart = false;
                // The child view models receive this instance and are created only after the
                // commands and the database helper exist.
                FileUploaderViewModel = new FileUploaderVM(this);
                UploadStatusViewModel = new UploadStatusVM(this);
                // Subscribes to a static event, so this instance reacts to an invalid session from
                // any request object.
                RequestsOld.SessionInvalidated += OnSessionInvalidated;


            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Syncs new groups and tags to DB ,as well as updates the dropdown
        /// </summary>
        private void SyncTags()
        {
            // Delegates to the uploader view model. The null argument and the true flag are passed
            // through unchanged.
            FileUploaderViewModel.FetchUserAndTagsBG(null, true);
        }

        private void CreateTags()
        {
            try
            {
                // Fills the group list and the selection before the window is created, so its
                // bindings see filled data when it first appears.
                InitialiseTagCreationWindow();

                // The window binds to this view model directly. It shares the tag-creation
                // properties and CreateNewTagCmd.
                tagCreationWindow = new TagCreationWindow() { DataContext = this };
                tagCreationWindow.Show();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void CreateNewTagClick()
        {
            try
            {
                // Input is already cleaned by the TagNameToCreateTag setter. An empty result stops
                // here with a message.
                if (string.IsNullOrEmpty(TagNameToCreateTag))
                {
                    MessageBox.Show(OfficeConstants.EmptyHashTagMessage, OfficeConstants.TagCreationMessageBoxTitle,
                MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                // Several tags can be given in one entry, separated by commas. Each part is
                // trimmed of spaces only before it is compared.
                var tagList = TagNameToCreateTag.Split(',').ToList();
                string tagNotCreatedMessage = "";
                foreach (var tagToCreate in tagList)
                {
                    // A tag counts as existing only if its name, parent category and group all
                    // match the current selection. The same name under another category or group
                    // is allowed.
                    if (FileUploaderVM.TagsDetails.FirstOrDefault(tag => (tag.Name == tagToCreate.Trim(' '))
                    && (tag.ParentCategory == SelectedCategoryToCreateTag)
                    && (tag.Group == SelectedGroupToShareTag)) != null)
                    {
                        // Example: for "alpha, beta", where both already exist, the message
                        // becomes "#alpha,#beta already exist." after the trailing comma is
                        // trimmed.
                        tagNotCreatedMessage = tagNotCreatedMessage + "#" + tagToCreate.Trim(' ') + ",";
                    }
                }
                // If even one tag exists, none are created, and the API is not called.
                if (tagNotCreatedMessage != "")
                {
                    tagNotCreatedMessage = tagNotCreatedMessage.TrimEnd(',');
                    tagNotCreatedMessage += " already exist.";
                    MessageBox.Show(tagNotCreatedMessage, OfficeConstants.TagCreationMessageBoxTitle,
               MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                // Shown without a taskbar entry while the synchronous API call blocks this thread.
                // It is closed on both the success and the failure branch.
                PleaseWaitCommonWindow pleaseWaitWindow = new PleaseWaitCommonWindow() { WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = false };
                pleaseWaitWindow.Show();


                ApiCaller apiCaller = new ApiCaller(null);

                // The whole comma-separated string is sent in one call, not one call per tag.
                var tagCreationResponse = apiCaller.CategoryTags(TagNameToCreateTag, SelectedCategoryToCreateTag, SelectedGroupToShareTag);

                if (tagCreationResponse.IsSuccess)
                {


                    // Reloads tag data before the message is shown, so the new tags are in the
                    // lists once the user dismisses it.
                    FileUploaderViewModel.GetTagsData();

                    pleaseWaitWindow.Close();
                    tagNotCreatedMessage = "";
                    // Example: two created tags give "Tags #a,#b created successfully", and a
                    // single tag gives "Tag #a created successfully". The names come from the
                    // response values, not from the input.
                    if (tagCreationResponse.TagsInfo.Count > 1)
                    {

                        tagNotCreatedMessage = "Tags ";

                        foreach (var tagInfo in tagCreationResponse.TagsInfo)
                            tagNotCreatedMessage = tagNotCreatedMessage + "#" + tagInfo.Value + ",";
                        tagNotCreatedMessage = tagNotCreatedMessage.TrimEnd(',');
                        tagNotCreatedMessage += " created successfully";
                    }
                    else
                        tagNotCreatedMessage = "Tag #" + tagCreationResponse.TagsInfo[0].Value + " created successfully";
                    MessageBox.Show(tagNotCreatedMessage, OfficeConstants.TagCreationMessageBoxTitle,
               MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                }
                else
                {
                    pleaseWaitWindow.Close();

                    MessageBox.Show(OfficeConstants.HashTagCreationFailedMessage, OfficeConstants.TagCreationMessageBoxTitle,
               MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }






            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

        }

        /// <summary>
        /// Builds the group list from the static FileUploaderVM.TagCategoryDetails. It selects the
        /// "Only me" entry and clears the tag name.
        /// </summary>
        public void InitialiseTagCreationWindow()
        {
            UserGroupsToShareTag = new List<KeyValuePair<string, string>>();
            if (FileUploaderVM.TagCategoryDetails != null)
            {
                foreach (var category in FileUploaderVM.TagCategoryDetails)
                {
                    // Keeps one entry per distinct group. An empty group is shown as "Only me".
                    if (!UserGroupsToShareTag.Any(c => c.Key == category.Group))
                    {
                        if (string.IsNullOrEmpty(category.Group))
                            UserGroupsToShareTag.Add(new KeyValuePair<string, string>("", "Only me"));
                        else
                            UserGroupsToShareTag.Add(new KeyValuePair<string, string>(category.Group, category.Group));
                    }
                }
            }

            // "Only me" is always present, so private tags can be created even with no category
            // data.
            if (!UserGroupsToShareTag.Any(c => c.Key == ""))
                UserGroupsToShareTag.Add(new KeyValuePair<string, string>("", "Only me"));
            // Sorting assigns a new list, which raises the change notification for the filled
            // list. The earlier Add calls went to the old list without notifying.
            UserGroupsToShareTag = UserGroupsToShareTag.OrderBy(o => o.Value).ToList();
            var valueToSelect = UserGroupsToShareTag.FirstOrDefault(u => u.Key == "");
            // Example: groups "", Sales and Ops sort to Only me, Ops, Sales, and "" is selected.
            // This setter also refreshes the category list through notification.
            SelectedGroupToShareTag = valueToSelect.Equals(default(KeyValuePair<string, string>)) ? "" : valueToSelect.Key;
            TagNameToCreateTag = "";
        }

        /// <summary>
        /// The order matters here. Tags are loaded first, then earlier uploads are processed
        /// against the current upload list. After that the data grid is refreshed on its own
        /// dispatcher, and finally the revision timer is set.
        /// </summary>
        public void MakeChildVmDbCalls()
        {
            FileUploaderViewModel.GetTagsData();
            FileUploaderViewModel.ProcessPreviousUploadedNotes(FileUploaderViewModel.FilesToUploadList);
            FileUploaderViewModel.fileUploaderViewControl.Dispatcher.Invoke(() =>
            {
                FileUploaderViewModel.fileUploaderViewControl.RefreshDataGridBindings();
            });
            // The timer is set only when an interval is configured in settings.
            if (!string.IsNullOrEmpty(Settings.Default.uploadRevisionInterval))
                FileUploaderViewModel.SetUploadRevisionTimer(Settings.Default.uploadRevisionInterval);

        }

        /// <summary>
        /// Does nothing while a download runs, so the dialog stays open until UpdateBG closes it or
        /// reports a failure.
        /// </summary>
        private void CancelUpdate()
        {
            if (IsUpdating)
                return;

            updateInfoWindow.Close();
        }

        /// <summary>
        /// Runs the download on a thread-pool thread so the dialog stays responsive. The string is
        /// only the state object passed to UpdateBG.
        /// </summary>
        private void DownloadUpdate()
        {
            if (IsUpdating)
            {
                MessageBox.Show("Already downloading Update. Please wait.");
            }
            else
                System.Threading.ThreadPool.QueueUserWorkItem(UpdateBG, "UpdateBG");
        }

        /// <summary>
        /// Opens the update dialog only when a newer version was detected, no download is running,
        /// and no upload is in progress. ShowDialog blocks until the dialog closes.
        /// </summary>
        private void Update()
        {
            if (!IsNewVersionAvailable)
            {
                MessageBox.Show("You already have the latest update. Please restart the application for changes to reflect.", "No Update Available"
                    , MessageBoxButton.OK);
            }
            else
            {
                if (IsUpdating)
                    return;
                if (FileUploaderViewModel != null && FileUploaderViewModel.IsUploading)
                {
                    MessageBox.Show("Please wait till the current files get Uploaded.", " Dalreto",
                        MessageBoxButton.OK, MessageBoxImage.Information);

                }
                else
                {
                    updateInfoWindow = new PriteTec.Windows.UpdateInfoWindow() { DataContext = this };
                    updateInfoWindow.ShowDialog();
                }
            }

        }

        /// <summary>
        /// Runs on a thread-pool thread. It downloads a manifest of file names and then each listed
        /// file into the installer directory. Every existing file is renamed to "_old" first, so it
        /// can be restored. UI state changes and messages go through the dispatcher.
        /// </summary>
        private void UpdateBG(object state)
        {
            #region Download Updates
            try
            {


                // IsUpdating is raised on the UI thread so bound controls update and the commands
                // see the download as running.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    IsUpdating = true;
                });
                byte[] file = null;
                using (WebClient myWebClient = new WebClient())
                {


                    // Manual mode builds a proxy from the stored address, port and decrypted
                    // password. A non-numeric port makes int.Parse throw into the outer catch.
                    // Otherwise Proxy is null, so no proxy is used.
                    if (Settings.Default.IsManualProxyMode)
                    {

                        myWebClient.Proxy = (new WebProxy(Settings.Default.ProxyIP, int.Parse(Settings.Default.ProxyPort))
                        {
                            Credentials = new NetworkCredential(Settings.Default.ProxyUsername.Trim(), Helper.Decrypt(Settings.Default.ProxyPassword, Helper.encryptKey))
                        });

                    }
                    else
                        myWebClient.Proxy = null;


                    string installerDirectory = OfficeConstants.priteTecFilesDir;
                    string fileName = string.Empty;
                    string fileNameWithoutExtension = string.Empty;
                    string fileExtWithDot = string.Empty;


                    // Example: this name splits into "CompanionFilesToDownload" and ".txt", giving
                    // the path installerDirectory\CompanionFilesToDownload plus ".txt".
                    String fileToDownload = "CompanionFilesToDownload.txt";
                    fileNameWithoutExtension = fileToDownload.Split('.')[0];
                    fileExtWithDot = "." + fileToDownload.Split('.')[1];
                    fileName = installerDirectory + "\\" + fileNameWithoutExtension;
                    //overwrite the file if already exists
                    try
                    {
                        // Removes a stale backup, then moves the current manifest to the "_old"
                        // name. Failures here are ignored.
                        if (System.IO.File.Exists(fileName + "_old" + fileExtWithDot))
                            System.IO.File.Delete(fileName + "_old" + fileExtWithDot);

                        if (System.IO.File.Exists(fileName + fileExtWithDot))
                            System.IO.File.Move(fileName + fileExtWithDot, fileName + "_old" + fileExtWithDot);


                    }
                    catch
                    {
                    }

                    try
                    {
                        // On a failed download, file stays null and the error flag is set. The
                        // write below then throws and takes the restore path.
                        file = myWebClient.DownloadData("https://updates.example/CompanionFilesToDownload.txt");
                    }
                    catch (Exception ex)
                    {
                        ErrorDuringUpdate = true;
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }

                    try
                    {

                        // FileMode.Create replaces any file with this name.
                        using (System.IO.FileStream fileStream2 = new System.IO.FileStream(fileName + fileExtWithDot, System.IO.FileMode.Create))
                        {
                            fileStream2.Write(file, 0, file.Length);
                            fileStream2.Close();
                            file = null;
                        }
                    }
                    catch
                    {
                        // Deletes a partial new manifest and puts the "_old" copy back under its
                        // original name.
                        if (System.IO.File.Exists(fileName + fileExtWithDot))
                            System.IO.File.Delete(fileName + fileExtWithDot);
                        if (System.IO.File.Exists(fileName + "_old" + fileExtWithDot))
                            System.IO.File.Move(fileName + "_old" + fileExtWithDot, fileName + fileExtWithDot);
                        ErrorDuringUpdate = true;

                    }

                    string[] fileNamesToDownload = null;
                    // The manifest is read only if both its download and its write succeeded.
                    // Otherwise the list stays empty and the loop is skipped.
                    if (!ErrorDuringUpdate)
                        fileNamesToDownload = System.IO.File.ReadAllLines(fileName + fileExtWithDot);

                    if (fileNamesToDownload == null)
                        fileNamesToDownload = new string[0];

                    List<string> updatedFilesList = new List<string>();

                    foreach (string fileNameWithDot in fileNamesToDownload)
                    {
                        // Each line is one file name, optionally in double quotes. Example:
                        // "\"Lib.dll\"" becomes Lib.dll, then "Lib" and ".dll", giving the path
                        // installerDirectory\Lib. A line without a dot makes Substring throw into
                        // the outer catch.
                        var fileNameWithDotTrimmed = fileNameWithDot.Trim('"');
                        fileNameWithoutExtension = fileNameWithDotTrimmed.Substring(0, fileNameWithDotTrimmed.LastIndexOf('.'));
                        fileExtWithDot = fileNameWithDotTrimmed.Substring(fileNameWithDotTrimmed.LastIndexOf('.'));
                        fileName = installerDirectory + "\\" + fileNameWithoutExtension;

                        //overwrite the file if already exists
                        try
                        {
                            if (System.IO.File.Exists(fileName + "_old" + fileExtWithDot))
                                System.IO.File.Delete(fileName + "_old" + fileExtWithDot);

                            // Only files that existed are recorded in updatedFilesList. That list
                            // is what a later failure rolls back.
                            if (System.IO.File.Exists(fileName + fileExtWithDot))
                            {
                                System.IO.File.Move(fileName + fileExtWithDot, fileName + "_old" + fileExtWithDot);
                                updatedFilesList.Add(fileNameWithoutExtension + "_old" + fileExtWithDot);

                            }

                        }
                        catch
                        {
                        }

                        try
                        {
                            // Each file is fetched from the same base address as the manifest. A
                            // failure leaves file null, so the write below throws and rollback
                            // starts.
                            file = myWebClient.DownloadData("https://updates.example/" + fileNameWithDotTrimmed);
                        }
                        catch (Exception ex)
                        {
                            Helper.LogExceptionOnSystem(ex.ToString());
                            ErrorDuringUpdate = true;
                        }

                        try
                        {

                            using (System.IO.FileStream fileStream2 = new System.IO.FileStream(fileName + fileExtWithDot, System.IO.FileMode.Create))
                            {
                                fileStream2.Write(file, 0, file.Length);
                                fileStream2.Close();
                                file = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rollback covers every file moved so far in this run, including the
                            // current one. Files written earlier in the run are replaced by their
                            // old copies.
                            foreach (string updatedFile in updatedFilesList)
                            {
                                fileNameWithoutExtension = updatedFile.Substring(0, updatedFile.LastIndexOf('.'));
                                fileExtWithDot = updatedFile.Substring(updatedFile.LastIndexOf('.'));
                                fileName = installerDirectory + "\\" + fileNameWithoutExtension;
                                // Removes the four-character "_old" suffix. Example: "Lib_old"
                                // plus ".dll" restores installerDirectory\Lib.dll from
                                // installerDirectory\Lib_old.dll.
                                string fileNameToRestore = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - 4);

                                string fileNameToRestoreWithPath = installerDirectory + "\\" + fileNameToRestore;
                                if (System.IO.File.Exists(fileNameToRestoreWithPath + fileExtWithDot))
                                    System.IO.File.Delete(fileNameToRestoreWithPath + fileExtWithDot);
                                if (System.IO.File.Exists(fileName + fileExtWithDot))
                                    System.IO.File.Move(fileName + fileExtWithDot, fileNameToRestoreWithPath + fileExtWithDot);
                            }

                            ErrorDuringUpdate = true;
                            Helper.LogExceptionOnSystem(ex.ToString());
                            // The first failed write stops the loop, so no further files are
                            // touched.
                            break;
                        }
                    }

                    // The outcome is handled on the UI thread, because it changes bound properties
                    // and shows message boxes.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {


                        #region Restart App for Updates to Reflect

                        try
                        {
                            // On failure, the flag is reset and IsUpdating is cleared, so the user
                            // can retry from the still-open dialog.
                            if (ErrorDuringUpdate)
                            {
                                MessageBox.Show("Update failed due to an error. Please try again."
                        , "Update Failed");
                                ErrorDuringUpdate = false;
                                IsUpdating = false;
                                return;
                            }

                            IsUpdating = false;
                            // Clearing this also switches the update button back to the image
                            // without the notification.
                            IsNewVersionAvailable = false;
                            if (updateInfoWindow != null)
                                updateInfoWindow.Close();
                            MessageBoxResult m = MessageBox.Show("Update downloaded. Application needs to be restarted for changes to take effect." + Environment.NewLine + "Click Yes to Restart, No to do it later."
                       , "Companion update successful downloaded", MessageBoxButton.YesNo);
                            if (m == MessageBoxResult.Yes)
                            {
                                // Uploads are saved before the single-instance hold is released. A
                                // new copy of the entry assembly is then started and this process
                                // shuts down.
                                isClosingForRestart = true;
                                UploadStatusViewModel.SaveAllUploadsToDisc();
                                ((App)System.Windows.Application.Current).ReleaseSingleInstance();
                                System.Diagnostics.Process.Start(System.Windows.Application.ResourceAssembly.Location);
                                System.Windows.Application.Current.Shutdown();
                            }
                        }
                        catch (Exception ex)
                        {
                            Helper.LogExceptionOnSystem(ex.ToString());
                        }
                        #endregion
                    });
                }


            }
            catch (Exception ex)
            {
                // Reached for any exception not handled above, such as a bad proxy port or a
                // manifest line without a dot. No message is shown. Both flags are reset directly
                // on this background thread.
                Helper.LogExceptionOnSystem(ex.ToString());
                ErrorDuringUpdate = false;
                IsUpdating = false;
            }
            #endregion
        }

        /// <summary>
        /// The object parameter fits a thread-pool callback. If a newer version exists, the flag is
        /// set on the UI thread so the button image changes.
        /// </summary>
        public void CheckForUpdatesBG(object state)
        {
            try
            {
                dalretoHelperMeta = FetchHelperMeta();

                if (!dalretoHelperMeta.IsNewestVersion)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsNewVersionAvailable = true;
                    });
                }

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }


        /// <summary>
        /// Queries the server for update metadata. It returns null when there is no HTTP client,
        /// when the response is empty, or when parsing throws; parsing errors are logged.
        /// </summary>
        DalretoHelperMeta FetchHelperMeta()
        {
            DalretoHelperMeta helperMeta = null;

            try
            {
                var helperMetaUrl = new RequestsOld("fetch_uploader_meta", null, "", true, false);

                if (Helper.httpClient == null)
                    return null;


                var respJson = helperMetaUrl.GetJObject();

                // The version and update message are read from "result", while the newest-version
                // flag is read from "response".
                if (respJson != null && !string.IsNullOrEmpty(respJson["result"].ToString()))
                {
                    helperMeta = new DalretoHelperMeta() { UploaderVersion = respJson["result"]["uploader_version"].ToString() };
                    var isNewestVersion = respJson["response"]["newest_version"].ToString();

                    // Only the text "false", in any case, marks an update as available. Any other
                    // value counts as already up to date.
                    if (isNewestVersion.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        helperMeta.IsNewestVersion = false;
                        helperMeta.UpdateMessage = respJson["result"]["update_msg"].ToString();
                        // Sets the dialog text as a side effect, in addition to returning the
                        // message in the result.
                        UpdateInformation = "Please update the application to get the below:" + Environment.NewLine + helperMeta.UpdateMessage;
                    }
                    else
                    {
                        helperMeta.IsNewestVersion = true;
                        helperMeta.UpdateMessage = "You are already using the latest update.";
                        UpdateInformation = helperMeta.UpdateMessage;
                    }


                }


            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

            return helperMeta;
        }

        /// <summary>
        /// Clears the cached user, group, category and tag data, including the static lists shared
        /// through FileUploaderVM and Helper. It then clears the stored and decrypted credentials
        /// and shows the login control.
        /// </summary>
        private void LogOut()
        {
            try
            {
                FileUploaderViewModel.UserGroupData = null;
                FileUploaderViewModel.CategoryData = null;
                FileUploaderViewModel.TagsData = null;
                FileUploaderVM.TagsDetails = null;
                FileUploaderVM.TagCategoryDetails = null;
                Helper.UserEntityData = null;
                Helper.UsedTickers = null;

                Settings.Default.APID = "";
                Settings.Default.USID = "";
                Helper.DecryptedApid = "";
                Helper.DecryptedUsid = "";
                // Setting this also saves the flag and narrows the primary window to its
                // logged-out width.
                IsUserLoggedIn = false;
                ShowLoginControl();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }


        /// <summary>
        /// When defaults are kept, share settings, tag ids and ticker are stored, with tag names
        /// converted to ids through the static tag details. Otherwise all three are cleared. The
        /// kept flag is saved in either case.
        /// </summary>
        internal void SaveDefaultUploadInfo(NoteToSendInfoBase defaultUploadedInfo, bool isDefaultUploadInfoSaved)
        {
            try
            {
                if (isDefaultUploadInfoSaved)
                {
                    this.DefaultShareSettings = defaultUploadedInfo.ShareSettings;
                    this.DefaultTagIds = commonHelper.ConvertHashTagsToHashTagIds(FileUploaderVM.TagsDetails, defaultUploadedInfo.Tags);
                    this.DefaultTickers = defaultUploadedInfo.Ticker;

                }
                else
                {
                    this.DefaultShareSettings = String.Empty;
                    this.DefaultTagIds = String.Empty;
                    this.DefaultTickers = String.Empty;
                }
                Settings.Default.IsDefaultUploadInfoSaved = isDefaultUploadInfoSaved;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// BeginInvoke queues the work on the UI thread without blocking the code that raised the
        /// event. The null-conditional skips it when there is no application.
        /// </summary>
        void OnSessionInvalidated()
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Raised explicitly because the setter only notifies on a change. This way
                // bindings refresh even when the flag is already false.
                NotifyPropertyChanged("IsUserLoggedIn");
                IsUserLoggedIn = false;
                ShowLoginControl();
            }));
        }

        /// <summary>
        /// Finds the first LoginControl in the primary window's visual tree and gives it a new
        /// login view model bound to this instance. The password box is cleared. If no control is
        /// found, nothing happens.
        /// </summary>
        public void ShowLoginControl()
        {
            try
            {
                var pwChildren1 = FindVisualChildren<LoginControl>(((App)System.Windows.Application.Current).primaryWindow);

                if (pwChildren1.Any())
                {
                    loginVM = new LoginVM(this);
                    loginVM.SetControl(pwChildren1.First());
                    loginVM.Control.PasswordTextBox.Password = null;
                    pwChildren1.First().DataContext = loginVM;
                    pwChildren1.First().SelectWorkspace();
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Lazy depth-first search. Each child is yielded before its own descendants, and nested
        /// matches are returned too. A null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject depObj)
           where T : System.Windows.DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    // Recurses into every child whether it matched or not. Matches deep in the
                    // tree are still found below non-matching containers.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
        /// <summary>
        /// Stores the primary window so other code can reach it through PrimaryWindowControl.
        /// </summary>
        internal void SetControl(PrimaryWindow control)
        {
            try
            {
                this.PrimaryWindowControl = control;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion
    }
}
