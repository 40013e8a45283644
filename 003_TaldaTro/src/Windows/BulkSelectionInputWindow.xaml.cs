/*
 * Backs a window whose constructor hooks its own Closed event, so closing it clears the static
 * AddIn.bulkSelectionInputWindow reference. It also implements INotifyPropertyChanged through a
 * helper that fills in the caller's member name.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using OfficeCommon;

namespace TaldaTro.Windows
{
    /// <summary>
    /// Interaction logic for BulkSelectionInputWindow.xaml
    /// </summary>
    public partial class BulkSelectionInputWindow : Window, INotifyPropertyChanged
    {
        public BulkSelectionInputWindow()
        {
            InitializeComponent();

            Closed += BulkSelectionInputWindow_Closed;
        }

        public void BulkSelectionInputWindow_Closed(Object sender, EventArgs e)
        {
            // This runs only once the window has closed, so AddIn no longer holds a closed window.
            AddIn.bulkSelectionInputWindow = null;
        }

        /* INotifyPropertyChanged Members */
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
