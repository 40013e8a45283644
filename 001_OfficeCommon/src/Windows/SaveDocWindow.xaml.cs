/*
 * A WPF dialog asking whether to save. ProceedWithSave starts false and becomes true only through
 * the Yes button, so closing the window any other way reads as No.
 */
using System.Windows;
using System.Windows.Controls;

namespace OfficeCommon.Windows
{
    /// <summary>
    /// Interaction logic for SaveDocWindow.xaml
    /// </summary>
    public partial class SaveDocWindow : System.Windows.Window
    {
        public bool ProceedWithSave { get; set; }
        public SaveDocWindow()
        {
            InitializeComponent();
            ProceedWithSave = false;
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            ProceedWithSave = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            ProceedWithSave = false;
            Close();
        }
    }
}
