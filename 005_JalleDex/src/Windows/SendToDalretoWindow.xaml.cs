/*
 * Adds keyboard and mouse handling to a window: key presses are passed first to an inner control,
 * the cancel button closes the window, and rows of an attachment grid can be toggled by
 * double-click or Space. The two grid handlers share the same toggle rule.
 */
using JalleDex.Controls;
using JalleDex.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using OfficeCommon;


namespace JalleDex.Windows
{
    /// <summary>
    /// Interaction logic for SendToDalretoWindow.xaml
    /// </summary>
    public partial class SendToDalretoWindow : Window
    {
        public SendToDalretoWindow()
        {
            InitializeComponent();
            // PreviewKeyDown tunnels, so this window sees each key before its child controls do.
            this.PreviewKeyDown += SendToDalretoWindow_PreviewKeyDown;
        }

        private void SendToDalretoWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                SendToDalretoInnerControl.SendToDalretoInner_PreviewKeyDown(sender, e);
            }
            catch (Exception ex)
            {
                // Errors from the inner handler are logged and swallowed, so a failing key press
                // leaves the window open.
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FieldSuggestionDG_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // With no selection, or a row that is not an Attachment, this is null and nothing
            // changes.
            OfficeCommon.Models.Attachment attachment = (sender as DataGrid).SelectedItem as OfficeCommon.Models.Attachment;
            if (attachment != null)
            {
                if (!attachment.IsDisabled)
                {
                    // Toggling means a second double-click clears the selection again, while
                    // disabled attachments keep their state.
                    attachment.IsSelected = !attachment.IsSelected;
                }
            }
        }

        private void FieldSuggestionDG_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Space on release toggles, with the same rule as a double-click.
            if (e.Key == Key.Space)
            {
                OfficeCommon.Models.Attachment attachment = (sender as DataGrid).SelectedItem as OfficeCommon.Models.Attachment;
                if (attachment != null)
                {
                    if (!attachment.IsDisabled)
                    {
                        attachment.IsSelected = !attachment.IsSelected;
                    }
                }
            }
        }
    }
}
