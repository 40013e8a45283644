using System.Windows;

namespace OfficeCommon.Windows
{
    /// <summary>
    /// Interaction logic for PleaseWaitCommonWindow.xaml
    /// </summary>
    public partial class PleaseWaitCommonWindow : Window
    {
        /// <summary>
        /// This window has no close logic of its own, so the caller must close it.
        /// </summary>
        public PleaseWaitCommonWindow()
        {
            InitializeComponent();
        }
    }
}
