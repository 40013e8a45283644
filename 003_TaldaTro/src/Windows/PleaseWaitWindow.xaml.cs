using System.Windows;

namespace TaldaTro.Windows
{
    /// <summary>
    /// Interaction logic for PleaseWaitWindow.xaml
    /// </summary>
    public partial class PleaseWaitWindow : Window
    {
        /// <summary>
        /// Shows only a fixed wait message and has no logic of its own.
        /// </summary>
        public PleaseWaitWindow()
        {
            InitializeComponent();

        }
    }
}
