/*
 * Dialog that reports a choice to its opener: Import sets DialogResult to true, which closes a
 * window opened with ShowDialog, while Cancel just closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriteTec.Windows
{
    /// <summary>
    /// Interaction logic for ImportNotesWindow.xaml
    /// </summary>
    public partial class ImportNotesWindow : Window
    {
        public ImportNotesWindow()
        {
            InitializeComponent();
        }
        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false for the caller.
            this.Close();
        }
    }
}
