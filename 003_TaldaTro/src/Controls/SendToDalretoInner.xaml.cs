/*
 * Hosts the ticker, tag and share autocomplete boxes and the category selector, while the logic
 * behind them lives in a DataToSendVM. The constructor hides the three result lists and subscribes
 * to Loaded. On the first Loaded the control takes the view model from its DataContext and
 * registers itself with it through SetControl. After that, each text box and list handler forwards
 * its event to the matching view model method. The DataContext must therefore be a DataToSendVM by
 * the time the control loads, otherwise the cast yields null and the forwarding calls fail.
 */
using TaldaTro.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

namespace TaldaTro.Controls
{
    /// <summary>
    /// Entry control with autocomplete boxes for tickers, tags and sharing, plus a category selector.
    /// Its input handling is forwarded to the DataToSendVM set as data context.
    /// </summary>
    public partial class SendToDalretoInner : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until the first Loaded event; the forwarding handlers assume it has been set.
        /// </summary>
        public TaldaTro.VM.DataToSendVM dataContext;
        public SendToDalretoInner()
        {
            InitializeComponent();
            this.PreviewKeyDown += SendToDalretoInner_PreviewKeyDown;
            TickerResultsLB.Visibility = Visibility.Collapsed;
            TagResultsLB.Visibility = Visibility.Collapsed;
            ShareResultsLB.Visibility = Visibility.Collapsed;
            this.Loaded += SendToDalretoInner_Loaded;
        }

        private void SendToDalretoInner_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; unsubscribing
            // keeps the lookup and SetControl to a single run.
            this.Loaded -= SendToDalretoInner_Loaded;
            dataContext = this.DataContext as DataToSendVM;
            dataContext.SetControl(this);
        }

        public void SendToDalretoInner_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                Window win = Window.GetWindow(this);
                // Escape first closes an open suggestion list (the view model's handlers); the
                // window closes only when none of the three lists is showing.
                if (e.Key == Key.Escape && !TickerResultsLB.IsVisible && !TagResultsLB.IsVisible && !ShareResultsLB.IsVisible)
                {
                    // Window.GetWindow returns null when the control is not inside a Window; the
                    // resulting exception is caught and logged below instead of closing anything.
                    win.Close();
                    // Marking the key handled stops the Escape press from routing any further once
                    // the window has closed.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void ACTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            dataContext.ACTextBox_PreviewKeyDown(sender, e);
        }

        private void TickerResultsLB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            dataContext.TickerResultsLB_PreviewKeyDown(sender, e);
        }
        
        private void TickerResultsLB_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dataContext.TickerResultsLB_MouseLeftButtonUp(sender, e);
        }

        private void TagACTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            dataContext.TagACTextBox_PreviewKeyDown(sender, e);
        }

        private void TagResultsLB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            dataContext.TagResultsLB_PreviewKeyDown(sender, e);
        }

        private void TagResultsLB_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dataContext.TagResultsLB_MouseLeftButtonUp(sender, e);
        }

        private void ShareACTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            dataContext.ShareACTextBox_PreviewKeyDown(sender, e);
        }

        private void ShareResultsLB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            dataContext.ShareResultsLB_PreviewKeyDown(sender, e);
        }

        private void ShareResultsLB_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dataContext.ShareResultsLB_MouseLeftButtonUp(sender, e);
        }

        private void CategoryComboBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var focusedCombobox = sender as System.Windows.Controls.ComboBox;
            // PreviewTextInput fires before the typed text reaches the combo box, so the drop-down
            // opens as soon as the user starts typing a category.
            focusedCombobox.IsDropDownOpen = true;
        }

        #region INotify
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
