/*
 * Acts as the COM add-in object that OneNote loads: it receives the connection and shutdown
 * events, serves the ribbon XML, labels and images, and runs the ribbon button callbacks. Button
 * handlers open WPF or WinForms windows on their own STA threads, so later calls reach those
 * windows through each window's Dispatcher. Server data such as users, groups, tags, categories,
 * note types and settings is fetched into fields on a thread-pool thread. The same instance is the
 * DataContext of the status and tag-creation windows through its notifying properties. Upload
 * state lives in SendStatusList, AllUploadsList and FailedNoteDueToInternetList; the last two are
 * written to files at shutdown and read back, then deleted, when the ribbon loads.
 */
using Extensibility;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Models;
using OfficeCommon.Misc;
using TaldaTro.Forms;
using TaldaTro.Helpers;
using TaldaTro.Models;
using TaldaTro.VM;
using TaldaTro.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Net;
using OfficeCommon.Windows;
using System.Text;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using OneNoteSelectedText;
using System.Text.RegularExpressions;

namespace TaldaTro
{
    /// <summary>
    /// COM registration lets OneNote create this class by its ProgId. It implements the add-in
    /// connection interface, the ribbon extensibility interface, and INotifyPropertyChanged for the
    /// WPF bindings of the windows that use it as DataContext.
    /// </summary>
    [ComVisible(true)]
    [Guid("88AB88AB-CDFB-4C68-9C3A-F10B75A5BC61")]
    [ProgId("TaldaTro")]
    public class AddIn : IDTExtensibility2, IRibbonExtensibility, INotifyPropertyChanged
    {
        /// <summary>
        /// Static so that the static invalidateRibbon can reach it. It is set in RibbonLoaded and
        /// cleared on disconnection, and invalidateRibbon does nothing while it is null.
        /// </summary>
        static Microsoft.Office.Core.IRibbonUI ribbon = null;
        /// <summary>
        /// Shared log, taken from Logger.Current in the constructor and disposed and set to null in
        /// OnDisconnection.
        /// </summary>
        static ILogger logger = null;
        /// <summary>
        /// Handle to the host process, kept so that StopTimer_Elapsed can end it after
        /// disconnection.
        /// </summary>
        private readonly Process process = null;
        /// <summary>
        /// Every image stream handed to the ribbon is added here and disposed in OnDisconnection.
        /// The list grows with each image callback, including the repeats that follow a ribbon
        /// invalidation.
        /// </summary>
        static List<IDisposable> trash = null;
        public static UpdatesAvailableForm UpdatesAvailableForm { get; set; }

        /// <summary>
        /// Used together with mouse_event in ShowLoginForm to move the pointer onto the new login
        /// window and click it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);
        /// <summary>
        /// Flag values passed to mouse_event for a left-button press and for its release.
        /// </summary>
        public const int MOUSEEVENTF_LEFTDOWN = 0x02;
        public const int MOUSEEVENTF_LEFTUP = 0x04;
        /// <summary>
        /// Holds the most recent login window created by ShowLoginForm on its own thread.
        /// </summary>
        public static NewLoginWindow loginWindow;
        /// <summary>
        /// Last text returned by LoginLabel. ShowLoginForm compares it with the saved login flag.
        /// </summary>
        string loginLabel;
        public List<string> UserGroupData;
        /// <summary>
        /// Display strings built by GetTagsData: "#Parent: Name" for a tag with a category,
        /// otherwise "#Name".
        /// </summary>
        public List<string> TagsData;
        /// <summary>
        /// Static tag and category lists filled by GetTagsData. The tag-creation code filters them
        /// by group and by parent category.
        /// </summary>
        public static List<Tag> TagsDetails;
        public static List<TagCategory> TagCategoryDetails;
        public TagCreationWindow tagCreationWindow;
        /// <summary>
        /// Note types from GetCategoryData with OfficeConstants.uncategorized first, or null when
        /// the server returned none.
        /// </summary>
        public List<string> CategoryData;
        /// <summary>
        /// Most recently created SendToDalretoVM. OnRetryClick resends through it.
        /// </summary>
        SendToDalretoVM sendToDalretoVM;
        /// <summary>
        /// Denominator of the progress bar. RefreshProgressBarWithClear resets it to
        /// SendStatusList's count, and it is decremented as completed items are cleared.
        /// </summary>
        public static int totalUploadsCount;
        /// <summary>
        /// Status window created by OpenSyncClickWindow on its own thread. Other threads reach it
        /// only through its Dispatcher.
        /// </summary>
        public static MailStatusWindow mailStatusWindow;
        public static SendToDalretoWindow sendToDalretoWindow;
        /// <summary>
        /// Error text set by IsInputDataValid; it is empty when the last check passed.
        /// </summary>
        internal string InvalidDataText;
        /// <summary>
        /// Notes queued for resending. The list is filled from InternetFailedNotes.txt at ribbon
        /// load and written back at shutdown.
        /// </summary>
        public List<NoteToSendInfoBase> FailedNoteDueToInternetList;
        public LiteDBHelper liteDBHelper;
        /// <summary>
        /// Created lazily by OnDefaultSettingsClick. While it is null, that method's first access
        /// throws and its catch path creates the window.
        /// </summary>
        public static SettingsWindow settingsWindow;
        public static BulkSelectionInputWindow bulkSelectionInputWindow;
        private User_Controls.UpdatesAvailableWPFUserControl updatesAvailableWPFUserControl;
        public OfficeCommon.CommonHelper commonHelper;

        /// <summary>
        /// Commands bound from the windows whose DataContext is this object. All of them are
        /// created in Init.
        /// </summary>
        public ICommand RetryCmd { get; set; }
        public ICommand CloseMailStatusCmd { get; set; }
        public ICommand ClearLogsCmd { get; set; }
        public ICommand OKCmd { get; set; }
        public ICommand CreateNewTagCmd { get; set; }

        private List<NoteToSendInfoBase> _SendStatusList;
        /// <summary>
        /// Items of the current send run shown in the status grid; the count of Completed entries
        /// drives the progress bar. The setter notifies only when a different list instance is
        /// assigned, so changes made inside the list need RefreshMailStatusDatagrid.
        /// </summary>
        public List<NoteToSendInfoBase> SendStatusList
        {
            get
            {
                return _SendStatusList;
            }
            set
            {
                if (value != _SendStatusList)
                {
                    _SendStatusList = value;
                    NotifyPropertyChanged();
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
                if (value != _FailedItemList)
                {
                    _FailedItemList = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private List<NoteToSendInfoBase> _AllUploadsList;
        /// <summary>
        /// History shown in the second status grid. loadAllSavedUploads fills it from disc, and
        /// SaveAllUploadsToDisc writes its finished items back.
        /// </summary>
        public List<NoteToSendInfoBase> AllUploadsList
        {
            get
            {
                return _AllUploadsList;
            }
            set
            {
                if (value != _AllUploadsList)
                {
                    _AllUploadsList = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private float _ProgressPercent;
        /// <summary>
        /// Percentage from 0 to 100, computed by RefreshProgressBarWithoutClear.
        /// </summary>
        public float ProgressPercent
        {
            get { return _ProgressPercent; }
            set
            {
                if (value != _ProgressPercent)
                {
                    _ProgressPercent = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _ProgressText;
        public string ProgressText
        {
            get { return _ProgressText; }
            set
            {
                if (value != _ProgressText)
                {
                    _ProgressText = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _HideMailStatusWindow;
        /// <summary>
        /// Initialised from the saved hideMailStatusWindow setting in Init.
        /// </summary>
        public bool HideMailStatusWindow
        {
            get { return _HideMailStatusWindow; }
            set
            {
                if (value != _HideMailStatusWindow)
                {
                    _HideMailStatusWindow = value;
                    NotifyPropertyChanged();
                }
            }
        }
       
        /// <summary>
        /// Backed by the persisted setting rather than a field, so the value survives restarts. The
        /// setter saves it and invalidates the whole ribbon, which makes updateButtonImage choose
        /// the notification image.
        /// </summary>
        public bool IsNewVersionAvailable
        {
            get
            {
                return  Properties.Settings.Default.isNewVersionAvailable;
            }
            set
            {
                Properties.Settings.Default.isNewVersionAvailable = value;
                Properties.Settings.Default.Save();
                NotifyPropertyChanged();
                invalidateRibbon();
            }
        }

        private string _TagNameToCreateTag;
        /// <summary>
        /// The setter compares the raw value with the stored one but stores the result of
        /// GetValidHashTagName, so the bound text can differ from what the user typed.
        /// </summary>
        public string TagNameToCreateTag
        {
            get { return _TagNameToCreateTag; }
            set
            {
                if (value != _TagNameToCreateTag)
                {
                    _TagNameToCreateTag = commonHelper.GetValidHashTagName(value);
                    NotifyPropertyChanged();
                }
            }
        }

        private List<KeyValuePair<string, string>> _UserGroupsToShareTag;
        /// <summary>
        /// Group choices for the tag-creation window, built by InitialiseTagCreationWindow as key
        /// and display pairs, with the empty key shown as "Only me".
        /// </summary>
        public List<KeyValuePair<string, string>> UserGroupsToShareTag
        {
            get { return _UserGroupsToShareTag; }
            set
            {
                if (value != _UserGroupsToShareTag)
                {
                    _UserGroupsToShareTag = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _SelectedGroupToShareTag;
        /// <summary>
        /// Changing the group also raises change notices for both category properties. Bindings
        /// then re-read ParentCategoryToCreateTag, which filters categories by the new group and
        /// resets SelectedCategoryToCreateTag.
        /// </summary>
        public string SelectedGroupToShareTag
        {
            get { return _SelectedGroupToShareTag; }
            set
            {
                if (value != _SelectedGroupToShareTag)
                {
                    _SelectedGroupToShareTag = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("ParentCategoryToCreateTag");
                    NotifyPropertyChanged("SelectedCategoryToCreateTag");
                }
            }
        }

        /// <summary>
        /// Built fresh on every read from TagCategoryDetails. It holds the names of categories in
        /// the selected group, without duplicates or empty names, plus an empty key shown as "No
        /// Group", ordered by display text. For categories "Beta" and "Alpha" the result is Alpha,
        /// Beta, No Group.
        /// </summary>
        public List<KeyValuePair<string, string>> ParentCategoryToCreateTag
        {
            get
            {
                List<KeyValuePair<string, string>> parentCategoryDictionary = new List<KeyValuePair<string, string>>();
                if (TagCategoryDetails != null)
                {
                    foreach (TagCategory t in TagCategoryDetails)
                    {
                        if (t.Group == SelectedGroupToShareTag)
                        {
                            if (!parentCategoryDictionary.Any(c => c.Key == t.Name))
                            {
                                if (!string.IsNullOrEmpty(t.Name))
                                    parentCategoryDictionary.Add(new KeyValuePair<string, string>(t.Name, t.Name));
                            }
                        }
                    }
                }
                if (!parentCategoryDictionary.Any(c => c.Key == ""))   //for empty key category parent
                    parentCategoryDictionary.Add(new KeyValuePair<string, string>("", "No Group"));
                parentCategoryDictionary = parentCategoryDictionary.OrderBy(o => o.Value).ToList();
                // Reading this property also resets the selection. The empty-key entry always
                // exists after the add above, so SelectedCategoryToCreateTag becomes "" on each
                // read.
                KeyValuePair<string, string> unsortedKVP = parentCategoryDictionary.FirstOrDefault(u => u.Key == "");
                SelectedCategoryToCreateTag = !unsortedKVP.Equals(default(KeyValuePair<string, string>)) ? unsortedKVP.Key : "";
                return parentCategoryDictionary;
            }
        }

        private string _SelectedCategoryToCreateTag;
        /// <summary>
        /// Parent category chosen for new tags, where "" means no parent. CreateNewTagClick matches
        /// it against Tag.ParentCategory.
        /// </summary>
        public string SelectedCategoryToCreateTag
        {
            get { return _SelectedCategoryToCreateTag; }
            set
            {
                if (value != _SelectedCategoryToCreateTag)
                {
                    _SelectedCategoryToCreateTag = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Adds TLS 1.1 and 1.2 to the enabled protocols used by later web requests, keeping the
        /// protocols already set.
        /// </summary>
        public AddIn()
        {
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Init runs before logger is assigned, so it reports its own failures through
            // Helper.LogExceptionOnSystem instead.
            Init();

            logger = Logger.Current;
            // trash must exist before the ribbon asks for images, because every image callback
            // adds to it.
            trash = new List<IDisposable>();
            process = Process.GetCurrentProcess();
            // UIHelper.PrepareUI runs here and is paired with UIHelper.Shutdown in
            // OnBeginShutdown.
            UIHelper.PrepareUI();
            logger.WriteLine();
            logger.WriteLine(string.Format("Starting {0}, process PID={1}", process.ProcessName, process.Id));

        }

        /// <summary>
        /// The signature fits a callback that takes a state object. It only ever sets
        /// IsNewVersionAvailable to true; a failed check or a current version leaves the saved flag
        /// as it was.
        /// </summary>
        public void CheckForUpdatesRibbon(object state)
        {
            try
            {
                DalretoOneNoteMeta result = Helper.FetchOneNoteMeta();
                if (!result.IsNewestVersion)
                {
                    IsNewVersionAvailable = true;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Prepares the files folder, restores the decrypted credentials, creates the helper and
        /// wires the commands. Any exception is logged, and the rest of Init is then skipped.
        /// </summary>
        private void Init()
        {
            try
            {
                if (!Directory.Exists(OfficeConstants.dalretoOneNoteFilesDir))
                    Directory.CreateDirectory(OfficeConstants.dalretoOneNoteFilesDir);

                // Credentials are decrypted only for a saved login and only when Helper does not
                // already hold them. A failed decryption leaves the value as "" instead of
                // stopping start-up.
                if (Properties.Settings.Default.login_status) //decryption has been failing sometime when user changed in OS
                {
                    if (Helper.DecryptedApid == "")
                    {
                        try { Helper.DecryptedApid = Helper.Decrypt(Properties.Settings.Default.apid, Helper.encryptKey); }
                        catch { Helper.DecryptedApid = ""; }
                    }
                    if (Helper.DecryptedUsid == "")
                    {
                        try { Helper.DecryptedUsid = Helper.Decrypt(Properties.Settings.Default.usid, Helper.encryptKey); }
                        catch { Helper.DecryptedUsid = ""; }
                    }
                }

                // commonHelper must exist before TagNameToCreateTag is set, because that setter
                // calls GetValidHashTagName.
                commonHelper = new OfficeCommon.CommonHelper(OfficeConstants.onenoteDbKey);

                SendStatusList = new List<NoteToSendInfoBase>();
                HideMailStatusWindow = Properties.Settings.Default.hideMailStatusWindow;

                RetryCmd = new DelegateCommand(OnRetryClick);
                CloseMailStatusCmd = new DelegateCommand(OnCloseMailStatusWindowClick);
                ClearLogsCmd = new DelegateCommand(ClearLogsClick);
                OKCmd = new DelegateCommand(OKClick);
                CreateNewTagCmd = new DelegateCommand(CreateNewTagClick);
                if (mailStatusWindow != null)
                    mailStatusWindow.OkRetryButton.Content = "OK";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Stores the OneNote application object for ApplicationManager. The custom array is only
        /// counted for the log.
        /// </summary>
        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            ApplicationManager.HostApplication = (Microsoft.Office.Interop.OneNote.Application)Application;
            int count = (custom == null ? 0 : custom.Length);
            logger.WriteLine(string.Format("OnConnection(ConnectionMode:{0},{1})", ConnectMode, count));
        }

        public void OnAddInsUpdate(ref Array custom)
        {
            int count = (custom == null ? 0 : custom.Length);
            logger.WriteLine(string.Format("OneAddInsUpdate({0})", count));
        }

        public void OnStartupComplete(ref Array custom)
        {
            int count = (custom == null ? 0 : custom.Length);
            logger.WriteLine(string.Format("OnStartupComplete({0})", count));
        }

        /// <summary>
        /// Pending and finished uploads are written to disc before the hotkeys and UI are torn
        /// down, so they are saved even if those later steps fail.
        /// </summary>
        public void OnBeginShutdown(ref Array custom)
        {
            SaveFailedNotesToDisc();
            SaveAllUploadsToDisc();
            int count = (custom == null ? 0 : custom.Length);
            logger.WriteLine(string.Format("OnBeginShutdown({0})", count));
            try
            {
                logger.WriteLine("Shutting down UI");
                HotkeyManager.Unregister();
                UIHelper.Shutdown();
            }
            catch (Exception ex)
            {
                logger.WriteLine(ex);
            }
        }

        /// <summary>
        /// Disposes the ribbon image streams, closes the log, clears the statics, and forces a
        /// collection with finalizers. It then starts a 2000 ms timer whose handler ends this
        /// process.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            int count = (custom == null ? 0 : custom.Length);
            logger.WriteLine(string.Format("OnDisconnection(RemoveMode:{0},{1})", RemoveMode, count));

            try
            {
                if (trash.Count > 0)
                {
                    logger.WriteLine(string.Format("Disposing {0} streams", trash.Count));

                    foreach (var instance in trash)
                    {
                        if (instance == null)
                            continue;

                        instance.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLine(ex);
            }

            logger.WriteLine("Closing log");
            logger.Dispose();
            logger = null;
            ribbon = null;
            trash = null;

            // Collecting and then waiting for finalizers lets the objects released above be
            // finalized before the process is killed.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // The timer is not kept in a field. After 2000 ms, StopTimer_Elapsed kills the current
            // process.
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(StopTimer_Elapsed);
            timer.Interval = 2000;
            timer.Start();
        }

        /// <summary>
        /// Errors are swallowed here because the log has already been closed at this point.
        /// </summary>
        private void StopTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (process != null)
                {
                    process.Kill();
                    process.Dispose();
                }
            }
            catch (Exception) { }
        }

        #region IRibbonExtensibility Members

        /// <summary>
        /// Returns the ribbon XML resource for any ribbon ID. The callback names in that XML are
        /// resolved against the public methods of this class.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            string s = Properties.Resources.Ribbon;
            return s;
        }

        #endregion

        #region Ribbon Callbacks
        //Create callback methods here. For more information about adding callback methods, visit http://go.microsoft.com/fwlink/?LinkID=271226

        public void RibbonLoaded(Microsoft.Office.Core.IRibbonUI iribbon)
        {
            // The ribbon is kept for later invalidation, and Helper.ribbon receives this add-in
            // instance.
            ribbon = iribbon;
            Helper.ribbon = this;
            /* Load failed notes from disc */
            LoadFailedNotesFromDisc();
            // Saved state is read from disc before Helper.SendFailedItemsTimer and the background
            // fetch run, so FailedNoteDueToInternetList and AllUploadsList are already filled.
            // Both files are deleted once read.
            loadAllSavedUploads();

            Helper.SendFailedItemsTimer();
            /* Improving performance at startup */
            Helper.PostLogin();
            // showPrompt is false, so the start-up fetch of users, tags and settings shows no
            // message box.
            FetchUserAndTagsBG(null, false);
        }

        /// <summary>
        /// Runs the same refresh as ribbon load, but on demand from a button.
        /// </summary>
        public void OnStartUpdate(IRibbonControl ribbonControl)
        {
            /* Improving performance at startup */
            Helper.PostLogin();
            FetchUserAndTagsBG(null, false);
        }

        /// <summary>
        /// Exports each page of the current section whose selected attribute is "all" to a PDF, and
        /// copies every file inserted in that page next to it, in a fresh folder per page.
        /// </summary>
        public void GetHtmlButton(IRibbonControl ribbonUI)
        {
            XmlDocument doc;
            string pageXml = "";
            using (ApplicationManager appManager = new ApplicationManager())
            {
                Microsoft.Office.Interop.OneNote.Application oneNoteApp = appManager.Application;
                // The notebook, section group and section names come from the hsSelf hierarchy XML
                // of the current window's IDs. When no section group is open its ID is empty and
                // that lookup is skipped.
                string currentNotebookID = oneNoteApp.Windows.CurrentWindow.CurrentNotebookId;
                oneNoteApp.GetHierarchy(currentNotebookID, Microsoft.Office.Interop.OneNote.HierarchyScope.hsSelf, out pageXml);
                doc = new XmlDocument();
                doc.LoadXml(pageXml);
                var currentNotebookName = doc.DocumentElement.GetAttribute("name");
                pageXml = "";
                string currentSectionGroupID = oneNoteApp.Windows.CurrentWindow.CurrentSectionGroupId;

                var currentSectionGroupName = "";
                if (!string.IsNullOrEmpty(currentSectionGroupID))
                {
                    oneNoteApp.GetHierarchy(currentSectionGroupID, Microsoft.Office.Interop.OneNote.HierarchyScope.hsSelf, out pageXml);
                    doc = new XmlDocument();
                    doc.LoadXml(pageXml);
                    currentSectionGroupName = doc.DocumentElement.GetAttribute("name");
                }
                pageXml = "";
                string currentSectionID = oneNoteApp.Windows.CurrentWindow.CurrentSectionId;
                // hsPages returns the section element with its pages as child nodes, which the
                // loop below walks.
                oneNoteApp.GetHierarchy(currentSectionID, Microsoft.Office.Interop.OneNote.HierarchyScope.hsPages, out pageXml);
                doc = new XmlDocument();
                doc.LoadXml(pageXml);
                var currentSectionIDName = doc.DocumentElement.GetAttribute("name");
                doc = new XmlDocument();
                doc.LoadXml(pageXml);
                int count = 0;
                foreach (XmlNode pageNode in doc.DocumentElement.ChildNodes)
                {
                    if (pageNode.Name == "one:Page")
                    {
                        // Only pages whose selected attribute is "all" are exported. Each one gets
                        // its own new "Dir#" plus GUID folder under dalretoOneNoteFilesDir.
                        if (pageNode.Attributes["selected"] != null && pageNode.Attributes["selected"].Value == "all")
                        {
                            string folderGUID = "Dir#" + Guid.NewGuid().ToString();
                            if (!Directory.Exists(OfficeConstants.dalretoOneNoteFilesDir + "\\" + folderGUID))
                                Directory.CreateDirectory(OfficeConstants.dalretoOneNoteFilesDir + "\\" + folderGUID);
                            string pageID = pageNode.Attributes["ID"].Value;
                            string mainPageTempPath = (OfficeConstants.dalretoOneNoteFilesDir + "\\" + folderGUID) + "\\" + Guid.NewGuid().ToString() + "MainPage.pdf";
                            count++;
                            // Publish writes the page as a PDF under a GUID-based name, so
                            // repeated exports do not collide.
                            oneNoteApp.Publish(pageID, mainPageTempPath, Microsoft.Office.Interop.OneNote.PublishFormat.pfPDF);
                            pageXml = "";
                            oneNoteApp.GetPageContent(pageID, out pageXml, Microsoft.Office.Interop.OneNote.PageInfo.piBasic);
                            var xmlDocument = System.Xml.Linq.XDocument.Parse(pageXml);
                            var ns = xmlDocument.Root.Name.Namespace;
                            // Every InsertedFile in the page, at any depth, is read from its
                            // pathCache location and written under its preferredName. Two
                            // attachments with the same preferredName therefore overwrite each
                            // other in the folder.
                            IEnumerable<System.Xml.Linq.XElement> descendants = xmlDocument.Descendants(ns + "InsertedFile");
                            foreach (var des in descendants)
                            {
                                var attribute = des.Attribute("pathCache");
                                string filePath = attribute.Value;
                                // pathSource is optional (absent for some inserted files) and unused.
                                var attributeFileName = des.Attribute("pathSource");
                                string fileName = attributeFileName?.Value;
                                var attributeFileFullName = des.Attribute("preferredName");
                                string fileFullName = attributeFileFullName.Value;
                                Byte[] attachedFileContent = System.IO.File.ReadAllBytes(filePath);
                                string actualAttachmentName = OfficeConstants.dalretoOneNoteFilesDir + "\\" + folderGUID + "\\" + fileFullName;
                                File.WriteAllBytes(actualAttachmentName, attachedFileContent);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Looks up a Bitmap resource by the name given in the ribbon XML and returns it as a
        /// read-only stream. On failure the ribbon gets null and the error is logged.
        /// </summary>
        public IStream GetImage(string imageName)
        {
            IStream result = null;

            try
            {
                result = ((Bitmap)global::TaldaTro.Properties.Resources.ResourceManager.GetObject(imageName)).GetReadOnlyStream();
                trash.Add((IDisposable)result);
            }
            catch (Exception ex)
            {
                logger.WriteLine(ex);
            }

            return result;
        }

        public string GetItemContent(IRibbonControl control)
        {
            return null;
        }

        public bool GetItemEnabled(IRibbonControl control)
        {
            return true;
        }

        /// <summary>
        /// The resource name is the control ID plus "_Label". ResourceManager.GetString returns
        /// null for a missing name, so only a thrown exception produces the "*name" fallback.
        /// </summary>
        public string GetItemLabel(IRibbonControl control)
        {
            string result;
            string resourceName = control.Id + "_Label";

            try
            {
                result = Properties.Resources.ResourceManager.GetString(resourceName);
            }
            catch (Exception ex)
            {
                logger.WriteLine(ex);
                result = "*" + resourceName;
            }

            return (result);
        }
        /// <summary>
        /// Same lookup as GetItemLabel, using the "_Screentip" suffix.
        /// </summary>
        public string GetItemScreentip(IRibbonControl control)
        {
            string resourceName = control.Id + "_Screentip";
            string result;

            try
            {
                result = Properties.Resources.ResourceManager.GetString(resourceName);
            }
            catch (Exception ex)
            {
                logger.WriteLine(ex);
                result = "*" + resourceName;
            }

            return result;
        }
        public bool GetItemVisible(IRibbonControl control)
        {
            return true;
        }

        public IStream GetOneMoreMenuImage(IRibbonControl control)
        {
            IStream result = null;
            try
            {
                result = Properties.Resources.Logo.GetReadOnlyStream();
                trash.Add((IDisposable)result);
            }
            catch (Exception ex)
            {
                logger.WriteLine(ex);
            }

            return result;
        }

        public IStream GetDoubleLineImage(IRibbonControl control)
        {
            IStream result = null;

            try
            {
                result = ((Bitmap)global::TaldaTro.Properties.Resources.ResourceManager.GetObject("DoubleLine")).GetReadOnlyStream();
                trash.Add((IDisposable)result);
            }
            catch (Exception ex)
            {
                logger.WriteLine(ex);
            }

            return result;
        }

        /// <summary>
        /// Ribbon buttons that use this callback are enabled only while the saved login flag is
        /// set.
        /// </summary>
        public bool ButtonEnable(IRibbonControl control)
        {
            return Properties.Settings.Default.login_status;
        }
        public IStream RibbonImage1(IRibbonControl control)
        {
            IStream result = null;
            try
            {
                result = Properties.Resources.login_128.GetReadOnlyStream();
                trash.Add((IDisposable)result);
            }
            catch (Exception ex)
            {
                logger.WriteLine(ex);
            }
            return result;
        }

        /// <summary>
        /// Chooses the image by control ID, and the login button shows the logout image while
        /// logged in. An unknown ID returns null.
        /// </summary>
        public IStream RibbonImage(IRibbonControl control)
        {
            IStream result = null;
            try
            {
                switch (control.Id)
                {
                    case "LoginButton":
                        if (!Properties.Settings.Default.login_status)
                        {
                            result = Properties.Resources.login_128.GetReadOnlyStream();
                            trash.Add((IDisposable)result);
                        }
                        else
                        {
                            result = Properties.Resources.logout.GetReadOnlyStream();
                            trash.Add((IDisposable)result);
                        }
                        break;
                    case "SettingsMenu":
                        result = Properties.Resources.settings.GetReadOnlyStream();
                        trash.Add((IDisposable)result);
                        break;

                    case "SendManuallyButton":
                        result = Properties.Resources.upload.GetReadOnlyStream();
                        trash.Add((IDisposable)result);
                        break;

                    // Returns directly because updateButtonImage adds its own stream to trash.
                    case "maintenenceButton":
                        return updateButtonImage();

                    case "SyncButton":
                        result = Properties.Resources.Sync.GetReadOnlyStream();
                        trash.Add((IDisposable)result);
                        break;

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }

            return result;
        }

        /// <summary>
        /// Shows the notification variant while the saved isNewVersionAvailable flag is set. The
        /// IsNewVersionAvailable setter invalidates the ribbon, so this method runs again after
        /// each change.
        /// </summary>
        private IStream updateButtonImage()
        {
            IStream result = null;
            if (!Properties.Settings.Default.isNewVersionAvailable)
            {
                result = Properties.Resources.Update.GetReadOnlyStream();
                trash.Add((IDisposable)result);
            }
            else
            {
                result = Properties.Resources.UpdateNotification.GetReadOnlyStream();
                trash.Add((IDisposable)result);
            }

            return result;
        }

        /// <summary>
        /// Also stores the text in loginLabel, which ShowLoginForm later compares with the login
        /// flag.
        /// </summary>
        public string LoginLabel(IRibbonControl control)
        {
            try
            {
                if (Properties.Settings.Default.login_status)
                    loginLabel = "Logout";
                else
                    loginLabel = "Login to Dalreto";
                return loginLabel;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
                return "Please contact support";
            }
        }

        /// <summary>
        /// Only LoginButton has a supertip; every other control gets null.
        /// </summary>
        public string SupertipCallback(IRibbonControl control)
        {
            try
            {
                switch (control.Id)
                {
                    case "LoginButton":
                        return (!Properties.Settings.Default.login_status ? "Login to Dalreto One Note Plug-in." : "Logout from Dalreto One Note Plug-in.");
                    default:
                        break;
                }
            }

            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
            return null;
        }

        /// <summary>
        /// Toggles login. When logged in it logs out; otherwise it opens the login window on its
        /// own thread. In both cases the ribbon is then invalidated so the label and image follow
        /// the new state.
        /// </summary>
        public void ShowLoginForm(IRibbonControl control)
        {
            // A saved login while the last label still contained "login" means the ribbon text is
            // stale. In that case the ribbon is only refreshed and the user is not logged out.
            if (Properties.Settings.Default.login_status && loginLabel.ToLower().Contains("login"))
            {
                ribbon.Invalidate();
            }
            else
            {
                if (Properties.Settings.Default.login_status)
                {
                    Properties.Settings.Default.login_status = false;

                    Helper.LogoutUser();

                    Properties.Settings.Default.Save();
                }
                else
                {
                    // The window gets an STA thread and its own Dispatcher.Run loop, which keeps
                    // that thread alive to serve the window.
                    RunOnThread(() =>
                    {
                        int left = 300;
                        int top = 300;
                        string loginPopUpLinkHackPath = OfficeConstants.customDocPropertyKey;
                        // The window is placed at 100, 200, so the screen point 300, 300 clicked
                        // below lies 200 px right of and 100 px below its top-left corner.
                        loginWindow = new NewLoginWindow
                        {
                            Topmost = true,
                            Owner = control.Context as Window,
                            Left = left - 200,
                            Top = top - 100
                        };
                        loginWindow.Show();
                        try
                        {
                            // The synthetic press and release at that point click inside the new
                            // window, which moves input focus into it. A failure here is ignored.
                            SetCursorPos(left, top);
                            mouse_event(MOUSEEVENTF_LEFTDOWN, left, top, 0, 0);
                            mouse_event(MOUSEEVENTF_LEFTUP, left, top, 0, 0);
                        }
                        catch { }
                        Dispatcher.Run();
                    });
                }
                // Runs right after the login thread starts, without waiting for the login window
                // to close.
                ribbon.Invalidate();
            }
        }

        /// <summary>
        /// WPF windows need an STA thread, and each call starts a new foreground thread because
        /// IsBackground is not set. Exceptions from the action are logged by message only, without
        /// the stack trace.
        /// </summary>
        public void RunOnThread(Action action)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(Convert.ToString(ex.Message));
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Static so that windows and helpers can refresh the ribbon. An empty control ID refreshes
        /// all controls; otherwise only the named one is refreshed. It does nothing before
        /// RibbonLoaded or after disconnection.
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
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        public void SendManually(IRibbonControl control)
        {
            try
            {
                // A new SendToDalretoVM is created only when neither window exists. If both
                // exist, only the send window is brought forward.
                if (sendToDalretoWindow == null && bulkSelectionInputWindow == null)
                {
                    sendToDalretoVM = new SendToDalretoVM(this, null);
                }
                else
                {
                    if (sendToDalretoWindow != null)
                    {
                        if (!sendToDalretoWindow.IsVisible)
                        {
                            // Each window lives on its own thread, so Show and the activation
                            // steps go through that window's Dispatcher.
                            sendToDalretoWindow.Dispatcher.Invoke(new Action(() =>
                            {
                                sendToDalretoWindow.Show();
                            }));
                        }
                        sendToDalretoWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            if (sendToDalretoWindow.WindowState == WindowState.Minimized)
                            {
                                sendToDalretoWindow.WindowState = WindowState.Normal;
                            }
                            sendToDalretoWindow.Activate();
                            // Setting Topmost to true and then false lifts the window above the
                            // others without leaving it always on top.
                            sendToDalretoWindow.Topmost = true;
                            sendToDalretoWindow.Topmost = false;
                            sendToDalretoWindow.Focus();
                        }));
                    }
                    else
                    {
                        if (!bulkSelectionInputWindow.IsVisible)
                        {
                            bulkSelectionInputWindow.Dispatcher.Invoke(new Action(() =>
                            {
                                bulkSelectionInputWindow.Show();
                            }));
                        }
                        bulkSelectionInputWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            if (bulkSelectionInputWindow.WindowState == WindowState.Minimized)
                            {
                                bulkSelectionInputWindow.WindowState = WindowState.Normal;
                            }
                            bulkSelectionInputWindow.Activate();
                            bulkSelectionInputWindow.Topmost = true;
                            bulkSelectionInputWindow.Topmost = false;
                            bulkSelectionInputWindow.Focus();
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reaching an existing window falls back to a new
                // SendToDalretoVM.
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
                sendToDalretoVM = new SendToDalretoVM(this, null);
            }
        }

        /// <summary>
        /// Opens the status window, or shows, restores and activates the existing one. Any
        /// exception while reaching the existing window opens a new one instead.
        /// </summary>
        public void OnSyncClick(IRibbonControl control = null)
        {
            try
            {
                if (mailStatusWindow == null)
                {
                    OpenSyncClickWindow();
                }
                else
                {
                    if (!mailStatusWindow.IsVisible)
                    {
                        mailStatusWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            mailStatusWindow.Show();
                        }));
                    }
                    mailStatusWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            if (mailStatusWindow.WindowState == WindowState.Minimized)
                            {
                                mailStatusWindow.WindowState = WindowState.Normal;
                            }
                            mailStatusWindow.Activate();
                            mailStatusWindow.Topmost = true;
                            mailStatusWindow.Focus();
                            mailStatusWindow.Topmost = false;
                        }));
                }
            }
            catch (Exception)
            {
                OpenSyncClickWindow();
            }
        }

        /// <summary>
        /// Counts the Completed items in SendStatusList against the static totalUploadsCount. With
        /// 3 completed of 4, the bar shows 75 and the text reads "3 of 4 Tasks have completed
        /// successfully". A zero total shows 0.
        /// </summary>
        internal void RefreshProgressBarWithoutClear()
        {
            // Progress is compared as the enum member's name string, "Completed".
            int success = SendStatusList.Count(nts => nts.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), OfficeConstants.UploadStatus.Completed));
            if (totalUploadsCount > 0)
                ProgressPercent = (((float)success / (float)totalUploadsCount) * 100);
            else
                ProgressPercent = 0;
            ProgressText = success.ToString() + " of " + totalUploadsCount.ToString() + " Tasks have completed successfully";
            if (mailStatusWindow != null)
            {
                try
                {
                    mailStatusWindow.Dispatcher.Invoke(new Action(() => {
                        mailStatusWindow.ProgressTextTB.Text = ProgressText;
                        mailStatusWindow.ProgressPercentTB.Value = ProgressPercent;
                    }));
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(Convert.ToString(ex));
                }
            }
        }

        /// <summary>
        /// Unlike RefreshProgressBarWithoutClear, this resets totalUploadsCount to the full
        /// SendStatusList count, and it does so only while a status window exists. With a zero
        /// count the bar value is left unchanged and only the text is updated.
        /// </summary>
        public void RefreshProgressBarWithClear()
        {
            try
            {
                if (mailStatusWindow != null)
                {
                    totalUploadsCount = SendStatusList.Count();
                    int success = SendStatusList.Count(nts => nts.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), OfficeConstants.UploadStatus.Completed));
                    mailStatusWindow.Dispatcher.Invoke(new Action(() => {
                        if (totalUploadsCount > 0)
                            mailStatusWindow.ProgressPercentTB.Value = ((float)success / totalUploadsCount) * 100;
                        mailStatusWindow.ProgressTextTB.Text = success.ToString() + " of " + totalUploadsCount.ToString() + " Tasks have completed successfully";
                    }));
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Must be called after the lists are changed in place, because their setters notify only
        /// when a new list instance is assigned.
        /// </summary>
        public void RefreshMailStatusDatagrid()
        {
            try
            {
                if (mailStatusWindow != null)
                {
                    mailStatusWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        // Any Failed item turns the button into Retry. OnRetryClick reads that
                        // label to decide between closing the window and resending.
                        if (SendStatusList != null && SendStatusList.Any(ss => (ss.Progress == OfficeConstants.UploadStatus.Failed.ToString())))
                            mailStatusWindow.OkRetryButton.Content = "Retry";
                        else
                            mailStatusWindow.OkRetryButton.Content = "OK";

                        if (mailStatusWindow != null && mailStatusWindow.mailStatusDataGrid.Items != null)
                        {
                            // CommitEdit ends any open cell edit first, because Items.Refresh
                            // throws while an edit or add transaction is pending.
                            mailStatusWindow.mailStatusDataGrid.CommitEdit();
                            mailStatusWindow.mailStatusDataGrid.Items.Refresh();
                        }

                        if (mailStatusWindow != null && mailStatusWindow.allUploadsDataGrid.Items != null)
                        {
                            mailStatusWindow.allUploadsDataGrid.CommitEdit();
                            mailStatusWindow.allUploadsDataGrid.Items.Refresh();
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary> Fetch UsernameWithGroup, UsedTags, CategoryData and UserEntityData in background without blocking UI</summary>
        public void FetchUserAndTagsBG(IRibbonControl control = null, Boolean showPrompt = true)
        {
            // The calls run on a thread-pool thread in this order. GetUserData, GetTagsData and
            // GetNotebookSettings catch their own errors. An exception from GetCategoryData,
            // GetUserEntityData or GetUsedTags skips the remaining calls and is logged here.
            ThreadPool.QueueUserWorkItem((unusedState) =>
            {
                try
                {
                    GetUserData();
                    GetTagsData();
                    GetCategoryData();
                    GetUserEntityData();
                    GetUsedTags();
                    GetNotebookSettings();
                    // Dispatcher.CurrentDispatcher is the pool thread's own dispatcher, so Invoke
                    // runs the message box directly on this thread. DefaultDesktopOnly shows it
                    // without an owner window.
                    if (showPrompt)
                        Dispatcher.CurrentDispatcher.Invoke(new Action(() => {
                            MessageBox.Show(OfficeConstants.tagSyncedMsg, "Dalreto", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        }));
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(Convert.ToString(ex));
                }
            });
        }

        internal Boolean IsInputDataValid(String inputShareSettings)
        {
            try
            {
                // For an entry "@ann, Ann Lee", both "@ann" and "ann" are accepted, so the
                // capacity is two per entry.
                List<string> userGroupDataForComparing = new List<string>(UserGroupData.Count * 2);
                foreach (string data in UserGroupData)
                {
                    var groupData = data.Split(',')[0];
                    userGroupDataForComparing.Add(groupData);
                    userGroupDataForComparing.Add(groupData.TrimStart('@'));
                }

                List<string> inputShareSettingsList = inputShareSettings.Split(',').ToList();
                Boolean validData = true;
                foreach (var inputShare in inputShareSettingsList)
                {
                    if (inputShare == "")
                        continue;

                    Boolean valueFound = false;
                    if (userGroupDataForComparing.Contains(inputShare))
                        valueFound = true;

                    validData &= valueFound;
                    if (!validData)
                    {
                        InvalidDataText = "Invalid user to share, Please check and try again";
                        break;
                    }
                }

                if (validData)
                    InvalidDataText = "";

                return validData;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
                return true;
            }
        }

        /// <summary>
        /// Rebuilds UserGroupData from the user_data and group_data objects of the response. An
        /// entry whose value array is too short is skipped silently. When the check on jData fails,
        /// the previous list is kept.
        /// </summary>
        internal void GetUserData()
        {
            try
            {
                string apiURL = Properties.Settings.Default.user_domain + "/user/get_username_with_group_details/?apikey = " + Helper.DecryptedUsid;
                Dictionary<string, string> dicData = new Dictionary<string, string>();
                RequestsOld request = new RequestsOld(apiURL, dicData, Helper.DecryptedUsid, false);
                var jData = request.GetJObject();

                if (jData != null && jData["result"] != null)
                {
                    JObject userData = (JObject)jData["response"]["result"]["user_data"];
                    JObject groupData = (JObject)jData["response"]["result"]["group_data"];
                    UserGroupData = new List<string>();
                    foreach (var item in userData)
                    {
                        try
                        {
                            UserGroupData.Add("@" + item.Key + ", " + item.Value[0]?.ToString() + " " + item.Value[1]?.ToString());
                        }
                        catch { }
                    }
                    foreach (KeyValuePair<string, JToken> item in groupData)
                    {
                        try
                        {
                            UserGroupData.Add("@" + item.Key + "(Group), " + item.Value[0]?.ToString());
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Replaces TagsData and TagsDetails when the response has tags, and TagCategoryDetails
        /// when it has categories. If either part is missing, that list keeps its previous value.
        /// </summary>
        internal void GetTagsData()
        {
            try
            {
                string apiURL = Properties.Settings.Default.user_domain + "/api/get_all_tags/";
                Dictionary<string, string> dicData = new Dictionary<string, string>();
                RequestsOld request = new RequestsOld(apiURL, dicData, Helper.DecryptedUsid, false);
                var jData = request.GetJObject();

                if (jData != null && jData["result"] != null && jData["result"]["tags"] != null)
                {
                    JArray tags = (JArray)jData["result"]["tags"];
                    TagsData = new List<string>();
                    TagsDetails = new List<Tag>();
                    foreach (var tag in tags)
                    {
                        // A tag missing any expected field is skipped instead of stopping the
                        // whole list. parent_category is read only for tags that have a
                        // category_id.
                        Tag tagDetail = null;
                        try
                        {
                            tagDetail = new Tag()
                            {
                                Id = tag["id"].ToString(),
                                Name = tag["name"].ToString(),
                                CategoryId = tag["category_id"].ToString(),
                                ParentCategory = string.IsNullOrEmpty(tag["category_id"].ToString()) ? "" : tag["parent_category"].ToString(),
                                IsPrivate = (bool)tag["private"],
                                Group = tag["group"].ToString()
                            };
                        }
                        catch (Exception) { }
                        if (tagDetail != null)
                            TagsDetails.Add(tagDetail);
                    }
                    foreach (var tag in TagsDetails)
                    {
                        if (!string.IsNullOrEmpty(tag.CategoryId))
                            TagsData.Add("#" + tag.ParentCategory.ToString() + ": " + tag.Name.ToString());
                        else
                            TagsData.Add("#" + tag.Name.ToString());
                    }
                }
                if (jData != null && jData["result"] != null && jData["result"]["categories"] != null)
                {
                    JArray categories = (JArray)jData["result"]["categories"];
                    TagCategoryDetails = new List<TagCategory>();
                    // Unlike tags, one malformed category ends the loop through the outer catch,
                    // leaving TagCategoryDetails with only the categories read so far.
                    foreach (var category in categories)
                    {
                        TagCategory cat = new TagCategory()
                        {
                            Id = category["id"].ToString(),
                            Name = category["name"].ToString(),
                            Group = category["group"].ToString()
                        };
                        TagCategoryDetails.Add(cat);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary> Category = note type </summary>
        internal void GetCategoryData()
        {
            // A null or empty result sets CategoryData to null. Otherwise the uncategorized entry
            // is put first, so [A, B] becomes [uncategorized, A, B]. Exceptions from ApiCaller
            // reach the caller.
            List<string> list = new ApiCaller().GetAllNoteTypeForUser();
            if (list != null && list.Any())
            {
                CategoryData = list;
                CategoryData.Insert(0, OfficeConstants.uncategorized);
            }
            else
                CategoryData = null;
        }        

        /// <summary>
        /// Stores the result in Helper.UserEntityData, with an empty list stored as null.
        /// </summary>
        internal void GetUserEntityData()
        {
            List<UserEntity> list = new ApiCaller().FetchUserCompaniesTicker();
            if (list != null && list.Any())
                Helper.UserEntityData = list;
            else
                Helper.UserEntityData = null;
        }

        /// <summary>
        /// Stores the result in Helper.UsedTickers the same way, with an empty list stored as null.
        /// </summary>
        internal void GetUsedTags()
        {
            List<TickerInfo> list = new ApiCaller().GetAllUsedTags();
            if (list != null && list.Any())
                Helper.UsedTickers = list;
            else
                Helper.UsedTickers = null;
        }

        /// <summary>
        /// Blocks on the task's Result. A missing or non-boolean show_pvt_companies value is
        /// logged, and the previous OfficeConstants value is kept.
        /// </summary>
        internal void GetNotebookSettings()
        {
            try
            {
                JObject result = new ApiCaller().FetchNotebookSettings().Result;
                OfficeConstants.show_pvt_companies = Boolean.Parse(result["result"]["show_pvt_companies"].ToString());
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        private void OKClick()
        {
            try
            {
                mailStatusWindow?.Close();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        public void OnRetryClick()
        {
            // The button label set in RefreshMailStatusDatagrid decides the action: "OK" closes
            // the window, anything else resends through the last SendToDalretoVM, if there is
            // one.
            if (mailStatusWindow.OkRetryButton.Content != null && mailStatusWindow.OkRetryButton.Content.ToString() == "OK")
                mailStatusWindow.Close();
            else
            {
                if (sendToDalretoVM == null)
                    return;
                sendToDalretoVM.OnSendClick(true);
            }
        }

        /// <summary>
        /// Removes the Completed entries from the history grid's list. They are collected first
        /// because removing items while enumerating the same list would throw. SendStatusList is
        /// not touched.
        /// </summary>
        private void ClearLogsClick()
        {
            try
            {
                if (AllUploadsList != null && AllUploadsList.Any())
                {
                    List<NoteToSendInfoBase> SecondList = AllUploadsList.Where(sst => sst.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), OfficeConstants.UploadStatus.Completed)).ToList();
                    foreach (var item in SecondList)
                        AllUploadsList.Remove(item);
                    RefreshMailStatusDatagrid();
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// The command parameter's text must parse as a bool; true clears completed items but keeps
        /// the window open. Removing 2 completed of 5 items leaves 3 and lowers totalUploadsCount
        /// by 2, so the bar restarts at 0 of 3.
        /// </summary>
        private void OnCloseMailStatusWindowClick(object dont_close_window)
        {
            var isDont_close_window = bool.Parse(dont_close_window.ToString());
            if (SendStatusList != null && SendStatusList.Any())
            {
                List<NoteToSendInfoBase> FirstList = SendStatusList.Where(sst => sst.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), OfficeConstants.UploadStatus.Completed)).ToList();
                foreach (var item in FirstList)
                {
                    SendStatusList.Remove(item);
                    totalUploadsCount--;
                }
                RefreshProgressBarWithoutClear();
                RefreshMailStatusDatagrid();
            }
            if (!isDont_close_window)
                if (mailStatusWindow != null)
                    mailStatusWindow.Close();
        }

        /// <summary>
        /// Creates the window on its own STA thread with this object as DataContext, and
        /// Dispatcher.Run keeps that thread serving it. The static field lets other threads find
        /// the window later.
        /// </summary>
        public void OpenSyncClickWindow()
        {
            try
            {
                RunOnThread(() =>
                {
                    try
                    {
                        mailStatusWindow = new MailStatusWindow(this)
                        {
                            DataContext = this
                        };
                        mailStatusWindow.Topmost = true;
                        // Topmost is set only around Show, so the window opens in front without
                        // staying there.
                        mailStatusWindow.Show();
                        mailStatusWindow.Topmost = false;
                        Dispatcher.Run();
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(Convert.ToString(ex));
                    }
                });
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Merges the in-memory queue with any notes already stored in InternetFailedNotes.txt and
        /// overwrites the file. It returns early when nothing is queued.
        /// </summary>
        internal void SaveFailedNotesToDisc()
        {
            try
            {
                if (FailedNoteDueToInternetList == null || FailedNoteDueToInternetList.Count() == 0)
                    return;

                string path = OfficeConstants.dalretoOneNoteFilesDir + "\\InternetFailedNotes.txt";

                // FailedInternetList is assigned the same list object as
                // FailedNoteDueToInternetList, so the entries read from disc are also appended to
                // the in-memory queue.
                List<NoteToSendInfoBase> FailedInternetList = new List<NoteToSendInfoBase>();
                FailedInternetList = FailedNoteDueToInternetList;

                // The read, merge and write run inside a SingleGlobalInstance scope built with
                // 10000. LoadFailedNotesFromDisc reads and deletes the file inside the same kind
                // of scope.
                using (SingleGlobalInstance instance = new SingleGlobalInstance(10000))
                {
                    if (File.Exists(path))
                    {
                        using (FileStream fileLock = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            string txt = File.ReadAllText(path);
                            List<NoteToSendInfoBase> PreviousFailedInternetList = JsonConvert.DeserializeObject<List<NoteToSendInfoBase>>(txt);
                            if (PreviousFailedInternetList != null && PreviousFailedInternetList.Count() > 0)
                                FailedInternetList.AddRange(PreviousFailedInternetList);
                        }
                    }
                    File.WriteAllText(path, JsonConvert.SerializeObject(FailedInternetList));
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }
        /// <summary>
        /// Replaces the queue with the file's contents and then deletes the file, so each saved
        /// note is loaded once. A missing file leaves the queue unchanged, and errors here are not
        /// caught.
        /// </summary>
        internal void LoadFailedNotesFromDisc()
        {
            string path = OfficeConstants.dalretoOneNoteFilesDir + "\\InternetFailedNotes.txt";
            if (!File.Exists(path))
                return;

            if (File.Exists(path))
            {

                using (SingleGlobalInstance instance = new SingleGlobalInstance(10000))
                {
                    string txt = File.ReadAllText(path);
                    FailedNoteDueToInternetList = JsonConvert.DeserializeObject<List<NoteToSendInfoBase>>(txt);
                    File.Delete(path);
                }
            }
        }

        public List<string> entityIdQueue;
        internal void SendFailedNotesFromInternetList(Object o)
        {
            // Called before Helper.noInternet is read. The method returns at once when that flag
            // is set or when nothing is queued.
            Helper.CheckInternetConnection();
            if (Helper.noInternet || FailedNoteDueToInternetList == null || FailedNoteDueToInternetList.Count == 0)
                return;

            // entityIdQueue holds the FileAppDataPath of every note handed to a new
            // SendToDalretoVM, which removes it when that upload ends, so a note that failed again
            // is resent on a later pass.
            if (entityIdQueue == null)
                entityIdQueue = new List<string>();

            try
            {
                if (FailedNoteDueToInternetList != null && FailedNoteDueToInternetList.Count > 0)
                {
                    for (int i = FailedNoteDueToInternetList.Count - 1; i >= 0; i--)
                    {
                        NoteToSendInfoBase note = FailedNoteDueToInternetList[i];
                        if (entityIdQueue.Contains(note.FileAppDataPath) || note.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), OfficeConstants.UploadStatus.Completed))
                            continue;
                        // The path is recorded before the SendToDalretoVM is created, so a second
                        // pass during that upload skips the note.
                        entityIdQueue.Add(note.FileAppDataPath);
                        sendToDalretoVM = new SendToDalretoVM(this, note);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Writes to saved_all_uploads.txt only Completed items and items that Failed for a reason
        /// other than "NoInternet"; items still in progress are not saved. Only the listed fields
        /// are copied. An empty list returns early and leaves any earlier file untouched.
        /// </summary>
        internal void SaveAllUploadsToDisc(Object o = null)
        {
            try
            {
                if (AllUploadsList == null || AllUploadsList.Count == 0)
                    return;

                List<NoteToSendInfoBase> temp = new List<NoteToSendInfoBase>();
                string path = OfficeConstants.dalretoOneNoteFilesDir + "/saved_all_uploads.txt";
                foreach (var x in AllUploadsList)
                {
                    if (x.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), OfficeConstants.UploadStatus.Completed) ||
                        (x.Progress == Enum.GetName(typeof(OfficeConstants.UploadStatus), OfficeConstants.UploadStatus.Failed) && x.FailureReason != "NoInternet"))
                    {
                        temp.Add(new NoteToSendInfoBase
                        {
                            NoteToSendInfoID = x.NoteToSendInfoID,
                            FileName = x.FileName,
                            Progress = x.Progress,
                            FileSystemPath = x.FileSystemPath,
                            FileAppDataPath = x.FileAppDataPath,
                            FailureReason = x.FailureReason,
                            TimeStamp = x.TimeStamp,
                            BatchId = x.BatchId,
                            ParentNoteId = x.ParentNoteId,
                            ReferenceId = x.ReferenceId,
                            Ticker = x.Ticker,
                            TagIds = x.TagIds,
                            ShareSettings = x.ShareSettings,
                            Category = x.Category
                        });
                    }
                }
                File.WriteAllText(path, JsonConvert.SerializeObject(temp));
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Adds every saved entry to AllUploadsList, keeping it sorted by newest TimeStamp first,
        /// so entries at 10:00 and 12:00 end up as 12:00, then 10:00. The file is then deleted.
        /// Errors here are not caught.
        /// </summary>
        internal void loadAllSavedUploads()
        {
            string path = OfficeConstants.dalretoOneNoteFilesDir + "/saved_all_uploads.txt";
            if (!File.Exists(path))
                return;
            string txt = File.ReadAllText(path);
            List<NoteToSendInfoBase> temp = JsonConvert.DeserializeObject<List<NoteToSendInfoBase>>(txt);
            if (AllUploadsList == null)
                AllUploadsList = new List<NoteToSendInfoBase>();
            foreach (var x in temp)
            {
                NoteToSendInfoBase sst = new NoteToSendInfoBase
                {
                    NoteToSendInfoID = x.NoteToSendInfoID,
                    FileName = x.FileName,
                    Progress = x.Progress,
                    FailureReason = x.FailureReason,
                    TimeStamp = x.TimeStamp,
                    FileSystemPath = x.FileSystemPath,
                    FileAppDataPath = x.FileAppDataPath,
                    BatchId = x.BatchId,
                    ParentNoteId = x.ParentNoteId,
                    ReferenceId = x.ReferenceId,
                    Ticker = x.Ticker,
                    TagIds = x.TagIds,
                    ShareSettings = x.ShareSettings,
                    Category = x.Category
                };
                AllUploadsList.Add(sst);
                AllUploadsList.Sort(delegate (NoteToSendInfoBase ps1, NoteToSendInfoBase ps2)
                {
                    return (DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
                });
            }
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary> Hidden Buttons to allow user try to send failed items or load all saved failed items just like app start scenario</summary>
        public void SendFailedItems(IRibbonControl control)
        {
            SendFailedNotesFromInternetList("sendfaileditems");
        }

        /// <summary>
        /// Repeats the start-up load. The failed-notes queue is replaced, while the saved uploads
        /// are added to the current history.
        /// </summary>
        public void LoadFailedItems(IRibbonControl control)
        {
            LoadFailedNotesFromDisc();
            loadAllSavedUploads();
        }

        /// <summary>
        /// Stops with a message while an update awaits a restart or while the user is logged out.
        /// Otherwise it checks the server on a new STA thread and shows the result in a modal form.
        /// </summary>
        public void UpdateAndMaintenence(IRibbonControl control)
        {
            if (Helper.IsRestartRequired)
            {
                MessageBoxResult mbr = MessageBox.Show("Update already downloaded. Application needs to be restarted for changes to take effect.", "Update downloaded", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            else if (!Properties.Settings.Default.login_status)
            {
                MessageBoxResult mbr = MessageBox.Show("Please login to update plugin.", "Update Plugin", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            else
            {
                try
                {
                    if (Helper.testStatusCode == -1)
                        Helper.httpClient = null; //replace earlier httpclient after proxy has been set
                    RunOnThread(() =>
                    {
                        // The form and its WPF control are created on the new thread, so that
                        // thread owns them and runs their modal loop in ShowDialog.
                        UpdatesAvailableForm = new UpdatesAvailableForm();
                        updatesAvailableWPFUserControl = UpdatesAvailableForm.elementHost1.Child as User_Controls.UpdatesAvailableWPFUserControl;
                        UpdatesAvailableForm.TopMost = true;
                        Helper.ProcessUITasks();

                        DalretoOneNoteMeta result = Helper.FetchOneNoteMeta();
                        if (result != null)
                        {
                            // UpdateMsgSelector becomes 6 when the server reports the newest
                            // version and a restart is pending. It becomes 7, with the server's
                            // message, when a newer version exists, 3 when the version is current,
                            // and 5 when no metadata came back.
                            if (result.IsNewestVersion && Helper.IsRestartRequired)
                            {
                                updatesAvailableWPFUserControl.UpdateMsgSelector = 6;
                            }
                            else
                            {
                                if (!result.IsNewestVersion)
                                {
                                    updatesAvailableWPFUserControl.UpdateMsgSelector = 7;
                                    updatesAvailableWPFUserControl.UpdateMsg = result.UpdateMessage;

                                    if (!IsNewVersionAvailable)
                                    {
                                        // The flag is raised only if it is not already set.
                                        // Raising it saves the setting and refreshes the ribbon
                                        // image.
                                        Dispatcher.CurrentDispatcher.Invoke(new Action(() =>
                                            IsNewVersionAvailable = true));
                                    }
                                }
                                else
                                {
                                    updatesAvailableWPFUserControl.UpdateMsgSelector = 3;
                                }
                            }
                            updatesAvailableWPFUserControl.OneNoteVersion = result.OneNoteVersion;
                            Helper.ProcessUITasks();
                        }
                        else
                        {
                            // The hint is appended to the control's own failure text rather than
                            // replacing it.
                            updatesAvailableWPFUserControl.UpdateFailedMsgTextBlock.Text += " Please check your INTERNET connection.";
                            updatesAvailableWPFUserControl.UpdateMsgSelector = 5;
                            Helper.ProcessUITasks();
                        }

                        UpdatesAvailableForm.ShowDialog();
                        UpdatesAvailableForm.TopMost = false;
                    });
                }
                catch (Exception ex)
                {
                    // Only failures before the thread starts land here; errors inside the thread
                    // are logged by RunOnThread.
                    updatesAvailableWPFUserControl.UpdateFailedMsgTextBlock.Text = ex.Message;
                    updatesAvailableWPFUserControl.UpdateMsgSelector = 5;
                    Helper.LogExceptionOnSystem(Convert.ToString(ex));
                }

            }

        }

        /// <summary>
        /// After a Yes, shows a wait window on a new thread while Helper.DownloadNewOneNotePlugin
        /// runs with an empty first argument and true, then closes the wait window.
        /// </summary>
        public void ForceUpdatePlugin(IRibbonControl control)
        {
            try
            {
                MessageBoxResult forceUpdatePluginRestart = MessageBox.Show("Do you want to force update the plugin.", "Force Update", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly);

                if (forceUpdatePluginRestart == MessageBoxResult.Yes)
                {
                    RunOnThread(() =>
                    {
                        PleaseWaitWindow pleaseWaitWindow = new PleaseWaitWindow();
                        pleaseWaitWindow.Show();
                        Helper.DownloadNewOneNotePlugin("", true);
                        pleaseWaitWindow.Close();
                    });
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Reuses the settings window when it exists. While settingsWindow is still null the first
        /// access throws, and the catch block creates the window on a new thread as a modal dialog.
        /// </summary>
        public void OnDefaultSettingsClick(IRibbonControl control)
        {
            try
            {
                if (!settingsWindow.IsVisible)
                {
                    settingsWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        settingsWindow.Show();
                    }));
                }
                settingsWindow.Dispatcher.Invoke(new Action(() =>
                {
                    if (settingsWindow.WindowState == WindowState.Minimized)
                    {
                        settingsWindow.WindowState = WindowState.Normal;
                    }
                    settingsWindow.Activate();
                    settingsWindow.Topmost = true;
                    settingsWindow.Topmost = false;
                    settingsWindow.Focus();
                }));
            }
            catch
            {
                try
                {
                    RunOnThread(() =>
                    {
                        settingsWindow = new SettingsWindow(this);
                        settingsWindow.Topmost = true;
                        settingsWindow.ShowDialog();
                    });
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(Convert.ToString(ex));
                }
            }
        }
            
        /// <summary>
        /// Shows the proxy form modally on the thread that runs the ribbon callback.
        /// </summary>
        public void SetProxy(IRibbonControl control)
        {
            try
            {
                ProxyURLForm proxyURLForm = new ProxyURLForm()
                {
                    TopMost = true
                };
                proxyURLForm.ShowDialog();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Splits the entered text on commas, trims spaces from each name, and stops if any name
        /// already exists with the same parent category and group. For "a, b" with both existing,
        /// it shows "#a,#b already exist.". Otherwise it sends the whole text in one
        /// ApiCaller.CategoryTags call.
        /// </summary>
        private void CreateNewTagClick()
        {
            try
            {
                if (string.IsNullOrEmpty(TagNameToCreateTag))
                {
                    MessageBox.Show(OfficeConstants.EmptyHashTagMessage, OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                //Verify whether tag hash tag already exist
                List<string> tagsToCreate = TagNameToCreateTag.Split(',').ToList();
                string alreadyExistingHashTags = "";

                foreach (var tagToCreate in tagsToCreate)
                {
                    if (TagsDetails.FirstOrDefault(tag => tag.Name == tagToCreate.Trim(' ') && tag.ParentCategory == SelectedCategoryToCreateTag && tag.Group == SelectedGroupToShareTag) != null)
                    {
                        alreadyExistingHashTags += "#" + tagToCreate.Trim(' ') + ",";
                    }
                }

                if (alreadyExistingHashTags != "")
                {
                    alreadyExistingHashTags = alreadyExistingHashTags.TrimEnd(',');
                    alreadyExistingHashTags += " already exist.";
                    MessageBox.Show(alreadyExistingHashTags, OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                //Creating hash tags
                PleaseWaitCommonWindow pleaseWaitWindow = new PleaseWaitCommonWindow()
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false
                };
                // The wait window is shown on this thread and closed on both the success path and
                // the failure path below.
                pleaseWaitWindow.Show();
                ApiCaller obj = new ApiCaller();
                CategoryTagsResponse categoryTagsResult = obj.CategoryTags(TagNameToCreateTag, SelectedCategoryToCreateTag, SelectedGroupToShareTag);
                if (categoryTagsResult.IsSuccess)
                {
                    // Reloads the tag lists so that the next duplicate check sees the new tags.
                    GetTagsData();  // for updated tag list
                    pleaseWaitWindow.Close();
                    alreadyExistingHashTags = "";
                    // Several created tags give "Tags #a,#b created successfully", and a single
                    // one gives "Tag #a created successfully".
                    if (categoryTagsResult.TagsInfo.Count > 1)
                    {
                        alreadyExistingHashTags = "Tags ";
                        foreach (var item in categoryTagsResult.TagsInfo)
                            alreadyExistingHashTags += "#" + item.Value + ",";
                        alreadyExistingHashTags = alreadyExistingHashTags.TrimEnd(',');
                        alreadyExistingHashTags += " created successfully";
                    }
                    else
                        alreadyExistingHashTags = "Tag #" + categoryTagsResult.TagsInfo[0].Value + " created successfully";
                    MessageBox.Show(alreadyExistingHashTags, OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    pleaseWaitWindow.Close();
                    MessageBox.Show(OfficeConstants.HashTagCreationFailedMessage, OfficeConstants.TagCreationMessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// The choice lists are built on the calling thread before the window's thread starts, so
        /// its bindings find them already filled.
        /// </summary>
        public void OnCreateTagClick(IRibbonControl ribbonControl)
        {

            try
            {
                InitialiseTagCreationWindow();
                RunOnThread(() =>
                {
                    // ShowDialog blocks the new thread until the window closes, and Topmost is
                    // cleared afterwards.
                    tagCreationWindow = new TagCreationWindow
                    {
                        DataContext = this
                    };
                    tagCreationWindow.SetDalretoIcon();
                    tagCreationWindow.Topmost = true;
                    tagCreationWindow.Focus();
                    tagCreationWindow.ShowDialog();
                    tagCreationWindow.Topmost = false;
                });
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(Convert.ToString(ex));
            }
        }

        /// <summary>
        /// Builds one entry per distinct group in TagCategoryDetails and shows the empty group as
        /// "Only me", adding that entry if it is missing. The list is ordered by display text, its
        /// empty entry is selected, and the tag name is cleared. With groups "Team" and "", the
        /// list is Only me, Team.
        /// </summary>
        public void InitialiseTagCreationWindow()
        {
            UserGroupsToShareTag = new List<KeyValuePair<string, string>>();
            if (TagCategoryDetails != null)
            {
                foreach (TagCategory t in TagCategoryDetails)
                {
                    if (!UserGroupsToShareTag.Any(c => c.Key == t.Group))
                    {
                        if (string.IsNullOrEmpty(t.Group))
                            UserGroupsToShareTag.Add(new KeyValuePair<string, string>("", "Only me"));//No user group
                        else
                            UserGroupsToShareTag.Add(new KeyValuePair<string, string>(t.Group, t.Group));
                    }
                }
            }
            if (!UserGroupsToShareTag.Any(c => c.Key == ""))   //for private share settings
                UserGroupsToShareTag.Add(new KeyValuePair<string, string>("", "Only me"));
            UserGroupsToShareTag = UserGroupsToShareTag.OrderBy(o => o.Value).ToList();
            KeyValuePair<string, string> unsortedKVP = UserGroupsToShareTag.FirstOrDefault(u => u.Key == "");

            // The empty-key entry always exists at this point, so SelectedGroupToShareTag becomes
            // "". When that changes the group, its setter raises the category notices.
            SelectedGroupToShareTag = !unsortedKVP.Equals(default(KeyValuePair<string, string>)) ? unsortedKVP.Key : "";
            TagNameToCreateTag = "";
        }

        #region PropertyChangedEventHandler
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #endregion
    }
}
