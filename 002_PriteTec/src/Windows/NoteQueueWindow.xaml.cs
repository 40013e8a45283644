/*
 * Modal dialog whose grid lists Attachment rows; double-click or the space key flips the selected
 * row's IsSelected flag unless IsDisabled is set, and OK sets DialogResult to true to close and
 * accept.
 */
using OfficeCommon.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PriteTec.Windows
{
    /// <summary>
    /// Interaction logic for NoteQueueWindow.xaml
    /// </summary>
    public partial class NoteQueueWindow : Window
    {
        public NoteQueueWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void FieldSuggestionDG_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // select/deselect on double click
            var datagrid = sender as DataGrid;
            // The `as` cast gives null if the sender is not a DataGrid, so the handler does
            // nothing.
            if (datagrid == null) return;

            var attachment = datagrid.SelectedItem as Attachment;
            // An empty selection or a disabled attachment is left unchanged.
            if (attachment != null && !attachment.IsDisabled)
            {
                attachment.IsSelected = !attachment.IsSelected;
            }
        }

        private void FieldSuggestionDG_KeyUp(object sender, KeyEventArgs e)
        {
            // select/deselect on space keystroke
            var datagrid = sender as DataGrid;
            if (datagrid == null) return;

            // Only space toggles, and since KeyUp fires on release, holding the key toggles once.
            if (e.Key == Key.Space)
            {
                var attachment = datagrid.SelectedItem as Attachment;
                if (attachment != null && !attachment.IsDisabled)
                {
                    attachment.IsSelected = !attachment.IsSelected;
                }
            }
        }

    }
}
