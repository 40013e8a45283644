/*
 * Code-behind for the thesis publish window. Cancel closes the window, and any key pressed in the
 * ticker combo box opens its drop-down. The window also implements INotifyPropertyChanged through
 * a private raiser.
 */
using OfficeCommon.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SharpRaven;
using SharpRaven.Data;

namespace OfficeCommon.Windows
{
    /// <summary>
    /// Interaction logic for ThesisPublishWindow.xaml
    /// </summary>
    public partial class ThesisPublishWindow : Window, INotifyPropertyChanged
    {
        public ThesisPublishWindow()
        {
            InitializeComponent();
        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// PreviewKeyDown tunnels, so the list opens before the combo box handles the key.
        /// </summary>
        private void TickersComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Assumes the handler is attached only to a ComboBox; the cast result is used without
            // a null check.
            ComboBox cmb = sender as ComboBox;
            cmb.IsDropDownOpen = true;

        }


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion


    }
}
