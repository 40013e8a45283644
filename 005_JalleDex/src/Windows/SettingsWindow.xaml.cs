using JalleDex.VM;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Binding = System.Windows.Data.Binding;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace JalleDex.Windows
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
        #region Fields

        private PowerPointRibbon ribbon;
        private int autoCompleteCounter = 1;

        #endregion

        #region Properties

        public SettingsWindowVM SettingsWindowViewModel { get; set; }

        public string ProxyIP { get; set; }

        public string ProxyPort { get; set; }

        public string ManualProxyIP { get; set; }
        public string ManualProxyPort { get; set; }
        #endregion

        public SettingsWindow(PowerPointRibbon outlookRibbon)
        {
            try
            {
                InitializeComponent();

                ribbon = outlookRibbon;
                SettingsWindowViewModel = new SettingsWindowVM(ribbon);
                SettingsWindowViewModel.SetControl(this);

                PreviewKeyDown += SettingsWindow_PreviewKeyDown;

                IWebProxy iwp = WebRequest.GetSystemWebProxy();
                var url = new Uri("https://www.google.com");
                Uri iwpUri = iwp.GetProxy(url);
                ProxyIP = iwpUri.Host.ToString();
                ProxyPort = iwpUri.Port.ToString();
                // GetProxy hands back the destination itself when no proxy applies to it, so a
                // host containing "google" means there is no system proxy. The fields are then
                // blanked rather than showing the test host as the address.
                if (ProxyIP.ToLower().Contains("google"))
                {
                    ProxyIP = "";
                    ProxyPort = "";
                }

                // Manual values are loaded only when manual mode was saved. Otherwise the manual
                // fields start unset.
                if (Properties.Settings.Default.IsManualProxyMode)
                {
                    radioButtonManualProxy.IsChecked = true;
                    ManualProxyIP = Properties.Settings.Default.ProxyIP;
                    ManualProxyPort = Properties.Settings.Default.ProxyPort;
                }
                // User entity data is fetched once, only if it is not loaded yet.
                if (Helper.UserEntityData == null)
                    ribbon.GetUserEntityData();

                // Set Data Context, after the view model and proxy fields above, which raise no
                // change notice.
                DataContext = this;
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }

        /// <summary>
        /// On Pressing Escape key we are closing the window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SettingsWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Escape closes the window only when no suggestion list is open. While a list is
                // showing, Escape is left to that list.
                if (e.Key == Key.Escape && !ManualTickerTB.ResultsLB.IsVisible && !ManualTagTB.ResultsLB.IsVisible && !ManualShareTB.ResultsLB.IsVisible)
                    this.Close();
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }

        #region INotifyPropertyChanged

        /// <summary>
        /// Needed for interface INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Needed for interface INotifyPropertyChanged
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Ticker textbox events

        /// <summary>
        /// Called when the text in the ticker textbox changes.
        /// </summary>
        /// <param name="ticker"></param>
        /// <param name="fromBackSpace"></param>
        /// <returns></returns>
        private IEnumerable ManualTickerTB_ChangeItemsSource(string ticker, bool fromBackSpace)
        {
            IEnumerable searchResults = null;
            try
            {
                // On backspace the view model is synced to the shortened text first, so a ticker
                // the user deleted is offered again.
                if (fromBackSpace) // Executes when Backspace is pressed in the tickers textbox
                {
                    SettingsWindowViewModel.ManualTickers = ticker;
                }

                #region Tickers Textbox text changed event

                //Sets the Ticker Search value to be the current text in the tickers textbox.
                string tickerSearch = ticker;

                //If Ticker Search string contains comma, Set it to last fragment.
                if (tickerSearch.Contains(','))
                {
                    // Only the fragment after the last comma is searched. For example,
                    // "AAPL,MSFT,go" searches "go".
                    tickerSearch = tickerSearch.Split(',')[tickerSearch.Split(',').Count() - 1];
                }
                tickerSearch = tickerSearch.Trim();

                //Call the Search Entities API with the Search values in the ticker Search field.
                List<OfficeCommon.Models.TickerInfo> results = new Misc.ApiCaller(null).SearchEntities(tickerSearch, false);

                // Contains HAB Token, Ticker and Company Name.
                List<string> temp = new List<string>();

                //Store all the results from API call in the temp list.
                foreach (var result in results)
                    temp.Add(result.TokenLabel + "," + result.Name);

                // A failure while filtering is swallowed, and the unfiltered suggestions are still
                // returned.
                try // Removing duplicates from Search Results - Bucket
                {
                    // The tickers before the last comma are the ones already chosen.
                    // "AAPL,MSFT,go" gives ["AAPL","MSFT"]. With no comma, the single empty entry
                    // matches nothing, so no suggestion is removed.
                    var prevData = new[] { "" };

                    //Making a check if ManualTickers contains ','
                    if (SettingsWindowViewModel.ManualTickers.LastIndexOf(",") != -1)
                    {
                        // Splitting the result from ',' which specifies the tickers are comma seperated
                        // eg. AAPL (HAB Token), CSCO(Ticker), Apple Inc.(Company Name)
                        prevData = SettingsWindowViewModel.ManualTickers.Substring(0, SettingsWindowViewModel.ManualTickers.LastIndexOf(",")).Split(',');
                    }
                    List<string> toRemoveList = new List<string>();
                    if (prevData.Length != 0)
                    {
                        // for each result which do not match
                        foreach (var prev in prevData)
                        {
                            // if the search result has string, check for existence in the data collection
                            if (prev.Length > 0)
                            {
                                // for each search result returned from the API
                                foreach (var tempItem in temp)
                                {
                                    // temp item as the search result returned from the API
                                    if (tempItem.Split(',')[0].ToLower() == prev.ToLower())
                                        // this means the item was present in the textbox
                                        toRemoveList.Add(tempItem);
                                }
                            }
                        }

                        // for all the items where item matches
                        // remove it from the search result returned from API
                        foreach (var item in toRemoveList)
                            temp.Remove(item);
                    }
                }
                catch { }

                // plugging the list which does not contains searched results
                // into the collection to replace the suggestions with the new ones
                searchResults = temp;

                #endregion
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); return searchResults; }
                return searchResults;
        }

        /// <summary>
        /// Called when user selects value from auto list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ManualTickerTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                Controls.AutoCompleteTextBoxFinal textBox = sender as Controls.AutoCompleteTextBoxFinal;
                if (textBox != null)
                {
                    if (textBox.SelectedValue != null && textBox.SelectedValue != "")
                    {
                        string selectedValue = textBox.SelectedValue.ToString();

                        if (SettingsWindowViewModel.ManualTickers != null && SettingsWindowViewModel.ManualTickers != "")
                        {
                            int tempOccurance = SettingsWindowViewModel.ManualTickers.LastIndexOf(',');
                            // Keeps everything up to and including the last comma and drops the
                            // fragment being typed. Without up/down navigation an extra comma is
                            // added. For example, "AAPL,ms" becomes "AAPL,,", the selection makes
                            // it "AAPL,,MSFT,", and the finally block collapses that to
                            // "AAPL,MSFT,". With no comma at all, LastIndexOf is -1 and the prefix
                            // is empty.
                            SettingsWindowViewModel.ManualTickers = Helper.IsUpDownClicked ? SettingsWindowViewModel.ManualTickers.Substring(0, tempOccurance + 1) : SettingsWindowViewModel.ManualTickers.Substring(0, tempOccurance + 1) + ",";
                        }

                        // Getting the index of ', ' in currently selected value from 
                        //autocomplete dropdown for tickers.
                        // This is the value of index from where HAB Token is ending
                        int occurance = selectedValue.IndexOf(',');
                        if (occurance > 0)
                        {
                            if (!Helper.IsUpDownClicked)
                                SettingsWindowViewModel.ManualTickers += selectedValue.Substring(0, occurance) + ",";
                            else
                                SettingsWindowViewModel.ManualTickers += selectedValue.Substring(0, occurance);
                        }
                    }
                }
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
            finally
            {
                if (SettingsWindowViewModel.ManualTickers != null && SettingsWindowViewModel.ManualTickers.Length > 1)
                {
                    // Collapses runs of commas into one and strips leading ones, so the prefix
                    // trimming above never leaves empty entries. A one-character string is left as
                    // is.
                    SettingsWindowViewModel.ManualTickers = Regex.Replace(SettingsWindowViewModel.ManualTickers, @"\,+", ",");
                    SettingsWindowViewModel.ManualTickers = SettingsWindowViewModel.ManualTickers.TrimStart(',');
                }
            }
        }

        /// <summary>
        /// Called when user hits ENTER... Seems to append item at last.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="Items"></param>
        /// <param name="IsAppending"></param>
        /// <returns></returns>
        private void ManualTickerTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                if (IsAppending)
                {
                    // While appending, the typed text is taken over as is, with no suggestion
                    // applied.
                    SettingsWindowViewModel.ManualTickers = (sender as TextBox).Text;
                    return;
                }
                else if (Items != null && Items.Count > 0) // matches with the standalone autocompeltetextbox
                {
                    string tempTickers = (sender as TextBox).Text;
                    // A trailing comma means the last entry is already complete, so Enter adds
                    // nothing.
                    if (tempTickers.EndsWith(",")) return;

                    // Enter always takes the first suggestion in the list.
                    string selectedTicker = Items[0].ToString(); // First value from auto list

                    if (tempTickers != null && tempTickers != "")
                    {
                        int tempOccurance = tempTickers.LastIndexOf(',');
                        // Drops the fragment after the last comma. With no comma, the whole text
                        // is dropped.
                        tempTickers = tempTickers.Substring(0, tempOccurance + 1);
                    }

                    // Getting the index of ', ' in currently selected value from auto complete dropdown for tickers.
                    // This is the value of index from where HAB Token is ending
                    int occurance = selectedTicker.IndexOf(',');
                    if (occurance > 0)
                        tempTickers += selectedTicker.Substring(0, occurance);

                    // Without up/down navigation, a comma is appended so the next entry can be
                    // typed straight away.
                    SettingsWindowViewModel.ManualTickers = Helper.IsUpDownClicked ? tempTickers : tempTickers + ",";
                }
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }

        /// <summary>
        /// When user presses backspace when everything in the tickers text box is deleted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private void ManualTickerTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                // Backspace on an empty box clears the stored ticker list, so no stale entries
                // survive.
                SettingsWindowViewModel.ManualTickers = "";
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }

        #endregion

        #region Manual addin events

        #region Tag

        /// <summary>
        /// Called when the text in the tag textbox changes.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="fromBackSpace"></param>
        /// <returns></returns>
        private IEnumerable ManualTagTB_ChangeItemsSource(string text, bool fromBackSpace)
        {
            try
            {
                List<string> result = ribbon.TagsData.ToList().ToList();
                var prevData = SettingsWindowViewModel.ManualTags.Split(',');
                string last = prevData[prevData.Length - 1];

                List<string> toRemove = new List<string>();
                foreach (var prev in prevData)
                {
                    // Entries equal to the fragment being typed are skipped, so a tag typed out in
                    // full still appears in its own suggestions. A leading '#' and case are
                    // ignored in every comparison. For example, "#rates,credit,cr" hides "rates"
                    // and "credit" but keeps anything matching "cr".
                    if (prev.TrimStart('#').ToLower() != last.TrimStart('#').ToLower())
                    {
                        if (prev.Length > 0)
                        {
                            foreach (var item in result)
                            {
                                if (item.TrimStart('#').ToLower() == prev.TrimStart('#').ToLower())
                                    toRemove.Add(item);
                            }
                        }
                    }
                }

                foreach (var item in toRemove)
                {
                    result.Remove(item);
                }

                return result;
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); return ribbon.TagsData; }
        }

        /// <summary>
        /// Called when user selects value from auto list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ManualTagTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            Controls.AutoCompleteTextBoxFinal textBox = sender as Controls.AutoCompleteTextBoxFinal;
            try
            {
                if (textBox != null)
                {
                    if (textBox.SelectedValue != null && textBox.SelectedValue != "")
                    {
                        string selectedValue = textBox.SelectedValue.ToString();
                        SettingsWindowViewModel.ManualTags = SettingsWindowViewModel.ManualTags.TrimStart(',');

                        if (SettingsWindowViewModel.ManualTags != null && SettingsWindowViewModel.ManualTags != "")
                        {
                            int tempOccurance = SettingsWindowViewModel.ManualTags.LastIndexOf(',');
                            SettingsWindowViewModel.ManualTags = Helper.IsUpDownClicked ? SettingsWindowViewModel.ManualTags.Substring(0, tempOccurance + 1) : SettingsWindowViewModel.ManualTags.Substring(0, tempOccurance + 1) + ",";
                        }

                        SettingsWindowViewModel.ManualTags = SettingsWindowViewModel.ManualTags.TrimStart(',');

                        // The selection is already present, so nothing is appended. The string
                        // stays at its trimmed prefix, and the finally block still runs on return.
                        if (SettingsWindowViewModel.ManualTags.ToLower().Split(',').Contains(textBox.SelectedValue.Split(',')[0].ToLower()))
                        {
                            var val = SettingsWindowViewModel.ManualTags;
                            SettingsWindowViewModel.ManualTags = val;
                            return;
                        }

                        int occurance = selectedValue.IndexOf(',');
                        // A tag without a comma is appended whole and without a trailing comma.
                        if (occurance == -1)
                        {
                            SettingsWindowViewModel.ManualTags += selectedValue;
                            return;
                        }

                        if (occurance > 0)
                        {
                            if (!Helper.IsUpDownClicked)
                                SettingsWindowViewModel.ManualTags += selectedValue.Substring(0, occurance) + ",";
                            else
                                SettingsWindowViewModel.ManualTags += selectedValue.Substring(0, occurance);
                        }
                    }
                }
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
            finally
            {
                if (SettingsWindowViewModel.ManualTags != null && SettingsWindowViewModel.ManualTags.Length > 1)
                {
                    SettingsWindowViewModel.ManualTags = Regex.Replace(SettingsWindowViewModel.ManualTags, @"\,+", ",");
                    SettingsWindowViewModel.ManualTags = SettingsWindowViewModel.ManualTags.TrimStart(',');
                }
            }
        }

        /// <summary>
        /// Called when user hits ENTER.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="Items"></param>
        /// <param name="IsAppending"></param>
        /// <returns></returns>
        private void ManualTagTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                TextBox textbox = sender as TextBox;
                string tempTags = textbox.Text;

                if (SettingsWindowViewModel.ManualTags != null && SettingsWindowViewModel.ManualTags != "")
                {
                    int tempOccurance = SettingsWindowViewModel.ManualTags.LastIndexOf(',');
                    // The view model string is cut back to its last comma before any suggestion is
                    // applied. This happens even when there are no items or the text is empty.
                    SettingsWindowViewModel.ManualTags = SettingsWindowViewModel.ManualTags.Substring(0, tempOccurance + 1);
                }

                // Enter does nothing more when there are no suggestions or the textbox is empty.
                if (Items != null && Items.Count > 0 && tempTags != null && tempTags != "")
                {
                    string selectedTag = Items[0].ToString(); // First value from auto list

                    // Removing the text left behind after ',' in SettingTags Textbox.
                    if (tempTags != null && tempTags != "")
                    {
                        int occurance = tempTags.LastIndexOf(',');
                        tempTags = tempTags.Substring(0, occurance + 1);
                    }

                    SettingsWindowViewModel.ManualTags = SettingsWindowViewModel.ManualTags.TrimStart(',');

                    // Here the whole suggestion is compared, not just its first comma field as for
                    // tickers and shares.
                    if (SettingsWindowViewModel.ManualTags.ToLower().Split(',').Contains(selectedTag.ToLower()))
                    {
                        // Duplicate: keep the list with a trailing comma and write it straight
                        // into the textbox, so the typed fragment disappears.
                        SettingsWindowViewModel.ManualTags = SettingsWindowViewModel.ManualTags.Substring(0, SettingsWindowViewModel.ManualTags.LastIndexOf(',')) + ",";
                        // Adding the extra space so that when updown is clicked, 
                        // last comma can be appended with tag , as it is already formed atm.
                        textbox.Text = SettingsWindowViewModel.ManualTags;
                        return;
                    }


                    // Getting the index of ', ' in currently selected value from auto complete dropdown for tickers.
                    // This is the value of index from where HAB Token is ending
                    int occurance2 = selectedTag.IndexOf(',');
                    if (occurance2 == -1)
                    {
                        // A comma-free tag is appended with a trailing comma. The finally block
                        // still runs on this return.
                        SettingsWindowViewModel.ManualTags += selectedTag + ",";
                        return;
                    }

                    if (occurance2 > 0)
                        tempTags += selectedTag.Substring(0, occurance2);

                    //Setting the value of the tag to the value selected from the tag options.
                    SettingsWindowViewModel.ManualTags = Helper.IsUpDownClicked ? tempTags : tempTags + ",";
                }
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
            finally
            {
                if (SettingsWindowViewModel.ManualTags != null && SettingsWindowViewModel.ManualTags.Length > 1)
                {
                    SettingsWindowViewModel.ManualTags = Regex.Replace(SettingsWindowViewModel.ManualTags, @"\,+", ",");
                    SettingsWindowViewModel.ManualTags = SettingsWindowViewModel.ManualTags.TrimStart(',');
                }
            }
        }

        /// <summary>
        /// This event is called when user presses backspace and nothing is in the tag textbox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ManualTagTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                SettingsWindowViewModel.ManualTags = "";
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }

        #endregion

        #region Share

        /// <summary>
        /// Called when the text in the share textbox changes.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="fromBackSpace"></param>
        /// <returns></returns>
        private IEnumerable ManualShareTB_ChangeItemsSource(string text, bool fromBackSpace)
        {
            try
            {
                string[] prevData = null;
                if (fromBackSpace)
                {
                    // On backspace the already-chosen shares are taken from the text minus its
                    // last fragment. "a,b,c" gives ["a","b"]. With no comma nothing is chosen, so
                    // prevData stays null.
                    if (text.Contains(","))
                    {
                        string newstr = text.Remove(text.LastIndexOf(','));
                        prevData = newstr.Split(',');
                    }
                }
                else prevData = SettingsWindowViewModel.ManualShareSettings.Split(',');

                // This throw lands in the catch below, which logs it and returns the full,
                // unfiltered share list.
                if (prevData == null)
                    throw new ArgumentNullException();

                List<string> result = ribbon.UserGroupData.ToList();
                List<string> toRemove = new List<string>();
                foreach (var prev in prevData)
                {
                    if (prev.Length > 0)
                    {
                        foreach (var item in result)
                        {
                            // Share entries are matched on their first comma field only, ignoring
                            // case.
                            if (item.Split(',')[0].ToLower() == prev.ToLower()) toRemove.Add(item);
                        }
                    }
                }
                foreach (var item in toRemove)
                {
                    result.Remove(item);
                }
                return result;
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); return ribbon.UserGroupData; }
        }

        /// <summary>
        /// Called when user selects value from auto list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ManualShareTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            Controls.AutoCompleteTextBoxFinal textBox = sender as Controls.AutoCompleteTextBoxFinal;
            try
            {
                if (textBox != null)
                {
                    if (textBox.SelectedValue != null && textBox.SelectedValue != "")
                    {
                        string selectedValue = textBox.SelectedValue.ToString();
                        if (SettingsWindowViewModel.ManualShareSettings != null && SettingsWindowViewModel.ManualShareSettings != "")
                        {
                            int tempOccurance = SettingsWindowViewModel.ManualShareSettings.LastIndexOf(',');
                            SettingsWindowViewModel.ManualShareSettings = Helper.IsUpDownClicked ? SettingsWindowViewModel.ManualShareSettings.Substring(0, tempOccurance + 1) : SettingsWindowViewModel.ManualShareSettings.Substring(0, tempOccurance + 1) + ",";
                        }

                        int occurance = selectedValue.IndexOf(',');

                        // Duplicate check on the first field of the selection against every chosen
                        // share, ignoring case. A match returns without appending.
                        if (SettingsWindowViewModel.ManualShareSettings.ToLower().Split(',').Contains(textBox.SelectedValue.Split(',')[0].ToLower()))
                        {
                            var val = SettingsWindowViewModel.ManualShareSettings;
                            SettingsWindowViewModel.ManualShareSettings = val;
                            return;
                        }

                        if (occurance > 0)
                        {
                            if (!Helper.IsUpDownClicked)
                                SettingsWindowViewModel.ManualShareSettings += selectedValue.Substring(0, occurance) + ",";
                            else
                                SettingsWindowViewModel.ManualShareSettings += selectedValue.Substring(0, occurance);
                        }
                    }
                }
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
            finally
            {
                if (SettingsWindowViewModel.ManualShareSettings != null && SettingsWindowViewModel.ManualShareSettings.Length > 1)
                {
                    SettingsWindowViewModel.ManualShareSettings = Regex.Replace(SettingsWindowViewModel.ManualShareSettings, @"\,+", ",");
                    SettingsWindowViewModel.ManualShareSettings = SettingsWindowViewModel.ManualShareSettings.TrimStart(',');
                }
            }
        }

        /// <summary>
        /// Called when user hits ENTER.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="Items"></param>
        /// <param name="IsAppending"></param>
        /// <returns></returns>
        private void ManualShareTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                TextBox textbox = sender as TextBox;
                string tempShareSettings = textbox.Text;

                // Enter needs both a suggestion and non-empty text.
                if (Items != null && Items.Count > 0 && tempShareSettings != null && tempShareSettings != "")
                {
                    string selectedShare = Items[0].ToString(); // First value from auto list

                    // Removing the text left behind after ',' in SettingTags Textbox.
                    if (tempShareSettings != null && tempShareSettings != "")
                    {
                        int occurance = tempShareSettings.LastIndexOf(',');
                        tempShareSettings = tempShareSettings.Substring(0, occurance + 1);
                    }

                    // Duplicate check on the first field of the first suggestion, ignoring case.
                    if (SettingsWindowViewModel.ManualShareSettings.ToLower().Split(',').Contains(selectedShare.Split(',')[0].ToLower()))
                    {
                        // Drops the last fragment, keeps a trailing comma, and writes the result
                        // straight into the textbox.
                        SettingsWindowViewModel.ManualShareSettings = SettingsWindowViewModel.ManualShareSettings.Substring(0, SettingsWindowViewModel.ManualShareSettings.LastIndexOf(',')) + ",";
                        // Adding the extra space so that when updown is clicked, 
                        // last comma can be appended with tag , as it is already formed atm.
                        textbox.Text = SettingsWindowViewModel.ManualShareSettings;
                        return;
                    }

                    // Getting the index of ', ' in currently selected value from auto complete dropdown for tickers.
                    // This is the value of index from where HAB Token is ending
                    int occurance2 = selectedShare.IndexOf(',');
                    if (occurance2 > 0)
                        tempShareSettings += selectedShare.Substring(0, occurance2);

                    //Setting the value of the tag to the value selected from the tag options.
                    SettingsWindowViewModel.ManualShareSettings = Helper.IsUpDownClicked ? tempShareSettings : tempShareSettings + ",";
                }
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
            finally
            {
                if (SettingsWindowViewModel.ManualShareSettings != null && SettingsWindowViewModel.ManualShareSettings.Length > 1)
                {
                    SettingsWindowViewModel.ManualShareSettings = Regex.Replace(SettingsWindowViewModel.ManualShareSettings, @"\,+", ",");
                    SettingsWindowViewModel.ManualShareSettings = SettingsWindowViewModel.ManualShareSettings.TrimStart(',');
                }
            }
        }

        /// <summary>
        /// This event is called when user presses backspace and nothing is in the share textbox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ManualShareTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                SettingsWindowViewModel.ManualShareSettings = "";
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }

        #endregion

        #endregion

        #region Settings
        private void Cancel_Settings_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (radioButtonManualProxy.IsChecked == true)
                {
                    // The integer check runs only on a non-empty port. An empty port is caught by
                    // the emptiness check below.
                    if (!string.IsNullOrEmpty(textBoxPortManual.Text))
                    {
                        int port;
                        bool isValidPort = int.TryParse(textBoxPortManual.Text, out port);
                        if (!isValidPort)
                        {
                            MessageBox.Show("Port should be an Integer.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }
                    }

                    if (string.IsNullOrEmpty(textBoxAddressManual.Text) || string.IsNullOrEmpty(textBoxPortManual.Text))
                    {
                        MessageBox.Show("IP or Port cannot be empty.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    // Saved only once the port is known to be an integer.
                    Properties.Settings.Default.ProxyIP = ManualProxyIP.ToString();
                    Properties.Settings.Default.ProxyPort = ManualProxyPort.ToString();
                    Properties.Settings.Default.IsManualProxyMode = true;
                    Properties.Settings.Default.Save();

                    // The manual address and port are joined into one proxy URI for the test
                    // request.
                    var uriBuilder = new UriBuilder(ManualProxyIP)
                    {
                        Port = int.Parse(ManualProxyPort)
                    };
                    WebProxy proxy = new WebProxy
                    {
                        Address = uriBuilder.Uri
                    };
                    HttpClientHandler httpClientHandler = new HttpClientHandler()
                    {
                        Proxy = proxy
                    };
                    HttpClient httpClient = new HttpClient(httpClientHandler);
                    Helper.DownloadPageAsync(httpClient);

                    // A status of -1 is reported as an invalid address or port.
                    if (Helper.testStatusCode == -1)
                    {
                        MessageBox.Show("Invalid IP or Port.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    // 407 is HTTP Proxy Authentication Required, so the credential form is shown.
                    // It is set TopMost so it is not hidden behind the host application.
                    if (Helper.testStatusCode == 407)
                    {
                        var testForm = new Forms.ProxyCredentialForm
                        {
                            TopMost = true
                        };
                        testForm.ShowDialog();
                    }
                }
                else
                {
                    // System mode stores empty address and port along with the flag.
                    Properties.Settings.Default.ProxyIP = "";
                    Properties.Settings.Default.ProxyPort = "";
                    Properties.Settings.Default.IsManualProxyMode = false;
                    Properties.Settings.Default.Save();
                }

                Helper.httpClient = null;

                Close();

            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }
        #endregion

        private void CategoryComboBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            // Typing in the editable category box opens its dropdown.
            comboBox.IsDropDownOpen = true;
        }
    }
}
