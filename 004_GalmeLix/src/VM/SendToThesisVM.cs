/*
 * Sends Outlook mails into sections of theses held by a remote service, in one of two modes chosen
 * by the constructor. In manual mode it builds one ThesisDataToSendVM per selected mail and opens
 * a search window. There the user pages through thesis search results and picks a thesis, whose
 * sections are fetched on a worker thread. Send then collects per-thesis publish settings into a
 * publish window, and the Publish command turns the selected sections into NoteToSendInfo records.
 * In auto mode a single entry with a preset section is built from the ribbon's auto-send mail and
 * sent at once. Both modes end in AddBlockAndPublish, which on a worker thread uploads attachment
 * files, adds attachments and a new section to each thesis, keeps progress and failures in lists
 * owned by the ribbon, and finally publishes the theses flagged for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using OfficeCommon.Windows;
using GalmeLix.Misc;
using GalmeLix.Models;
using GalmeLix.Properties;

namespace GalmeLix.VM
{
    /// <summary>
    /// Every settable property compares the new value with its backing field and raises
    /// PropertyChanged only when they differ, so assigning the same list instance again does not
    /// refresh bindings.
    /// </summary>
    public class SendToThesisVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the lists shared with the rest of the add-in (SendStatusList, AllUploadsList,
        /// ThesisFailedItemsList, entryIDQueue, SavedNoteInfoList); this view model creates them
        /// when they are null and adds, marks and removes records in them.
        /// </summary>
        private OutlookRibbon ribbon = null;
        /// <summary>
        /// Created only by OnOpenNoteSearchWindowClick in manual mode; PopulateSectionsForThesis
        /// marshals its results through this window's Dispatcher, and OnNextClick and OnBackClick
        /// retitle it.
        /// </summary>
        private ThesisSearchWindow thesisSearchWindow = null;
        /// <summary>
        /// Created by the manual branch of OnSendClick and closed by OnPublishThesisClick after the
        /// uploads are queued.
        /// </summary>
        private ThesisPublishWindow thesisPublishWindow = null;

        private string _NoteSearchText = null;

        /// <summary>
        /// Setting the text resets the page index so the next search starts from the default page,
        /// but it does not itself run a search; PopulateResultsForNotesCmd does that.
        /// </summary>
        public string NoteSearchText
        {
            get { return _NoteSearchText; }
            set
            {
                if (value != _NoteSearchText)
                {
                    _NoteSearchText = value;
                    ResetThesisPageIndex();
                    NotifyPropertyChanged("NoteSearchText");
                }
            }
        }

        private string _TickerSearchText = null;

        /// <summary>
        /// Behaves like NoteSearchText: a change resets the page index and waits for the search
        /// command.
        /// </summary>
        public string TickerSearchText
        {
            get { return _TickerSearchText; }
            set
            {
                if (value != _TickerSearchText)
                {
                    _TickerSearchText = value;
                    ResetThesisPageIndex();
                    NotifyPropertyChanged("TickerSearchText");
                }
            }
        }

        private List<SearchedNote> _SearchedNotesList = null;

        /// <summary>
        /// Replaced as a whole by OnPopulateResultsForNotesClick; the view is refreshed only when a
        /// new list reference is assigned.
        /// </summary>
        public List<SearchedNote> SearchedNotesList
        {
            get { return _SearchedNotesList; }
            set
            {
                if (value != _SearchedNotesList)
                {
                    _SearchedNotesList = value;
                    NotifyPropertyChanged("SearchedNotesList");
                }
            }
        }

        private SearchedNote _SelectedNote = null;

        /// <summary>
        /// Choosing a non-null note starts a background fetch of that note's thesis sections for
        /// the entry being shown; clearing the selection to null fetches nothing and keeps the
        /// entry's current sections.
        /// </summary>
        public SearchedNote SelectedNote
        {
            get { return _SelectedNote; }
            set
            {
                if (value != _SelectedNote)
                {
                    _SelectedNote = value;
                    NotifyPropertyChanged("SelectedNote");
                    if (_SelectedNote != null)
                        PopulateSectionsForThesis(_SelectedNote.ThesisId);
                }
            }
        }

        /// <summary>
        /// A new list is built on each get; the keys ("all", "mine", "shared") are the values
        /// stored in NoteMode and passed to FetchNotesListView, the values are the labels shown.
        /// </summary>
        public List<KeyValuePair<string,string>> NoteModeList 
        {
            get
            {
                return new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("all", "All"),
                    new KeyValuePair<string, string>("mine", "My Thesis"),
                    new KeyValuePair<string, string>("shared", "Shared"),
                };
            } 
        }

        private string _NoteMode = null;

        public string NoteMode
        {
            get { return _NoteMode; }
            set 
            {
                // A change reruns the search at once and then resets the page index; Init relies
                // on this when it assigns "all", so a search is started during construction.
                if (value != _NoteMode)
                {
                    _NoteMode = value;
                    NotifyPropertyChanged("NoteMode");
                    OnPopulateResultsForNotesClick();
                    ResetThesisPageIndex();
                }    
            }
        }

        private string _PageInfo = null;

        /// <summary>
        /// The setter also raises IsLastPage because that property depends on
        /// currentDataContextIndex, which has no notification of its own; OnNextClick and
        /// OnBackClick set PageInfo right after moving the index.
        /// </summary>
        public string PageInfo
        {
            get { return _PageInfo; }
            set 
            {
                if (value != _PageInfo)
                {
                    _PageInfo = value;
                    NotifyPropertyChanged("PageInfo");
                    NotifyPropertyChanged("IsLastPage");
                }
            }
        }

        private int _ThesisPageIndex = 0;

        /// <summary>
        /// Zero-based page of search results; the setter also raises ThesisPageText so the label
        /// follows the index.
        /// </summary>
        public int ThesisPageIndex
        {
            get { return _ThesisPageIndex; }
            set
            {
                if (value != _ThesisPageIndex)
                {
                    _ThesisPageIndex = value;
                    NotifyPropertyChanged("ThesisPageIndex");
                    NotifyPropertyChanged("ThesisPageText");
                }
            }
        }

        /// <summary>
        /// Shows the index one-based: index 0 gives "Page 1", index 2 gives "Page 3".
        /// </summary>
        public string ThesisPageText { get { return "Page " + (ThesisPageIndex + 1); } }

        private List<ThesisDataToSendVM> _DataToSendList = null;

        /// <summary>
        /// One entry per mail; in manual mode entry i belongs to mails[i], and the send methods
        /// walk this list with a counter to reach the matching mail.
        /// </summary>
        public List<ThesisDataToSendVM> DataToSendList
        {
            get { return _DataToSendList; }
            set
            {
                if (value != _DataToSendList)
                {
                    _DataToSendList = value;
                    NotifyPropertyChanged("DataToSendList");
                }
            }
        }

        private ThesisDataToSendVM _CurrentDataContext = null;

        /// <summary>
        /// The entry bound to the search window; OnNextClick and OnBackClick store it back at
        /// currentDataContextIndex before switching to another entry.
        /// </summary>
        public ThesisDataToSendVM CurrentDataContext
        {
            get { return _CurrentDataContext; }
            set
            {
                if (value != _CurrentDataContext)
                {
                    _CurrentDataContext = value;
                    NotifyPropertyChanged("CurrentDataContext");
                }
            }
        }

        /// <summary>
        /// Position of CurrentDataContext in DataToSendList; PopulateSectionsForThesis also reads
        /// it to decide which entry receives the fetched sections.
        /// </summary>
        private int currentDataContextIndex = 0;

        /// <summary>
        /// Position of CurrentThesisPublishInfo in AllThesisPublishInfo, moved by the publish
        /// window's previous and next commands.
        /// </summary>
        private int currentThesisIndex = 0;

        /// <summary>
        /// Set only by CreateChildVMForIndividualTag; in auto mode it stays 0, so the Next and Back
        /// buttons stay collapsed and IsLastPage is true.
        /// </summary>
        private int totalMails = 0;
        /// <summary>
        /// The selected mails that have a MailItem, in the same order as DataToSendList; used only
        /// when IsManualWindow is true.
        /// </summary>
        private List<MailItemWrapper> mails;

        /// <summary>
        /// With 3 mails the buttons are Visible; with 1 mail they are Collapsed.
        /// </summary>
        public Visibility AreNextBackButtonVisible
        {
            get 
            {
                if (totalMails > 1)
                    return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True when there is at most one mail or the last one is shown: with totalMails 3, index 1
        /// gives false and index 2 gives true.
        /// </summary>
        public bool IsLastPage
        {
            get
            {
                if (totalMails > 1 && currentDataContextIndex != (totalMails - 1))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// When Helper.UsedTickers is null or empty the ribbon is asked to load the used tags
        /// first; whatever Helper.UsedTickers holds afterwards is returned.
        /// </summary>
        public List<TickerInfo> TickersToFilterNotes
        {
            get 
            {
                if (Helper.UsedTickers == null || !Helper.UsedTickers.Any())
                    ribbon.GetUsedTags();
                return Helper.UsedTickers;
            }
        }

        /// <summary>
        /// Passes the ribbon's tag list straight through without copying or loading it.
        /// </summary>
        public List<string> TagsToSearchNotes
        {
            get
            {
                return ribbon.TagsData;
            }
        }

        private List<ThesisAttachmentInfo> _AttachmentList = null;

        /// <summary>
        /// Reassigned for every mail while entries are built, so after construction it holds the
        /// last mail's attachments, while each entry keeps its own list in NoteAttachments.
        /// </summary>
        public List<ThesisAttachmentInfo> AttachmentList
        {
            get { return _AttachmentList; }
            set
            {
                if (value != _AttachmentList)
                {
                    _AttachmentList = value;
                    NotifyPropertyChanged("AttachmentList");
                }
            }
        }

        private bool _IsManualWindow = false;
        /// <summary>
        /// Chooses where mail data comes from when records are built: mails[i] when true,
        /// ribbon.autoSendMailItem when false.
        /// </summary>
        public bool IsManualWindow
        {
            get { return _IsManualWindow; }
            set
            {
                if (value != _IsManualWindow)
                {
                    _IsManualWindow = value;
                    NotifyPropertyChanged("IsManualWindow");
                }
            }
        }

        private List<ThesisPublishInfo> _AllThesisPublishInfo = null;

        /// <summary>
        /// Holds one ThesisPublishInfo per distinct ThesisId; filled by the manual branch of
        /// OnSendClick or by RestorePublishInfoFromFailedItemsList, and read by
        /// OnPublishThesisClick and PublishAllThesisAfterUpload.
        /// </summary>
        public List<ThesisPublishInfo> AllThesisPublishInfo
        {
            get { return _AllThesisPublishInfo; }
            set
            {
                if (value != _AllThesisPublishInfo)
                {
                    _AllThesisPublishInfo = value;
                    NotifyPropertyChanged("AllThesisPublishInfo");
                }
            }
        }
        private ThesisPublishInfo _CurrentThesisPublishInfo = null;

        public ThesisPublishInfo CurrentThesisPublishInfo
        {
            get { return _CurrentThesisPublishInfo; }
            set
            {
                if (value != _CurrentThesisPublishInfo)
                {
                    _CurrentThesisPublishInfo = value;
                    NotifyPropertyChanged("CurrentThesisPublishInfo");
                }
            }
        }

        /// <summary>
        /// Visible only when two or more theses are being published; OnSendClick raises it by hand
        /// because it is computed from the list count.
        /// </summary>
        public Visibility DoMultipleThesisExist
        {
            get
            {
                if (AllThesisPublishInfo != null && AllThesisPublishInfo.Count > 1)
                    return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// With 2 theses, index 0 gives false and index 1 gives true; AllThesisPublishInfo must be
        /// non-null when this is read.
        /// </summary>
        public bool IsLastThesis
        {
            get
            {
                if (currentThesisIndex != (AllThesisPublishInfo.Count - 1))
                    return false;
                return true;
            }
        }

        private string _ThesisPublishPageInfo = null;

        /// <summary>
        /// The setter also raises IsLastThesis because that property reads currentThesisIndex,
        /// which does not notify.
        /// </summary>
        public string ThesisPublishPageInfo
        {
            get { return _ThesisPublishPageInfo; }
            set
            {
                if (value != _ThesisPublishPageInfo)
                {
                    _ThesisPublishPageInfo = value;
                    NotifyPropertyChanged("ThesisPublishPageInfo");
                    NotifyPropertyChanged("IsLastThesis");
                }
            }
        }

        private List<string> _AllUsersAndGroups = null;

        public List<string> AllUsersAndGroups
        {
            get { return _AllUsersAndGroups; }
            set
            {
                if (value != _AllUsersAndGroups)
                {
                    _AllUsersAndGroups = value;
                    NotifyPropertyChanged("AllUsersAndGroups");
                }
            }
        }

        private string _SelectedUserOrGroup = null;

        public string SelectedUserOrGroup
        {
            get { return _SelectedUserOrGroup; }
            set
            {
                if (value != _SelectedUserOrGroup)
                {
                    _SelectedUserOrGroup = value;
                    NotifyPropertyChanged("SelectedUserOrGroup");
                }
            }
        }

        private string _SelectedExternalEmail = null;

        /// <summary>
        /// Free text; OnAddEmailsClick accepts it only when it contains '@'.
        /// </summary>
        public string SelectedExternalEmail
        {
            get { return _SelectedExternalEmail; }
            set
            {
                if (value != _SelectedExternalEmail)
                {
                    _SelectedExternalEmail = value;
                    NotifyPropertyChanged("SelectedExternalEmail");
                }
            }
        }

        /// <summary>
        /// Placed between a new GUID and the safe file name of each saved attachment, for example
        /// "&lt;temp dir&gt;\&lt;guid&gt;_!_!_report.pdf"; the GUID keeps two attachments with the
        /// same name apart.
        /// </summary>
        private string uniqueSeparator = "_!_!_";

        /// <summary>
        /// All commands are assigned in Init; SendCmd hands its command parameter to OnSendClick,
        /// which parses it as a bool, so the binding must supply a value whose text is "True" or
        /// "False".
        /// </summary>
        public ICommand SendCmd { get; set; }

        public ICommand PopulateResultsForNotesCmd { get; set; }

        public ICommand ClearSelectedNotesCmd { get; set; }

        public ICommand AddSectionsCmd { get; set; }

        public ICommand NextCmd { get; set; }

        public ICommand BackCmd { get; set; }

        public ICommand LoadPreviousPageCmd { get; set; }

        public ICommand LoadNextPageCmd { get; set; }

        public ICommand LoadPreviousThesisCmd { get; set; }

        public ICommand LoadNextThesisCmd { get; set; }

        public ICommand PublishThesisCmd { get; set; }

        public ICommand AddUserOrGroupCmd { get; set; }

        public ICommand AddEmailsCmd { get; set; }

        public ICommand ClearAddedUserAndGroupsCmd { get; set; }

        /// <summary>
        /// Order matters: the ribbon and mode are stored first, Init wires the commands and
        /// defaults, and only then are entries built; any exception is logged and the object is
        /// returned in whatever state it reached.
        /// </summary>
        public SendToThesisVM(OutlookRibbon outlookRibbon, bool isManualWindow, NoteToSendInfoBase dtsm = null)
        {
            try
            {
                ribbon = outlookRibbon;
                IsManualWindow = isManualWindow;
                
                // Must run before the mode-specific steps, because the windows opened next bind to
                // the commands and OnSendClick depends on the lists set up from here on.
                Init();

                if (isManualWindow)
                {
                    // Entries must exist before the search window opens, since the window title is
                    // taken from CurrentDataContext.
                    CreateChildVMForIndividualTag();
                    OnOpenNoteSearchWindowClick();
                }
                else
                {
                    CreateChildVMForAutoSend(dtsm);
                    // Seeds AllThesisPublishInfo with the thesis and the publish, share and
                    // comment settings of the stored record, so PublishAllThesisAfterUpload can
                    // act on them after the upload.
                    RestorePublishInfoFromFailedItemsList(dtsm);
                    // False marks a first attempt rather than a retry; with IsManualWindow false
                    // this takes the branch that builds records and starts the upload at once.
                    OnSendClick(false);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
                
        }

        /// <summary>
        /// Wires every command, sets the note mode (which starts a search), resets the page index
        /// and starts the background load of users and groups; errors are logged, and the commands
        /// set before an error stay assigned.
        /// </summary>
        public void Init()
        {
            try
            {
                NextCmd = new DelegateCommand(OnNextClick);

                BackCmd = new DelegateCommand(OnBackClick);

                LoadPreviousPageCmd = new DelegateCommand(OnLoadPreviousPageClick);

                LoadNextPageCmd = new DelegateCommand(OnLoadNextPageClick);

                LoadPreviousThesisCmd = new DelegateCommand(OnLoadPreviousThesisClick);

                LoadNextThesisCmd = new DelegateCommand(OnLoadNextThesisClick);

                PublishThesisCmd = new DelegateCommand(OnPublishThesisClick);

                AddUserOrGroupCmd = new DelegateCommand(OnAddUserOrGroupClick);

                AddEmailsCmd = new DelegateCommand(OnAddEmailsClick);

                ClearAddedUserAndGroupsCmd = new DelegateCommand(OnClearAddedUserAndGroupsClick);

                PopulateResultsForNotesCmd = new DelegateCommand(OnPopulateResultsForNotesClick);

                // Uses the Action<object> form so the command parameter reaches OnSendClick; the
                // other commands ignore their parameter.
                SendCmd = new DelegateCommand(new Action<object>(OnSendClick));

                ClearSelectedNotesCmd = new DelegateCommand(OnClearSelectedNotesClick);

                // Goes through the NoteMode setter, which notifies, runs
                // OnPopulateResultsForNotesClick with its please-wait window, and resets the page
                // index.
                NoteMode = "all";

                ThesisPageIndex = OfficeConstants.DefaultThesisPageIndex;

                // Returns at once; the list is filled later on a thread-pool thread.
                PopulateUsersAndGroups();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread: it starts the list with the configured thesis group,
        /// fetches all users and the notebook data, finds the user group named like
        /// Settings.Default.thesisGroup, and adds each of its members that appears among the
        /// fetched users. Errors are logged and leave the list with whatever was added so far.
        /// </summary>
        public void PopulateUsersAndGroups()
        {
            ThreadPool.QueueUserWorkItem((unusedState) =>
            {
                try
                {
                    // Only this assignment raises a change notification; the later Add calls and
                    // the Sort change the same list in place. With a thesisGroup of "analysts" the
                    // first entry reads "analysts, @analysts(Group)".
                    AllUsersAndGroups = new List<string>{ Settings.Default.thesisGroup + ", @" + Settings.Default.thesisGroup + "(Group)" };

                    ApiCaller api = new ApiCaller();

                    FetchAllUsersResponse response = api.FetchAllUsers("1");
                    
                    JObject notesTagsAndUsersGroupsResponse = api.NotebookData("true");

                    // The notebook data must contain result.user_groups; otherwise only the group
                    // entry stays in the list.
                    if (notesTagsAndUsersGroupsResponse != null && notesTagsAndUsersGroupsResponse["result"] != null && notesTagsAndUsersGroupsResponse["result"]["user_groups"] != null)
                    {
                        JToken userGrpsJToken = notesTagsAndUsersGroupsResponse["result"]["user_groups"];
                        
                        foreach (JToken ugJToken in userGrpsJToken)
                        {
                            // Names are compared after lowercasing both sides, so "Analysts" in
                            // the response matches a setting of "analysts".
                            if (ugJToken["name"] != null && ugJToken["name"].ToString().ToLower() == Settings.Default.thesisGroup.ToLower())
                            {
                                if (ugJToken["members"] != null)
                                {
                                    // Each member is a user name; it is added only when the
                                    // FetchAllUsers response holds a user with exactly that
                                    // UserName, in the form "FullName, @UserName".
                                    foreach (string member in ugJToken["members"])
                                    {
                                        if (response != null && response.allUsers != null && response.allUsers.Any(u => u.UserName == member))
                                        {
                                            User user = response.allUsers.First(u => u.UserName == member);
                                            AllUsersAndGroups.Add(user.FullName + ", @" + user.UserName);
                                        }
                                    }
                                    // Stops after the first matching group that has a members
                                    // array, so members of at most one group are added.
                                    break;
                                }
                            }
                        }
                    }

                    // Default string ordering, so the group entry is sorted in among the users
                    // rather than kept first.
                    AllUsersAndGroups.Sort();
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.Message);
                }

            });
        }

        /// <summary>
        /// Builds one entry per selected mail that has a MailItem. totalMails counts those
        /// mails.
        /// </summary>
        private void CreateChildVMForIndividualTag()
        {
            try
            {
                // Nothing is built without an active explorer or a non-empty selection;
                // DataToSendList then stays null and totalMails stays 0.
                if (ribbon.ActiveExplorer != null)
                {
                    if (ribbon.CurrentSelection.Count > 0)
                    {
                        // Kept here: the ribbon replaces CurrentSelection on every send, and entry i
                        // of DataToSendList belongs to mails[i].
                        mails = ribbon.CurrentSelection.Where(w => w.MailItem != null).ToList();
                        totalMails = mails.Count;

                        DataToSendList = new List<ThesisDataToSendVM>();
                        foreach (MailItemWrapper mailWrapper in mails)
                        {
                            if (mailWrapper.MailItem != null)
                            {
                                if (mailWrapper.MailItem != null)
                                {
                                    ThesisDataToSendVM dataToSend = new ThesisDataToSendVM
                                    {
                                        EmailSubject = mailWrapper.MailItem.Subject ?? "No Subject",
                                    };

                                    dataToSend.BlockTitle = dataToSend.EmailSubject;

                                    // A new list per mail; assigning it to NoteAttachments below
                                    // gives each entry its own attachments.
                                    AttachmentList = new List<ThesisAttachmentInfo>();
                                    if (mailWrapper.MailItem.Attachments.Count > 0)
                                    {
                                        // Outlook's Attachments collection is 1-based, so i runs
                                        // from 1 to Count and is stored as AttachmentIndex for the
                                        // later Attachments[index] lookup when files are saved.
                                        for (int i = 1; i <= mailWrapper.MailItem.Attachments.Count; i++)
                                        {
                                            // Decided per attachment; the flag travels into
                                            // AttachmentDetails and later chooses between the
                                            // regular and the inline upload lists.
                                            bool IsInline = IsAttachmentInline(mailWrapper.MailItem, mailWrapper.MailItem.Attachments[i]);
                                            bool show = true;

                                            string attachmentFileName = "";
                                            string attachmentDisplayName = "";
                                            
                                            try
                                            {
                                                // When reading either name throws, both names fall
                                                // back to a numbered label: the third attachment
                                                // becomes "Picture Device Independent (Bitmap)
                                                // 3.png".
                                                attachmentFileName = mailWrapper.MailItem.Attachments[i].FileName;
                                                attachmentDisplayName = mailWrapper.MailItem.Attachments[i].DisplayName;
                                            }
                                            catch
                                            {
                                                attachmentFileName = attachmentDisplayName = "Picture Device Independent (Bitmap) " + i + ".png";
                                            }
 
                                            // Display name gets the mail subject in parentheses,
                                            // for example "chart.png (Q3 review)"; every
                                            // attachment starts selected and shown, and
                                            // ParentMailEntityID ties it to its mail wrapper.
                                            AttachmentList.Add(new ThesisAttachmentInfo
                                            {
                                                AttachmentIndex = i,
                                                AttachmentDisplayName = attachmentDisplayName + (mailWrapper.MailItem.Subject != null ? " (" + mailWrapper.MailItem.Subject.ToString() + ")" : ""),
                                                AttachmentFileName = attachmentFileName,
                                                ParentMailEntityID = mailWrapper.MailItemWrapperId,
                                                IsSelected = true,
                                                ShowAttachment = show,
                                                IsInline = IsInline
                                            });
                                        }
                                    }
                                    dataToSend.NoteAttachments = AttachmentList;

                                    DataToSendList.Add(dataToSend);
                                }
                            }
                        }

                        // When every selected item lacked a MailItem the list is empty, this index
                        // throws, and the catch below logs it.
                        CurrentDataContext = DataToSendList[0];
                        // With 3 mails this reads "1 out of 3"; with one mail it is empty.
                        PageInfo = totalMails > 1 ? "1 out of " + totalMails : "";
                        // Raised by hand because AreNextBackButtonVisible is computed from
                        // totalMails, which does not notify.
                        NotifyPropertyChanged("AreNextBackButtonVisible");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.Message);
            }
        }

        /// <summary>
        /// Builds a single entry from ribbon.autoSendMailItem with attachments gathered as in
        /// manual mode, then preselects one section from the ids in dtsm and flags the entry for
        /// block-only or block-and-publish according to dtsm.UploadType; no search window is
        /// involved.
        /// </summary>
        private void CreateChildVMForAutoSend(NoteToSendInfoBase dtsm)
        {
            try
            {
                DataToSendList = new List<ThesisDataToSendVM>();

                // When the wrapper has no MailItem, no entry is added and the later
                // DataToSendList[0] throws, which the catch logs.
                MailItemWrapper mailWrapper = ribbon.autoSendMailItem;
                if (mailWrapper.MailItem != null)
                {
                    if (mailWrapper.MailItem != null)
                    {
                        ThesisDataToSendVM dataToSend = new ThesisDataToSendVM
                        {
                            EmailSubject = mailWrapper.MailItem.Subject ?? "No Subject",
                        };

                        dataToSend.BlockTitle = dataToSend.EmailSubject;

                        AttachmentList = new List<ThesisAttachmentInfo>();
                        if (mailWrapper.MailItem.Attachments.Count > 0)
                        {
                            for (int i = 1; i <= mailWrapper.MailItem.Attachments.Count; i++)
                            {
                                bool IsInline = IsAttachmentInline(mailWrapper.MailItem, mailWrapper.MailItem.Attachments[i]);
                                bool show = true;

                                string attachmentFileName = "";
                                string attachmentDisplayName = "";

                                try
                                {
                                    attachmentFileName = mailWrapper.MailItem.Attachments[i].FileName;
                                    attachmentDisplayName = mailWrapper.MailItem.Attachments[i].DisplayName;
                                }
                                catch
                                {
                                    attachmentFileName = attachmentDisplayName = "Picture Device Independent (Bitmap) " + i + ".png";
                                }
                                
                                AttachmentList.Add(new ThesisAttachmentInfo
                                {
                                    AttachmentIndex = i,
                                    AttachmentDisplayName = attachmentDisplayName + (mailWrapper.MailItem.Subject != null ? " (" + mailWrapper.MailItem.Subject.ToString() + ")" : ""),
                                    AttachmentFileName = attachmentFileName,
                                    ParentMailEntityID = mailWrapper.MailItemWrapperId,
                                    IsSelected = true,
                                    ShowAttachment = show,
                                    IsInline = IsInline
                                });
                            }
                        }
                        dataToSend.NoteAttachments = AttachmentList;

                        // Only the ThesisPublish code from uploadTypeDict sets AddBlockAndPublish;
                        // any other upload type is sent as a plain block.
                        if (dtsm.UploadType == OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisPublish.ToString()])
                            dataToSend.AddBlockAndPublish = true;
                        else dataToSend.AddBlock = true;
                        
                        // Built straight from the stored ids, so SectionName and ThesisName stay
                        // unset; nothing is fetched from the server in this mode.
                        Section section = new Section();
                        section.IsSelected = true;
                        section.SectionId = dtsm.SectionId;
                        section.IsDisabled = false;

                        ThesisWithSections thesis = new ThesisWithSections();
                        thesis.Sections = new List<Section> { section };
                        thesis.ThesisId = dtsm.ThesisId;
                        thesis.NoteId = dtsm.NoteId;
                        dataToSend.ThesisWithSectionsList = new List<ThesisWithSections> { thesis };

                        DataToSendList.Add(dataToSend);
                    }
                }

                // The single entry becomes current so the send code finds it at index 0.
                CurrentDataContext = DataToSendList[0];
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.Message);
            }
        }

        /// <summary>
        /// Reads one MAPI property of the attachment through PropertyAccessor and treats the
        /// attachment as inline when that value is a non-empty string or not a string at all; if
        /// reading throws, the error is logged and false is returned.
        /// </summary>
        private bool IsAttachmentInline(Microsoft.Office.Interop.Outlook.MailItem selectedMail, Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            bool IsInline = false;
            try
            {
                object object_type = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E");
                // A null value also counts as inline because it is not a string; only an empty
                // string gives false.
                if (!(object_type is string) || !String.IsNullOrEmpty(object_type as string))
                    IsInline = true;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return IsInline;
        }

        /// <summary>
        /// Fetches the thesis on a worker thread, turns its "Tab" children into sections with the
        /// first one preselected, and then on the search window's UI thread replaces the current
        /// entry's thesis list with this single thesis, so a mail targets one thesis at a time.
        /// </summary>
        public void PopulateSectionsForThesis(string thesisId)
        {
            try
            {
                ThreadPool.QueueUserWorkItem((unusedState) =>
                {
                    try
                    {
                        ApiCaller api = new ApiCaller();

                        JObject thesisResponse = api.ThesisEntityGet(thesisId);

                        // Expects result.res[0] with root_id, name, note_id and children; a
                        // missing key throws, is logged, and leaves the entry unchanged.
                        JToken thesisJToken = thesisResponse["result"]["res"][0];
                        JArray children = thesisJToken["children"] as JArray;

                        ThesisWithSections thesisWithSections = new ThesisWithSections
                        {
                            ThesisId = thesisJToken["root_id"].ToString(),
                            ThesisName = thesisJToken["name"].ToString(),
                            NoteId = thesisJToken["note_id"].ToString(),
                            Sections = new List<Section>()
                        };
  
                        // Children of [Tab A, Block, Tab B] give sections A (selected) and B; the
                        // Block child is skipped.
                        bool defaultSectionSelected = false;
                        foreach (JToken child in children)
                        {
                            string childEntityType = child["entity_type"].ToString();
                            // Children of any other entity type are skipped.
                            if (childEntityType == "Tab")
                            {
                                string SectionName = child["name"].ToString();
                                string SectionId = child["id"].ToString();

                                Section section = new Section
                                {
                                    SectionId = SectionId,
                                    SectionName = SectionName
                                };
                                
                                if (!defaultSectionSelected)
                                {
                                    defaultSectionSelected = true;
                                    section.IsSelected = true;
                                }

                                thesisWithSections.Sections.Add(section);
                            }
                        }

                        // Entry properties are bound to the search window, so the change is made
                        // on that window's thread; currentDataContextIndex is read when this
                        // delegate runs there.
                        thesisSearchWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                CurrentDataContext = DataToSendList[currentDataContextIndex];

                                CurrentDataContext.ThesisWithSectionsList = new List<ThesisWithSections> { thesisWithSections };

                                // Stored back into the list because the send methods walk
                                // DataToSendList, not CurrentDataContext.
                                DataToSendList[currentDataContextIndex] = CurrentDataContext;
                            }
                            catch (Exception ex)
                            {
                                Helper.LogExceptionOnSystem(ex.ToString());
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                });
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.Message);
            }
        }

        /// <summary>
        /// The setter notifies only when the index actually changes.
        /// </summary>
        public void ResetThesisPageIndex()
        {
            ThesisPageIndex = OfficeConstants.DefaultThesisPageIndex;
        }

        /// <summary>
        /// Shows a please-wait window, then on a worker thread fetches one page of thesis notes
        /// filtered by note text, ticker text and mode, stores the results and closes the wait
        /// window.
        /// </summary>
        private void OnPopulateResultsForNotesClick()
        {
            try
            {
                // Shown without blocking, on the calling thread.
                PleaseWaitCommonWindow pleaseWaitCommonWindow = new PleaseWaitCommonWindow
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false
                };
                pleaseWaitCommonWindow.Show();

                ThreadPool.QueueUserWorkItem((unusedState) =>
                {
                    try
                    {
                        ApiCaller api = new ApiCaller();

                        // The second filter is always empty, the type list is fixed to "thesis",
                        // and the page size is fixed at 10; ThesisPageIndex is passed as is.
                        FetchNotesListViewResponse response = api.FetchNotesListView(NoteSearchText, "", TickerSearchText, new List<string> { "thesis" }, NoteMode, ThesisPageIndex, 10);

                        // Dispatcher.CurrentDispatcher on a pool thread is that worker's own
                        // dispatcher, so this delegate runs inline on the worker and
                        // SearchedNotesList is set from there.
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new Action(() =>
                        {
                            SearchedNotesList = response.SearchedNotes;

                            try
                            {
                                // The wait window may be touched only from the thread that created
                                // it, so its own Dispatcher is used to close it.
                                pleaseWaitCommonWindow.Dispatcher.Invoke(new Action(() =>
                                {
                                    pleaseWaitCommonWindow.Close();
                                }));
                            }
                            catch (System.Exception ex)
                            {
                                Helper.LogExceptionOnSystem(ex.ToString());
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                });
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Opens the search window bound to this view model, titles it after the current mail,
        /// starts a search, and shows it without blocking.
        /// </summary>
        private void OnOpenNoteSearchWindowClick()
        {
            try
            {
                thesisSearchWindow = new ThesisSearchWindow
                {
                    DataContext = this,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                };

                // A subject "Q3 review" gives "Add a Thesis Block - Q3 review"; a mail without a
                // subject was stored as "No Subject", giving "Add a Thesis Block - No Subject".
                thesisSearchWindow.Title = "Add a Thesis Block" + (CurrentDataContext != null && !string.IsNullOrEmpty(CurrentDataContext.EmailSubject) ? " - " + CurrentDataContext.EmailSubject : "");

                // Queued before Show, so the wait window can appear ahead of the search window.
                OnPopulateResultsForNotesClick();

                thesisSearchWindow.Show();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Has three branches: a retry requeues failed records; auto mode builds records for the
        /// selected sections and uploads them; manual mode only checks that each mail has a thesis
        /// and opens the publish window, with the upload left to OnPublishThesisClick. Errors are
        /// logged.
        /// </summary>
        internal void OnSendClick(object from_retry)
        {
            try
            {
                List<NoteToSendInfo> ThesisToSendList = new List<NoteToSendInfo>();

                // Created here if missing, because every branch later adds to or sorts these
                // lists.
                if (ribbon.SendStatusList == null)
                    ribbon.SendStatusList = new List<NoteToSendInfo>();

                if (ribbon.AllUploadsList == null)
                    ribbon.AllUploadsList = new List<NoteToSendInfo>();

                // Parsed from its text, so a bool or the strings "true"/"False" all work; null
                // throws and is logged by the catch.
                bool retry = bool.Parse(from_retry.ToString());
                if (retry)
                {
                    // Nothing happens unless at least one failed record still has Progress Failed.
                    if (ribbon.ThesisFailedItemsList == null || !ribbon.ThesisFailedItemsList.Any() || !ribbon.ThesisFailedItemsList.Any(fi => fi.Progress == OfficeConstants.UploadStatus.Failed.ToString()))
                        return;

                    if (ribbon.entryIDQueue == null)
                        ribbon.entryIDQueue = new List<KeyValuePair<string, int>>();

                    foreach (NoteToSendInfo ntsi in ribbon.ThesisFailedItemsList)
                    {
                        // Skips records already queued under the same wrapper id and
                        // NoteToSendInfoID, and records already Completed; a record leaves the
                        // queue only when AddBlockAndPublish finishes it, so a second retry does
                        // not send it twice.
                        if (ribbon.entryIDQueue.Any(ss => ss.Key == ntsi.MailItemWrapperId && ss.Value == ntsi.NoteToSendInfoID) || ntsi.Progress == OfficeConstants.UploadStatus.Completed.ToString())
                            continue;
                        
                        // Marked Uploading before the upload starts so the status grid shows it in
                        // progress.
                        ntsi.Progress = OfficeConstants.UploadStatus.Uploading.ToString();

                        // Gives PublishAllThesisAfterUpload a publish entry for this thesis; only
                        // the first record of each ThesisId creates one.
                        RestorePublishInfoFromFailedItemsList(ntsi);

                        ThesisToSendList.Add(ntsi);

                        // Removed again by AddBlockAndPublish once this record has been processed.
                        ribbon.entryIDQueue.Add(new KeyValuePair<string, int>(ntsi.MailItemWrapperId, ntsi.NoteToSendInfoID));
                    }
                }
                else if (!IsManualWindow)
                {
                    // Counts entries so that entry i could be paired with mails[i]; in this branch
                    // IsManualWindow is false, so every ternary below takes the
                    // ribbon.autoSendMailItem side.
                    int i = -1;
                    foreach (ThesisDataToSendVM tosend in DataToSendList)
                    {
                        i++;
                        foreach (ThesisWithSections thesisWithSection in tosend.ThesisWithSectionsList)
                        {
                            foreach (Section section in thesisWithSection.Sections)
                            {
                                if (section.IsSelected)
                                {
                                    NoteToSendInfo thesisTosend = new NoteToSendInfo
                                    {
                                        ItemType = "Email",
                                        Title = IsManualWindow ? (!string.IsNullOrEmpty(tosend.BlockTitle) ? tosend.BlockTitle : mails[i].MailItem.Subject) : ribbon.autoSendMailItem.MailItem.Subject,
                                        Progress = OfficeConstants.UploadStatus.Uploading.ToString(),
                                        MailItemWrapperId = IsManualWindow ? mails[i].MailItemWrapperId : ribbon.autoSendMailItem.MailItemWrapperId,
                                        TimeStamp = DateTime.Now
                                    };

                                    // Reuses the stored auto-send id when it is non-zero, so
                                    // lookups by wrapper id and NoteToSendInfoID in the failure
                                    // and completion code find this record.
                                    if (!IsManualWindow && ribbon.autoNoteToSendInfoID != 0)
                                        thesisTosend.NoteToSendInfoID = ribbon.autoNoteToSendInfoID;

                                    thesisTosend.SectionId = section.SectionId;
                                    thesisTosend.EmailHtml = IsManualWindow ? mails[i].MailItem.HTMLBody : ribbon.autoSendMailItem.MailItem.HTMLBody;
                                    thesisTosend.NoteId = thesisWithSection.NoteId;
                                    thesisTosend.ThesisId = thesisWithSection.ThesisId;
                                    thesisTosend.OriginalMailEntryId = IsManualWindow ? mails[i].MailItemEntryId : ribbon.autoSendMailItem.MailItemEntryId;
                                    thesisTosend.AttachmentDetails = new List<List<string>>();
                                    // Attachments are saved in descending AttachmentIndex order:
                                    // indices 1, 2, 3 are saved as 3, 2, 1.
                                    List<ThesisAttachmentInfo> ImageAttachmentDetails = tosend.NoteAttachments.OrderByDescending(o => o.AttachmentIndex).ToList();
                                    foreach (ThesisAttachmentInfo image_details in ImageAttachmentDetails)
                                    {
                                        if (image_details.IsSelected)
                                        {
                                            Microsoft.Office.Interop.Outlook.Attachment attachment = (IsManualWindow ?
                                                mails[i].MailItem.Attachments[image_details.AttachmentIndex] :
                                                ribbon.autoSendMailItem.MailItem.Attachments[image_details.AttachmentIndex]
                                                );
                                            // Each selected attachment is written to the temp
                                            // directory, and its details are stored as [path, safe
                                            // name, "true" or "false" for inline], the three-slot
                                            // layout AddBlockAndPublish reads by position.
                                            string safeFilename = ribbon.GetSafeFilename(image_details.AttachmentFileName);
                                            string filePath = OfficeConstants.dalretoOutlookTempFilesDir + "\\" + Guid.NewGuid().ToString() + uniqueSeparator + safeFilename;
                                            attachment.SaveAsFile(filePath);
                                            thesisTosend.AttachmentDetails.Add(new List<string> { filePath, safeFilename, image_details.IsInline ? "true" : "false" });
                                        }
                                    }

                                    // The upload type follows the entry's AddBlockAndPublish flag,
                                    // which CreateChildVMForAutoSend took from dtsm.UploadType.
                                    if (tosend.AddBlockAndPublish)
                                        thesisTosend.UploadType = OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisPublish.ToString()];
                                    else thesisTosend.UploadType = OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisBlock.ToString()];

                                    ThesisToSendList.Add(thesisTosend);
                                }
                            }
                        }
                    }

                    // Only the first record is added to the status list, keyed by mail wrapper,
                    // while the total grows by the number of records: two selected sections add
                    // one status row and 2 to totalUploadsCount. With no section selected the list
                    // is empty, indexing [0] throws, and nothing is sent.
                    if (ribbon.SendStatusList != null && !ribbon.SendStatusList.Any(ss => ss.MailItemWrapperId == ThesisToSendList[0].MailItemWrapperId))
                    {
                        ribbon.SendStatusList.Add(ThesisToSendList[0]);
                        ribbon.totalUploadsCount += ThesisToSendList.Count;
                    }

                    // Same rule for the list of all uploads: at most one row per mail wrapper is
                    // added here.
                    if (ribbon.AllUploadsList != null && !ribbon.AllUploadsList.Any(ss => ss.MailItemWrapperId == ThesisToSendList[0].MailItemWrapperId))
                        ribbon.AllUploadsList.Add(ThesisToSendList[0]);

                    // Comparing the second item with the first sorts newest TimeStamp first.
                    ribbon.SendStatusList.Sort((ps1, ps2) => DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
                    ribbon.AllUploadsList.Sort((ps1, ps2) => DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
                }
                else
                {
                    foreach (ThesisDataToSendVM tosend in DataToSendList)
                    {
                        // Manual mode stops with a warning if any mail still lacks a chosen
                        // thesis; nothing is built in that case.
                        if (tosend.ThesisWithSectionsList == null || tosend.ThesisWithSectionsList[0].Sections == null)
                        {
                            MessageBox.Show(OfficeConstants.ThesisUnselectedMessage, "Thesis Information", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            return;
                        }
                    }

                    // Rebuilt on every Send, so publish settings entered in an earlier publish
                    // window are discarded.
                    AllThesisPublishInfo = new List<ThesisPublishInfo>();

                    foreach (ThesisDataToSendVM tosend in DataToSendList)
                    {
                        foreach (ThesisWithSections thesisWithSection in tosend.ThesisWithSectionsList)
                        {
                            // One entry per distinct ThesisId across all mails; its share list
                            // starts with the configured group, for example "@analysts(Group)",
                            // and the comment starts empty.
                            if (!AllThesisPublishInfo.Any(th => th.ThesisId == thesisWithSection.ThesisId))
                            {
                                ThesisPublishInfo thesisPublishInfo = new ThesisPublishInfo
                                {
                                    ThesisId = thesisWithSection.ThesisId,
                                    ThesisName = thesisWithSection.ThesisName,
                                    AddedUserAndGroups = "@" + Settings.Default.thesisGroup + "(Group)",
                                    Comment = ""
                                };
                                // The first mail that targets a thesis sets the starting Publish
                                // and SendNotification flags.
                                if (tosend.AddBlockAndPublish)
                                {
                                    thesisPublishInfo.Publish = true;
                                    thesisPublishInfo.SendNotification = true;
                                }
                                else
                                {
                                    thesisPublishInfo.Publish = false;
                                    thesisPublishInfo.SendNotification = false;
                                }
                                AllThesisPublishInfo.Add(thesisPublishInfo);
                            }

                            // Later mails can only turn these flags on: if mail 1 adds a block and
                            // mail 2 adds and publishes to the same thesis, Publish and
                            // SendNotification end up true.
                            AllThesisPublishInfo.First(ss => ss.ThesisId == thesisWithSection.ThesisId).Publish = 
                                AllThesisPublishInfo.First(ss => ss.ThesisId == thesisWithSection.ThesisId).Publish || 
                                tosend.AddBlockAndPublish;

                            AllThesisPublishInfo.First(ss => ss.ThesisId == thesisWithSection.ThesisId).SendNotification = 
                                AllThesisPublishInfo.First(ss => ss.ThesisId == thesisWithSection.ThesisId).SendNotification || 
                                tosend.AddBlockAndPublish;
                        }
                    }
                    
                    // With no theses CurrentThesisPublishInfo keeps its previous value.
                    if (AllThesisPublishInfo.Count > 0)
                        CurrentThesisPublishInfo = AllThesisPublishInfo[0];
                    // With 3 theses this reads "1 out of 3"; with one thesis it is empty.
                    ThesisPublishPageInfo = AllThesisPublishInfo.Count > 1 ? "1 out of " + AllThesisPublishInfo.Count : "";
                    // Raised by hand because DoMultipleThesisExist is computed from the list
                    // count.
                    NotifyPropertyChanged("DoMultipleThesisExist");

                    // Shown without blocking; nothing has been uploaded yet, and that happens only
                    // when PublishThesisCmd runs OnPublishThesisClick.
                    thesisPublishWindow = new ThesisPublishWindow
                    {
                        DataContext = this,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    };
                    thesisPublishWindow.Title = "Publish Thesis" + (CurrentThesisPublishInfo != null && !string.IsNullOrEmpty(CurrentThesisPublishInfo.ThesisName) ? " - " + CurrentThesisPublishInfo.ThesisName : "");
                    thesisPublishWindow.Show();
                }

                // Manual sends stop before this point does anything; for retries,
                // AllThesisPublishInfo was filled record by record above.
                if (retry || !IsManualWindow)
                {
                    AddBlockAndPublish(ThesisToSendList, AllThesisPublishInfo);

                    // The search window exists only in manual mode; in auto and retry sends it is
                    // normally null.
                    if (thesisSearchWindow != null)
                        thesisSearchWindow.Close();

                    // Unless the setting hides it, the ribbon's sync action runs after the upload
                    // has been queued.
                    if (!Settings.Default.hideMailStatusWindow)
                        ribbon.OnSyncClick(null);
                }                    
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Adds a ThesisPublishInfo built from a stored record when none exists yet for its
        /// ThesisId; the first record of a thesis wins, later ones with the same id are ignored,
        /// and ThesisName is left unset.
        /// </summary>
        public void RestorePublishInfoFromFailedItemsList(NoteToSendInfoBase ntsi)
        {
            try
            {
                if (AllThesisPublishInfo == null)
                    AllThesisPublishInfo = new List<ThesisPublishInfo>();

                // Matching is by ThesisId only, so two mails sent to one thesis share a single set
                // of publish settings.
                if (!AllThesisPublishInfo.Any(th => th.ThesisId == ntsi.ThesisId))
                {
                    ThesisPublishInfo thesisPublishInfo = new ThesisPublishInfo
                    {
                        ThesisId = ntsi.ThesisId,
                        AddedUserAndGroups = ntsi.ShareSettings,
                        Comment = ntsi.Comment,
                        Publish = ntsi.Publish,
                        SendNotification = ntsi.SendNotification,
                    };
                    AllThesisPublishInfo.Add(thesisPublishInfo);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Builds one record per selected section of every entry, as the auto branch of OnSendClick
        /// does, but in manual mode takes the mail data from mails[i] and overlays the publish
        /// settings of the record's thesis. It then adds every record to the ribbon lists, starts
        /// the upload and closes both windows.
        /// </summary>
        private void OnPublishThesisClick()
        {
            try
            {
                // Counts entries so that entry i is paired with mails[i].
                int i = -1;
                List<NoteToSendInfo> ThesisToSendList = new List<NoteToSendInfo>();
                foreach (ThesisDataToSendVM tosend in DataToSendList)
                {
                    i++;
                    foreach (ThesisWithSections thesisWithSection in tosend.ThesisWithSectionsList)
                    {
                        foreach (Section section in thesisWithSection.Sections)
                        {
                            if (section.IsSelected)
                            {
                                // Title uses the block title from the window and falls back to the
                                // mail subject. The index i pairs DataToSendList with
                                // the mails kept at creation by position.
                                NoteToSendInfo thesisTosend = new NoteToSendInfo
                                {
                                    ItemType = "Email",
                                    Title = IsManualWindow ? (!string.IsNullOrEmpty(tosend.BlockTitle) ? tosend.BlockTitle : mails[i].MailItem.Subject) : ribbon.autoSendMailItem.MailItem.Subject,
                                    Progress = OfficeConstants.UploadStatus.Uploading.ToString(),
                                    MailItemWrapperId = IsManualWindow ? mails[i].MailItemWrapperId : ribbon.autoSendMailItem.MailItemWrapperId,
                                    TimeStamp = DateTime.Now
                                };

                                // Only auto mode reuses a stored id; manual records keep the
                                // default NoteToSendInfoID.
                                if (!IsManualWindow && ribbon.autoNoteToSendInfoID != 0)
                                    thesisTosend.NoteToSendInfoID = ribbon.autoNoteToSendInfoID;

                                thesisTosend.SectionId = section.SectionId;
                                thesisTosend.EmailHtml = IsManualWindow ? mails[i].MailItem.HTMLBody : ribbon.autoSendMailItem.MailItem.HTMLBody;
                                thesisTosend.NoteId = thesisWithSection.NoteId;
                                thesisTosend.ThesisId = thesisWithSection.ThesisId;
                                thesisTosend.OriginalMailEntryId = IsManualWindow ? mails[i].MailItemEntryId : ribbon.autoSendMailItem.MailItemEntryId;
                                thesisTosend.AttachmentDetails = new List<List<string>>();
                                // Selected attachments are saved in descending index order, each
                                // into a GUID-prefixed temp file as in OnSendClick.
                                List<ThesisAttachmentInfo> ImageAttachmentDetails = tosend.NoteAttachments.OrderByDescending(o => o.AttachmentIndex).ToList();
                                foreach (ThesisAttachmentInfo image_details in ImageAttachmentDetails)
                                {
                                    if (image_details.IsSelected)
                                    {
                                        Microsoft.Office.Interop.Outlook.Attachment attachment = (IsManualWindow ?
                                            mails[i].MailItem.Attachments[image_details.AttachmentIndex] :
                                            ribbon.autoSendMailItem.MailItem.Attachments[image_details.AttachmentIndex]
                                            );
                                        string safeFilename = ribbon.GetSafeFilename(image_details.AttachmentFileName);
                                        string filePath = OfficeConstants.dalretoOutlookTempFilesDir + "\\" + Guid.NewGuid().ToString() + uniqueSeparator + safeFilename;
                                        attachment.SaveAsFile(filePath);
                                        thesisTosend.AttachmentDetails.Add(new List<string> { filePath, safeFilename, image_details.IsInline ? "true" : "false" });
                                    }
                                }

                                // When no publish info exists for this thesis, ShareSettings,
                                // Comment, the flags and UploadType keep whatever a new
                                // NoteToSendInfo starts with.
                                ThesisPublishInfo thesisPublishInfo = AllThesisPublishInfo.FirstOrDefault(ss => ss.ThesisId == thesisWithSection.ThesisId);
                                if (thesisPublishInfo != null)
                                {
                                    thesisTosend.ThesisId = thesisPublishInfo.ThesisId;
                                    thesisTosend.ShareSettings = thesisPublishInfo.AddedUserAndGroups;
                                    thesisTosend.Comment = thesisPublishInfo.Comment;
                                    thesisTosend.SendNotification = thesisPublishInfo.SendNotification;
                                    thesisTosend.Publish = thesisPublishInfo.Publish;
                                    // The upload type follows ThesisPublishInfo.Publish as set in
                                    // the publish window, not the entry's AddBlockAndPublish flag.
                                    if (thesisPublishInfo.Publish)
                                        thesisTosend.UploadType = OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisPublish.ToString()];
                                    else thesisTosend.UploadType = OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisBlock.ToString()];
                                }

                                ThesisToSendList.Add(thesisTosend);
                            }
                        }
                    }
                }

                // Unlike the auto branch of OnSendClick, every record is added here; the worker
                // later finds each one with First to mark it Completed.
                ribbon.SendStatusList.AddRange(ThesisToSendList);
                ribbon.AllUploadsList.AddRange(ThesisToSendList);
                ribbon.SendStatusList.Sort((ps1, ps2) => DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
                ribbon.AllUploadsList.Sort((ps1, ps2) => DateTime.Compare(ps2.TimeStamp, ps1.TimeStamp));
                // Counts all records before the upload starts.
                ribbon.totalUploadsCount += ThesisToSendList.Count;

                // Returns after queuing the work, so the windows close while the upload is still
                // running.
                AddBlockAndPublish(ThesisToSendList, AllThesisPublishInfo);

                if (thesisSearchWindow != null)
                    thesisSearchWindow.Close();

                if (thesisPublishWindow != null)
                    thesisPublishWindow.Close();

                if (!Settings.Default.hideMailStatusWindow)
                    ribbon.OnSyncClick(null);
                
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Queues one worker that handles the records in order; for each it uploads the saved
        /// files, adds the regular attachments to the thesis, creates the section with the
        /// rewritten mail html, and then marks the record Completed or Failed. When the loop ends,
        /// the flagged theses are published. A null or empty list returns at once.
        /// </summary>
        public void AddBlockAndPublish(List<NoteToSendInfo> thesisToSendList, List<ThesisPublishInfo> allThesisPublishInfo = null)
        {
            // Returning here skips the worker entirely, including PublishAllThesisAfterUpload.
            if (thesisToSendList == null || thesisToSendList.Count == 0)
                return;

            // Created on the calling thread so AddFailedItemToList and the completion code can use
            // it from the worker.
            if (ribbon.ThesisFailedItemsList == null)
                ribbon.ThesisFailedItemsList = new List<NoteToSendInfo>();

            ApiCaller api = new ApiCaller();

            // Every record's network calls and message boxes run on this pool thread; an exception
            // stops the remaining records and is logged.
            ThreadPool.QueueUserWorkItem((unusedState) =>
            {
                try
                {
                    // Declared outside the loop, so unlike the two flags reset below it carries
                    // its value from one record to the next.
                    bool allFilesUploaded = false;
                    bool attachmentsAdded = false;
                    bool sectionCreated = false;
                    foreach (NoteToSendInfo thesisToSend in thesisToSendList)
                    {
                        attachmentsAdded = false;
                        sectionCreated = false;
                        List<Dictionary<string, string>> attachment_list = new List<Dictionary<string, string>>();
                        List<Dictionary<string, string>> inline_attachment_list = new List<Dictionary<string, string>>();
                        bool skip_uploading = false;
                        // Each entry is [0] path, [1] safe file name, [2] "true" or "false" for
                        // inline, as built by OnSendClick and OnPublishThesisClick.
                        foreach (List<string> attachmentDetails in thesisToSend.AttachmentDetails)
                        {
                            string File_Path = attachmentDetails[0];
                            // A temp file that no longer exists is skipped without an error.
                            if (System.IO.File.Exists(File_Path))
                            {
                                UploadApiResponse createFileIDStatus = api.CreateFileID(File_Path);
                                // One failed upload stops the file loop for this record and sets
                                // skip_uploading, which sends the record to the failure branch at
                                // the end.
                                if (createFileIDStatus.IsSuccess)
                                {
                                    allFilesUploaded = true;
                                    Dictionary<string, string> attachment_item = new Dictionary<string, string>();
                                    attachment_item["file_id"] = createFileIDStatus.FileId;
                                    attachment_item["content_type"] = createFileIDStatus.ContentType;
                                    attachment_item["filename"] = attachmentDetails[1];
                                    attachment_item["s3_id"] = createFileIDStatus.S3Id;
                                    attachment_item["note_id"] = thesisToSend.NoteId;
                                    // Non-inline files go to the attachment list; inline files go
                                    // to the inline list only when their extension is in
                                    // AllImageExtensions, otherwise they are attached as regular
                                    // files.
                                    if (attachmentDetails[2] == "false")
                                        attachment_list.Add(attachment_item);
                                    else
                                    {
                                        // The extension is lowercased, so a saved file ending
                                        // ".PNG" is checked as ".png".
                                        string ext = Path.GetExtension(File_Path).ToLowerInvariant();
                                        if (OfficeConstants.AllImageExtensions.Contains(ext))
                                            inline_attachment_list.Add(attachment_item);
                                        else attachment_list.Add(attachment_item);
                                    }
                                }
                                else
                                {
                                    allFilesUploaded = false;
                                    skip_uploading = true;
                                    break;
                                }
                            }
                        }

                        // Only regular attachments are added to the thesis; inline images are
                        // uploaded but referenced from the section html by FormatHTML.
                        if (attachment_list.Count >= 1 && allFilesUploaded)
                        {
                            JObject attachmentsAdded_response = api.ThesisEntityPost("add_attachments", thesisToSend.ThesisId, null, null, null, attachment_list);
                            // Status "1" means the attachments were added; any other status comes
                            // with result.res describing the thesis, handled below, and the call
                            // is then made once more unless the record was skipped.
                            if (attachmentsAdded_response != null && attachmentsAdded_response["result"]["status"] != null)
                            {
                                if (attachmentsAdded_response["result"]["status"].ToString() == "1")
                                    attachmentsAdded = (attachmentsAdded_response["result"]["status"].ToString() == "1");
                                else
                                {
                                    JToken thesis_JToken = attachmentsAdded_response["result"]["res"];
                                    if (thesis_JToken != null)
                                    {
                                        // When collab is "0" the record fails with a message and
                                        // no retry: it names the drafting user when locked_by is
                                        // empty, and otherwise says team editing is off.
                                        if (thesis_JToken["collab"].ToString() == "0")
                                        {
                                            if (string.IsNullOrEmpty(thesis_JToken["locked_by"].ToString()))
                                                MessageBox.Show(thesis_JToken["username"].ToString() + " is busy drafting this thesis. Once it has been published, you will be able to view it. Please check back later.", "Thesis Information", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                            else MessageBox.Show("Team editing is disabled for this thesis.", "Thesis Information", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                            AddFailedItemToList(thesisToSend);
                                            skip_uploading = true;
                                        }
                                        else if (thesis_JToken["state"].ToString() == "Published" && thesis_JToken["locked"].ToString() == "0")
                                        {
                                            JObject thesis_lockResult = api.ThesisEntityPost("lock", thesisToSend.ThesisId);
                                            bool thesisLockStatus = (thesis_lockResult != null && thesis_lockResult["result"]["status"] != null && thesis_lockResult["result"]["status"].ToString() == "1");
                                            if (!thesisLockStatus)
                                            {
                                                AddFailedItemToList(thesisToSend);

                                                if (Helper.noInternet)
                                                    AddInternetFailedItemToList(thesisToSend);

                                                skip_uploading = true;
                                            }
                                        }
                                        else
                                        {
                                            // Only a lock held by another user prompts; when the
                                            // current user holds the lock, nothing is done here
                                            // and the retry below runs.
                                            if (thesis_JToken["locked_by"].ToString() != Settings.Default.username.ToString())
                                            {
                                                string thesisName = thesis_JToken["name"].ToString();
                                                MessageBoxResult warningConfirmation = MessageBox.Show(OfficeConstants.ThesisTakeOverWarningMessage, "Thesis - " + thesisName, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                                                // The prompt defaults to No; Yes sends the lock with
                                                // the force argument "true", No fails the record.
                                                if (warningConfirmation == MessageBoxResult.Yes)
                                                {
                                                    JObject thesis_lockResult = api.ThesisEntityPost("lock", thesisToSend.ThesisId, null, null, null, null, "true");
                                                    bool thesisLockStatus = (thesis_lockResult != null && thesis_lockResult["result"]["status"] != null && thesis_lockResult["result"]["status"].ToString() == "1");
                                                    if (thesisLockStatus)
                                                        MessageBox.Show(OfficeConstants.ThesisTakenOverMessage, "Thesis - " + thesisName, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                                    else
                                                    {
                                                        AddFailedItemToList(thesisToSend);

                                                        if (Helper.noInternet)
                                                            AddInternetFailedItemToList(thesisToSend);

                                                        skip_uploading = true;
                                                    }
                                                }
                                                else
                                                {
                                                    AddFailedItemToList(thesisToSend);
                                                    skip_uploading = true;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        AddFailedItemToList(thesisToSend);

                                        if (Helper.noInternet)
                                            AddInternetFailedItemToList(thesisToSend);

                                        skip_uploading = true;
                                    }

                                    // A single retry; attachmentsAdded reflects only this second
                                    // response, and if it still fails the section step below is
                                    // skipped and the record fails.
                                    if (!skip_uploading)
                                    {
                                        attachmentsAdded_response = null;

                                        attachmentsAdded_response = api.ThesisEntityPost("add_attachments", thesisToSend.ThesisId, null, null, null, attachment_list);
                                        attachmentsAdded = (attachmentsAdded_response != null && attachmentsAdded_response["result"]["status"] != null && attachmentsAdded_response["result"]["status"].ToString() == "1");
                                    }
                                }
                            }
                            else
                            {
                                // A null response or a missing status fails the record; it is also
                                // saved to SavedNoteInfoList when Helper.noInternet is set.
                                AddFailedItemToList(thesisToSend);

                                if (Helper.noInternet)
                                    AddInternetFailedItemToList(thesisToSend);

                                skip_uploading = true;
                            }
                        }

                        // Continues only when nothing set skip_uploading and either there were no
                        // regular attachments or they were added: a mail with only two inline
                        // images goes straight to section creation.
                        if (!skip_uploading && (attachment_list.Count == 0 || attachmentsAdded))
                        {
                            // The inline image sources in the mail html are pointed at the
                            // uploaded files before the section is created.
                            thesisToSend.EmailHtml = FormatHTML(thesisToSend.EmailHtml, inline_attachment_list);
                            // The section is created relative to SectionId with the record's title
                            // and html; a non-"1" status goes through the same lock handling and
                            // single retry as add_attachments above.
                            JObject newSection = api.ThesisEntityPost("create_note_section_at_position", null, thesisToSend.SectionId, thesisToSend.Title, thesisToSend.EmailHtml);
                            if (newSection != null && newSection["result"]["status"] != null)
                            {
                                // A status of "1" means the section was created, and no retry is
                                // needed.
                                if (newSection["result"]["status"].ToString() == "1")
                                    sectionCreated = (newSection["result"]["status"].ToString() == "1");
                                else
                                {
                                    JToken thesis_JToken = newSection["result"]["res"];
                                    if (thesis_JToken != null)
                                    {
                                        if (thesis_JToken["collab"].ToString() == "0")
                                        {
                                            if (string.IsNullOrEmpty(thesis_JToken["locked_by"].ToString()))
                                                MessageBox.Show(thesis_JToken["username"].ToString() + " is busy drafting this thesis. Once it has been published, you will be able to view it. Please check back later.", "Thesis Information", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                            else MessageBox.Show("Team editing is disabled for this thesis.", "Thesis Information", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                            AddFailedItemToList(thesisToSend);
                                            skip_uploading = true;
                                        }
                                        else if (thesis_JToken["state"].ToString() == "Published" && thesis_JToken["locked"].ToString() == "0")
                                        {
                                            JObject thesis_lockResult = api.ThesisEntityPost("lock", thesisToSend.ThesisId);
                                            bool thesisLockStatus = (thesis_lockResult != null && thesis_lockResult["result"]["status"] != null && thesis_lockResult["result"]["status"].ToString() == "1");
                                            if (!thesisLockStatus)
                                            {
                                                AddFailedItemToList(thesisToSend);

                                                if (Helper.noInternet)
                                                    AddInternetFailedItemToList(thesisToSend);

                                                skip_uploading = true;
                                            }
                                        }
                                        else
                                        {
                                            if (thesis_JToken["locked_by"].ToString() != Settings.Default.username.ToString())
                                            {
                                                string thesisName = thesis_JToken["name"].ToString();
                                                MessageBoxResult warningConfirmation = MessageBox.Show(OfficeConstants.ThesisTakeOverWarningMessage, "Thesis - " + thesisName, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                                                if (warningConfirmation == MessageBoxResult.Yes)
                                                {
                                                    JObject thesis_lockResult = api.ThesisEntityPost("lock", thesisToSend.ThesisId, null, null, null, null, "true");
                                                    bool thesisLockStatus = (thesis_lockResult != null && thesis_lockResult["result"]["status"] != null && thesis_lockResult["result"]["status"].ToString() == "1");
                                                    if (thesisLockStatus)
                                                        MessageBox.Show(OfficeConstants.ThesisTakenOverMessage, "Thesis - " + thesisName, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                                    else
                                                    {
                                                        AddFailedItemToList(thesisToSend);

                                                        if (Helper.noInternet)
                                                            AddInternetFailedItemToList(thesisToSend);

                                                        skip_uploading = true;
                                                    }
                                                }
                                                else
                                                {
                                                    AddFailedItemToList(thesisToSend);
                                                    skip_uploading = true;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        AddFailedItemToList(thesisToSend);
                                        skip_uploading = true;
                                    }

                                    // Retried once with the same html; sectionCreated reflects
                                    // only this second response.
                                    if (!skip_uploading)
                                    {
                                        newSection = null;

                                        newSection = api.ThesisEntityPost("create_note_section_at_position", null, thesisToSend.SectionId, thesisToSend.Title, thesisToSend.EmailHtml);
                                        sectionCreated = (newSection != null && newSection["result"]["status"] != null && newSection["result"]["status"].ToString() == "1");
                                    }
                                }
                            }
                            else
                            {
                                AddFailedItemToList(thesisToSend);

                                if (Helper.noInternet)
                                    AddInternetFailedItemToList(thesisToSend);

                                skip_uploading = true;
                            }

                            // Success needs a matching row in both SendStatusList and
                            // AllUploadsList, found by wrapper id, NoteToSendInfoID and upload
                            // type; First throws when none matches.
                            if (sectionCreated)
                            {
                                string ThesisUploadType;
                                // Normalises the type used in the lookup: the publish code stays,
                                // and any other value is looked up as the block code.
                                if (thesisToSend.UploadType == OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisPublish.ToString()])
                                    ThesisUploadType = OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisPublish.ToString()];
                                else ThesisUploadType = OfficeData.uploadTypeDict[OfficeConstants.UploadType.ThesisBlock.ToString()];

                                // Only the first matching row in each list is marked Completed.
                                ribbon.SendStatusList.First(ss => ss.MailItemWrapperId == thesisToSend.MailItemWrapperId && ss.NoteToSendInfoID == thesisToSend.NoteToSendInfoID && ss.UploadType == ThesisUploadType).Progress = OfficeConstants.UploadStatus.Completed.ToString();
                                ribbon.AllUploadsList.First(ss => ss.MailItemWrapperId == thesisToSend.MailItemWrapperId && ss.NoteToSendInfoID == thesisToSend.NoteToSendInfoID && ss.UploadType == ThesisUploadType).Progress = OfficeConstants.UploadStatus.Completed.ToString();
                                    
                                // Removing the record from the failed list keeps retries from
                                // sending it again and lets PublishAllThesisAfterUpload publish
                                // its thesis.
                                if (ribbon.ThesisFailedItemsList != null && ribbon.ThesisFailedItemsList.Any(fi => fi.MailItemWrapperId == thesisToSend.MailItemWrapperId && fi.NoteToSendInfoID == thesisToSend.NoteToSendInfoID))
                                    ribbon.ThesisFailedItemsList.Remove(ribbon.ThesisFailedItemsList.First(fi => fi.MailItemWrapperId == thesisToSend.MailItemWrapperId && fi.NoteToSendInfoID == thesisToSend.NoteToSendInfoID));

                                ribbon.RefreshProgressBarWithoutClear();
                                ribbon.RefreshMailStatusDatagrid();

                                try
                                {
                                    // A completed record is dropped from the offline-saved list;
                                    // any error here is swallowed.
                                    if (ribbon.SavedNoteInfoList != null && ribbon.SavedNoteInfoList.Any(fi => fi.MailItemWrapperId == thesisToSend.MailItemWrapperId && fi.NoteToSendInfoID == thesisToSend.NoteToSendInfoID))
                                    {
                                        ribbon.SavedNoteInfoList.First(fi => fi.MailItemWrapperId == thesisToSend.MailItemWrapperId && fi.NoteToSendInfoID == thesisToSend.NoteToSendInfoID).Progress = OfficeConstants.UploadStatus.Completed.ToString();
                                        ribbon.SavedNoteInfoList.Remove(ribbon.SavedNoteInfoList.First(fi => fi.MailItemWrapperId == thesisToSend.MailItemWrapperId && fi.NoteToSendInfoID == thesisToSend.NoteToSendInfoID));
                                    }
                                }
                                catch { }
                                // Temp files are deleted only after success; a failed record keeps
                                // its files so a retry can upload them from the same paths.
                                foreach (List<string> attachmentDetails in thesisToSend.AttachmentDetails)
                                {
                                    string File_Path = attachmentDetails[0];
                                    if (System.IO.File.Exists(File_Path))
                                        System.IO.File.Delete(File_Path);
                                }
                            }
                            else
                            {
                                AddFailedItemToList(thesisToSend);

                                if (Helper.noInternet)
                                    AddInternetFailedItemToList(thesisToSend);

                                skip_uploading = true;
                            }
                        }
                        else
                        {
                            AddFailedItemToList(thesisToSend);

                            if (Helper.noInternet)
                                AddInternetFailedItemToList(thesisToSend);

                            skip_uploading = true;
                        }

                        // Leaving the queue lets a later retry pick this record up again if it
                        // failed.
                        if (ribbon.entryIDQueue != null && ribbon.entryIDQueue.Any(ss => ss.Key == thesisToSend.MailItemWrapperId && ss.Value == thesisToSend.NoteToSendInfoID))
                            ribbon.entryIDQueue.Remove(ribbon.entryIDQueue.First(ss => ss.Key == thesisToSend.MailItemWrapperId && ss.Value == thesisToSend.NoteToSendInfoID));

                        // Both lists are written to disk on pool threads after every record,
                        // whatever its outcome.
                        ThreadPool.QueueUserWorkItem(ribbon.SaveAllUploadsToDisc, "SaveAllUploadsToDiskBG");
                        ThreadPool.QueueUserWorkItem(ribbon.SaveFailedNotesToDisc, "SaveAllUploadsToDiskBG");
                    }

                    // Runs once after all records, on this same worker thread.
                    PublishAllThesisAfterUpload();
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
            });

            // These run on the calling thread straight after the work is queued, before any record
            // finishes; the worker refreshes again as each record completes.
            ribbon.RefreshProgressBarWithoutClear();
            ribbon.RefreshMailStatusDatagrid();
        }

        /// <summary>
        /// Publishes each thesis whose settings have Publish set, skipping any thesis that still
        /// has a record in ThesisFailedItemsList; the share list is split into users, groups and
        /// email addresses for the notification. Errors stop the loop and are logged.
        /// </summary>
        private void PublishAllThesisAfterUpload()
        {
            try
            {
                ApiCaller api = new ApiCaller();

                foreach (ThesisPublishInfo thesisPublishInfo in AllThesisPublishInfo)
                {
                    if (thesisPublishInfo.Publish)
                    {
                        // One failed record of a thesis is enough to keep the whole thesis
                        // unpublished in this pass.
                        if (ribbon.ThesisFailedItemsList != null && ribbon.ThesisFailedItemsList.Any(ss => ss.ThesisId == thesisPublishInfo.ThesisId))
                            continue;

                        // The flag is passed as the text "true" or "false".
                        string sendNotifications = (thesisPublishInfo.SendNotification ? "true" : "false");

                        List<string> sendNotificationsToUsers = new List<string>();
                        List<string> sendNotificationsToGroups = new List<string>();
                        List<string> sendNotificationsToEmails = new List<string>();

                        foreach (string userOrGroupSelected in thesisPublishInfo.AddedUserAndGroups.Split(','))
                        {
                            string val = userOrGroupSelected.Trim();
                            if (val.StartsWith("@"))
                            {
                                string item = val.TrimStart('@');
                                // Cuts the 7-character "(Group)" suffix: "team(Group)" becomes
                                // "team".
                                if (item.EndsWith("(Group)"))
                                    sendNotificationsToGroups.Add(item.Substring(0, item.Length - 7));
                                else sendNotificationsToUsers.Add(item);
                            }
                            else sendNotificationsToEmails.Add(val);
                        }

                        // Sends the comment, the notification flag and the three recipient lists
                        // for this thesis.
                        JObject publishThesisResult = api.ThesisEntityPublish(thesisPublishInfo.ThesisId, thesisPublishInfo.Comment, sendNotifications, sendNotificationsToUsers, sendNotificationsToGroups, sendNotificationsToEmails);
                        bool publishedSuccessfully = (publishThesisResult != null && publishThesisResult["result"]["status"] != null && publishThesisResult["response"]["status"].ToString().ToLower() == "true");
                    }
                }       
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Cuts the html down to its body element and then points each inline image source at the
        /// uploaded copy of that image, using the inline list built by AddBlockAndPublish. The
        /// image URL is Settings.Default.user_domain plus
        /// "/api/showAttachment?thesis_editor=True&amp;amp;key=" plus the attachment's s3_id.
        /// </summary>
        public string FormatHTML(string htmlString, List<Dictionary<string, string>> inline_attachment_list = null)
        {
            // Works on a copy so the original htmlString can still be scanned for image sources
            // with stable positions.
            string modifiedHTMLString = string.Copy(htmlString);
            try
            {
                // For "<html><body>x</body></html>" the scan finds bodyStart 6 and "</body>" at
                // 13, so bodyEnd is 19 and Substring(6, 14) keeps "<body>x</body>".
                int bodyStart = 0;
                int bodyEnd = 0;
                for (int i = 0; i < modifiedHTMLString.Length; i++)
                {
                    // Matches only lowercase "<body", so "<BODY>" is not found; a later "<body"
                    // before the closing tag replaces an earlier match.
                    if (modifiedHTMLString[i] == '<' && modifiedHTMLString[i + 1] == 'b' && modifiedHTMLString[i + 2] == 'o' && modifiedHTMLString[i + 3] == 'd' && modifiedHTMLString[i + 4] == 'y')
                        bodyStart = i;
                    // bodyEnd is set to the '>' of "</body>", which is why 6 is added here and 1
                    // is added to the Substring length.
                    if (modifiedHTMLString[i] == '<' && modifiedHTMLString[i + 1] == '/' && modifiedHTMLString[i + 2] == 'b' && modifiedHTMLString[i + 3] == 'o' && modifiedHTMLString[i + 4] == 'd' && modifiedHTMLString[i + 5] == 'y' && modifiedHTMLString[i + 6] == '>')
                    {
                        bodyEnd = i + 6;
                        break;
                    }
                }
                // Without a closing tag the full copy is kept, either through this check when
                // bodyStart is also 0, or because the Substring throws and the empty catch keeps
                // the copy.
                if (bodyStart != bodyEnd)
                    modifiedHTMLString = modifiedHTMLString.Substring(bodyStart, bodyEnd - bodyStart + 1);
            }
            catch { }

            // Every inline attachment starts unused; the parameter defaults to null, but this loop
            // needs a list, and AddBlockAndPublish always passes one.
            foreach (Dictionary<string,string> inline_attachment in inline_attachment_list)
                inline_attachment["url_replaced"] = "false";

            try
            {
                // Scans the original string, so the Replace calls on the trimmed copy do not shift
                // the positions used here.
                for (int i = 0; i < htmlString.Length - 3; i++)
                {
                    if (htmlString[i] == 's' && htmlString[i + 1] == 'r' && htmlString[i + 2] == 'c' && htmlString[i + 3] == '=' && htmlString[i + 4] == '"')
                    {
                        // Skips the five characters of src=" to reach the first character of the
                        // value.
                        i += 5;
                        // The "&amp;" escapes the ampersand because the URL is written inside an
                        // html attribute.
                        string newImageSource = Settings.Default.user_domain + "/api/showAttachment?thesis_editor=True&amp;key=";

                        string filename = "";

                        // Collects the source value up to the closing quote, for example
                        // "cid:chart.png".
                        while (htmlString[i] != '"')
                        {
                            filename += htmlString[i];
                            i++;
                        }

                        foreach (Dictionary<string,string> inline_attachment in inline_attachment_list)
                        {
                            // The first unused attachment whose file name appears in the source
                            // value wins: with filename "chart.png" and s3_id "k1", every
                            // "cid:chart.png" in the copy becomes the showAttachment URL ending
                            // "key=k1", and that attachment is not used again.
                            if (inline_attachment["url_replaced"] == "false" && filename.Contains(inline_attachment["filename"]))
                            {
                                newImageSource += inline_attachment["s3_id"];
                                modifiedHTMLString = modifiedHTMLString.Replace(filename, newImageSource);
                                inline_attachment["url_replaced"] = "true";
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

            return modifiedHTMLString;
        }

        /// <summary>
        /// Marks a record Failed, preferring the row already in SendStatusList so the status grid's
        /// object changes; adds it to ThesisFailedItemsList once per wrapper id and
        /// NoteToSendInfoID; and refreshes the grid and progress bar. Errors are logged.
        /// </summary>
        private void AddFailedItemToList(NoteToSendInfo ntsi)
        {
            try
            {
                NoteToSendInfo failedNote;
                try
                {
                    // First throws when no row matches, and the catch then falls back to the
                    // record that was passed in.
                    failedNote = ribbon.SendStatusList.First(nts => nts.MailItemWrapperId == ntsi.MailItemWrapperId && nts.NoteToSendInfoID == ntsi.NoteToSendInfoID);
                }
                catch
                {
                    failedNote = ntsi;
                }

                // FailureReason is set only when Helper.noInternet is true; otherwise any earlier
                // reason stays.
                failedNote.Progress = OfficeConstants.UploadStatus.Failed.ToString();
                if (Helper.noInternet)
                    failedNote.FailureReason = "NoInternet";

                if (ribbon.ThesisFailedItemsList == null)
                    ribbon.ThesisFailedItemsList = new List<NoteToSendInfo>();

                // Duplicates are judged by wrapper id and NoteToSendInfoID together.
                if (!ribbon.ThesisFailedItemsList.Any(ss => ss.MailItemWrapperId == failedNote.MailItemWrapperId && ss.NoteToSendInfoID == failedNote.NoteToSendInfoID))
                    ribbon.ThesisFailedItemsList.Add(failedNote);

                // This check compares NoteToSendInfoID alone before adding the record to the
                // status list.
                if (ribbon.SendStatusList != null && !ribbon.SendStatusList.Any(ss => ss.NoteToSendInfoID == failedNote.NoteToSendInfoID))
                    ribbon.SendStatusList.Add(failedNote);

                ribbon.RefreshMailStatusDatagrid();
                ribbon.RefreshProgressBarWithoutClear();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Marks the record as failed for lack of internet and stores a copy of its fields in
        /// SavedNoteInfoList, at most one per mail wrapper id, so a second failing section of the
        /// same mail is not added. Errors are logged.
        /// </summary>
        private void AddInternetFailedItemToList(NoteToSendInfo thesisToSend)
        {
            try
            {
                thesisToSend.FailureReason = "NoInternet";

                if (ribbon.SavedNoteInfoList == null)
                    ribbon.SavedNoteInfoList = new List<NoteToSendInfoBase>();

                // The check uses only MailItemWrapperId, unlike the failed list, which also
                // compares NoteToSendInfoID.
                if (!ribbon.SavedNoteInfoList.Any(ss => ss.MailItemWrapperId == thesisToSend.MailItemWrapperId))
                {
                    ribbon.SavedNoteInfoList.Add(new NoteToSendInfoBase
                    {
                        NoteToSendInfoID = thesisToSend.NoteToSendInfoID,
                        MailItemWrapperId = thesisToSend.MailItemWrapperId,
                        OriginalMailEntryId = thesisToSend.OriginalMailEntryId,
                        ItemType = thesisToSend.ItemType,
                        Title = thesisToSend.Title,
                        Comment = thesisToSend.Comment,
                        Progress = thesisToSend.Progress,
                        FailureReason = thesisToSend.FailureReason,
                        TimeStamp = thesisToSend.TimeStamp,
                        MailDateUtcISO = thesisToSend.MailDateUtcISO,
                        BlockTitle = thesisToSend.BlockTitle,
                        Category = thesisToSend.Category,
                        UploadType = thesisToSend.UploadType,
                        ThesisId = thesisToSend.ThesisId,
                        SectionId = thesisToSend.SectionId,
                        NoteId = thesisToSend.NoteId,
                        SendNotification = thesisToSend.SendNotification,
                        Publish = thesisToSend.Publish,
                        ShareSettings = thesisToSend.ShareSettings
                    });
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Nothing happens on page 0; from page 2 it moves to page 1 and searches again.
        /// </summary>
        private void OnLoadPreviousPageClick()
        {
            try
            {
                if (ThesisPageIndex > 0)
                {
                    ThesisPageIndex -= 1;
                    OnPopulateResultsForNotesClick();
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// No upper limit is checked here; the search result decides what the next page holds.
        /// </summary>
        private void OnLoadNextPageClick()
        {
            try
            {
                ThesisPageIndex += 1;
                OnPopulateResultsForNotesClick();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Clears both filters, whose setters also reset the page index, empties the results, drops
        /// the current mail's thesis selection, and then searches again with empty filters.
        /// </summary>
        private void OnClearSelectedNotesClick()
        {
            try
            {
                NoteSearchText = string.Empty;
                TickerSearchText = string.Empty;
                ThesisPageIndex = OfficeConstants.DefaultThesisPageIndex;
                if (SearchedNotesList != null)
                    SearchedNotesList = new List<SearchedNote>();
                // Only the current entry loses its thesis; other mails keep theirs.
                if (CurrentDataContext.ThesisWithSectionsList != null)
                    CurrentDataContext.ThesisWithSectionsList = null;
                OnPopulateResultsForNotesClick();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Moves the search window to the next mail after checking that the current one has a
        /// thesis; a next mail without a thesis of its own gets a copy of the current thesis and
        /// section choices.
        /// </summary>
        private void OnNextClick()
        {
            try
            {
                if (CurrentDataContext.ThesisWithSectionsList == null || CurrentDataContext.ThesisWithSectionsList[0].Sections == null)
                {
                    MessageBox.Show(OfficeConstants.ThesisUnselectedMessage, "Thesis Information", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                // On the last mail nothing happens, and PageInfo keeps its text.
                if (currentDataContextIndex == (DataToSendList.Count - 1))
                    return;

                List<ThesisWithSections> prevThesisWithSectionsList = null;
                try
                {
                    // Deep copy: with 3 mails, picking thesis T and section S on mail 1 and
                    // pressing Next gives mail 2 its own copy of T and S, so unticking S on mail 2
                    // leaves mail 1 unchanged.
                    prevThesisWithSectionsList = CurrentDataContext.ThesisWithSectionsList.Select(thesis => new ThesisWithSections() 
                    { 
                        ThesisId = thesis.ThesisId,
                        ThesisName = thesis.ThesisName,
                        NoteId = thesis.NoteId,
                        Sections = thesis.Sections.Select(section => new Section()
                                            {
                                                SectionId = section.SectionId,
                                                SectionName = section.SectionName,
                                                IsSelected = section.IsSelected,
                                                IsDisabled = section.IsDisabled
                                            }).ToList()
                    }).ToList();
                }
                catch
                {
                    // If the copy throws, the next mail shares the same list instance instead.
                    prevThesisWithSectionsList = CurrentDataContext.ThesisWithSectionsList;                
                }
               

                // Stores the current entry back before moving, so edits made through
                // CurrentDataContext stay in the list the send methods walk.
                DataToSendList[currentDataContextIndex] = CurrentDataContext;
                CurrentDataContext = DataToSendList[++currentDataContextIndex];
                // A mail that already has a thesis keeps it; only an empty one inherits the copy.
                if (CurrentDataContext.ThesisWithSectionsList == null || CurrentDataContext.ThesisWithSectionsList[0].Sections == null)
                    CurrentDataContext.ThesisWithSectionsList = prevThesisWithSectionsList;
                // Setting PageInfo also refreshes IsLastPage: moving from index 0 to 1 of 3 mails
                // shows "2 out of 3".
                PageInfo = (currentDataContextIndex + 1) + " out of " + totalMails;
                thesisSearchWindow.Title = "Add a Thesis Block" + (CurrentDataContext != null && !string.IsNullOrEmpty(CurrentDataContext.EmailSubject) ? " - " + CurrentDataContext.EmailSubject : "");
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Goes back one mail without checking for a thesis and without copying any choices;
        /// nothing happens on the first mail.
        /// </summary>
        private void OnBackClick()
        {
            try
            {
                if (currentDataContextIndex == 0)
                    return;
                DataToSendList[currentDataContextIndex] = CurrentDataContext;
                CurrentDataContext = DataToSendList[--currentDataContextIndex];
                PageInfo = (currentDataContextIndex + 1) + " out of " + totalMails;
                thesisSearchWindow.Title = "Add a Thesis Block" + (CurrentDataContext != null && !string.IsNullOrEmpty(CurrentDataContext.EmailSubject) ? " - " + CurrentDataContext.EmailSubject : "");
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Mirrors the next-thesis command: stores the current settings back, moves one thesis
        /// back, and updates the page text, which also refreshes IsLastThesis, and the title;
        /// nothing happens on the first thesis.
        /// </summary>
        private void OnLoadPreviousThesisClick()
        {
            try
            {
                if (currentThesisIndex == 0)
                    return;

                // Writes back in case CurrentThesisPublishInfo was replaced rather than edited in
                // place.
                AllThesisPublishInfo[currentThesisIndex] = CurrentThesisPublishInfo;
                CurrentThesisPublishInfo = AllThesisPublishInfo[--currentThesisIndex];
                ThesisPublishPageInfo = (currentThesisIndex + 1) + " out of " + AllThesisPublishInfo.Count;
                thesisPublishWindow.Title = "Publish Thesis" + (CurrentThesisPublishInfo != null && !string.IsNullOrEmpty(CurrentThesisPublishInfo.ThesisName) ? " - " + CurrentThesisPublishInfo.ThesisName : "");
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// With 3 theses at index 2 nothing happens; from index 0 it moves to 1 and shows "2 out of
        /// 3".
        /// </summary>
        private void OnLoadNextThesisClick()
        {
            try
            {
                if (currentThesisIndex == (AllThesisPublishInfo.Count - 1))
                    return;

                AllThesisPublishInfo[currentThesisIndex] = CurrentThesisPublishInfo;
                CurrentThesisPublishInfo = AllThesisPublishInfo[++currentThesisIndex];
                ThesisPublishPageInfo = (currentThesisIndex + 1) + " out of " + AllThesisPublishInfo.Count;
                thesisPublishWindow.Title = "Publish Thesis" + (CurrentThesisPublishInfo != null && !string.IsNullOrEmpty(CurrentThesisPublishInfo.ThesisName) ? " - " + CurrentThesisPublishInfo.ThesisName : "");
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Appends the chosen user or group handle to the current thesis's share list, but only
        /// while SendNotification is on and the handle is not already contained in the list text.
        /// </summary>
        private void OnAddUserOrGroupClick()
        {
            try
            {
                if (string.IsNullOrEmpty(SelectedUserOrGroup))
                    return;

                // Takes the part after the first comma: "Full Name, @user1" gives "@user1", and
                // "team, @team(Group)" gives "@team(Group)".
                string val = SelectedUserOrGroup.Split(',')[1].Trim();
                // Appends with ", " so the list splits cleanly in PublishAllThesisAfterUpload:
                // "@team(Group)" plus "@user1" becomes "@team(Group), @user1"; the selection is
                // then cleared.
                if (CurrentThesisPublishInfo.SendNotification && !CurrentThesisPublishInfo.AddedUserAndGroups.Contains(val))
                {
                    if (string.IsNullOrEmpty(CurrentThesisPublishInfo.AddedUserAndGroups))
                        CurrentThesisPublishInfo.AddedUserAndGroups = val;
                    else CurrentThesisPublishInfo.AddedUserAndGroups += ", " + val;    
                    
                    SelectedUserOrGroup = "";
                }
                
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Appends an external address to the current thesis's share list under the same rules as
        /// users, plus a required '@'.
        /// </summary>
        private void OnAddEmailsClick()
        {
            try
            {
                if (string.IsNullOrEmpty(SelectedExternalEmail))
                    return;

                string val = SelectedExternalEmail.Trim();
                // The address is stored without a leading '@', which is how
                // PublishAllThesisAfterUpload tells emails from users and groups.
                if (CurrentThesisPublishInfo.SendNotification && !CurrentThesisPublishInfo.AddedUserAndGroups.Contains(val) && val.Contains("@"))
                {
                    if (string.IsNullOrEmpty(CurrentThesisPublishInfo.AddedUserAndGroups))
                        CurrentThesisPublishInfo.AddedUserAndGroups = val;
                    else CurrentThesisPublishInfo.AddedUserAndGroups += ", " + val;

                    SelectedExternalEmail = "";
                }

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Empties the whole share list, including the default group entry added by OnSendClick.
        /// </summary>
        private void OnClearAddedUserAndGroupsClick()
        {
            try
            {
                CurrentThesisPublishInfo.AddedUserAndGroups = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The default empty name tells WPF bindings that every property may have changed.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
