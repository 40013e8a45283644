using System;
using System.Windows;

namespace GalmeLix.Windows
{
    /// <summary>
    /// Interaction logic for SendToDalretoWindow.xaml
    /// </summary>
    public partial class SendToDalretoWindow : Window
    {
        /// <summary>
        /// Hooks PreviewKeyDown, a tunneling event, so the embedded upload control sees each key
        /// press before any child control of the window handles it.
        /// </summary>
        public SendToDalretoWindow()
        {
            InitializeComponent();
            this.PreviewKeyDown += SendToDalretoWindow_PreviewKeyDown;
        }

        private void SendToDalretoWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                SendToDalretoInnerControl.SendToDalretoInner_PreviewKeyDown(sender, e);
            }
            catch (Exception ex)
            {
                // An exception from the inner control is logged and swallowed, so a failing key
                // handler cannot end the add-in's window.
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
