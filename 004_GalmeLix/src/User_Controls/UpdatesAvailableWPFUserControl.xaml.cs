using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace GalmeLix.User_Controls
{
    /// <summary>
    /// Interaction logic for UpdatesAvailableWPFUserControl.xaml
    /// </summary>
    public partial class UpdatesAvailableWPFUserControl : UserControl
    {
        /// <summary>
        /// Default is 1. Values 5, 6 and 8 select failure, success and waiting states.
        /// </summary>
        public int UpdateMsgSelector
        {
            get { return (int)GetValue(UpdateMsgSelectorProperty); }
            set { SetValue(UpdateMsgSelectorProperty, value); }
        }

        // Using a DependencyProperty as the backing store for UpdateMsgSelector.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty UpdateMsgSelectorProperty =
            DependencyProperty.Register("UpdateMsgSelector", typeof(int), typeof(UpdatesAvailableWPFUserControl), new FrameworkPropertyMetadata(1, OnUpdateMsgSelectorChanged));

        public string UpdateMsg
        {
            get { return (string)GetValue(UpdateMsgProperty); }
            set { SetValue(UpdateMsgProperty, value); }
        }
        public string OutlookVersion { get; set; }

        // Using a DependencyProperty as the backing store for UpdateMsg.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty UpdateMsgProperty =
            DependencyProperty.Register("UpdateMsg", typeof(string), typeof(UpdatesAvailableWPFUserControl), new FrameworkPropertyMetadata("Update Available"));

        /// <summary>
        /// Any change of the selector pumps pending UI work so the new message appears at once.
        /// </summary>
        private static void OnUpdateMsgSelectorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Helper.ProcessUITasks();
        }

        public UpdatesAvailableWPFUserControl()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own properties.
            this.DataContext = this;
            // The hyperlink opens the folder the update is downloaded to (Helper.DownloadNewOutlookPlugin).
            LinkMessageTextBlock.Text = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\GalmeLix";
        }

        /// <summary>
        /// Closes the User Control and it's window
        /// </summary>
        private void CloseUpdatesAvailable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CloseCurrentWindow(sender);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.Message);
            }
        }

        /// <summary>
        /// Closes the parent window of the sender
        /// </summary>
        /// <param name="sender"></param>
        private void CloseCurrentWindow(object sender)
        {
            // Only works when this control is hosted in a Windows Forms window (e.g. via
            // ElementHost); the HwndSource's handle is mapped back to the owning Forms control. A
            // null source or window throws here.
            HwndSource source = (HwndSource)PresentationSource.FromDependencyObject(sender as DependencyObject);
            System.Windows.Forms.Control window = System.Windows.Forms.Control.FromChildHandle(source.Handle);
            window.FindForm().Close();
        }

        /// <summary>
        /// Hyperlink Handling
        /// </summary>
        private void hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The link target comes from a hidden TextBlock, not the Hyperlink itself.
            Process.Start("explorer.exe", LinkMessageTextBlock.Text);
            CloseCurrentWindow(sender);
        }

        /// <summary>
        /// Click of download update button
        /// </summary>
        private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selector is shown before the blocking download; the ProcessUITasks call lets
                // the wait message render, since the download runs on the UI thread.
                UpdateMsgSelector = 8;
                Helper.ProcessUITasks();
                // Returns true only on success. The second argument is passed as false.
                if (Helper.DownloadNewOutlookPlugin(OutlookVersion, false))
                {
                    UpdateMsgSelector = 6;
                    // Persist settings before flagging a restart so they survive the host
                    // restarting.
                    Properties.Settings.Default.Save();
                    Helper.IsRestartRequired = true;
                }
                else
                {
                    // Text is set before the selector changes, so the failure view never shows
                    // stale text.
                    UpdateFailedMsgTextBlock.Text = "Error in Update";
                    UpdateMsgSelector = 5;
                }
                Helper.ProcessUITasks();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
    }
}
