using System.Windows;
using System.Windows.Controls;

namespace PriteTec.Views
{
    /// <summary>
    /// The files to upload; registers itself with the uploader view model.
    /// </summary>
    public partial class FileUploaderView : UserControl
    {
        public FileUploaderView()
        {
            InitializeComponent();
            ((App)Application.Current).mainVM.FileUploaderViewModel.fileUploaderViewControl = this;
        }

        public void RefreshDataGridBindings()
        {
            filesDataGrid.CommitEdit();
            filesDataGrid.Items.Refresh();
        }
    }
}
