using JalleDex.Properties;
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OfficeCommon;
using OfficeCommon.Models;
using System.Diagnostics.Eventing.Reader;
using static System.Windows.Window;
using Newtonsoft.Json.Linq;

namespace JalleDex.Windows
{
    /// <summary>
    /// Interaction logic for MailStatusWindow.xaml
    /// </summary>
    public partial class MailStatusWindow : Window, INotifyPropertyChanged
    {
        PowerPointRibbon ribbon = null;

        public MailStatusWindow(PowerPointRibbon dalretoRibbon)
        {

            InitializeComponent();
            ribbon = dalretoRibbon;
            Closed += MailStatusWindow_Closed;
            PreviewKeyDown += MailStatusWindow_PreviewKeyDown;
        }

        /// <summary>
        /// PreviewKeyDown tunnels down from the window, so Escape closes it even when the data grid
        /// has focus.
        /// </summary>
        private void MailStatusWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void MailStatusWindow_Closed(object sender, EventArgs e)
        {

        }
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
           PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
