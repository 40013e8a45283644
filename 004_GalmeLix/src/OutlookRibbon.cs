/*
 * Drives the Outlook ribbon add-in and also serves as the data context for its WPF windows. Ribbon
 * callbacks log the user in or out, toggle auto-send, open the settings, status, update and tag
 * windows, and hand mail items to SendToDalretoVM or SendToThesisVM for upload. A mail is first
 * saved as a .msg copy in a temp folder by GetLocalCopyOnDisk. That copy is placed in
 * CurrentSelection or autoSendMailItem just before a view model is built with this instance.
 * Upload results are kept in SendStatusList, FailedItemList, ThesisFailedItemsList and
 * AllUploadsList; failures and finished uploads are written to two JSON files and read back on
 * load, and SendFailedItems replays the saved failures. Property setters raise PropertyChanged so
 * bound windows update, and ribbon images and labels are recomputed after invalidateRibbon.
 */
using GemBox.Email;
using Independentsoft.Email.Mime;
using Independentsoft.Msg;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using OfficeCommon.Windows;
using GalmeLix.Forms;
using GalmeLix.Misc;
using GalmeLix.Models;
using GalmeLix.Properties;
using GalmeLix.User_Controls;
using GalmeLix.VM;
using GalmeLix.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using NoteToSendInfoBase = GalmeLix.VM.NoteToSendInfoBase;
using Point = System.Drawing.Point;
using Font = System.Drawing.Font;
using Window = System.Windows.Window;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using FontWeights = System.Windows.FontWeights;

namespace GalmeLix
{
    /// <summary>
    /// ComVisible lets Office reach GetCustomUI and the ribbon callbacks through COM. The callbacks
    /// taking an IRibbonControl must stay public and keep the signatures the ribbon XML names, or
    /// Office cannot call them.
    /// </summary>
    [ComVisible(true)]
    public class OutlookRibbon : IRibbonExtensibility, INotifyPropertyChanged
    {
        #region Member Variables
        /// <summary>
        /// Static so the static invalidateRibbon can reach it. It is set by Ribbon_Load and stays
        /// null until Office calls that, and invalidateRibbon does nothing while it is null.
        /// </summary>
        private static IRibbonUI ribbon;
        /// <summary>
        /// Text last returned by LoginLabel. ShowLoginForm reads it, so it is null until Office has
        /// asked for the login label at least once.
        /// </summary>
        private string loginLabel;
        /// <summary>
        /// Hand-off to the upload view models: set just before SendToDalretoVM or SendToThesisVM
        /// is created with this instance.
        /// </summary>
        internal MailItemWrapper autoSendMailItem;
        /// <summary>
        /// Goes with autoSendMailItem. It is 0 for a fresh send. SendFailedItems sets it to the
        /// saved entry's NoteToSendInfoID while a view model is built, then puts it back to 0 on
        /// both the success and the failure path.
        /// </summary>
        internal int autoNoteToSendInfoID;
        /// <summary>
        /// The single status window. OnSyncClick creates it and reuses it for as long as showing it
        /// succeeds.
        /// </summary>
        public MailStatusWindow mailStatusWindow;
        /// <summary>
        /// Replaced with a new form on every UpdateAndMaintenence call that gets past the restart
        /// and login checks.
        /// </summary>
        public UpdatesAvailableForm UpdatesAvailableForm{get;set;}
        public List<string> UserGroupData, TagsData;
        /// <summary>
        /// Static, so every instance shares the tag list from the last successful GetTagsData. It
        /// is null until then, and CreateNewTagClick reads it to detect duplicates.
        /// </summary>
        public static List<Tag> TagsDetails;
        /// <summary>
        /// Categories from the same tags response. InitialiseTagCreationWindow builds the group
        /// choices from it, and ParentCategoryToCreateTag builds the category choices.
        /// </summary>
        public static List<TagCategory> TagCategoryDetails;
        /// <summary>
        /// A new window is created on every OnCreateTagClick, and this field holds the latest one.
        /// </summary>
        public TagCreationWindow tagCreationWindow;
        /// <summary>
        /// Note categories from GetCategoryData, with OfficeConstants.uncategorized inserted first.
        /// It is null when the server returns none.
        /// </summary>
        public List<string> CategoryData;
        /// <summary>
        /// The latest view models built for uploads. OnRetryClick reruns the send on whichever of
        /// them exists.
        /// </summary>
        private SendToDalretoVM sendToDalretoVM;
        private SendToThesisVM sendToThesisVM;
        /// <summary>
        /// Local .msg copies of the mails chosen by SendManually or SendThesis. It is rebuilt as a
        /// new list on each call before the view model is made.
        /// </summary>
        public List<MailItemWrapper> CurrentSelection;
        /// <summary>
        /// Created lazily by OnDefaultSettingsClick and reused while it can still be shown.
        /// </summary>
        private SettingsWindow settingsWindow; 
        /// <summary>
        /// Set by IsInputDataValid: an error text when a share entry is unknown, and an empty
        /// string when every entry passes.
        /// </summary>
        internal string InvalidDataText;
        /// <summary>
        /// The WPF control hosted in UpdatesAvailableForm.elementHost1. UpdateAndMaintenence writes
        /// its update message and selector into it.
        /// </summary>
        private UpdatesAvailableWPFUserControl updatesAvailableWPFUserControl;
        /// <summary>
        /// Pending no-internet failures. LoadInternetFailedMailsBG loads them from
        /// json_all_status_list_data.txt, SaveFailedNotesToDisc adds to them, and SendFailedItems
        /// walks them to retry.
        /// </summary>
        internal List<NoteToSendInfoBase> SavedNoteInfoList;
        /// <summary>
        /// Pairs of MailItemWrapperId and NoteToSendInfoID that SendFailedItems has already handed
        /// to a view model. The list is created lazily and only grows.
        /// </summary>
        internal List<KeyValuePair<string, int>> entryIDQueue;
        /// <summary>
        /// Cleared by Application_ItemSend before each auto-send view model is built.
        /// </summary>
        public bool doNotTouchAttachments;
        /// <summary>
        /// Built in the constructor with the Outlook database key. The TagNameToCreateTag setter
        /// calls it, so it must exist before that property is set.
        /// </summary>
        public CommonHelper commonHelper;
        #endregion

        #region CommandButton
        /// <summary>
        /// Commands bound by the status and tag windows. Init creates all five, so a window bound
        /// before Init runs would see null commands.
        /// </summary>
        public ICommand RetryCmd { get; set; }
        public ICommand CloseMailStatusCmd { get; set; }
        public ICommand ClearLogsCmd { get; set; }
        public ICommand OKCmd { get; set; }
        public ICommand CreateNewTagCmd { get; set; }
        #endregion

        #region Properties
        private List<NoteToSendInfo> _SendStatusList;
        /// <summary>
        /// Uploads of the current session, shown in the status grid. Like the other list properties
        /// here, the setter raises PropertyChanged only when the list reference changes. Adding or
        /// removing rows raises nothing, so RefreshMailStatusDatagrid refreshes the grids by hand.
        /// </summary>
        public List<NoteToSendInfo> SendStatusList
        {
            get { return this._SendStatusList; }
            set
            {
                if (value != this._SendStatusList)
                {
                    this._SendStatusList = value;
                    NotifyPropertyChanged("SendStatusList");
                }
            }
        }
        private List<NoteToSendInfo> _FailedItemList;
        /// <summary>
        /// Failed note uploads. SaveFailedNotesToDisc keeps only the entries whose FailureReason is
        /// "NoInternet" and that are not Completed.
        /// </summary>
        public List<NoteToSendInfo> FailedItemList
        {
            get { return this._FailedItemList; }
            set
            {
                if (value != this._FailedItemList)
                {
                    this._FailedItemList = value;
                    NotifyPropertyChanged("FailedItemList");
                }
            }
        }
        private List<NoteToSendInfo> _ThesisFailedItemsList;
        /// <summary>
        /// Failed thesis uploads. They are saved under the same rule as FailedItemList, but with
        /// the thesis fields copied.
        /// </summary>
        public List<NoteToSendInfo> ThesisFailedItemsList
        {
            get { return this._ThesisFailedItemsList; }
            set
            {
                if (value != this._ThesisFailedItemsList)
                {
                    this._ThesisFailedItemsList = value;
                    NotifyPropertyChanged("ThesisFailedItemsList");
                }
            }
        }
        private List<NoteToSendInfo> _AllUploadsList;
        /// <summary>
        /// Upload history shown in the second grid. It is loaded from saved_all_uploads.txt with
        /// the newest TimeStamp first, and ClearLogsClick removes its Completed entries.
        /// </summary>
        public List<NoteToSendInfo> AllUploadsList
        {
            get { return this._AllUploadsList; }
            set
            {
                if (value != this._AllUploadsList)
                {
                    this._AllUploadsList = value;
                    NotifyPropertyChanged("AllUploadsList");
                }
            }
        }
        /// <summary>
        /// Denominator of the progress bar. Both progress refresh methods reset it to
        /// SendStatusList.Count.
        /// </summary>
        public int totalUploadsCount = 0;
        /// <summary>
        /// True when exactly one mail is handled (an open inspector, an auto-send or a replayed
        /// failure). False for a selection from the explorer.
        /// </summary>
        public bool IsSingleMail = false;
        public bool disableAttachments = false;
        public string mailsPath = "C:\\Users\\user\\Desktop\\mails\\";
        private float _ProgressPercent;
        /// <summary>
        /// Share of Completed rows in SendStatusList, from 0 to 100, as computed by the progress
        /// refresh methods.
        /// </summary>
        public float ProgressPercent
        {
            get { return this._ProgressPercent; }
            set
            {
                if (value != this._ProgressPercent)
                {
                    this._ProgressPercent = value;
                    NotifyPropertyChanged("ProgressPercent");
                }
            }
        }
        private string _ProgressText;
        public string ProgressText
        {
            get { return this._ProgressText; }
            set
            {
                if (value != this._ProgressText)
                {
                    this._ProgressText = value;
                    NotifyPropertyChanged("ProgressText");
                }
            }
        }
        private bool _HideMailStatusWindow;
        public bool HideMailStatusWindow
        {
            get { return this._HideMailStatusWindow; }
            set
            {
                if (value != this._HideMailStatusWindow)
                {
                    this._HideMailStatusWindow = value;
                    NotifyPropertyChanged("HideMailStatusWindow");
                }
            }
        }
        /// <summary>
        /// Backed by the saved setting instead of a field, so the value survives restarts. Every
        /// set saves the settings, raises PropertyChanged and invalidates the whole ribbon, even
        /// when the value is unchanged. The maintenance button then gets its image from
        /// updateButtonImage.
        /// </summary>
        public Boolean IsNewVersionAvailable
        {
            get {
                return Settings.Default.isNewVersionAvailable;
            }
            set { 
                Settings.Default.isNewVersionAvailable = value;
                Settings.Default.Save();
                NotifyPropertyChanged("IsNewVersionAvailable");
                invalidateRibbon();
            }
        }
        private string _RetryButtonText;
        /// <summary>
        /// Holds either "Retry" or "OK". OnRetryClick compares it with the literal "OK", so the
        /// text also acts as state and changing the wording changes behaviour.
        /// </summary>
        public string RetryButtonText
        {
            get { return this._RetryButtonText; }
            set
            {
                if (value != this._RetryButtonText)
                {
                    this._RetryButtonText = value;
                    NotifyPropertyChanged("RetryButtonText");
                }
            }
        }
        private string _TagNameToCreateTag;
        /// <summary>
        /// The stored value is the cleaned result of commonHelper.GetValidHashTagName, so it can
        /// differ from what was typed. The change check compares the raw incoming value with the
        /// cleaned stored one.
        /// </summary>
        public string TagNameToCreateTag
        {
            get { return this._TagNameToCreateTag; }
            set
            {
                if (value != this._TagNameToCreateTag)
                {
                    this._TagNameToCreateTag = commonHelper.GetValidHashTagName( value);
                    NotifyPropertyChanged("TagNameToCreateTag");
                }
            }
        }
        private List<KeyValuePair<string, string>> _UserGroupsToShareTag;
        /// <summary>
        /// Each key is a group name, or an empty string for "Only me". Each value is the display
        /// text shown in the tag window.
        /// </summary>
        public List<KeyValuePair<string, string>> UserGroupsToShareTag
        {
            get { return this._UserGroupsToShareTag; }
            set
            {
                if (value != this._UserGroupsToShareTag)
                {
                    this._UserGroupsToShareTag = value;
                    NotifyPropertyChanged("UserGroupsToShareTag");
                }
            }
        }
        private string _SelectedGroupToShareTag;
        /// <summary>
        /// A change also notifies ParentCategoryToCreateTag and SelectedCategoryToCreateTag. A
        /// bound view then rereads the category list, whose getter resets the selected category.
        /// </summary>
        public string SelectedGroupToShareTag
        {
            get { return this._SelectedGroupToShareTag; }
            set
            {
                if (value != this._SelectedGroupToShareTag)
                {
                    this._SelectedGroupToShareTag = value;
                    NotifyPropertyChanged("SelectedGroupToShareTag");
                    NotifyPropertyChanged("ParentCategoryToCreateTag");
                    NotifyPropertyChanged("SelectedCategoryToCreateTag");
                }
            }
        }
        /// <summary>
        /// Rebuilt on every read, with a side effect. It takes the distinct, non-empty category
        /// names of the selected group, adds an empty key shown as "No Group", sorts by display
        /// text and resets SelectedCategoryToCreateTag. Example: categories A, B and A in group G
        /// and C in group H, with G selected, give A, B, No Group, and the selection becomes "".
        /// </summary>
        public List<KeyValuePair<string, string>> ParentCategoryToCreateTag
        {
            get
            {
                List<KeyValuePair<string, string>> categories = new List<KeyValuePair<string, string>>();
                if (TagCategoryDetails != null)
                {
                    foreach (var tagCategory in TagCategoryDetails)
                    {
                        if (tagCategory.Group == SelectedGroupToShareTag)
                        {
                            if (!categories.Any(c => c.Key == tagCategory.Name))
                                if (!String.IsNullOrEmpty(tagCategory.Name))
                                    categories.Add(new KeyValuePair<string, string>(tagCategory.Name, tagCategory.Name));
                        }
                    }
                }
                // The empty key is added whenever no category supplied it, so the list always has
                // a default entry.
                if (!categories.Any(c => c.Key == ""))
                    categories.Add(new KeyValuePair<string, string>("", "No Group"));
                categories = categories.OrderBy(o => o.Value).ToList();
                // The entry with key "" is guaranteed by the step above, so every read resets the
                // selected category to the empty string.
                KeyValuePair<string, string> defaultCategory = categories.FirstOrDefault(u => u.Key == "");
                SelectedCategoryToCreateTag = (!defaultCategory.Equals(default(KeyValuePair<string, string>))) ? defaultCategory.Key : "";
                return categories;
            }
        }
        private string _SelectedCategoryToCreateTag;
        public string SelectedCategoryToCreateTag
        {
            get { return this._SelectedCategoryToCreateTag; }
            set
            {
                if (value != this._SelectedCategoryToCreateTag)
                {
                    this._SelectedCategoryToCreateTag = value;
                    NotifyPropertyChanged("SelectedCategoryToCreateTag");
                }
            }
        }
        private List<AttachmentInfo> _AttachmentList;
        public List<AttachmentInfo> AttachmentList
        {
            get { return this._AttachmentList; }
            set
            {
                if (value != this._AttachmentList)
                {
                    this._AttachmentList = value;
                    NotifyPropertyChanged("AttachmentList");
                }
            }
        }
        #endregion
        /// <summary>
        /// Static lock for SendFailedItems. Two replays never run at the same time, even when they
        /// come from different instances.
        /// </summary>
        private static readonly object _object = new object();
        /// <summary>
        /// Widens the allowed TLS versions, creates commonHelper, then runs Init. commonHelper has
        /// to exist before any set of TagNameToCreateTag, whose setter calls it.
        /// </summary>
        public OutlookRibbon()
        {
            // The |= keeps whatever protocols were already enabled and adds TLS 1.1 and 1.2.
            // ServicePointManager applies this to the whole process, not only this add-in.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            commonHelper = new CommonHelper(OfficeCommon.OfficeConstants.outlookDbKey);
            Init();
        }
        /// <summary>
        /// Matches the signature of Outlook's ItemSend event. With auto-send on, it saves a local
        /// copy of the outgoing mail into autoSendMailItem, clears autoNoteToSendInfoID and builds
        /// a SendToDalretoVM with false, whereas SendManually passes true. Cancel is never changed,
        /// so the mail is still sent. Errors are only logged.
        /// </summary>
        public void Application_ItemSend(object Item, ref bool Cancel)
        {
            try
            {
                if (Settings.Default.isAutoSendOn)
                {
                    IsSingleMail = true;
                    doNotTouchAttachments = false;
                    // The as cast yields null for an item that is not a MailItem.
                    // GetLocalCopyOnDisk then throws on it, and the catch below logs the
                    // exception.
                    Microsoft.Office.Interop.Outlook.MailItem mail = Item as Microsoft.Office.Interop.Outlook.MailItem;
                    autoSendMailItem = GetLocalCopyOnDisk(mail);
                    autoNoteToSendInfoID = 0;
                    sendToDalretoVM = new SendToDalretoVM(this, false);
                }
            }
            catch(Exception wex)
            {
                Helper.LogExceptionOnSystem(wex.ToString());
            }
        }
        /// <summary>
        /// Returns the "Dalreto" subfolder of the default Inbox, creating it on first use. The
        /// folder indexer throws when the name is missing, and the catch then adds the folder.
        /// </summary>
        internal MAPIFolder getInboxFolder()
        {
            MAPIFolder inboxFolder = Globals.ThisAddIn.Application.Session.
                      GetDefaultFolder(OlDefaultFolders.olFolderInbox) as Folder;
            Folders inboxFolderItems = inboxFolder.Folders;
            MAPIFolder Packitfolder;
            string fldr_name = "Dalreto";
            try
            {
                Packitfolder = inboxFolderItems[fldr_name];
            }
            catch
            {
                Packitfolder = inboxFolderItems.Add(fldr_name) as Folder;
            }
            return Packitfolder; 
        }
        /// <summary>
        /// Creates the two working folders if they are missing. When the user is logged in, it
        /// decrypts the stored ids, then builds the status list and the commands the windows bind
        /// to. A failed decrypt leaves the id empty instead of throwing, so a later Init tries
        /// again.
        /// </summary>
        private void Init()
        {
            autoSendMailItem = null;
            // The temp folder receives the .msg copies written by GetLocalCopyOnDisk. The other
            // folder holds json_all_status_list_data.txt and saved_all_uploads.txt.
            if (!Directory.Exists(OfficeCommon.OfficeConstants.dalretoOutlookFilesDir)) Directory.CreateDirectory(OfficeCommon.OfficeConstants.dalretoOutlookFilesDir);
            if (!Directory.Exists(OfficeCommon.OfficeConstants.dalretoOutlookTempFilesDir)) Directory.CreateDirectory(OfficeCommon.OfficeConstants.dalretoOutlookTempFilesDir);

            if (Settings.Default.login_status)
            {

                // Helper.DecryptedApid is shared. The empty check means a second ribbon instance
                // does not decrypt the id again once it is set.
                if (Helper.DecryptedApid == "")
                {
                    try
                    {
                        Helper.DecryptedApid = Helper.Decrypt(Settings.Default.apid, Helper.encryptKey);
                    }
                    catch
                    {
                        Helper.DecryptedApid = "";
                    }
                }
                if (Helper.DecryptedUsid == "")
                {
                    try
                    {
                        Helper.DecryptedUsid = Helper.Decrypt(Settings.Default.usid, Helper.encryptKey);
                    }
                    catch
                    {
                        Helper.DecryptedUsid = "";
                    }
                }
            }
            SendStatusList = new List<NoteToSendInfo>();
            RetryCmd = new DelegateCommand(OnRetryClick);
            CloseMailStatusCmd = new DelegateCommand(OnCloseMailStatusWindowClick);
            ClearLogsCmd = new DelegateCommand(ClearLogsClick);
            OKCmd = new DelegateCommand(OKClick);
            CreateNewTagCmd = new DelegateCommand(CreateNewTagClick);
            // The list was just created empty, so this always starts as "OK".
            // RefreshMailStatusDatagrid later uses a different test, any Failed row instead of any
            // row that is not Completed.
            RetryButtonText = (SendStatusList != null && SendStatusList.Any(ss => ss.Progress != OfficeConstants.UploadStatus.Completed.ToString())) ? "Retry" : "OK";
        }
        /// <summary>
        /// Closes the status window if one exists. A closed WPF window cannot be shown again, so
        /// the next OnSyncClick fails on Show and its catch builds a new window.
        /// </summary>
        public void OKClick()
        {
            try
            {
                if (mailStatusWindow != null)
                    mailStatusWindow.Close();
            }
            catch (Exception ie)
            {
                Helper.LogExceptionOnSystem(ie.ToString());
            }
        }
        /// <summary>
        /// Removes Completed entries from the history, refreshes both grids, then rewrites
        /// saved_all_uploads.txt on a pool thread. Entries that are not Completed stay in the list.
        /// Errors are logged.
        /// </summary>
        public void ClearLogsClick()
        {
            try
            {
                if (AllUploadsList != null && AllUploadsList.Any())
                {
                    // The Completed entries are copied into a separate list first, because
                    // removing them from AllUploadsList while enumerating it would throw.
                    List<NoteToSendInfo> completedItems = AllUploadsList.Where(sst => sst.Progress == OfficeConstants.UploadStatus.Completed.ToString()).ToList();
                    foreach (var tobeRemovedItem in completedItems)
                        AllUploadsList.Remove(tobeRemovedItem);
                    RefreshMailStatusDatagrid();
                    // The string is passed as the state object of SaveAllUploadsToDisc, which does
                    // not read it.
                    ThreadPool.QueueUserWorkItem(SaveAllUploadsToDisc, "SaveAllUploadsToDiskBG");
                }
            }
            catch (Exception oe)
            {
                Helper.LogExceptionOnSystem(oe.ToString());
            }

        }
        /// <summary>
        /// Checks the comma-separated names in TagNameToCreateTag against TagsDetails for the
        /// chosen category and group, then creates all of them with one server call and reloads the
        /// tags. Example: for "alpha, beta" with alpha already present in that category and group,
        /// it shows "#alpha already exist." and creates nothing.
        /// </summary>
        private void CreateNewTagClick()
        {
            try
            {
                if (String.IsNullOrEmpty(TagNameToCreateTag))
                {
                    MessageBox.Show(OfficeCommon.OfficeConstants.EmptyHashTagMessage, OfficeCommon.OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                var tagsToCreate = TagNameToCreateTag.Split(',').ToList();
                var existingTags = "";
                foreach (var tagToCreate in tagsToCreate)
                {
                    // A tag counts as existing only when name, parent category and group all
                    // match, so the same name in another category or group is allowed. Each name
                    // is trimmed of spaces before the compare. A null TagsDetails throws here, and
                    // the catch logs it.
                    var existingTag = TagsDetails.FirstOrDefault(tag => tag.Name == tagToCreate.Trim(' ') && tag.ParentCategory == SelectedCategoryToCreateTag && tag.Group == SelectedGroupToShareTag);
                    if (existingTag != null)
                    {
                        existingTags += "#" + tagToCreate.Trim(' ')+",";
                    }
                }
                if (existingTags != "")
                {
                    existingTags = existingTags.TrimEnd(',');
                    existingTags += " already exist.";
                    MessageBox.Show(existingTags, OfficeCommon.OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                // The wait window stays up during the blocking server call and the tag reload. It
                // is closed on each result path before the message box is shown.
                PleaseWaitCommonWindow pleasewaitWindow = new PleaseWaitCommonWindow() { WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = false };
                pleasewaitWindow.Show();
                ApiCaller client = new ApiCaller();
                // The untrimmed comma-separated text is sent as a whole. The response lists one
                // TagsInfo entry per created tag.
                CategoryTagsResponse response = client.CategoryTags(TagNameToCreateTag, SelectedCategoryToCreateTag, SelectedGroupToShareTag);
                if (response.IsSuccess)
                {
                    // Reloads TagsDetails, so the new tags count as existing on the next attempt.
                    GetTagsData();
                    pleasewaitWindow.Close();
                    existingTags = "";
                    // More than one created tag gives "Tags #a,#b created successfully". A single
                    // tag gives "Tag #a created successfully", read from TagsInfo[0].
                    if(response.TagsInfo.Count>1)
                    {
                        existingTags = "Tags ";
                        foreach (var tagName in response.TagsInfo)
                            existingTags += "#" + tagName.Value + ",";
                        existingTags = existingTags.TrimEnd(',');
                        existingTags += " created successfully";
                    }
                    else
                    {
                        existingTags= "Tag #" + response.TagsInfo[0].Value + " created successfully";
                    }
                    MessageBox.Show(existingTags, OfficeCommon.OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    pleasewaitWindow.Close();
                    MessageBox.Show(OfficeCommon.OfficeConstants.HashTagCreationFailedMessage, OfficeCommon.OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            catch (Exception de)
            {
                Helper.LogExceptionOnSystem(de.ToString());
            }
        }
        /// <summary>
        /// The command parameter is parsed as a flag meaning "do not close". With "True" the window
        /// stays open and only its Completed rows are cleared; with "False" the window is also
        /// closed. Each removed row decrements totalUploadsCount, and the progress bar then
        /// recomputes it from the list anyway.
        /// </summary>
        private void OnCloseMailStatusWindowClick(object dont_close_window)
        {
            // bool.Parse accepts "True" or "False" in any letter case. Any other text, or a null
            // parameter, throws here.
            bool tobeClosed = !bool.Parse(dont_close_window.ToString());
            if (SendStatusList != null && SendStatusList.Any())
            {
                var completedItems = SendStatusList.Where(sst => sst.Progress == OfficeConstants.UploadStatus.Completed.ToString()).ToList();
                foreach (var tobeRemovedItem in completedItems)
                {
                    SendStatusList.Remove(tobeRemovedItem);
                    totalUploadsCount--;
                }
                RefreshProgressBarWithoutClear();
                RefreshMailStatusDatagrid();
            }
            if (tobeClosed && mailStatusWindow != null)
                mailStatusWindow.Close();
        }
        /// <summary>
        /// With "OK" it only closes the status window. With "Retry" it calls OnSendClick(true) on
        /// whichever view models exist, and on both when both exist. It returns without doing
        /// anything when neither has been built.
        /// </summary>
        public void OnRetryClick()
        {
            if (RetryButtonText == "OK")
                mailStatusWindow.Close();
            else
            {
                if (sendToDalretoVM == null && sendToThesisVM == null)
                    return;
                if (sendToThesisVM == null)
                    sendToDalretoVM.OnSendClick(true);
                else if (sendToDalretoVM == null)
                    sendToThesisVM.OnSendClick(true);
                else
                {
                    sendToDalretoVM.OnSendClick(true);
                    sendToThesisVM.OnSendClick(true);
                }
            }
        }
        /// <summary>
        /// Adds no-internet failures from both failure lists to SavedNoteInfoList, then rewrites
        /// json_all_status_list_data.txt with the whole list. The body runs inside a
        /// SingleGlobalInstance scope, as in SaveAllUploadsToDisc. The unused object parameter lets
        /// the method serve as a WaitCallback. Errors are logged.
        /// </summary>
        internal void SaveFailedNotesToDisc(object o = null)
        {
            try
            {
                using (new SingleGlobalInstance(10000))
                {
                    if (SavedNoteInfoList == null)
                        SavedNoteInfoList = new List<NoteToSendInfoBase>();
                    // An entry is added only when it failed with "NoInternet", is not Completed
                    // and its MailItemWrapperId is not already saved. Nothing is removed here, so
                    // the list keeps growing across calls until LoadInternetFailedMailsBG replaces
                    // it.
                    if (FailedItemList != null)
                        foreach (var fi in FailedItemList)
                            if (fi.FailureReason == "NoInternet" && fi.Progress != OfficeCommon.OfficeConstants.UploadStatus.Completed.ToString() && !(SavedNoteInfoList.Any(fni => fni.MailItemWrapperId == fi.MailItemWrapperId)))
                            {
                                SavedNoteInfoList.Add(new NoteToSendInfoBase()
                                {
                                    NoteToSendInfoID = fi.NoteToSendInfoID,
                                    MailItemWrapperId = fi.MailItemWrapperId,
                                    OriginalMailEntryId = fi.OriginalMailEntryId,
                                    ItemType = fi.ItemType,
                                    UploadType = fi.UploadType,
                                    Title = fi.Title,
                                    Comment = fi.Comment,
                                    Progress = fi.Progress,
                                    FailureReason = fi.FailureReason,
                                    MailFileDiskLocation = fi.MailFileDiskLocation,
                                    Tickers = fi.Tickers,
                                    TagIds = fi.TagIds,
                                    Category = fi.Category,
                                    ShareSettings = fi.ShareSettings,
                                    TimeStamp = fi.TimeStamp
                                });
                            }
                    // Thesis entries copy MailDateUtcISO, BlockTitle and the thesis, section and
                    // note ids. They do not copy the disk location, tickers, tag ids or share
                    // settings that note entries carry.
                    if (ThesisFailedItemsList != null)
                        foreach (var fi in ThesisFailedItemsList)
                            if (fi.FailureReason == "NoInternet" && fi.Progress != OfficeCommon.OfficeConstants.UploadStatus.Completed.ToString() && !(SavedNoteInfoList.Any(fni => fni.MailItemWrapperId == fi.MailItemWrapperId)))
                            {
                                SavedNoteInfoList.Add(new NoteToSendInfoBase()
                                {
                                    NoteToSendInfoID = fi.NoteToSendInfoID,
                                    MailItemWrapperId = fi.MailItemWrapperId,
                                    OriginalMailEntryId = fi.OriginalMailEntryId,
                                    ItemType = fi.ItemType,
                                    UploadType = fi.UploadType,
                                    Title = fi.Title,
                                    Comment = fi.Comment,
                                    Progress = fi.Progress,
                                    FailureReason = fi.FailureReason,
                                    TimeStamp = fi.TimeStamp,
                                    MailDateUtcISO = fi.MailDateUtcISO,
                                    BlockTitle = fi.BlockTitle,
                                    Category = fi.Category,
                                    ThesisId = fi.ThesisId,
                                    SectionId = fi.SectionId,
                                    NoteId = fi.NoteId
                                });
                            }

                    NoteToSendInfoWrapper wrapper = new NoteToSendInfoWrapper()
                    {
                        SavedNoteInfoList = SavedNoteInfoList
                    };
                    // This file name is shared with LoadInternetFailedMailsBG, which reads the
                    // file and then deletes it.
                    string filePath = OfficeCommon.OfficeConstants.dalretoOutlookFilesDir + "/json_all_status_list_data.txt";
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    using (Stream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        // The whole list is serialized on every call. An empty SavedNoteInfoList
                        // still produces a file holding an empty list.
                        writer.Write(JsonConvert.SerializeObject(wrapper));
                    }
                }
            }
            catch (Exception ieie)
            {
                Helper.LogExceptionOnSystem(ieie.ToString());
            }
        }
        /// <summary>
        /// Writes the history entries worth keeping to saved_all_uploads.txt: Completed ones, and
        /// failures for any reason other than "NoInternet". No-internet failures go to the other
        /// file through SaveFailedNotesToDisc. Entries with any other Progress are not written.
        /// </summary>
        internal void SaveAllUploadsToDisc(object o = null)
        {
            try
            {
                using (new SingleGlobalInstance(10000))
                {
                    string filePath = OfficeCommon.OfficeConstants.dalretoOutlookFilesDir + "/saved_all_uploads.txt";
                    // A null or empty history returns before the delete, so an existing file is
                    // left untouched.
                    if (AllUploadsList == null || AllUploadsList.Count == 0)
                        return;
                    var uploadInfoList = new List<NoteToSendInfoBase>();
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    foreach (var nts in AllUploadsList)
                        if (nts.Progress == OfficeConstants.UploadStatus.Completed.ToString()
                            || (nts.Progress == OfficeConstants.UploadStatus.Failed.ToString() && nts.FailureReason != "NoInternet"))
                        {
                            uploadInfoList.Add(new NoteToSendInfoBase()
                            {
                                NoteToSendInfoID = nts.NoteToSendInfoID,
                                MailItemWrapperId = nts.MailItemWrapperId,
                                OriginalMailEntryId = nts.OriginalMailEntryId,
                                ItemType = nts.ItemType,
                                UploadType = nts.UploadType,
                                Title = nts.Title,
                                Comment = nts.Comment,
                                Progress = nts.Progress,
                                FailureReason = nts.FailureReason,
                                MailFileDiskLocation = nts.MailFileDiskLocation,
                                Tickers = nts.Tickers,
                                TagIds = nts.TagIds,
                                Category = nts.Category,
                                ShareSettings = nts.ShareSettings,
                                TimeStamp = nts.TimeStamp,
                                MailDateUtcISO = nts.MailDateUtcISO
                            });
                        }
                    // When no entry qualifies, the old file has already been deleted above and no
                    // new file is written.
                    if (uploadInfoList.Count > 0)
                    {
                        using (Stream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            NoteToSendInfoWrapper wrapper = new NoteToSendInfoWrapper()
                            {
                                SavedNoteInfoList = uploadInfoList
                            };
                            writer.Write(JsonConvert.SerializeObject(wrapper));
                        }
                    }
                }
            }
            catch (Exception ieie)
            {
                Helper.LogExceptionOnSystem(ieie.ToString());
            }
        }
        /// <summary>
        /// Loads json_all_status_list_data.txt into SavedNoteInfoList, replacing any list already
        /// in memory. It then deletes the file so the same failures are not loaded twice; a later
        /// save writes the file again. A missing file changes nothing. A file with an empty list is
        /// still deleted, and the list in memory is kept.
        /// </summary>
        internal void LoadInternetFailedMailsBG()
        {
            try
            {

                string filePath = OfficeCommon.OfficeConstants.dalretoOutlookFilesDir + "/json_all_status_list_data.txt";
                if (!File.Exists(filePath))
                    return;
                using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (StreamReader reader = new StreamReader(stream))
                {
                    NoteToSendInfoWrapper wrapper = JsonConvert.DeserializeObject<NoteToSendInfoWrapper>(reader.ReadToEnd());
                    if (wrapper != null && wrapper.SavedNoteInfoList != null && wrapper.SavedNoteInfoList.Count > 0)
                    {
                        this.SavedNoteInfoList = wrapper.SavedNoteInfoList;
                        foreach (var nts in SavedNoteInfoList)
                        {
                            // Every saved entry that is not a thesis upload is retried as a
                            // note upload, whatever type it was saved with.
                            if (nts.UploadType != OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisBlock.ToString()]
                                && nts.UploadType != OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisPublish.ToString()])
                                nts.UploadType = OfficeData.uploadTypeDict[OfficeConstants.UploadType.Note.ToString()];
                        }
                    }
                }
                // This runs after the using blocks have closed the stream, so the file is no
                // longer open when it is deleted.
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception pp)
            {
                Helper.LogExceptionOnSystem(pp.ToString());
            }
        }
        /// <summary>
        /// Makes sure AllUploadsList exists, appends each saved entry as a NoteToSendInfo, keeps
        /// the list ordered newest first and deletes the file. A file without entries throws
        /// ArgumentNullException, which the catch logs. The delete is then skipped and the file
        /// stays.
        /// </summary>
        internal void LoadAllSavedUploads()
        {
            if (AllUploadsList == null)
                AllUploadsList = new List<NoteToSendInfo>();
            try
            {
                string filePath = OfficeCommon.OfficeConstants.dalretoOutlookFilesDir + "/saved_all_uploads.txt";
                if (!File.Exists(filePath))
                    return;
                List<NoteToSendInfoBase> nsiL = null;
                using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (StreamReader reader = new StreamReader(stream))
                {
                    NoteToSendInfoWrapper wrapper = JsonConvert.DeserializeObject<NoteToSendInfoWrapper>(reader.ReadToEnd());
                    if (wrapper != null && wrapper.SavedNoteInfoList != null && wrapper.SavedNoteInfoList.Count > 0)
                        nsiL = wrapper.SavedNoteInfoList;
                }
                if (nsiL == null)
                    throw new ArgumentNullException();
                foreach (var nsi in nsiL)
                {
                    var nts = new NoteToSendInfo()
                    {
                        NoteToSendInfoID = nsi.NoteToSendInfoID,
                        ItemType = nsi.ItemType,
                        UploadType = nsi.UploadType,
                        Title = nsi.Title,
                        Progress = nsi.Progress,
                        FailureReason = nsi.FailureReason,
                        MailFileDiskLocation = nsi.MailFileDiskLocation,
                        MailItemWrapperId = nsi.MailItemWrapperId,
                        OriginalMailEntryId = nsi.OriginalMailEntryId,
                        Tickers = nsi.Tickers,
                        TagIds = nsi.TagIds,
                        Category = nsi.Category,
                        ShareSettings = nsi.ShareSettings,
                        Comment = nsi.Comment,
                        TimeStamp = nsi.TimeStamp,
                        MailDateUtcISO = nsi.MailDateUtcISO
                    };
                    AllUploadsList.Add(nts);
                    // Comparing ps2 with ps1 sorts TimeStamp in descending order. Example: 10:00,
                    // 09:00 and 11:00 end up as 11:00, 10:00, 09:00.
                    AllUploadsList.Sort((ps1, ps2) => DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
                }
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception ieieir)
            {
                Helper.LogExceptionOnSystem(ieieir.ToString());
            }
        }
        /// <summary>
        /// Replays saved no-internet failures under a static lock. It checks connectivity, resets
        /// Helper.OutlookFoldersList and passes every top-level folder to Helper.GetOutlookFolders,
        /// then walks SavedNoteInfoList from the end. For each entry it saves the original mail
        /// again and builds a thesis or note view model. The object parameter lets it run as a
        /// WaitCallback.
        /// </summary>
        public void SendFailedItems(object o)
        {
            lock (_object)
            {
                Helper.CheckInternetConnection();
                // Nothing is replayed while Helper reports no internet, or when the saved list is
                // null or empty.
                if (Helper.noInternet || SavedNoteInfoList == null || SavedNoteInfoList.Count == 0)
                    return;
                if (entryIDQueue == null)
                    entryIDQueue = new List<KeyValuePair<string, int>>();
                NameSpace outlookNs = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                Helper.OutlookFoldersList = new List<MAPIFolder>();
                foreach (MAPIFolder folder in outlookNs.Folders)
                    Helper.GetOutlookFolders(folder);
                // Walking the list backwards handles the most recently added entries first.
                for (int i = SavedNoteInfoList.Count - 1; i >= 0; i--)
                {
                    var sni = SavedNoteInfoList[i];
                    // A pair of MailItemWrapperId and NoteToSendInfoID already in entryIDQueue was
                    // queued by an earlier pass and is skipped. An entry whose Progress is
                    // Completed is skipped too.
                    if (entryIDQueue.Any(ss => ss.Key == sni.MailItemWrapperId && ss.Value == sni.NoteToSendInfoID) || sni.Progress == OfficeCommon.OfficeConstants.UploadStatus.Completed.ToString())
                        continue;
                    try
                    {
                        // The saved id belongs to the original mailbox item, not to the temp copy.
                        // The item is therefore looked up again, and a fresh copy is saved from
                        // it.
                        var mailItem = Helper.GetOutlookMailItem(sni.OriginalMailEntryId);
                        // A mail deleted since the failure is skipped.
                        if (mailItem == null)
                            continue;
                        IsSingleMail = true;
                        autoSendMailItem = GetLocalCopyOnDisk(mailItem);
                        // The fresh copy takes the saved wrapper id, so the retry keeps the id it
                        // had when it failed.
                        autoSendMailItem.MailItemWrapperId = sni.MailItemWrapperId;
                        autoNoteToSendInfoID = sni.NoteToSendInfoID;
                        entryIDQueue.Add(new KeyValuePair<string, int>(sni.MailItemWrapperId, sni.NoteToSendInfoID));//avoiding uploading mail that are already being uploaded
                        // A saved ThesisId marks a thesis upload, which gets a SendToThesisVM.
                        // Every other entry gets a SendToDalretoVM. The saved entry is passed to
                        // either one.
                        if (sni.ThesisId != null)
                            sendToThesisVM = new SendToThesisVM(this, false, sni);
                        else
                            sendToDalretoVM = new SendToDalretoVM(this, false, sni);
                        autoNoteToSendInfoID = 0;
                    }
                    catch (Exception se)
                    {
                        autoNoteToSendInfoID = 0;
                        Helper.LogExceptionOnSystem(se.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Asks Outlook for its active explorer on every read, which is null when no explorer
        /// window is open.
        /// </summary>
        public Microsoft.Office.Interop.Outlook.Explorer ActiveExplorer
        {
            get
            {
                return Globals.ThisAddIn.Application.ActiveExplorer();
            }
        }
        internal bool IsInputDataValid(string inputShareSettings)
        {
            try
            {
                List<string> validDataList = new List<string>();
                foreach (var userGroup in UserGroupData)
                {
                    string[] usergroup_details = userGroup.Split(',');
                    validDataList.Add(usergroup_details[0]);
                    validDataList.Add(usergroup_details[0].TrimStart('@'));
                }
                // Parts are not trimmed, so "ann, @bob" checks " @bob" with its leading space.
                // Group entries are accepted only with their "(Group)" suffix, for example
                // "@team(Group)" or "team(Group)".
                var userGroupList = inputShareSettings.Split(',').ToList();
                bool isProper = true;
                foreach (var userOrGroup in userGroupList)
                {
                    if (userOrGroup == "")
                        continue;
                    bool isValid = false;
                    if (validDataList.Contains(userOrGroup))
                        isValid = true;
                    isProper = (isProper && isValid);
                    if (!isProper)
                    {
                        InvalidDataText = "Invalid user to share, Please check and try again";
                        break;
                    }
                }
                if (isProper == true)
                    InvalidDataText = "";
                return isProper;
            }
            catch (Exception tt)
            {
                Helper.LogExceptionOnSystem(tt.ToString());
                return true;
            }
        }
        /// <summary>
        /// Office asks for the ribbon XML by ribbon id. Every id gets the same embedded resource,
        /// and the result is null when the resource name is not found.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("GalmeLix.OutlookRibbon.xml");
        }
        /// <summary>
        /// Static, so code without a ribbon instance can redraw it. With no control id every
        /// control is redrawn; with an id only that control is. Office then calls that control's
        /// image, label and enable callbacks again. Errors are logged.
        /// </summary>
        public static void invalidateRibbon(string control = null)
        {
            try
            {
                if (ribbon != null)
                {
                    if (String.IsNullOrEmpty(control))
                        ribbon.Invalidate();
                    else ribbon.InvalidateControl(control);
                }
            }
            catch (Exception exxc)
            {
                Helper.LogExceptionOnSystem(exxc.ToString());
            }
        }
        /// <summary>
        /// Office passes the ribbon UI once the ribbon has loaded. Before that, invalidateRibbon
        /// ignores requests.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }
        /// <summary>
        /// Toggles the login state. If the settings say logged in but the cached label still reads
        /// like a login prompt, it only redraws the ribbon so the label catches up. Otherwise it
        /// logs out and saves a logged-in user, or shows the modal login window to a logged-out
        /// user. The ribbon is redrawn afterwards so labels, images and enable states follow.
        /// </summary>
        public void ShowLoginForm(IRibbonControl control)
        {
            if (Settings.Default.login_status == true && loginLabel.ToLower().Contains("login"))
            {
                ribbon.Invalidate();
            }
            else
            {
                if (Settings.Default.login_status == true)
                {
                    Settings.Default.login_status = false;
                    Helper.LogoutUser();
                    Settings.Default.Save();
                }
                else
                {
                    LoginWindow popup = new LoginWindow();
                    popup.ShowDialog();
                }
                ribbon.Invalidate();
            }
        }
        /// <summary>
        /// Flips and saves the auto-send setting that Application_ItemSend checks on every send. It
        /// then redraws the ribbon so the button switches between the AutoSendOn and AutoSendOff
        /// images.
        /// </summary>
        public void SetAutoSend(IRibbonControl control)
        {
            Settings.Default.isAutoSendOn = !Settings.Default.isAutoSendOn;
            Settings.Default.Save();
            invalidateRibbon();
        }
        public void OnSyncClick(IRibbonControl control=null)
        {
            // Upload workers call this from pool threads; windows are made on the UI thread.
            if (!Helper.UiDispatcher.CheckAccess())
            {
                Helper.UiDispatcher.Invoke(() => OnSyncClick(control));
                return;
            }
            // When mailStatusWindow is still null, or has been closed, the calls below throw. The
            // catch then builds a new window with this object as DataContext. Otherwise the
            // existing window is shown, restored from minimized and brought to the front.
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
                // Switching Topmost on and straight off again raises the window above the others
                // without pinning it on top.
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
                catch (Exception ee)
                {
                    Helper.LogExceptionOnSystem(ee.ToString());
                }
            }
        }
        /// <summary>
        /// Collects the mails to upload: the explorer selection when the ribbon sits in the main
        /// window, otherwise the item open in the active inspector. Items that are not mail are
        /// skipped. Each mail is saved as a temp .msg through GetLocalCopyOnDisk. A SendToDalretoVM
        /// with true is built only when at least one mail was found.
        /// </summary>
        public void SendManually(IRibbonControl control)
        {
            try
            {
                CurrentSelection = new List<MailItemWrapper>();
                // control.Context is the window that hosts the ribbon. The cast gives null in an
                // inspector window, which selects the single-mail path below.
                Microsoft.Office.Interop.Outlook.Explorer activeExplorer = control.Context as Microsoft.Office.Interop.Outlook.Explorer;
                if (activeExplorer != null)
                {
                    IsSingleMail = false;
                    foreach (var select in activeExplorer.Selection)
                    {
                        if (select is Microsoft.Office.Interop.Outlook.MailItem)
                        {
                            Microsoft.Office.Interop.Outlook.MailItem mail = (select as Microsoft.Office.Interop.Outlook.MailItem);
                            MailItemWrapper mailWrapper = GetLocalCopyOnDisk(mail);
                            CurrentSelection.Add(mailWrapper);
                        }
                    }
                }
                else
                {
                    IsSingleMail = true;
                    Inspector inspectedWindow = Globals.ThisAddIn.Application.ActiveInspector();
                    if (inspectedWindow != null)
                    {
                        if (inspectedWindow.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem)
                        {
                            Microsoft.Office.Interop.Outlook.MailItem mail = (inspectedWindow.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem);
                            MailItemWrapper mailWrapper = GetLocalCopyOnDisk(mail);
                            CurrentSelection.Add(mailWrapper);
                        }
                    }
                }
                if (CurrentSelection != null && CurrentSelection.Count > 0)
                {
                    sendToDalretoVM = new SendToDalretoVM(this, true);
                }
            }
            catch (Exception aai)
            {
                Helper.LogExceptionOnSystem(aai.ToString());
            }
        }
        /// <summary>
        /// Uses the same selection steps as SendManually, but builds a SendToThesisVM with true
        /// when at least one mail was collected. Errors, including one thrown by any selected
        /// mail's copy, are logged and stop the rest of the method.
        /// </summary>
        public void SendThesis(IRibbonControl control)
        {
            try
            {
                CurrentSelection = new List<MailItemWrapper>();
                Microsoft.Office.Interop.Outlook.Explorer activeExplorer = control.Context as Microsoft.Office.Interop.Outlook.Explorer;
                if (activeExplorer != null)
                {
                    IsSingleMail = false;
                    foreach (var select in activeExplorer.Selection)
                    {
                        if (select is Microsoft.Office.Interop.Outlook.MailItem)
                        {
                            Microsoft.Office.Interop.Outlook.MailItem mail = (select as Microsoft.Office.Interop.Outlook.MailItem);
                            MailItemWrapper mailWrapper = GetLocalCopyOnDisk(mail);
                            CurrentSelection.Add(mailWrapper);
                        }
                    }
                }
                else
                {
                    IsSingleMail = true;
                    Inspector inspectedWindow = Globals.ThisAddIn.Application.ActiveInspector();
                    if (inspectedWindow != null)
                    {
                        if (inspectedWindow.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem)
                        {
                            Microsoft.Office.Interop.Outlook.MailItem mail = (inspectedWindow.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem);
                            MailItemWrapper mailWrapper = GetLocalCopyOnDisk(mail);
                            CurrentSelection.Add(mailWrapper);
                        }
                    }
                }
                if (CurrentSelection == null)
                    throw new ArgumentNullException();
                if (CurrentSelection != null && CurrentSelection.Count > 0)
                    sendToThesisVM = new SendToThesisVM(this, true);
                
                var mailWrap = CurrentSelection[0].MailItem;
                string hhh = "";
                if (mailWrap != null)
                    hhh = mailWrap.HTMLBody;
            }
            catch(Exception ee)
            {
                Helper.LogExceptionOnSystem(ee.ToString());
            }
        }
        /// <summary>
        /// Saves the mail as a .msg in the temp folder, named with a new GUID followed by the
        /// cleaned subject. It saves the original item unless autoSend is true, then reopens the
        /// file as its own shared item. The returned wrapper holds that copy, the original EntryID,
        /// the file path and the creation time in UTC. Example: the subject "Q3: plan?" gives a
        /// name ending in "Q3_ plan_.msg".
        /// </summary>
        public MailItemWrapper GetLocalCopyOnDisk(MailItem mailItem1, bool autoSend = false)
        {
            string subject = "";
            string ext = ".msg";
            if (!String.IsNullOrEmpty(mailItem1.Subject))
                subject = mailItem1.Subject;
            string mailFile = OfficeCommon.OfficeConstants.dalretoOutlookTempFilesDir + @"\\" + Guid.NewGuid().ToString() + GetSafeFilename(subject) + ext;
            // A full path of 255 characters or more is cut to its first 251 characters and ".msg"
            // is added back. Example: a 300-character path ends up exactly 255 characters long.
            if (mailFile.Length >= 255)
                mailFile = mailFile.Substring(0, 255 - ext.Length) + ext;
            mailItem1.SaveAs(mailFile, OlSaveAsType.olMSG);
            // A failure of this Save is ignored, because the .msg copy has already been written
            // above. Every call in this class passes no autoSend argument, so the original is
            // always saved.
            try
            {
                if (!autoSend)
                    mailItem1.Save();
            }
            catch (Exception)
            {
            }
            // The file is opened through a new Application object. OpenSharedItem loads the .msg
            // as a separate item, so the wrapper's MailItem refers to the copy and not to the
            // mailbox item.
            Application application = new Application();
            MailItem mailItem2 = application.Session.OpenSharedItem(mailFile) as MailItem;
            MailItemWrapper mailWrapper = new MailItemWrapper()
            {
                MailItem = mailItem2,
                MailItemEntryId = mailItem1.EntryID,
                MailFileDiskLocation = mailFile
            };
            // CreationTime is local time. It is converted to UTC and formatted without an offset,
            // so 14:30 local at UTC+2 becomes a time part of 12:30:00.
            mailWrapper.MailDateUtcISO = mailItem1.CreationTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss");
            return mailWrapper;
        }
        /// <summary>
        /// Image callback for the ribbon, chosen by control id. The login, auto-send, update and
        /// sync images follow saved settings. Unknown ids, and any error, return null.
        /// </summary>
        public Bitmap RibbonImage(IRibbonControl control)
        {
            try
            {
                switch (control.Id)
                {
                    case "LoginButton":
                        if (Settings.Default.login_status)
                        {
                            return new Bitmap(Properties.Resources.logout);
                        }
                        return new Bitmap(Properties.Resources.login);
                    case "AutoSendButton":
                        if (Settings.Default.isAutoSendOn)
                        {
                            return new Bitmap(Properties.Resources.AutoSendOn);
                        }
                        return new Bitmap(Properties.Resources.AutoSendOff);
                    case "SettingsMenu":
                        return new Bitmap(Properties.Resources.settings);
                    case "SendManuallyButton":
                        return new Bitmap(Properties.Resources.upload);
                    case "SendThesisButton":
                        return new Bitmap(Properties.Resources.upload);
                    // Each case must match the control id in the ribbon XML exactly, including its
                    // spelling.
                    case "maintenenceButton":
                        return updateButtonImage();
                    case "uploadButton":
                        return new Bitmap(Properties.Resources.upload);
                    case "SyncButton":
                        return syncButtonImage();
                    case "setProxyButton":
                        return new Bitmap(Properties.Resources.proxyImage);
                    default:
                        break;
                }
            }
            catch(Exception rb)
            {
                Helper.LogExceptionOnSystem(rb.ToString());
            }
            return null;
        }
        /// <summary>
        /// Same show-or-create pattern as OnSyncClick, for the settings window. A new window gets
        /// this instance through its constructor, but no DataContext is set here.
        /// </summary>
        public void OnDefaultSettingsClick(IRibbonControl control)
        {
            try
            {
                if (!settingsWindow.IsVisible)
                {
                    settingsWindow.Show();
                }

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
                catch (Exception e)
                {
                    Helper.LogExceptionOnSystem(e.ToString());
                }
            }
        }
        /// <summary>
        /// Writes only the no-internet failures file. SaveFailedNotesAndAllUploads and
        /// HitOnCloseClick write both files.
        /// </summary>
        public void OnSaveToDiscClick(IRibbonControl control)
        {
            try
            {
                SaveFailedNotesToDisc();
            }
            catch (Exception l)
            {
                Helper.LogExceptionOnSystem(l.ToString());
            }
        }
        /// <summary>
        /// Saves the failures first and the history second, both on the calling thread. Each save
        /// catches and logs its own errors.
        /// </summary>
        internal void SaveFailedNotesAndAllUploads(IRibbonControl control)
        {
            try
            {
                SaveFailedNotesToDisc();
                SaveAllUploadsToDisc();
            }
            catch (Exception l)
            {
                Helper.LogExceptionOnSystem(l.ToString());
            }
        }
        /// <summary>
        /// Opens the updates window and fills it from Helper.FetchOutlookMeta. A pending restart
        /// only shows a message, and a logged-out user is asked to log in. With metadata it picks
        /// one of three messages: restart needed, update available (which also turns on the update
        /// badge) or already up to date. Without metadata it shows an error that mentions the
        /// internet connection.
        /// </summary>
        public void UpdateAndMaintenence(IRibbonControl control)
        {              
                        if (Helper.IsRestartRequired)
                        {
                            MessageBoxResult messageBoxResult = MessageBox.Show("Update already downloaded. Application needs to be restarted for changes to take effect.", "Update downloaded", System.Windows.MessageBoxButton.OK);
                        }
                        else
                        {
                            if (!Settings.Default.login_status)
                            {
                                MessageBoxResult messageBoxResult = MessageBox.Show("Please login to update plugin.", "Update Plugin", MessageBoxButton.OK);
                                return;
                            }
                            try
                            {
                                // destory the httpclient 
                                if (Helper.testStatusCode == -1)
                                    Helper.httpClient = null;

                                UpdatesAvailableForm = new UpdatesAvailableForm();
                                updatesAvailableWPFUserControl = UpdatesAvailableForm.elementHost1.Child as UpdatesAvailableWPFUserControl;
                                UpdatesAvailableForm.Show();
                                Helper.ProcessUITasks();
                                DalretoOutlookMeta dalretoOutlookMeta = Helper.FetchOutlookMeta();
                                if (dalretoOutlookMeta != null)
                                {
                                    if (dalretoOutlookMeta.IsNewestVersion && Helper.IsRestartRequired)
                                    {
                                        updatesAvailableWPFUserControl.UpdateMsgSelector = (int)OfficeConstants.UpdateMessageTypes.RestartExcel;

                                    }
                                    else
                                    {
                                        if (!dalretoOutlookMeta.IsNewestVersion)
                                        {

                                            updatesAvailableWPFUserControl.UpdateMsgSelector = (int)OfficeConstants.UpdateMessageTypes.UpdateAvailable;
                                            updatesAvailableWPFUserControl.UpdateMsg = dalretoOutlookMeta.UpdateMessage;
                                            if (!IsNewVersionAvailable)
                                                Dispatcher.CurrentDispatcher.Invoke(() => { IsNewVersionAvailable = true; });
                                        }
                                        else
                                        {
                                            updatesAvailableWPFUserControl.UpdateMsgSelector = (int)OfficeConstants.UpdateMessageTypes.AlreadyUpdated;
                                        }
                                    }
                                    updatesAvailableWPFUserControl.OutlookVersion = dalretoOutlookMeta.OutlookVersion;
                                    Helper.ProcessUITasks();
                                }
                                else
                                {
                                    // The += appends the hint to whatever failure text the control
                                    // already holds.
                                    updatesAvailableWPFUserControl.UpdateFailedMsgTextBlock.Text += " Please check your INTERNET connection.";
                                    updatesAvailableWPFUserControl.UpdateMsgSelector = (int)OfficeConstants.UpdateMessageTypes.ErrorOccured;
                                }
                            }
                            catch (Exception tt)
                            {
                                // On an exception the control's text is replaced by the exception
                                // message instead of appended to, and the error state is selected.
                                updatesAvailableWPFUserControl.UpdateFailedMsgTextBlock.Text = tt.Message;
                                updatesAvailableWPFUserControl.UpdateMsgSelector = (int)OfficeConstants.UpdateMessageTypes.ErrorOccured;
                                Helper.LogExceptionOnSystem(tt.ToString());
                            }
                        }
        }
        /// <summary>
        /// Asks for confirmation, then shows a wait window while Helper.DownloadNewOutlookPlugin
        /// runs with an empty string and true. The call blocks the calling thread until it returns.
        /// </summary>
        public void ForceUpdatePlugin(IRibbonControl control)
        {
            try
            {
                MessageBoxResult msgBoxResult = MessageBox.Show("Do you want to force update the plugin.", "Force Update", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (msgBoxResult == MessageBoxResult.Yes)
                {
                    PleaseWaitCommonWindow pleasewaitWindow = new PleaseWaitCommonWindow();
                    pleasewaitWindow.Show();
                    Helper.DownloadNewOutlookPlugin("", true);
                    pleasewaitWindow.Close();
                }
            }
            catch(Exception je)
            {
                Helper.LogExceptionOnSystem(je.ToString());
            }
        }
        /// <summary>
        /// Shows the proxy form modally and above other windows. Errors are logged.
        /// </summary>
        public void SetProxy(IRibbonControl control)
        {
            try
            {
                ProxyURLForm popup = new ProxyURLForm() { TopMost=true};
                popup.ShowDialog();
            }
            catch(Exception jio)
            {
                Helper.LogExceptionOnSystem(jio.ToString());
            }
        }
        /// <summary>
        /// On a pool thread, reloads users, tags, categories, entities and notebook settings in
        /// that order, then shows a message through the UI dispatcher if showPrompt is true.
        /// GetCategoryData and GetUserEntityData catch nothing, so an exception in either skips the
        /// later loaders and the prompt and is logged here.
        /// </summary>
        public void FetchUserAndTagsBG(IRibbonControl control = null, bool showPrompt = true)
        {             
                ThreadPool.QueueUserWorkItem(unusedState =>
                {
                    try
                    {
                        GetUserData();
                        GetTagsData();
                        GetCategoryData();
                        GetUserEntityData();
                        GetNotebookSettings();
                        if (showPrompt)
                            Helper.UiDispatcher.Invoke(() =>
                                                            {
                                                                MessageBox.Show(OfficeConstants.tagSyncedMsg, "Dalreto", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                                            });
                    }
                    catch (Exception e)
                    {
                        Helper.LogExceptionOnSystem(e.ToString());
                    }
                });
            
        }
        /// <summary>
        /// Sets the retry text from whether any row Failed and stores that result in errorInUpload.
        /// Only when the stored value changes does it redraw the sync button. It then commits edits
        /// and refreshes both grids on the window's dispatcher, so it can be called from pool
        /// threads. Example: rows Completed and Failed give "Retry" and switch the sync button to
        /// its notification image.
        /// </summary>
        public void RefreshMailStatusDatagrid()
        {
            RetryButtonText = (SendStatusList != null && SendStatusList.Any(ss => ss.Progress == OfficeConstants.UploadStatus.Failed.ToString())) ? "Retry" : "OK";
            bool anyFailed = RetryButtonText == "Retry";
            if (Settings.Default.errorInUpload != anyFailed)
            {
                Settings.Default.errorInUpload = anyFailed;
                Settings.Default.Save();
                invalidateRibbon("SyncButton");
            }

            // Without a status window only the setting and the ribbon are updated.
            if (mailStatusWindow == null)
                return;
            mailStatusWindow.Dispatcher.Invoke(() =>
            {
                if (mailStatusWindow != null && mailStatusWindow.mailStatusDataGrid.Items != null)
                {
                    mailStatusWindow.mailStatusDataGrid.CommitEdit();
                    mailStatusWindow.mailStatusDataGrid.Items.Refresh();
                }
                if (mailStatusWindow != null && mailStatusWindow.allUploadsDataGrid.Items != null)
                {
                    mailStatusWindow.allUploadsDataGrid.CommitEdit();
                    mailStatusWindow.allUploadsDataGrid.Items.Refresh();
                }
            });
        }
        /// <summary>
        /// Saves the history first, then the no-internet failures.
        /// </summary>
        public void HitOnCloseClick(IRibbonControl control)
        {
            try
            {
                SaveAllUploadsToDisc();
                SaveFailedNotesToDisc();
            }
            catch (Exception pa)
            {
                Helper.LogExceptionOnSystem(pa.ToString());
            }
        }
        #region Utils
        /// <summary>
        /// Finds an embedded resource by name, ignoring letter case, and returns its whole text.
        /// Returns null when no name matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            var resourceNames = asm.GetManifestResourceNames();
            for (var i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (var resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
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


        /// <summary>
        /// Each invalid file name character becomes one underscore, since the split leaves an empty
        /// piece between adjacent ones. Example: "a:b/c" gives "a_b_c" and "a&lt;&gt;b" gives
        /// "a__b".
        /// </summary>
        public string GetSafeFilename(string filename)
        {
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }
        internal void GetUserData()
        {
            try
            {
                var url = Settings.Default.user_domain + "/user/get_username_with_group_details/" + "?apikey = " + Helper.DecryptedUsid;
                var data = new Dictionary<string, string>();
                RequestsOld req = new RequestsOld(url, data, Helper.DecryptedUsid, false, false);
                JObject json = req.GetJObject();

                if (json != null && json["result"] != null)
                {
                    var userDataList = (JObject)json["response"]["result"]["user_data"];
                    var groupDataList = (JObject)json["response"]["result"]["group_data"];
                    UserGroupData = new List<string>();
                    foreach (var user in userDataList)
                    {
                        try
                        {
                            UserGroupData.Add("@" + user.Key + ", " + user.Value[0] + " " + user.Value[1]);
                        }

                        catch
                        {

                        }
                    }

                    foreach (var group in groupDataList)
                    {
                        try
                        {
                            UserGroupData.Add("@" + group.Key + "(Group), " + group.Value[0]);
                        }
                        catch
                        { }
                    }
                }
            }
            catch(Exception vv)
            {
                Helper.LogExceptionOnSystem(vv.ToString());
            }
        }
        /// <summary>
        /// Rebuilds TagsDetails and TagsData from the tags array, and TagCategoryDetails from the
        /// categories array, each only when that array is present. A tag whose fields fail to read
        /// is dropped alone. A category with a missing field ends the load, leaving
        /// TagCategoryDetails with the categories read so far.
        /// </summary>
        internal void GetTagsData()
        {
            try
            {
                var url = Settings.Default.user_domain + "/api/get_all_tags/";
                var data = new Dictionary<string, string>();
                RequestsOld req = new RequestsOld(url, data, Helper.DecryptedUsid,false,false);
                JObject json = req.GetJObject();

                if (json != null && json["result"] != null && json["result"]["tags"] != null)
                {
                    var tagArray = (JArray)json["result"]["tags"];
                    TagsData = new List<string>();
                    TagsDetails = new List<Tag>();
                    foreach (var tag in tagArray)
                    {
                        Tag newTag = null;
                        try
                        {
                             newTag = new Tag
                            {
                                Id = tag["id"].ToString(),
                                Name = tag["name"].ToString(),
                                CategoryId = tag["category_id"].ToString(),
                                ParentCategory = String.IsNullOrEmpty(tag["category_id"].ToString()) ? "" : tag["parent_category"].ToString(),
                                IsPrivate = (bool)tag["private"],
                                Group = tag["group"].ToString()
                            };
                        }
                        catch (Exception)
                        {
                        }
                        if(newTag!=null)
                            TagsDetails.Add(newTag);
                    }
                    foreach (var tag in TagsDetails)
                    {
                        // Example: tag "growth" in category "Macro" is listed as "#Macro: growth",
                        // and a tag without a category is listed as "#growth".
                        if (!String.IsNullOrEmpty(tag.CategoryId))
                            TagsData.Add("#" + tag.ParentCategory.ToString() + ": " + tag.Name.ToString());
                        else
                            TagsData.Add("#" + tag.Name.ToString());
                    }
                }
                if (json != null && json["result"] != null && json["result"]["categories"] != null)
                {
                    var TagCategoryArray = (JArray)json["result"]["categories"];
                    TagCategoryDetails = new List<TagCategory>();
                    foreach (var tagCategory in TagCategoryArray)
                    {
                        var newTagCategory = new TagCategory
                        {
                            Id = tagCategory["id"].ToString(),
                            Name = tagCategory["name"].ToString(),
                            Group = tagCategory["group"].ToString()
                        };
                        TagCategoryDetails.Add(newTagCategory);
                    }
                }
            }
            catch (Exception vvv)
            {
                Helper.LogExceptionOnSystem(vvv.ToString());
            }
        }
        /// <summary>
        /// Puts OfficeConstants.uncategorized at index 0 of the list returned by the server. A null
        /// or empty result sets CategoryData to null. Exceptions are not caught here.
        /// </summary>
        internal void GetCategoryData()
        {
            List<string> categoryList = new ApiCaller().GetAllNoteTypeForUser();
            if (categoryList != null && categoryList.Any())
            {
                CategoryData = categoryList;
                CategoryData.Insert(0,OfficeConstants.uncategorized);
            }
            else
                CategoryData = null;
        }
        /// <summary>
        /// Stores the user's company tickers in Helper.UserEntityData, or null when none come back.
        /// Exceptions are not caught here.
        /// </summary>
        internal void GetUserEntityData()
        {
            List<UserEntity> userCompanies = new ApiCaller().FetchUserCompaniesTicker();
            if (userCompanies != null && userCompanies.Any())
                Helper.UserEntityData = userCompanies;
            else
                Helper.UserEntityData = null;
        }
        /// <summary>
        /// Stores the used tickers in Helper.UsedTickers, or null when none come back.
        /// </summary>
        internal void GetUsedTags()
        {
            List<TickerInfo> usedTags = new ApiCaller().GetAllUsedTags();
            if (usedTags != null && usedTags.Any())
                Helper.UsedTickers = usedTags;
            else
                Helper.UsedTickers = null;
        }
        /// <summary>
        /// .Result blocks the calling thread until the request completes; FetchUserAndTagsBG calls
        /// it from a pool thread. A missing or non-boolean value is logged and leaves
        /// show_pvt_companies unchanged.
        /// </summary>
        internal void GetNotebookSettings()
        {
            try
            {
                JObject settings = new ApiCaller().FetchNotebookSettings().Result;
                OfficeConstants.show_pvt_companies = bool.Parse(settings["result"]["show_pvt_companies"].ToString());
            }
            catch(Exception aa)
            {
                Helper.LogExceptionOnSystem(aa.ToString());
            }
        }
        /// <summary>
        /// Loads the .msg with GemBox, replaces its HTML body with htmlContent and saves it as
        /// .eml, after deleting any existing file. Any failure returns false.
        /// </summary>
        public Boolean ConvertMSGToEMLUsingGembox(String msgFile, String emlFile, string htmlContent)
        {
            try
            {
                if (File.Exists(emlFile))
                    File.Delete(emlFile);
                ComponentInfo.SetLicense("GEMBOX-LICENSE-KEY");
                MailMessage mailMessage = MailMessage.Load(msgFile);
                mailMessage.BodyHtml = htmlContent;
                mailMessage.Save(emlFile);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Converts through Independentsoft's MIME conversion, keeping the message's own body,
        /// after deleting any existing .eml. Any failure returns false.
        /// </summary>
        public Boolean ConvertMSGToEMLUsingIndependentsoft(String msgFile, String emlFile)
        {
            try
            {
                if (File.Exists(emlFile))
                    File.Delete(emlFile);
                Independentsoft.Msg.Message msg = new Independentsoft.Msg.Message(msgFile);
                Independentsoft.Email.Mime.Message emlMsg = msg.ConvertToMimeMessage();
                emlMsg.Save(emlFile);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Tries the Independentsoft conversion first and falls back to GemBox, the only path that
        /// uses htmlContent. Returns true if either one wrote the file.
        /// </summary>
        public Boolean ConvertMSGToEML(String msgFile, String emlFile, string htmlContent)
        {
            Boolean isConversionSuccess = ConvertMSGToEMLUsingIndependentsoft(msgFile, emlFile);
            if (isConversionSuccess)
            {
                return true;
            }
            else
            {
                Boolean isConversionSuccess2 = ConvertMSGToEMLUsingGembox(msgFile, emlFile, htmlContent);
                if (isConversionSuccess2)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Recounts the Completed and total rows of SendStatusList and sets the percent and text.
        /// Example: 3 of 4 Completed gives 75 and "3 of 4 Tasks have completed successfully"; an
        /// empty list gives 0. Dispatcher.CurrentDispatcher belongs to the calling thread, so the
        /// work runs on whichever thread calls this method.
        /// </summary>
        internal void RefreshProgressBarWithoutClear()
        {
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                int totalSucceedCount = SendStatusList.Count(nts => nts.Progress == OfficeConstants.UploadStatus.Completed.ToString());
                int totalCount = SendStatusList.Count;
                if (totalUploadsCount != totalCount)
                    totalUploadsCount = totalCount;
                ProgressPercent = totalUploadsCount > 0 ? (float)totalSucceedCount / (float)totalUploadsCount * 100 : 0;
                ProgressText = totalSucceedCount.ToString() + " of " + totalUploadsCount.ToString() + " Tasks have completed successfully";
            }, DispatcherPriority.Normal);
        }
        /// <summary>
        /// Uses the same counts, but leaves ProgressPercent unchanged when the list is empty, while
        /// the text still reads "0 of 0". Errors, such as a null list, are logged.
        /// </summary>
        public void RefreshProgressBarWithClear()
        {
            try
            {
                totalUploadsCount = SendStatusList.Count();
                int totalSucceedCount = SendStatusList.Count(nts => nts.Progress == OfficeConstants.UploadStatus.Completed.ToString());

                if (totalUploadsCount > 0)
                    ProgressPercent = (float)totalSucceedCount / (float)totalUploadsCount * 100;
                ProgressText = totalSucceedCount.ToString() + " of " + totalUploadsCount.ToString() + " Tasks have completed successfully";
            }
            catch(Exception pt)
            {
                Helper.LogExceptionOnSystem(pt.ToString());
            }
        }
        /// <summary>
        /// Label callback that always returns "AutoSend". The on or off state shows only through
        /// the button image.
        /// </summary>
        public string AutoSendLabel(IRibbonControl control)
        {
            try
            {
                return "AutoSend";
            }
            catch (Exception pt)
            {
                Helper.LogExceptionOnSystem(pt.ToString());
                return "Please contact support";
            }
        }
        /// <summary>
        /// Enables the bound controls only while the user is logged in.
        /// </summary>
        public bool ButtonEnable(IRibbonControl control)
        {
            if (Settings.Default.login_status)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Caches the thesis check in the string setting thesisEnable. "true" or "false" answers at
        /// once. Any other value asks Helper.GetThesisGroup, then saves the answer and, when a
        /// group is found, its name. Logged-out users always get false.
        /// </summary>
        public bool ThesisEnable(IRibbonControl control)
        {
            if (Settings.Default.login_status) {
                if (Settings.Default.thesisEnable == "true")
                    return true;
                else if (Settings.Default.thesisEnable == "false")
                    return false;
                string userGroupStr = Helper.GetThesisGroup();
                if (String.IsNullOrEmpty(userGroupStr))
                {
                    Settings.Default.thesisEnable = "false";
                    Settings.Default.Save();
                    return false;
                }
                else
                {
                    Settings.Default.thesisEnable = "true";
                    Settings.Default.thesisGroup = userGroupStr;
                    Settings.Default.Save();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Picks the update image from the saved isNewVersionAvailable flag, which the
        /// IsNewVersionAvailable setter maintains.
        /// </summary>
        private Bitmap updateButtonImage()
        {
            if (Settings.Default.isNewVersionAvailable)
            {
                return new Bitmap(Properties.Resources.UpdateNotification);
            }
            else
            {
                return new Bitmap(Properties.Resources.Update);
            }
        }
        /// <summary>
        /// errorInUpload is written by RefreshMailStatusDatagrid, which redraws this button
        /// whenever the flag changes.
        /// </summary>
        private Bitmap syncButtonImage()
        {
            if (Settings.Default.errorInUpload)
            {
                return new Bitmap(Properties.Resources.SyncNotification);
            }
            else
            {
                return new Bitmap(Properties.Resources.Sync);
            }
        }
        /// <summary>
        /// Only LoginButton has a tooltip, worded by login state. Every other id gets null.
        /// </summary>
        public string SupertipCallback(IRibbonControl control)
        {
            try
            {
                switch (control.Id)
                {
                    case "LoginButton":
                        if (Settings.Default.login_status)
                        {
                            return "Logout from Dalreto Outlook Plug-in.";
                        }
                        else
                        {
                            return "Login to Dalreto Outlook Plug-in.";
                        }
                    default:
                        break;
                }
            }
            catch(Exception je)
            {
                Helper.LogExceptionOnSystem(je.ToString());
            }
            return null;
        }
        /// <summary>
        /// Also caches the returned label in loginLabel, which ShowLoginForm checks for "login".
        /// "Login to Dalreto" contains that text once lowercased, while "Logout" does not.
        /// </summary>
        public string LoginLabel(IRibbonControl control)
        {
            try
            {
                if (Settings.Default.login_status)
                {
                    loginLabel = "Logout";
                    return loginLabel;
                }
                else
                {
                    this.loginLabel = "Login to Dalreto";
                    return this.loginLabel;
                }
            }
            catch (Exception pt)
            {
                Helper.LogExceptionOnSystem(pt.ToString());
                return "Please contact support";
            }
        }
        /// <summary>
        /// Resets the group, category and name fields, then shows a new tag window bound to this
        /// instance. Every click makes a new window.
        /// </summary>
        public void OnCreateTagClick(IRibbonControl ribbonControl)
        {
            try
            {
                InitialiseTagCreationWindow();
                tagCreationWindow = new TagCreationWindow() { DataContext = this };
                tagCreationWindow.Show();
            }
            catch(Exception pt)
            {
                Helper.LogExceptionOnSystem(pt.ToString());
            }
        }
        /// <summary>
        /// Lists the distinct groups from TagCategoryDetails and shows the empty group as "Only
        /// me", adding it when missing. It sorts by display text, selects the empty group and
        /// clears the tag name. Selecting the group also resets the category list through the
        /// notifications in SelectedGroupToShareTag. Example: groups "", "Team" and "Desk" give
        /// Desk, Only me, Team, with "" selected.
        /// </summary>
        public void InitialiseTagCreationWindow()
        {
            UserGroupsToShareTag =new List<KeyValuePair<string, string>>();
            if (TagCategoryDetails != null)
            {
                foreach (var tagCategory in TagCategoryDetails)
                {
                    if (!UserGroupsToShareTag.Any(c => c.Key == tagCategory.Group))
                    {
                        if(String.IsNullOrEmpty(tagCategory.Group))
                            UserGroupsToShareTag.Add(new KeyValuePair<string, string>("", "Only me"));
                        else
                            UserGroupsToShareTag.Add(new KeyValuePair<string, string>(tagCategory.Group, tagCategory.Group));
                    }
                }
            }
            if (!UserGroupsToShareTag.Any(c => c.Key == ""))
                UserGroupsToShareTag.Add(new KeyValuePair<string, string>("", "Only me"));
            UserGroupsToShareTag = UserGroupsToShareTag.OrderBy(o => o.Value).ToList();
            KeyValuePair<string, string> defaultUserGroup = UserGroupsToShareTag.FirstOrDefault(u => u.Key == "");
            SelectedGroupToShareTag = (!defaultUserGroup.Equals(default(KeyValuePair<string, string>))) ? defaultUserGroup.Key : "";
            // Setting "" goes through GetValidHashTagName whenever the previous value differs, so
            // commonHelper must already exist.
            TagNameToCreateTag = "";
        }
        #endregion

        #region Property Changed declarations
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name when there is at least one subscriber, such
        /// as a WPF binding.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion     
    }
}
