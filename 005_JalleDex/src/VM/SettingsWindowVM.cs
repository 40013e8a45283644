/*
 * A view model for a settings window. Its constructor has the ribbon load user, tag and category
 * data if missing, then copies the stored application settings into bindable properties that raise
 * PropertyChanged when their values change. Edits stay in memory until the OK command runs. The OK
 * command validates the manual share settings, writes every value back to
 * Properties.Settings.Default, saves, and closes the window. SetControl must be called with the
 * window before OK is used, because the close goes through that stored handle. Manual tags are
 * stored as ids and converted to and from text through ribbon.commonHelper.
 */
using Newtonsoft.Json;
using OfficeCommon.Misc;
using JalleDex.Windows;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace JalleDex.VM
{
    /// <summary>
    /// Bindable state for the settings window, with an automatic and a manual variant of shares,
    /// tags, tickers, note title, comment and attachment flag.
    /// </summary>
    public class SettingsWindowVM : System.ComponentModel.INotifyPropertyChanged
    {
        # region Private Members
        /// <summary>
        /// Supplies the lookup data, the input validation, the invalid-data message and the tag
        /// conversion helper used below.
        /// </summary>
        private PowerPointRibbon ribbon;
        /// <summary>
        /// Null until SetControl runs, and OnOKSettingsClick dereferences it after a successful
        /// save.
        /// </summary>
        private SettingsWindow settingsWindowHandle;

        /// <summary>
        /// Backing fields hold the edited values. They reach the stored settings only when
        /// OnOKSettingsClick runs.
        /// </summary>
        private string _AutoTickers;
        private string _ManualTickers;
        private string _AutoTags;
        private string _ManualTags;
        private string _AutoShareSettings;
        private string _ManualShareSettings;
        private bool _IsManualSameAsAuto;
        private bool _IsAutoSendOn;
        private bool _KeepManualAttachments;
        private bool _KeepAutoAttachments;
        private string _UserAutoTitle;
        private string _UserManualTitle;
        private string _UserAutoComment;
        private string _UserManualComment;
        #endregion

        # region Public Properties
        public string AutoTickers
        {
            get { return _AutoTickers; }
            // Like every setter below, this raises PropertyChanged only when the value actually
            // differs, so assigning the current value again notifies nothing.
            set
            {
                if (value != _AutoTickers)
                {
                    _AutoTickers = value;
                    NotifyPropertyChanged("AutoTickers");
                }
            }
        }

        public string ManualTickers
        {
            get { return _ManualTickers; }
            set
            {
                if (value != _ManualTickers)
                {
                    _ManualTickers = value;
                    NotifyPropertyChanged("ManualTickers");
                }
            }
        }

        public string AutoTags
        {
            get { return _AutoTags; }
            set
            {
                if (value != _AutoTags)
                {
                    _AutoTags = value;
                    NotifyPropertyChanged("AutoTags");
                }
            }
        }

        public string ManualTags
        {
            get { return _ManualTags; }
            set
            {
                if (value != _ManualTags)
                {
                    _ManualTags = value;
                    NotifyPropertyChanged("ManualTags");
                }
            }
        }

        public string AutoShareSettings
        {
            get { return _AutoShareSettings; }
            set
            {
                if (value != _AutoShareSettings)
                {
                    _AutoShareSettings = value;
                    NotifyPropertyChanged("AutoShareSettings");
                }
            }
        }

        public string ManualShareSettings
        {
            get { return _ManualShareSettings; }
            set
            {
                if (value != _ManualShareSettings)
                {
                    _ManualShareSettings = value;
                    NotifyPropertyChanged("ManualShareSettings");
                }
            }
        }

        public bool IsManualSameAsAuto
        {
            get { return _IsManualSameAsAuto; }
            // Turning this on copies the auto values into the manual properties before notifying.
            // Turning it off keeps whatever the manual properties hold at that moment.
            set
            {
                if (value != _IsManualSameAsAuto)
                {
                    _IsManualSameAsAuto = value;
                    if (_IsManualSameAsAuto)
                        SetManualSameAsAuto();
                    NotifyPropertyChanged("IsManualSameAsAuto");
                }
            }
        }

        public bool IsAutoSendOn
        {
            get { return _IsAutoSendOn; }
            set
            {
                if (value != _IsAutoSendOn)
                {
                    _IsAutoSendOn = value;
                    NotifyPropertyChanged("IsAutoSendOn");
                }
            }
        }

        public bool KeepManualAttachments
        {
            get { return _KeepManualAttachments; }
            set
            {
                if (value != _KeepManualAttachments)
                {
                    _KeepManualAttachments = value;
                    NotifyPropertyChanged("KeepManualAttachments");
                }
            }
        }

        public bool KeepAutoAttachments
        {
            get { return _KeepAutoAttachments; }
            set
            {
                if (value != _KeepAutoAttachments)
                {
                    _KeepAutoAttachments = value;
                    NotifyPropertyChanged("KeepAutoAttachments");
                }
            }
        }

        public string UserAutoTitle
        {
            get { return _UserAutoTitle; }
            set
            {
                if (value != _UserAutoTitle)
                {
                    _UserAutoTitle = value;
                    NotifyPropertyChanged("UserAutoTitle");
                }
            }
        }

        public string UserManualTitle
        {
            get { return _UserManualTitle; }
            set
            {
                if (value != _UserManualTitle)
                {
                    _UserManualTitle = value;
                    NotifyPropertyChanged("UserManualTitle");
                }
            }
        }

        public string UserAutoComment
        {
            get { return _UserAutoComment; }
            set
            {
                if (value != _UserAutoComment)
                {
                    _UserAutoComment = value;
                    NotifyPropertyChanged("UserAutoComment");
                }
            }
        }

        public string UserManualComment
        {
            get { return _UserManualComment; }
            set
            {
                if (value != _UserManualComment)
                {
                    _UserManualComment = value;
                    NotifyPropertyChanged("UserManualComment");
                }
            }
        }

        /// <summary>
        /// Reads the stored setting on each get and raises no notification, so bound controls see a
        /// change only when they re-read the property.
        /// </summary>
        public bool IsUserLoggedIn
        {
            get
            {
                return Properties.Settings.Default.login_status;
            }
        }

        /// <summary>
        /// Returns the ribbon's own list reference, which is null if FillCategoryData's load left
        /// it unset.
        /// </summary>
        public List<string> UserCategories
        {
            get
            {
                return ribbon.CategoryData;
            }
        }

        public string NoteCategory
        {
            get
            {
                return Properties.Settings.Default.userManualNoteCategory;
            }
            // Unlike the other properties, this saves immediately instead of waiting for OK. A
            // failure is logged and swallowed, and no PropertyChanged is raised.
            set
            {
                try
                {
                    Properties.Settings.Default.userManualNoteCategory = value;
                    Properties.Settings.Default.Save();
                }
                catch (Exception exception)
                {
                    Helper.LogExceptionOnSystem(exception.ToString());
                }
            }
        }

        /// <summary>
        /// Assigned once in Init to run OnOKSettingsClick.
        /// </summary>
        public System.Windows.Input.ICommand OKSettingsCmd { get; set; }
        #endregion
        
        /// <summary>
        /// Construction runs Init synchronously, including the blocking data loads.
        /// </summary>
        public SettingsWindowVM(PowerPointRibbon ribbon)
        {
            this.ribbon = ribbon;
            Init();
        }

        private void Init()
        {
            OKSettingsCmd = new DelegateCommand(OnOKSettingsClick);
            // Parallel.Invoke returns only after all three loaders finish, so the constructor's
            // caller waits for them. An exception from any loader surfaces as an
            // AggregateException.
            Parallel.Invoke(
               () => FillUserData(),
               () => FillTagsData(),
               () => FillCategoryData());
            // The stored values go through the setters, so each raises PropertyChanged as it moves
            // away from its default. IsManualSameAsAuto comes after the auto values so its copy
            // uses the loaded ones.
            AutoShareSettings = Properties.Settings.Default.userAutoShares;
            ManualShareSettings = Properties.Settings.Default.userManualShares;
            AutoTags = Properties.Settings.Default.userAutoTags;
            AutoTickers = Properties.Settings.Default.userAutoTickers;
            ManualTickers = Properties.Settings.Default.userManualTickers;
            IsAutoSendOn = Properties.Settings.Default.isAutoSendOn;
            KeepManualAttachments = Properties.Settings.Default.keepManualAttachments;
            KeepAutoAttachments = Properties.Settings.Default.keepAutoAttachments;
            UserAutoTitle = Properties.Settings.Default.userAutoNoteTitle;
            UserManualTitle = Properties.Settings.Default.userManualNoteTitle;
            UserAutoComment = Properties.Settings.Default.userAutoNoteComment;
            UserManualComment = Properties.Settings.Default.userManualNoteComment;
            IsManualSameAsAuto = Properties.Settings.Default.isManualSameAsAuto;
            // ManualTags is set last, so it holds the stored ids converted to tag text even when
            // the line above has just copied AutoTags into it.
            ManualTags = ribbon.commonHelper.ConvertHashTagIdsToHashTags(PowerPointRibbon.TagsDetails, Properties.Settings.Default.userManualTags);
        }

        /// <summary>
        /// Handler for OKSettingsCmd, which persists all settings or nothing at all.
        /// </summary>
        private void OnOKSettingsClick()
        {
            // Only ManualShareSettings is validated. On failure the message box is shown and
            // nothing is saved, and the window stays open for correction.
            if (!ribbon.IsInputDataValid(ManualShareSettings))
            {
                MessageBox.Show(ribbon.InvalidDataText, "Invalid Data", System.Windows.MessageBoxButton.OK);
                return;
            }

            Properties.Settings.Default.userAutoShares = AutoShareSettings;
            Properties.Settings.Default.userAutoTags = AutoTags;
            Properties.Settings.Default.userAutoTickers = AutoTickers;
            Properties.Settings.Default.userAutoNoteTitle = UserAutoTitle;
            Properties.Settings.Default.userAutoNoteComment = UserAutoComment;
            Properties.Settings.Default.keepAutoAttachments = KeepAutoAttachments;

            // When the manual settings mirror the auto ones, the manual keys are filled from the
            // auto properties whatever the manual properties currently hold.
            if (IsManualSameAsAuto)
            {               
                Properties.Settings.Default.userManualShares = AutoShareSettings;
                Properties.Settings.Default.userManualTags = AutoTags;
                Properties.Settings.Default.userManualTickers = AutoTickers;
                Properties.Settings.Default.userManualNoteTitle = UserAutoTitle;
                Properties.Settings.Default.userManualNoteComment = UserAutoComment;
                Properties.Settings.Default.keepManualAttachments = KeepAutoAttachments;
            }
            else
            {
                // The manual tag text is converted back to ids here, the reverse of the conversion
                // done in Init.
                Properties.Settings.Default.userManualShares = ManualShareSettings;
                Properties.Settings.Default.userManualTickers = ManualTickers;
                Properties.Settings.Default.userManualNoteTitle = UserManualTitle;
                Properties.Settings.Default.userManualNoteComment = UserManualComment;
                Properties.Settings.Default.keepManualAttachments = KeepManualAttachments;
                Properties.Settings.Default.userManualTags = ribbon.commonHelper.ConvertHashTagsToHashTagIds(PowerPointRibbon.TagsDetails, ManualTags);
            }

            // These two flags are stored in either branch.
            Properties.Settings.Default.isAutoSendOn = IsAutoSendOn;
            Properties.Settings.Default.isManualSameAsAuto = IsManualSameAsAuto;

            // The save happens before the ribbon invalidation and the close, so anything reading
            // the settings afterwards sees the new values.
            Properties.Settings.Default.Save();
            PowerPointRibbon.invalidateRibbon(null);
            settingsWindowHandle.Close();
        }

        /// <summary>
        /// Loads tags only when the ribbon has none yet, so reopening the window reuses the data
        /// already held by the ribbon.
        /// </summary>
        private void FillTagsData()
        {
            if (ribbon.TagsData == null)
                ribbon.GetTagsData();
        }

        /// <summary>
        /// Same load-once check as FillTagsData, applied to the user group data.
        /// </summary>
        private void FillUserData()
        {
            if (ribbon.UserGroupData == null)
                ribbon.GetUserData();
        }

        /// <summary>
        /// Same load-once check, applied to the category data that UserCategories returns.
        /// </summary>
        private void FillCategoryData()
        {
            if (ribbon.CategoryData == null)
                ribbon.GetCategoryData();
        }

        /// <summary>
        /// Gives the view model the window it closes after a successful OK.
        /// </summary>
        internal void SetControl(SettingsWindow settingsWindow)
        {
            settingsWindowHandle = settingsWindow;
        }

        /// <summary>
        /// Each assignment goes through the manual setter, so bound controls refresh for every
        /// manual value that actually changed.
        /// </summary>
        private void SetManualSameAsAuto()
        {
            UserManualTitle = UserAutoTitle;
            ManualTickers = AutoTickers;
            ManualTags = AutoTags;
            ManualShareSettings = AutoShareSettings;
            UserManualComment = UserAutoComment;
            KeepManualAttachments = KeepAutoAttachments;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Checks PropertyChanged for null first, because the event is null when no handler is
        /// attached. Each caller passes the property name explicitly, and an empty name is the
        /// INotifyPropertyChanged convention for "all properties changed".
        /// </summary>
        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
