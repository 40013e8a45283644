using System.Windows;
using System.Windows.Controls;

namespace PriteTec.Views
{
    /// <summary>
    /// Progress and history of the uploads; registers itself with the upload status view model.
    /// </summary>
    public partial class UploadStatusView : UserControl
    {
        public UploadStatusView()
        {
            InitializeComponent();
            ((App)Application.Current).mainVM.UploadStatusViewModel.SetControl(this);
        }
    }
}
