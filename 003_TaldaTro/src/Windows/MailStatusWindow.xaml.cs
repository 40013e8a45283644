/*
 * Shows a send-status window that is tied to the AddIn instance passed to its constructor. The
 * constructor picks the button label from the add-in's SendStatusList, and Escape closes the
 * window. On close, the handler clears the static AddIn.mailStatusWindow reference and saves the
 * add-in's HideMailStatusWindow flag to user settings. It then shuts down the window's dispatcher.
 */
using TaldaTro.Properties;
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

namespace TaldaTro.Windows
{
    /// <summary>
    /// Interaction logic for MailStatusWindow.xaml
    /// </summary>
    public partial class MailStatusWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set once in the constructor and read again in the Closed handler, so it must not be null
        /// when the window closes.
        /// </summary>
        AddIn ribbon = null;

        public MailStatusWindow(AddIn dalretoRibbon)
        {

            InitializeComponent();
            ribbon = dalretoRibbon;
            Closed += MailStatusWindow_Closed;
            // PreviewKeyDown is a tunnelling event, so Escape reaches this window before any
            // focused child control can handle it.
            PreviewKeyDown += MailStatusWindow_PreviewKeyDown;
            // The button reads Retry when any entry has Failed. A null or empty list, or one
            // with no failure, gives OK.
            if(ribbon.SendStatusList!=null && ribbon.SendStatusList.Any(ss=>ss.Progress == OfficeCommon.OfficeConstants.UploadStatus.Failed.ToString()))
                OkRetryButton.Content = "Retry";
            else
                OkRetryButton.Content = "OK";
        }

        private void MailStatusWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void MailStatusWindow_Closed(object sender, EventArgs e)
        {
            AddIn.mailStatusWindow = null;
           
            // The flag is copied from the add-in, not from this window, and Save persists it for
            // the next session.
            Settings.Default.hideMailStatusWindow = this.ribbon.HideMailStatusWindow;
            Settings.Default.Save();
            // Ends Dispatcher.Run on the window's own thread (AddIn.OpenSyncClickWindow).
            Dispatcher.InvokeShutdown();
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
