using System.Windows;
using System.Windows.Controls;

namespace PriteTec.Windows
{
    /// <summary>
    /// Interaction logic for UpdateInfoWindow.xaml
    /// </summary>
    public partial class UpdateInfoWindow : Window
    {
        public UpdateInfoWindow()
        {
            InitializeComponent();
        }
    }
}
