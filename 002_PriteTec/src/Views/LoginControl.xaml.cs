/*
 * WPF login view whose SelectWorkspace highlights the first three characters of the workspace text
 * box, then gives that box keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriteTec.Views
{
    /// <summary>
    /// Interaction logic for LoginControl.xaml
    /// </summary>
    public partial class LoginControl : UserControl
    {
        public LoginControl()
        {
            InitializeComponent();
        }

        public void SelectWorkspace()
        {
            workspaceTB.SelectionStart = 0;
            workspaceTB.SelectionLength = 3;
            workspaceTB.Focus();
        }
    }
}
