/*
 * The view model backs a settings window. It loads the stored auto and manual note defaults from
 * application settings into bindable properties. While IsManualSameAsAuto is on, it keeps the
 * manual set mirrored from the auto set. When the OK command runs, it validates the share settings
 * and writes everything back. SetControl must be given the window before OK is pressed, because a
 * successful save closes that window through the stored handle.
 */
using OfficeCommon.Misc;
using GalmeLix.Models;
using GalmeLix.Properties;
using GalmeLix.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;





namespace GalmeLix.VM
{
    public class SettingsWindowVM : INotifyPropertyChanged
    {
        #region private
        /// <summary>
        /// Supplies the tag, user and category caches, the share-setting validation and the
        /// hashtag/id conversions the view model relies on.
        /// </summary>
        private OutlookRibbon ribbon;
        private SettingsWindow settingsWindowHandle;

        private string _AutoTickers;
        private string _ManualTickers;
        private string _AutoTags;
        private string _ManualTags;
        private string _AutoShareSettings;
        private string _ManualShareSettings;
        private bool _IsManualSameAsAuto;
        private bool _IsAutoSendOn;
        private bool _KeepAutoAttachments;
        private bool _KeepManualAttachments;
        private string _UserAutoTitle;
        private string _UserManualTitle;
        private string _UserAutoComment;
        private string _UserManualComment;
        private bool _ManualUseEmailDate;
        #endregion

        #region public
        /// <summary>
        /// Each auto setter stores the value and, when IsManualSameAsAuto is on, also assigns the
        /// matching manual property, which raises its own notification before the auto one. A
        /// setter does nothing when the value is unchanged.
        /// </summary>
        public string AutoTickers { get => _AutoTickers; set { if (value != _AutoTickers) { _AutoTickers = value; if (IsManualSameAsAuto) ManualTickers = value; NotifyPropertyChanged("AutoTickers"); } } }
        public string ManualTickers { get => _ManualTickers; set { if (value != _ManualTickers) { _ManualTickers = value; NotifyPropertyChanged("ManualTickers"); } } }
        public string AutoTags { get => _AutoTags; set { if (value != _AutoTags) { _AutoTags = value; if (IsManualSameAsAuto) ManualTags = value; NotifyPropertyChanged("AutoTags"); } } }
        public string ManualTags { get => _ManualTags; set { if (value != _ManualTags) { _ManualTags = value;  NotifyPropertyChanged("ManualTags"); } } }
        public string AutoShareSettings { get => _AutoShareSettings; set { if (value != _AutoShareSettings) { _AutoShareSettings = value; if (IsManualSameAsAuto) ManualShareSettings = value; NotifyPropertyChanged("AutoShareSettings"); } } }
        public string ManualShareSettings { get => _ManualShareSettings; set { if (value != _ManualShareSettings) { _ManualShareSettings = value; NotifyPropertyChanged("ManualShareSettings"); } } }
        /// <summary>
        /// Turning the flag on copies the current auto values into the manual ones through
        /// SetManualSameAsAuto. Turning it off leaves the manual values as they were.
        /// </summary>
        public bool IsManualSameAsAuto { get => _IsManualSameAsAuto; set { if (value != _IsManualSameAsAuto) { _IsManualSameAsAuto = value; if (_IsManualSameAsAuto) SetManualSameAsAuto(); NotifyPropertyChanged("IsManualSameAsAuto"); } } }
        public bool IsAutoSendOn { get => _IsAutoSendOn; set { if (value != _IsAutoSendOn) { _IsAutoSendOn = value; NotifyPropertyChanged("IsAutoSendOn"); } } }
        public bool KeepAutoAttachments { get => _KeepAutoAttachments; set { if (value != _KeepAutoAttachments) { _KeepAutoAttachments = value; if (IsManualSameAsAuto) KeepManualAttachments = value;  NotifyPropertyChanged("KeepAutoAttachments"); } } }
        public bool KeepManualAttachments { get => _KeepManualAttachments; set { if (value != _KeepManualAttachments) { _KeepManualAttachments = value; NotifyPropertyChanged("KeepManualAttachments"); } } }
        public string UserAutoTitle { get => _UserAutoTitle; set { if (value != _UserAutoTitle) { _UserAutoTitle = value; if (IsManualSameAsAuto) UserManualTitle = value; NotifyPropertyChanged("UserAutoTitle"); } } }
        public string UserManualTitle { get => _UserManualTitle; set { if (value != _UserManualTitle) { _UserManualTitle = value; NotifyPropertyChanged("UserManualTitle"); } } }
        public string UserAutoComment { get => _UserAutoComment; set { if (value != _UserAutoComment) { _UserAutoComment = value; if (IsManualSameAsAuto) UserManualComment = value; NotifyPropertyChanged("UserAutoComment"); } } }
        public string UserManualComment { get => _UserManualComment; set { if (value != _UserManualComment) { _UserManualComment = value; NotifyPropertyChanged("UserManualComment"); } } }
        /// <summary>
        /// These read straight from Settings.Default rather than from a backing field, so they
        /// raise no PropertyChanged.
        /// </summary>
        public bool IsUserLoggedIn { get { return Settings.Default.login_status; } }
        public List<string> UserCategories { get { return ribbon.CategoryData; } }
        /// <summary>
        /// The category setters save settings at once instead of waiting for OK, and there is no
        /// equality check, so every assignment saves. A failing save is logged and swallowed,
        /// leaving the in-memory setting changed.
        /// </summary>
        public string AutoNoteCategory { get => Settings.Default.userAutoNoteCategory; set { try { Settings.Default.userAutoNoteCategory = value; Settings.Default.Save(); } catch(Exception Ex) { Helper.LogExceptionOnSystem(Ex.ToString()); } } }
        public string ManualNoteCategory { get => Settings.Default.userManualNoteCategory; set { try { Settings.Default.userManualNoteCategory = value; Settings.Default.Save(); } catch(Exception Ex) { Helper.LogExceptionOnSystem(Ex.ToString()); } } }
        /// <summary>
        /// The email-date choice stands apart from the mirroring; no auto setter and neither
        /// SetManualSameAsAuto touches it.
        /// </summary>
        public bool ManualUseEmailDate { get => _ManualUseEmailDate; set { if (value != _ManualUseEmailDate) { _ManualUseEmailDate = value; NotifyPropertyChanged("ManualUseEmailDate"); } } }

        #region commands
        public ICommand OKSettingsCmd { get; set; }
        #endregion
        #endregion



        public SettingsWindowVM(OutlookRibbon ribbon)
        {
            this.ribbon = ribbon;
            // Everything is loaded once at construction; reopening the window needs a new view
            // model to pick up changed settings.
            Init();
        }

        #region private methods
        private void Init()
        {
            OKSettingsCmd = new DelegateCommand(OnOKSettingsClick);
            // Parallel.Invoke returns only after all three loaders finish. Each loader asks the
            // ribbon to fetch only when its cached data is still null, so the loads run at most
            // once per cache.
            System.Threading.Tasks.Parallel.Invoke(() => FillUserData(), () => FillTagsData(), () => FillCategoryData());
            // While these auto values are assigned, _IsManualSameAsAuto is still false, so nothing
            // is mirrored yet and the stored manual values load unchanged.
            AutoShareSettings = Settings.Default.userAutoShares;
            ManualShareSettings = Settings.Default.userManualShares;
            AutoTickers = Settings.Default.userAutoTickers;
            ManualTickers = Settings.Default.userManualTickers;
            IsAutoSendOn = Settings.Default.isAutoSendOn;
            KeepManualAttachments = Settings.Default.keepManualAttachments;
            KeepAutoAttachments = Settings.Default.keepAutoAttachments;
            UserAutoTitle = Settings.Default.userAutoNoteTitle;
            UserManualTitle = Settings.Default.userManualNoteTitle;
            UserAutoComment = Settings.Default.userAutoNoteComment;
            UserManualComment = Settings.Default.userManualNoteComment;
            // If the stored flag is true, this assignment calls SetManualSameAsAuto and overwrites
            // the manual values just loaded with the auto ones.
            IsManualSameAsAuto = Settings.Default.isManualSameAsAuto;
            ManualTags = ribbon.commonHelper.ConvertHashTagIdsToHashTags(OutlookRibbon.TagsDetails, Settings.Default.userManualTags);
            // AutoTags comes after ManualTags, so with the flag on the auto tags also replace the
            // manual tags. Stored tag ids are turned into hashtag text with the ribbon's
            // TagsDetails.
            AutoTags = ribbon.commonHelper.ConvertHashTagIdsToHashTags(OutlookRibbon.TagsDetails, Settings.Default.userAutoTags);
            ManualUseEmailDate = Settings.Default.manualUseEmailDate;
        }

        private void OnOKSettingsClick()
        {
            // Only the two share settings are validated. On failure a message box shows, nothing
            // is saved and the window stays open.
            if (!ribbon.IsInputDataValid(AutoShareSettings) || !ribbon.IsInputDataValid(ManualShareSettings))
            {
                MessageBox.Show(ribbon.InvalidDataText, "Invalid Data", MessageBoxButton.OK);
            }
            else
            {
                Settings.Default.userAutoShares = AutoShareSettings;
                Settings.Default.userAutoTickers = AutoTickers;
                Settings.Default.userAutoNoteTitle = UserAutoTitle;
                Settings.Default.userAutoNoteComment = UserAutoComment;
                Settings.Default.keepAutoAttachments = KeepAutoAttachments;
                Settings.Default.userAutoTags = ribbon.commonHelper.ConvertHashTagsToHashTagIds(OutlookRibbon.TagsDetails, AutoTags);
                Settings.Default.manualUseEmailDate = ManualUseEmailDate;
                // With mirroring on, the manual settings are written from the auto values rather
                // than from the manual fields.
                if (IsManualSameAsAuto)
                {
                    Settings.Default.userManualShares = AutoShareSettings;
                    Settings.Default.userManualTickers = AutoTickers;
                    Settings.Default.userManualNoteTitle = UserAutoTitle;
                    Settings.Default.userManualNoteComment = UserAutoComment;
                    Settings.Default.keepManualAttachments = KeepAutoAttachments;
                    // Tags are stored as ids again, converted back from the edited hashtag text.
                    Settings.Default.userManualTags = ribbon.commonHelper.ConvertHashTagsToHashTagIds(OutlookRibbon.TagsDetails, AutoTags);
                }
                else
                {
                    Settings.Default.userManualShares = ManualShareSettings;
                    Settings.Default.userManualTickers = ManualTickers;
                    Settings.Default.userManualNoteTitle = UserManualTitle;
                    Settings.Default.userManualNoteComment = UserManualComment;
                    Settings.Default.keepManualAttachments = KeepManualAttachments;
                    Settings.Default.userManualTags = ribbon.commonHelper.ConvertHashTagsToHashTagIds(OutlookRibbon.TagsDetails, ManualTags);
                }
                // The auto-send flag and the mirroring flag are written in both branches.
                Settings.Default.isAutoSendOn = IsAutoSendOn;
                Settings.Default.isManualSameAsAuto = IsManualSameAsAuto;
                // The settings are saved, the ribbon is told to refresh with the new values, and
                // then the window is closed. The close throws if SetControl was never called.
                Settings.Default.Save();
                OutlookRibbon.invalidateRibbon(null);
                settingsWindowHandle.Close();
            }
        }

        private void FillTagsData()
        {
            if (ribbon.TagsData == null)
                ribbon.GetTagsData();
        }
        private void FillUserData()
        {
            if (ribbon.UserGroupData == null)
                ribbon.GetUserData();
        }
        private void FillCategoryData()
        {
            if (ribbon.CategoryData == null)
                ribbon.GetCategoryData();
        }
        #endregion

        #region public method

        /// <summary>
        /// Stores the window so OnOKSettingsClick can close it after saving.
        /// </summary>
        internal void SetControl(SettingsWindow settingsWindow)
        {
            settingsWindowHandle = settingsWindow;
        }
        #endregion

        /// <summary>
        /// Copies six auto values into their manual counterparts through the public setters, so
        /// each copy raises a notification. The email-date choice and the note categories are left
        /// untouched.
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

        #region events
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised with the changed property's name so bound controls refresh. The null-conditional
        /// skips the call when nothing is subscribed.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
