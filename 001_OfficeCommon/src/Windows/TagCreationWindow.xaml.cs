using OfficeCommon.Models;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using OfficeCommon.Models;

namespace OfficeCommon.Windows
{
    /// <summary>
    /// Interaction logic for TagCreationWindow.xaml
    /// </summary>
    public partial class TagCreationWindow : Window, INotifyPropertyChanged
    {
        public TagCreationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles when user clicks the cancel button on the tag creation window
        /// </summary>
        private void CancelCreateTagButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sets the program icon to the dalreto icon in taskbar.
        /// </summary>
        public void SetDalretoIcon()
        {
            // If the resource is missing or cannot be decoded, the window keeps its default icon.
            try
            {
                // The pack URI loads the icon from the OfficeCommon assembly itself, whichever
                // application hosts the window.
                Uri imageUri = new Uri("pack://application:,,,/OfficeCommon;component/Resources/dalreto.ico", UriKind.RelativeOrAbsolute);
                Icon = new BitmapImage(imageUri);
            }
            catch
            {
                // failed to set icon
            }
        }

        #region INotifyPropertyChangedStuff

        /// <summary>
        /// The change notification is declared here because this class already derives from Window
        /// and cannot also inherit BaseViewModel.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty name tells bindings that all properties may have changed.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
