namespace TaldaTro.Windows
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using Controls;

    public partial class SendToDalretoWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SendToDalretoWindow"/> class.
        /// </summary>
        public SendToDalretoWindow()
        {
            this.InitializeComponent();
            this.PreviewKeyDown += SendToDalretoWindow_PreviewKeyDown;
            this.Closed += SendToDalretoWindow_Closed;
            this.Closing += SendToDalretoWindow_Closing;
            this.Loaded += SendToDalretoWindow_Loaded;
        }

        /// <summary>
        /// SetControl runs on Loaded, after the DataContext must already hold a SendToDalretoVM.
        /// </summary>
        void SendToDalretoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            (this.DataContext as VM.SendToDalretoVM).SetControl(this);
        }

        /// <summary>
        /// Handles the Closing event of the SendToDalretoWindow control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="CancelEventArgs" /> instance containing the event data.</param>
        public void SendToDalretoWindow_Closing(object sender, CancelEventArgs e)
        {
            var context = (DataContext as VM.SendToDalretoVM);
            // Temporary attachment files are removed on Closing rather than Closed, while the
            // DataContext is still the SendToDalretoVM; the cast assumes that view model is set.
            context.DeleteAttachmentsFromDisk();
        }

        void SendToDalretoWindow_Closed(object sender, System.EventArgs e)
        {
            // Drops the add-in's static reference once the window is fully closed, so that
            // reference never points at a closed window.
            AddIn.sendToDalretoWindow = null;
        }

        void SendToDalretoWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key presses are forwarded to the inner control; any exception there is only logged,
            // so a failing key handler never propagates out of the window's key event.
            try
            {
                SendToDalretoInnerControl.SendToDalretoInner_PreviewKeyDown(sender, e);
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void FieldSuggestionDG_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var value = (sender as System.Windows.Controls.DataGrid).SelectedItem as OfficeCommon.Models.Attachment;
            // Disabled attachments keep their selection state; a null or non-attachment row is
            // ignored.
            if (value != null && value.IsDisabled == false)
            {
                value.IsSelected = !value.IsSelected;
            }
        }

        private void FieldSuggestionDG_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the space bar toggles selection, matching the double-click behaviour.
            if (e.Key != Key.Space)
            {
                return;
            }

            var value = (sender as System.Windows.Controls.DataGrid).SelectedItem as OfficeCommon.Models.Attachment;
            if (value != null && value.IsDisabled == false)
            {
                value.IsSelected = !value.IsSelected;
            }
        }
    }
}
