/*
 * Edits the settings for automatic and manual sends, plus the proxy used for outgoing HTTP calls.
 * Each send mode keeps three comma-separated strings on the view model: tickers, tags and user
 * groups. Each string has an autocomplete box with four methods. One builds the suggestion list
 * and drops entries already typed. Two others, for a pick and for Enter, replace the segment being
 * typed with the chosen entry's first comma field. The last clears the string.
 * Helper.IsUpDownClicked decides whether a trailing comma is added after a pick. The constructor
 * reads the system proxy and any saved manual proxy, and the save button saves the manual proxy
 * and tests it with Helper.DownloadPageAsync.
 */
using Microsoft.Win32;
using OfficeCommon.Models;
using GalmeLix.Controls;
using GalmeLix.Forms;
using GalmeLix.Misc;
using GalmeLix.VM;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace GalmeLix.Windows
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
       
        /// <summary>
        /// Passed to the view model and used as the source of the tag and user-group suggestion
        /// lists (TagsData, UserGroupData); each list method copies it before filtering.
        /// </summary>
        private OutlookRibbon ribbon;
        /// <summary>
        /// Holds the six comma-separated strings (AutoTickers, AutoTags, AutoShareSettings and the
        /// Manual counterparts) that every autocomplete method below reads and rewrites.
        /// </summary>
        public VM.SettingsWindowVM SettingsWindowViewModel { get; set; }
        /// <summary>
        /// Host and port of the system proxy as found in the constructor; both are blank when the
        /// system reports no proxy for the probe address.
        /// </summary>
        public string ProxyIP { get; set; }
        public string ProxyPort { get; set; }
        /// <summary>
        /// Manual proxy host and port; filled from stored settings only when manual mode was saved,
        /// and read back by buttonSave_Click when the manual radio button is checked.
        /// </summary>
        public string ManualProxyIP { get; set; }
        public string ManualProxyPort { get; set; }

        private int autoCompleteCounter = 1;
        /// <summary>
        /// Builds the view model, hooks the Escape handler and reads proxy values, then sets the
        /// DataContext last, so bindings see every property already filled.
        /// </summary>
        public SettingsWindow(OutlookRibbon outlookRibbon)
        {
            try
            {
                // Must run first: radioButtonManualProxy and the autocomplete boxes used later are
                // created by the XAML loader here.
                InitializeComponent();
                ribbon = outlookRibbon;

                SettingsWindowViewModel = new VM.SettingsWindowVM(ribbon);
                // Gives the view model a reference back to this window after it has been built
                // around the same ribbon.
                this.SettingsWindowViewModel.SetControl(this);
                
                // PreviewKeyDown tunnels from the window down, so Escape reaches
                // SettingsWindow_PreviewKeyDown before any child control sees it.
                this.PreviewKeyDown +=new System.Windows.Input.KeyEventHandler(SettingsWindow_PreviewKeyDown);
                // GetProxy returns the proxy URI for the probe address, or the probe address
                // itself when no proxy applies or the host is bypassed.
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                Uri proxyURI = proxy.GetProxy(new System.Uri("https://www.google.com"));
                ProxyIP = proxyURI.Host.ToString();
                ProxyPort = proxyURI.Port.ToString();
                if (ProxyIP.ToLower().Contains("google"))
                {
                    ProxyIP = "";
                    ProxyPort = "";
                }

                // Saved manual mode checks the manual radio button and loads the stored host and
                // port into the bound manual fields.
                if (Properties.Settings.Default.IsManualProxyMode)
                {
                    radioButtonManualProxy.IsChecked = true;
                    ManualProxyIP = Properties.Settings.Default.ProxyIP;
                    ManualProxyPort = Properties.Settings.Default.ProxyPort;
                }
                // The window is its own binding source for the proxy fields and the view model.
                // These properties raise no change notification, so it is set once all are filled.
                this.DataContext = this;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is logged and swallowed; the window still
                // opens, but the DataContext assignment is skipped if the exception came before
                // it.
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name; the empty default follows the WPF convention
        /// of signalling that all properties changed.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Auto Send

        #region AutoTicker
        /// <summary>
        /// Builds the suggestions for the automatic ticker box. It searches on the segment after
        /// the last comma and formats each result as "label,name". Labels that already appear
        /// before the last comma are then removed. For example, "ABC,de" searches "de", and a
        /// result "ABC,Alpha Co" is dropped because ABC is already entered. Returns null if the
        /// outer block throws.
        /// </summary>
        private IEnumerable AutoTickerTB_ChangeItemsSource(string ticker, bool fromBackSpace)
        {
            IEnumerable itemssource = null;
            try
            {
                //If back space was pressed then textbox does not update the Viemmodel so we had to manully update the viewmodel 
                if (fromBackSpace)
                {
                    // On backspace the bound string has not been updated yet, so the raw text is
                    // copied in before the filtering below reads it.
                    this.SettingsWindowViewModel.AutoTickers = ticker;
                }
                string tickerFilter = ticker;
                // Only the segment after the last comma is searched: "ABC, de" gives " de",
                // trimmed to "de"; text without a comma is searched whole.
                if (tickerFilter.Contains(','))
                {
                    //get the correct search key word if their more than one in the textbox
                    tickerFilter = tickerFilter.Split(',')[tickerFilter.Split(',').Count() - 1];

                }
                tickerFilter = tickerFilter.Trim();
                // Searches with the trimmed segment; each result is enumerated as TickerInfo.
                var result = new ApiCaller(null).SearchEntities(tickerFilter, false);
                List<string> AllItems = new List<string>();
                foreach (TickerInfo item in result)
                {
                    //don't forget to add delimeter after each item
                    AllItems.Add(item.TokenLabel + "," + item.Name);
                }
                //remove the items that already added.
                try
                {
                    // Starts with one empty entry, which the length check below skips, so text
                    // with no comma excludes nothing.
                    string[] ExistingItems = new string[] { "" };
                    if (this.SettingsWindowViewModel.AutoTickers.LastIndexOf(",") != -1)
                        ExistingItems = this.SettingsWindowViewModel.AutoTickers.Substring(0, this.SettingsWindowViewModel.AutoTickers.LastIndexOf(",")).Split(',');

                    List<string> itemsToRemove = new List<string>();
                    if (ExistingItems.Length > 0)
                    {
                        foreach (var existingitem in ExistingItems)
                        {
                            if (existingitem.Length > 0)
                            {
                                //check remove any ticker that we alrady added to the list.
                                foreach (var liststr in AllItems)
                                {
                                    // Comparison is case-insensitive and uses only the label
                                    // before the first comma of each suggestion.
                                    if (liststr.Split(',')[0].ToLower() == existingitem.ToLower())
                                        itemsToRemove.Add(liststr);
                                }

                            }
                        }
                        //remove the items from the collection.
                        foreach (var remstr in itemsToRemove)
                            AllItems.Remove(remstr);
                    }
                }
                catch
                { }

                itemssource = AllItems;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return itemssource;
        }
        /// <summary>
        /// Replaces the segment being typed in AutoTickers with the label of the picked suggestion.
        /// </summary>
        private void AutoTickerTB_SelectionChanged(object sender, RoutedEventArgs e)
        {

            try
            {
                var txtbox = (sender as AutoCompleteTextBoxFinal);
                if (txtbox != null && txtbox.SelectedValue != null && txtbox.SelectedValue != "")
                {
                    string selectedItem = txtbox.SelectedValue.ToString();
                    // For "ABC,de" with "DEF,Delta Inc" picked and no up/down key: finalDelim is
                    // 3, so the string becomes "ABC,,". The append below makes it "ABC,,DEF," and
                    // the finally block collapses it to "ABC,DEF,". With up/down it becomes
                    // "ABC,DEF" with no trailing comma.
                    if (this.SettingsWindowViewModel.AutoTickers != null && this.SettingsWindowViewModel.AutoTickers != "")
                    {
                        //Replace text after the final delimeter
                        int finalDelim = this.SettingsWindowViewModel.AutoTickers.LastIndexOf(',');
                        // With no comma, finalDelim is -1 and Substring(0, 0) is empty, so the
                        // string becomes "," (or "" under up/down); the finally block strips the
                        // leading comma again.
                        this.SettingsWindowViewModel.AutoTickers = Helper.IsUpDownClicked ? this.SettingsWindowViewModel.AutoTickers.Substring(0, finalDelim + 1) : this.SettingsWindowViewModel.AutoTickers.Substring(0, finalDelim + 1) + ",";
                    }
                    //write add the ticker code only 
                    int firstDelim = selectedItem.IndexOf(',');
                    // Only suggestions whose first comma is past index 0 are appended; an entry
                    // with no comma or an empty label adds nothing, but the segment being typed
                    // has still been cut.
                    if (firstDelim > 0)
                        if (!Helper.IsUpDownClicked)
                            this.SettingsWindowViewModel.AutoTickers += selectedItem.Substring(0, firstDelim) + ",";
                        else
                            this.SettingsWindowViewModel.AutoTickers += selectedItem.Substring(0, firstDelim);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                // Runs even after an exception or early exit; a string of length 0 or 1 is left as
                // it is, so a lone "," survives.
                if (this.SettingsWindowViewModel.AutoTickers != null && this.SettingsWindowViewModel.AutoTickers.Length > 1)
                {
                    // Collapses runs of commas such as "ABC,,DEF" into single commas.
                    this.SettingsWindowViewModel.AutoTickers = Regex.Replace(this.SettingsWindowViewModel.AutoTickers, @"\,+", ",");
                    this.SettingsWindowViewModel.AutoTickers = this.SettingsWindowViewModel.AutoTickers.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }
        }
        /// <summary>
        /// Handles Enter. When IsAppending is set, the box text is copied into AutoTickers as
        /// typed. Otherwise the segment being typed is completed with the label of the first
        /// suggestion.
        /// </summary>
        private void AutoTickerTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                if (IsAppending)
                {
                    var text = (sender as TextBox).Text;
                    this.SettingsWindowViewModel.AutoTickers = text;
                }
                else if (Items != null && Items.Count > 0)
                {
                    var text = (sender as TextBox).Text;
                    // A trailing comma means the last entry is already finished, so there is
                    // nothing to complete and the string is left unchanged.
                    if (text.EndsWith(","))
                        return;
                    // The first suggestion is expected in the "label,name" form built by
                    // AutoTickerTB_ChangeItemsSource.
                    string firstItemTicker = Items[0].ToString();
                    if (text != null && text != "")
                    {
                        //Remove the Text after the final delimeter
                        int finalDelim = text.LastIndexOf(',');
                        // "ABC,de" keeps "ABC,", and text without a comma becomes empty because
                        // LastIndexOf gives -1.
                        text = text.Substring(0, finalDelim + 1);
                    }

                    int firstDelim = firstItemTicker.IndexOf(',');
                    if (firstDelim > 0)
                        text += firstItemTicker.Substring(0, firstDelim);
                    //check if we will added another one 
                    this.SettingsWindowViewModel.AutoTickers = Helper.IsUpDownClicked ? text : text + ",";

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

        }
        /// <summary>
        /// Resets the automatic ticker list to an empty string when the box reports empty text.
        /// </summary>
        private void AutoTickerTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SettingsWindowViewModel.AutoTickers = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion

        #region AutoTags
        /// <summary>
        /// Builds the tag suggestions from ribbon.TagsData. It reads AutoTags from the view model
        /// and ignores its own arguments. Each tag that already appears as a segment is removed,
        /// ignoring leading '#' and case, but never one equal to the last segment. For AutoTags
        /// "news,mark" and tags ["#news", "#market"], "#news" is removed and "#market" stays.
        /// </summary>
        private IEnumerable AutoTagTB_ChangeItemsSource(string text, bool fromBackSpace)
        {
            try
            {
                List<string> AllItems = ribbon.TagsData.ToList();

                string[] TagsArray = this.SettingsWindowViewModel.AutoTags.Split(',');
                // The last segment is treated as the word being typed; Split always yields at
                // least one element, so indexing the last entry is valid even for "".
                string strlastItem = TagsArray[TagsArray.Length - 1];
                List<string> itemsToRemove = new List<string>();

                foreach (var str in TagsArray)
                {
                    // Any segment matching the last one is skipped, so a tag typed in full as the
                    // final segment still shows in the list, even if it was entered earlier too.
                    if (str.TrimStart('#').ToLower() != strlastItem.TrimStart('#').ToLower())
                    {
                        if (str.Length > 0)
                        {
                            //check remove any ticker that we alrady added to the list.
                            foreach (var liststr in AllItems)
                            {
                                // Leading '#' characters are stripped on both sides, so "#news"
                                // and "News" count as the same tag.
                                if (liststr.TrimStart('#').ToLower() == str.TrimStart('#').ToLower())
                                    itemsToRemove.Add(liststr);
                            }

                        }
                    }
                }
                //remove the items from the collection.
                foreach (var remstr in itemsToRemove)
                {
                    AllItems.Remove(remstr);
                }

                return AllItems;

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // On any failure the full, unfiltered TagsData is returned so the box still has
                // suggestions.
                return ribbon.TagsData;
            }
        }
        /// <summary>
        /// Replaces the segment being typed in AutoTags with the picked tag. It stops without
        /// appending when the tag is already present.
        /// </summary>
        private void AutoTagTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var txtbox = sender as AutoCompleteTextBoxFinal;
            try
            {
                if (txtbox != null && txtbox.SelectedValue != null && txtbox.SelectedValue != "")
                {
                    string selectedItem = txtbox.SelectedValue.ToString();

                    // Leading commas are stripped before and after cutting the partial segment, so
                    // the duplicate check below does not see an empty first entry from a stray
                    // leading comma.
                    this.SettingsWindowViewModel.AutoTags = this.SettingsWindowViewModel.AutoTags.TrimStart(',');
                    if (this.SettingsWindowViewModel.AutoTags != null && this.SettingsWindowViewModel.AutoTags != "")
                    {
                        //Replace text after the final delimeter
                        int finalDelim = this.SettingsWindowViewModel.AutoTags.LastIndexOf(',');
                        // Same cut as the ticker version: "news,ma" becomes "news,," with no
                        // up/down key, or "news," with it.
                        this.SettingsWindowViewModel.AutoTags = Helper.IsUpDownClicked ? this.SettingsWindowViewModel.AutoTags.Substring(0, finalDelim + 1) : this.SettingsWindowViewModel.AutoTags.Substring(0, finalDelim + 1) + ",";
                    }
                    this.SettingsWindowViewModel.AutoTags = this.SettingsWindowViewModel.AutoTags.TrimStart(',');

                    // Duplicate check on whole segments, case-sensitive only through ToLower: with
                    // "news,ma" and "news" picked, the string is "news,," here, "news" is found,
                    // and the finally block leaves "news,".
                    if (this.SettingsWindowViewModel.AutoTags.ToLower().Split(',').Contains(txtbox.SelectedValue.Split(',')[0].ToLower()))
                    {
                        var text = this.SettingsWindowViewModel.AutoTags;
                        this.SettingsWindowViewModel.AutoTags = text;
                        return;
                    }
                    //write add the ticker code only 
                    int firstDelim = selectedItem.IndexOf(',');
                    // A pick with no comma is a plain tag and is appended whole. No trailing comma
                    // is added even without up/down, so "news,," plus "market" becomes
                    // "news,,market" and then "news,market" after the finally block.
                    if (firstDelim == -1)//the case with new tag
                    {
                        this.SettingsWindowViewModel.AutoTags += selectedItem;
                        return;
                    }
                    else if (firstDelim > 0)
                        if (!Helper.IsUpDownClicked)
                            this.SettingsWindowViewModel.AutoTags += selectedItem.Substring(0, firstDelim) + ",";
                        else
                            this.SettingsWindowViewModel.AutoTags += selectedItem.Substring(0, firstDelim);

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                // Runs after every early return above, normalising repeated and leading commas in
                // AutoTags.
                if (this.SettingsWindowViewModel.AutoTags != null && this.SettingsWindowViewModel.AutoTags.Length > 1)
                {
                    this.SettingsWindowViewModel.AutoTags = Regex.Replace(this.SettingsWindowViewModel.AutoTags, @"\,+", ",");
                    this.SettingsWindowViewModel.AutoTags = this.SettingsWindowViewModel.AutoTags.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }
        }
        /// <summary>
        /// Handles Enter in the automatic tag box. It does not read IsAppending. It first drops the
        /// partial segment from AutoTags, then completes from the box text and the first
        /// suggestion.
        /// </summary>
        private void AutoTagTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                var theBox = sender as TextBox;
                var text = theBox.Text;
                if (this.SettingsWindowViewModel.AutoTags != null && this.SettingsWindowViewModel.AutoTags != "")
                {
                    //Replace text after the final delimeter
                    int finalDelim = this.SettingsWindowViewModel.AutoTags.LastIndexOf(',');
                    // The view model string loses its partial segment here even when the block
                    // below is skipped for lack of suggestions: "news,ma" becomes "news,".
                    this.SettingsWindowViewModel.AutoTags = this.SettingsWindowViewModel.AutoTags.Substring(0, finalDelim + 1);
                }

                // Completion needs at least one suggestion and non-empty box text.
                if (Items != null && Items.Count > 0 && text != null && text != "")
                {
                    string firstItemTicker = Items[0].ToString();

                    if (text != null && text != "")
                    {
                        //Remove the Text after the final delimeter
                        int finalDelim = text.LastIndexOf(',');
                        text = text.Substring(0, finalDelim + 1);
                    }
                    this.SettingsWindowViewModel.AutoTags = this.SettingsWindowViewModel.AutoTags.TrimStart(',');

                    // Compares the whole first suggestion, lowercased, with the existing segments.
                    // On a match, AutoTags is cut back to its last comma plus a comma, "news,"
                    // stays "news,", and that value is also written into the box text.
                    if (this.SettingsWindowViewModel.AutoTags.ToLower().Split(',').Contains(firstItemTicker.ToLower()))
                    {
                        this.SettingsWindowViewModel.AutoTags = this.SettingsWindowViewModel.AutoTags.Substring(0, this.SettingsWindowViewModel.AutoTags.LastIndexOf(',')) + ",";
                        theBox.Text = this.SettingsWindowViewModel.AutoTags;
                        return;
                    }
                    //write add the ticker code only 
                    int firstDelim = firstItemTicker.IndexOf(',');
                    // A plain tag with no comma is appended with a trailing comma, "news," giving
                    // "news,market,", and the box text built above is not used on this path.
                    if (firstDelim == -1) //firstTag entry
                    {
                        this.SettingsWindowViewModel.AutoTags += firstItemTicker + ",";
                        return;
                    }
                    else if (firstDelim > 0)
                        text += firstItemTicker.Substring(0, firstDelim);

                    // For a suggestion in "label,rest" form, AutoTags is replaced by the box text
                    // up to its last comma plus the label.
                    this.SettingsWindowViewModel.AutoTags = Helper.IsUpDownClicked ? text : text + ",";
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (this.SettingsWindowViewModel.AutoTags != null && this.SettingsWindowViewModel.AutoTags.Length > 1)
                {
                    this.SettingsWindowViewModel.AutoTags = Regex.Replace(this.SettingsWindowViewModel.AutoTags, @"\,+", ",");
                    this.SettingsWindowViewModel.AutoTags = this.SettingsWindowViewModel.AutoTags.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }

        }
        /// <summary>
        /// Resets the automatic tag list to an empty string when the box reports empty text.
        /// </summary>
        private void AutoTagTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SettingsWindowViewModel.AutoTags = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion

        #region AutoShare
        /// <summary>
        /// Builds the user-group suggestions from ribbon.UserGroupData. Groups whose first comma
        /// field equals any entered segment, ignoring case, are removed. On backspace it reads the
        /// text argument up to its last comma; otherwise it reads AutoShareSettings with every
        /// segment, including the partial last one.
        /// </summary>
        private IEnumerable AutoShareTB_ChangeItemsSource(string text, bool fromBackSpace)
        {
            try
            {
                string[] UserGroupArray = null;
                //if the back space was pressed then the delimeter is already in the text box , so repplace it from the items-remove array
                if (fromBackSpace)
                {
                    if (text.Contains(","))
                    {
                        // On backspace the text "team1,te" is cut to "team1", so only completed
                        // entries exclude suggestions.
                        var tmpText = text.Remove(text.LastIndexOf(','));
                        UserGroupArray = tmpText.Split(',');
                    }
                }
                else
                    UserGroupArray = this.SettingsWindowViewModel.AutoShareSettings.Split(',');

                // Backspace with no comma leaves the array null. The throw sends control to the
                // catch, which logs it and returns the full, unfiltered group list.
                if (UserGroupArray == null)
                    throw new ArgumentNullException();

                List<string> AllItems = ribbon.UserGroupData.ToList();
                List<string> itemsToRemove = new List<string>();
                foreach (var str in UserGroupArray)
                {
                    if (str.Length > 0)
                    {
                        //check remove any ticker that we alrady added to the list.
                        foreach (var liststr in AllItems)
                        {
                            // Suggestions are matched on the part before their first comma,
                            // compared case-insensitively with the entered segment.
                            if (liststr.Split(',')[0].ToLower() == str.ToLower())
                                itemsToRemove.Add(liststr);
                        }

                    }
                }
                //remove the items from the collection.
                foreach (var remstr in itemsToRemove)
                {
                    AllItems.Remove(remstr);
                }

                return AllItems;

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return ribbon.UserGroupData;
            }
        }
        /// <summary>
        /// Replaces the segment being typed in AutoShareSettings with the picked group's first
        /// field. It stops early if that group is already entered.
        /// </summary>
        private void AutoShareTB_SelectionChanged(object sender, RoutedEventArgs e)
        {

            var txtbox = sender as AutoCompleteTextBoxFinal;
            try
            {
                if (txtbox != null && txtbox.SelectedValue != null && txtbox.SelectedValue != "")
                {
                    string selectedItem = txtbox.SelectedValue.ToString();
                    if (this.SettingsWindowViewModel.AutoShareSettings != null && this.SettingsWindowViewModel.AutoShareSettings != "")
                    {
                        //Replace text after the final delimeter
                        int finalDelim = this.SettingsWindowViewModel.AutoShareSettings.LastIndexOf(',');
                        // Cutting the partial segment follows the same rule as the ticker box:
                        // "team1,te" becomes "team1,," without up/down or "team1," with it.
                        this.SettingsWindowViewModel.AutoShareSettings = Helper.IsUpDownClicked ? this.SettingsWindowViewModel.AutoShareSettings.Substring(0, finalDelim + 1) : this.SettingsWindowViewModel.AutoShareSettings.Substring(0, finalDelim + 1) + ",";
                    }
                    //write add the ticker code only 
                    int firstDelim = selectedItem.IndexOf(',');

                    // If the picked group's first field is already a segment, the method returns
                    // before appending, and the finally block tidies the commas.
                    if (this.SettingsWindowViewModel.AutoShareSettings.ToLower().Split(',').Contains(txtbox.SelectedValue.Split(',')[0].ToLower()))
                    {
                        var text = this.SettingsWindowViewModel.AutoShareSettings;
                        this.SettingsWindowViewModel.AutoShareSettings = text;
                        return;
                    }

                    // Unlike tags, a pick with no comma or an empty first field appends nothing
                    // here.
                    if (firstDelim > 0)
                        if (!Helper.IsUpDownClicked)
                            this.SettingsWindowViewModel.AutoShareSettings += selectedItem.Substring(0, firstDelim) + ",";
                        else
                            this.SettingsWindowViewModel.AutoShareSettings += selectedItem.Substring(0, firstDelim);

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                // Runs after the early return too, collapsing repeated commas and removing leading
                // ones.
                if (this.SettingsWindowViewModel.AutoShareSettings != null && this.SettingsWindowViewModel.AutoShareSettings.Length > 1)
                {
                    this.SettingsWindowViewModel.AutoShareSettings = Regex.Replace(this.SettingsWindowViewModel.AutoShareSettings, @"\,+", ",");
                    this.SettingsWindowViewModel.AutoShareSettings = this.SettingsWindowViewModel.AutoShareSettings.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }
        }
        /// <summary>
        /// Handles Enter in the automatic share box. It does not read IsAppending. It completes the
        /// box text's last segment with the first suggestion's first field, unless that group is
        /// already present.
        /// </summary>
        private void AutoShareTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                var theBox = sender as TextBox;
                var text = theBox.Text;

                if (Items != null && Items.Count > 0 && text != null && text != "")
                {
                    string firstItemTicker = Items[0].ToString();
                    if (text != null && text != "")
                    {
                        //Remove the Text after the final delimeter
                        int finalDelim = text.LastIndexOf(',');
                        // "team1,te" keeps "team1,"; text without a comma becomes empty.
                        text = text.Substring(0, finalDelim + 1);
                    }

                    // Duplicate case: AutoShareSettings "team1,x" with first item "team1,Team One"
                    // is cut to "team1," and copied into the box.
                    if (this.SettingsWindowViewModel.AutoShareSettings.ToLower().Split(',').Contains(firstItemTicker.Split(',')[0].ToLower()))
                    {
                        this.SettingsWindowViewModel.AutoShareSettings = this.SettingsWindowViewModel.AutoShareSettings.Substring(0, this.SettingsWindowViewModel.AutoShareSettings.LastIndexOf(',')) + ",";
                        theBox.Text = this.SettingsWindowViewModel.AutoShareSettings;
                        return;
                    }
                    //write add the ticker code only 
                    int firstDelim = firstItemTicker.IndexOf(',');
                    if (firstDelim > 0)
                        text += firstItemTicker.Substring(0, firstDelim);

                    // Otherwise the string becomes the box prefix plus the first field,
                    // "team1,team2", with a trailing comma unless up/down was used.
                    this.SettingsWindowViewModel.AutoShareSettings = Helper.IsUpDownClicked ? text : text + ",";
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (this.SettingsWindowViewModel.AutoShareSettings != null && this.SettingsWindowViewModel.AutoShareSettings.Length > 1)
                {
                    this.SettingsWindowViewModel.AutoShareSettings = Regex.Replace(this.SettingsWindowViewModel.AutoShareSettings, @"\,+", ",");
                    this.SettingsWindowViewModel.AutoShareSettings = this.SettingsWindowViewModel.AutoShareSettings.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }

        }
        /// <summary>
        /// Resets the automatic share list to an empty string when the box reports empty text.
        /// </summary>
        private void AutoShareTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SettingsWindowViewModel.AutoShareSettings = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        #endregion

        #endregion
        #region Manual Send

        #region ManualTicker       
        /// <summary>
        /// Builds the manual-send ticker suggestions the same way as
        /// AutoTickerTB_ChangeItemsSource, but reads and writes ManualTickers. It searches on the
        /// last segment, formats results as "label,name", and hides labels already entered before
        /// the last comma. Returns null if the outer block throws.
        /// </summary>
        private IEnumerable ManualTickerTB_ChangeItemsSource(string ticker, bool fromBackSpace)
        {
            try
            {
                //If back space was pressed then textbox does not update the Viemmodel so we had to manully update the viewmodel 
                if (fromBackSpace)
                {
                    // On backspace the bound string lags behind the text, so the raw text is
                    // written in before the filter below reads it.
                    this.SettingsWindowViewModel.ManualTickers = ticker;
                }
                string tickerFilter = ticker;
                if (tickerFilter.Contains(','))
                {
                    //get the correct search key word if their more than one in the textbox
                    tickerFilter = tickerFilter.Split(',')[tickerFilter.Split(',').Count() - 1];

                }
                tickerFilter = tickerFilter.Trim();
                var result = new ApiCaller(null).SearchEntities(tickerFilter, false);
                List<string> AllItems = new List<string>();
                foreach (TickerInfo item in result)
                {
                    //don't forget to add delimeter after each item
                    AllItems.Add(item.TokenLabel + "," + item.Name);
                }
                //remove the items that already added.
                try
                {
                    // The single empty entry is skipped by the length check, so text with no comma
                    // excludes nothing.
                    string[] ExistingItems = new string[]{""};
                    if (this.SettingsWindowViewModel.ManualTickers.LastIndexOf(",") != -1)
                        ExistingItems = this.SettingsWindowViewModel.ManualTickers.Substring(0, this.SettingsWindowViewModel.ManualTickers.LastIndexOf(",")).Split(',');

                    List<string> itemsToRemove = new List<string>();
                    if (ExistingItems.Length > 0)
                    { 
                        foreach (var existingitem in ExistingItems)
                        {
                            if (existingitem.Length > 0)
                            {
                                //check remove any ticker that we alrady added to the list.
                                foreach (var liststr in AllItems)
                                {
                                    if (liststr.Split(',')[0].ToLower() == existingitem.ToLower())
                                        itemsToRemove.Add(liststr);
                                }

                            }
                        }
                        //remove the items from the collection.
                        foreach (var remstr in itemsToRemove)
                            AllItems.Remove(remstr);
                    }
                }
                catch
                { }

                return AllItems;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Replaces the segment being typed in ManualTickers with the label of the picked
        /// suggestion, as in the automatic version.
        /// </summary>
        private void ManualTickerTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                var txtbox = (sender as AutoCompleteTextBoxFinal);
                if (txtbox != null && txtbox.SelectedValue != null && txtbox.SelectedValue != "")
                {
                    string selectedItem = txtbox.SelectedValue.ToString();
                    if (this.SettingsWindowViewModel.ManualTickers != null && this.SettingsWindowViewModel.ManualTickers != "")
                    {
                        //Replace text after the final delimeter
                        int finalDelim = this.SettingsWindowViewModel.ManualTickers.LastIndexOf(',');
                        // "ABC,de" with "DEF,Delta Inc" picked becomes "ABC,," and then
                        // "ABC,,DEF,", which the finally block turns into "ABC,DEF,"; with up/down
                        // the result is "ABC,DEF".
                        this.SettingsWindowViewModel.ManualTickers = Helper.IsUpDownClicked ? this.SettingsWindowViewModel.ManualTickers.Substring(0, finalDelim + 1) : this.SettingsWindowViewModel.ManualTickers.Substring(0, finalDelim + 1) + ",";
                    }
                    //write add the ticker code only 
                    int firstDelim = selectedItem.IndexOf(',');
                    // Only suggestions with a non-empty label before their first comma are
                    // appended.
                    if (firstDelim > 0)
                        if (!Helper.IsUpDownClicked)
                            this.SettingsWindowViewModel.ManualTickers += selectedItem.Substring(0, firstDelim) + ",";
                        else
                            this.SettingsWindowViewModel.ManualTickers += selectedItem.Substring(0, firstDelim);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                // Always runs, collapsing comma runs and stripping leading commas from strings
                // longer than one character.
                if (this.SettingsWindowViewModel.ManualTickers != null && this.SettingsWindowViewModel.ManualTickers.Length > 1)
                {
                    this.SettingsWindowViewModel.ManualTickers = Regex.Replace(this.SettingsWindowViewModel.ManualTickers, @"\,+", ",");
                    this.SettingsWindowViewModel.ManualTickers = this.SettingsWindowViewModel.ManualTickers.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }
        }
        /// <summary>
        /// Handles Enter in the manual ticker box. IsAppending copies the typed text into
        /// ManualTickers. Otherwise the last segment is completed with the first suggestion's
        /// label.
        /// </summary>
        private void ManualTickerTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                if (IsAppending)
                {
                    var text = (sender as TextBox).Text;
                    this.SettingsWindowViewModel.ManualTickers = text;
                }
                else if (Items != null && Items.Count > 0)
                {
                    var text = (sender as TextBox).Text;
                    // Text ending in a comma has no partial segment, so there is nothing to
                    // complete.
                    if (text.EndsWith(","))
                        return;

                    string firstItemTicker = Items[0].ToString();
                    if (text != null && text != "")
                    {
                        //Remove the Text after the final delimeter
                        int finalDelim = text.LastIndexOf(',');
                        // "ABC,de" keeps "ABC,"; a single partial word becomes empty.
                        text = text.Substring(0, finalDelim + 1);
                    }

                    int firstDelim = firstItemTicker.IndexOf(',');
                    if (firstDelim > 0)
                        text += firstItemTicker.Substring(0, firstDelim);

                    // With "DEF,Delta Inc" first, the result is "ABC,DEF," or, under up/down,
                    // "ABC,DEF".
                    this.SettingsWindowViewModel.ManualTickers = Helper.IsUpDownClicked ? text : text + ",";

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

        }
        /// <summary>
        /// Resets the manual ticker list to an empty string when the box reports empty text.
        /// </summary>
        private void ManualTickerTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SettingsWindowViewModel.ManualTickers = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion

        #region ManualTags
        /// <summary>
        /// Builds the manual tag suggestions from ribbon.TagsData using ManualTags and ignoring its
        /// own arguments. Tags already entered are hidden, ignoring leading '#' and case, except
        /// those equal to the last segment. Returns the full tag list on failure.
        /// </summary>
        private IEnumerable ManualTagTB_ChangeItemsSource(string text, bool fromBackSpace)
        {
            try
            {
                List<string> AllItems = ribbon.TagsData.ToList();

                string[] TagsArray = this.SettingsWindowViewModel.ManualTags.Split(',');
                // Split always yields at least one element, so the last segment exists even for an
                // empty string.
                string strlastItem = TagsArray[TagsArray.Length - 1];
                List<string> itemsToRemove = new List<string>();
                foreach (var str in TagsArray)
                {
                    // Segments equal to the one being typed are skipped, so that tag stays in the
                    // list.
                    if (str.TrimStart('#').ToLower() != strlastItem.TrimStart('#').ToLower())
                    {
                        if (str.Length > 0)
                        {
                            //check remove any ticker that we alrady added to the list.
                            foreach (var liststr in AllItems)
                            {
                                // Leading '#' is stripped on both sides before the
                                // case-insensitive comparison.
                                if (liststr.TrimStart('#').ToLower() == str.TrimStart('#').ToLower())
                                    itemsToRemove.Add(liststr);
                            }

                        }
                    }
                }
                //remove the items from the collection.
                foreach (var remstr in itemsToRemove)
                {
                    AllItems.Remove(remstr);
                }

                return AllItems;

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // On any failure the unfiltered TagsData is returned.
                return ribbon.TagsData;
            }
        }
        /// <summary>
        /// Replaces the segment being typed in ManualTags with the picked tag. It returns early
        /// when the tag is already entered. A tag with no comma is appended without a trailing
        /// comma.
        /// </summary>
        private void ManualTagTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var txtbox = sender as AutoCompleteTextBoxFinal;
            try
            {
                if (txtbox != null && txtbox.SelectedValue != null && txtbox.SelectedValue != "")
                {
                    string selectedItem = txtbox.SelectedValue.ToString();

                    this.SettingsWindowViewModel.ManualTags = this.SettingsWindowViewModel.ManualTags.TrimStart(',');
                    if (this.SettingsWindowViewModel.ManualTags != null && this.SettingsWindowViewModel.ManualTags != "")
                    {
                        //Replace text after the final delimeter
                        int finalDelim = this.SettingsWindowViewModel.ManualTags.LastIndexOf(',');
                        // "news,ma" becomes "news,," without up/down or "news," with it, before
                        // the duplicate check.
                        this.SettingsWindowViewModel.ManualTags = Helper.IsUpDownClicked ? this.SettingsWindowViewModel.ManualTags.Substring(0, finalDelim + 1) : this.SettingsWindowViewModel.ManualTags.Substring(0, finalDelim + 1) + ",";
                    }
                    this.SettingsWindowViewModel.ManualTags = this.SettingsWindowViewModel.ManualTags.TrimStart(',');

                    // With "news" picked, "news,," splits to include "news", so nothing is
                    // appended and the finally block leaves "news,".
                    if (this.SettingsWindowViewModel.ManualTags.ToLower().Split(',').Contains(txtbox.SelectedValue.Split(',')[0].ToLower()))
                    {
                        var text = this.SettingsWindowViewModel.ManualTags;
                        this.SettingsWindowViewModel.ManualTags = text;
                        return;
                    }
                    //write add the ticker code only 
                    int firstDelim = selectedItem.IndexOf(',');
                    // A pick with no comma is a plain tag appended as is: "news,," plus "market"
                    // ends as "news,market".
                    if (firstDelim == -1)//the case with new tag
                    {
                        this.SettingsWindowViewModel.ManualTags += selectedItem;
                        return;
                    }
                    else if (firstDelim > 0)
                        if (!Helper.IsUpDownClicked)
                            this.SettingsWindowViewModel.ManualTags += selectedItem.Substring(0, firstDelim) + ",";
                        else
                            this.SettingsWindowViewModel.ManualTags += selectedItem.Substring(0, firstDelim);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                // Runs after every return above, collapsing comma runs and stripping leading
                // commas.
                if (this.SettingsWindowViewModel.ManualTags != null && this.SettingsWindowViewModel.ManualTags.Length > 1)
                {
                    this.SettingsWindowViewModel.ManualTags = Regex.Replace(this.SettingsWindowViewModel.ManualTags, @"\,+", ",");
                    this.SettingsWindowViewModel.ManualTags = this.SettingsWindowViewModel.ManualTags.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }
        }
        /// <summary>
        /// Handles Enter in the manual tag box. It does not read IsAppending. ManualTags first
        /// loses its partial segment, then is completed from the box text and the first suggestion.
        /// </summary>
        private void ManualTagTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                var theBox = sender as TextBox;
                var text = theBox.Text;
                if (this.SettingsWindowViewModel.ManualTags != null && this.SettingsWindowViewModel.ManualTags != "")
                {
                    //Replace text after the final delimeter
                    int finalDelim = this.SettingsWindowViewModel.ManualTags.LastIndexOf(',');
                    // "news,ma" becomes "news," here even if no completion follows.
                    this.SettingsWindowViewModel.ManualTags = this.SettingsWindowViewModel.ManualTags.Substring(0, finalDelim + 1);
                }

                // Completion needs a first suggestion and non-empty box text.
                if (Items != null && Items.Count > 0 && text != null && text != "")
                {
                    string firstItemTicker = Items[0].ToString();

                    if (text != null && text != "")
                    {
                        //Remove the Text after the final delimeter
                        int finalDelim = text.LastIndexOf(',');
                        text = text.Substring(0, finalDelim + 1);
                    }
                    this.SettingsWindowViewModel.ManualTags = this.SettingsWindowViewModel.ManualTags.TrimStart(',');

                    // A first suggestion already among the segments cuts ManualTags back to its
                    // last comma plus a comma and writes that value into the box.
                    if (this.SettingsWindowViewModel.ManualTags.ToLower().Split(',').Contains(firstItemTicker.ToLower()))
                    {
                        this.SettingsWindowViewModel.ManualTags = this.SettingsWindowViewModel.ManualTags.Substring(0, this.SettingsWindowViewModel.ManualTags.LastIndexOf(',')) + ",";
                        theBox.Text = this.SettingsWindowViewModel.ManualTags;
                        return;
                    }
                    //write add the ticker code only 
                    int firstDelim = firstItemTicker.IndexOf(',');
                    // A plain tag is appended with a trailing comma, "news," giving
                    // "news,market,", and the box text is not used.
                    if (firstDelim == -1) //firstTag entry
                    {
                        this.SettingsWindowViewModel.ManualTags += firstItemTicker + ",";
                        return;
                    }
                    else if (firstDelim > 0)
                        text += firstItemTicker.Substring(0, firstDelim);

                    // For a suggestion in "label,rest" form, ManualTags becomes the box prefix
                    // plus the label.
                    this.SettingsWindowViewModel.ManualTags = Helper.IsUpDownClicked ? text : text + ",";
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (this.SettingsWindowViewModel.ManualTags != null && this.SettingsWindowViewModel.ManualTags.Length > 1)
                {
                    this.SettingsWindowViewModel.ManualTags = Regex.Replace(this.SettingsWindowViewModel.ManualTags, @"\,+", ",");
                    this.SettingsWindowViewModel.ManualTags = this.SettingsWindowViewModel.ManualTags.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }

        }
        /// <summary>
        /// Resets the manual tag list to an empty string when the box reports empty text.
        /// </summary>
        private void ManualTagTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SettingsWindowViewModel.ManualTags = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion

        #region  ManualShared
        /// <summary>
        /// Builds the manual user-group suggestions the same way as AutoShareTB_ChangeItemsSource,
        /// reading ManualShareSettings. On backspace only the text before its last comma is used.
        /// Returns the full group list on failure.
        /// </summary>
        private IEnumerable ManualShareTB_ChangeItemsSource(string text, bool fromBackSpace)
        {
            try
            {
                string[] UserGroupArray = null;
                //if the back space was pressed then the delimeter is already in the text box , so repplace it from the items-remove array
                if (fromBackSpace)
                {

                    if (text.Contains(","))
                    {
                        // "team1,te" is cut to "team1" so only completed entries exclude
                        // suggestions.
                        var tmpText = text.Remove(text.LastIndexOf(','));
                        UserGroupArray = tmpText.Split(',');
                    }

                }
                else
                    UserGroupArray = this.SettingsWindowViewModel.ManualShareSettings.Split(',');

                // Backspace with no comma leaves the array null. The throw is caught below, which
                // logs it and returns the full group list.
                if (UserGroupArray == null)
                    throw new ArgumentNullException();
                List<string> AllItems = ribbon.UserGroupData.ToList();
                List<string> itemsToRemove = new List<string>();
                foreach (var str in UserGroupArray)
                {
                    if (str.Length > 0)
                    {
                        //check remove any ticker that we alrady added to the list.
                        foreach (var liststr in AllItems)
                        {
                            // Suggestions are compared on the text before their first comma,
                            // ignoring case.
                            if (liststr.Split(',')[0].ToLower() == str.ToLower())
                                itemsToRemove.Add(liststr);
                        }

                    }
                }
                //remove the items from the collection.
                foreach (var remstr in itemsToRemove)
                {
                    AllItems.Remove(remstr);
                }

                return AllItems;

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return ribbon.UserGroupData;
            }
        }
        /// <summary>
        /// Replaces the segment being typed in ManualShareSettings with the picked group's first
        /// field. It stops early if that group is already entered.
        /// </summary>
        private void ManualShareTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var txtbox = sender as AutoCompleteTextBoxFinal;
            try
            {
                if (txtbox != null && txtbox.SelectedValue != null && txtbox.SelectedValue != "")
                {
                    string selectedItem = txtbox.SelectedValue.ToString();
                    if (this.SettingsWindowViewModel.ManualShareSettings != null && this.SettingsWindowViewModel.ManualShareSettings != "")
                    {
                        //Replace text after the final delimeter
                        int finalDelim = this.SettingsWindowViewModel.ManualShareSettings.LastIndexOf(',');
                        // "team1,te" becomes "team1,," without up/down or "team1," with it.
                        this.SettingsWindowViewModel.ManualShareSettings = Helper.IsUpDownClicked ? this.SettingsWindowViewModel.ManualShareSettings.Substring(0, finalDelim + 1) : this.SettingsWindowViewModel.ManualShareSettings.Substring(0, finalDelim + 1) + ",";
                    }
                    //write add the ticker code only 
                    int firstDelim = selectedItem.IndexOf(',');

                    // An already-entered group returns early, and the finally block tidies the
                    // commas.
                    if (this.SettingsWindowViewModel.ManualShareSettings.ToLower().Split(',').Contains(txtbox.SelectedValue.Split(',')[0].ToLower()))
                    {
                        var text = this.SettingsWindowViewModel.ManualShareSettings;
                        this.SettingsWindowViewModel.ManualShareSettings = text;
                        return;
                    }

                    // Picks with no comma or an empty first field append nothing.
                    if (firstDelim > 0)
                        if (!Helper.IsUpDownClicked)
                            this.SettingsWindowViewModel.ManualShareSettings += selectedItem.Substring(0, firstDelim) + ",";
                        else
                            this.SettingsWindowViewModel.ManualShareSettings += selectedItem.Substring(0, firstDelim);
                    
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                // Always runs, collapsing repeated commas and removing leading ones.
                if (this.SettingsWindowViewModel.ManualShareSettings != null && this.SettingsWindowViewModel.ManualShareSettings.Length > 1)
                {
                    this.SettingsWindowViewModel.ManualShareSettings = Regex.Replace(this.SettingsWindowViewModel.ManualShareSettings, @"\,+", ",");
                    this.SettingsWindowViewModel.ManualShareSettings = this.SettingsWindowViewModel.ManualShareSettings.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }
        }
        /// <summary>
        /// Handles Enter in the manual share box. It does not read IsAppending. It completes the
        /// box text's last segment with the first suggestion's first field, unless that group is
        /// already present.
        /// </summary>
        private void ManualShareTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending)
        {
            try
            {
                var theBox = sender as TextBox;
                var text = theBox.Text;

                if (Items != null && Items.Count > 0 && text != null && text != "")
                {
                    string firstItemTicker = Items[0].ToString();
                    if (text != null && text != "")
                    {
                        //Remove the Text after the final delimeter
                        int finalDelim = text.LastIndexOf(',');
                        // "team1,te" keeps "team1,"; text without a comma becomes empty.
                        text = text.Substring(0, finalDelim + 1);
                    }
                    // Duplicate case: "team1,x" with first item "team1,Team One" becomes "team1,"
                    // in both the string and the box.
                    if (this.SettingsWindowViewModel.ManualShareSettings.ToLower().Split(',').Contains(firstItemTicker.Split(',')[0].ToLower()))
                    {
                        this.SettingsWindowViewModel.ManualShareSettings = this.SettingsWindowViewModel.ManualShareSettings.Substring(0, this.SettingsWindowViewModel.ManualShareSettings.LastIndexOf(',')) + ",";
                        theBox.Text = this.SettingsWindowViewModel.ManualShareSettings;
                        return;
                    }
                    //write add the ticker code only 
                    int firstDelim = firstItemTicker.IndexOf(',');
                    if (firstDelim > 0)
                        text += firstItemTicker.Substring(0, firstDelim);

                    // Otherwise the result is the box prefix plus the first field, with a trailing
                    // comma unless up/down was used.
                    this.SettingsWindowViewModel.ManualShareSettings = Helper.IsUpDownClicked ? text : text + ",";
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (this.SettingsWindowViewModel.ManualShareSettings != null && this.SettingsWindowViewModel.ManualShareSettings.Length > 1)
                {
                    this.SettingsWindowViewModel.ManualShareSettings = Regex.Replace(this.SettingsWindowViewModel.ManualShareSettings, @"\,+", ",");
                    this.SettingsWindowViewModel.ManualShareSettings = this.SettingsWindowViewModel.ManualShareSettings.TrimStart(','); //The first comma sometimes appear, so we will trim this
                }
            }

        }
        /// <summary>
        /// Resets the manual share list to an empty string when the box reports empty text.
        /// </summary>
        private void ManualShareTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SettingsWindowViewModel.ManualShareSettings = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        #endregion

        #endregion
        /// <summary>
        /// Closes the window without touching the stored proxy settings.
        /// </summary>
        private void Cancel_Settings_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
       

        #region Proxy Settings
        /// <summary>
        /// In manual mode, the host and port are stored and saved first. The port must then parse
        /// as an int and both boxes must be non-empty. A test request is sent through the proxy. In
        /// automatic mode the stored values are cleared. Either successful path resets
        /// Helper.httpClient and closes the window; a failed check shows a warning and keeps it
        /// open.
        /// </summary>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (radioButtonManualProxy.IsChecked.Value)
                {
                   
                    // The bound manual values are written and saved before the checks below, so
                    // those checks only decide whether the window closes.
                    Properties.Settings.Default.ProxyIP = ManualProxyIP.ToString();
                    Properties.Settings.Default.ProxyPort = ManualProxyPort.ToString();
                    Properties.Settings.Default.IsManualProxyMode = true;
                    Properties.Settings.Default.Save();


                    if (!string.IsNullOrEmpty(textBoxPortManual.Text))
                    {
                        bool Integervalue;
                        int result;

                        // The port box must parse as an int; text such as "80a" shows a warning
                        // and leaves the window open.
                        Integervalue = int.TryParse(textBoxPortManual.Text, out result);

                        if (!Integervalue)
                        {
                            MessageBox.Show("Port should be an Integer.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    if (string.IsNullOrEmpty(textBoxAddressManual.Text) || string.IsNullOrEmpty(textBoxPortManual.Text))
                    {
                        MessageBox.Show("IP or Port cannot be empty.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var proxyUri = new UriBuilder(ManualProxyIP) { Port = int.Parse(ManualProxyPort) };
                    var proxy = new WebProxy { Address = proxyUri.Uri };

                    var httpClientHandler = new HttpClientHandler { Proxy = proxy };
                    var testHttpClient = new HttpClient(httpClientHandler);

                    // The returned task is not awaited; the outcome is read from the static
                    // Helper.testStatusCode, where -1 leads to the invalid warning and 407 (HTTP
                    // Proxy Authentication Required) opens the credentials form.
                    Helper.DownloadPageAsync(testHttpClient);
                    if (Helper.testStatusCode == -1)
                    {
                        System.Windows.MessageBox.Show("Invalid IP or Port.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    else if (Helper.testStatusCode == 407)
                    {
                        //Ask for Proxy Credentials
                        ProxyCredentialForm window = new ProxyCredentialForm();
                        // The credentials form is a Windows Forms form kept on top and shown
                        // modally; once it closes, saving continues and the window closes.
                        window.TopMost = true;                       
                        window.ShowDialog();
                    }
                }
                else
                {
                    // Automatic mode empties the stored host and port and clears the manual flag
                    // before saving.
                    Properties.Settings.Default.ProxyIP = "";
                    Properties.Settings.Default.ProxyPort = "";
                    Properties.Settings.Default.IsManualProxyMode = false;
                    Properties.Settings.Default.Save();
                }
                // The shared Helper.httpClient is set to null on both successful paths before the
                // window closes.
                Helper.httpClient = null;
                this.Close();

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Typing into a combo box opens its drop-down, so matching entries show while the user
        /// types.
        /// </summary>
        private void CategoryComboBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            ComboBox theBox = sender as ComboBox;
            theBox.IsDropDownOpen = true;
        }

        /// <summary>
        /// Escape closes the window only when none of the six autocomplete result lists is visible,
        /// so pressing Escape while suggestions are showing leaves the window open.
        /// </summary>
        private void SettingsWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape && !ManualTickerTB.ResultsLB.IsVisible && !ManualTagTB.ResultsLB.IsVisible && !ManualShareTB.ResultsLB.IsVisible
                && !AutoTickerTB.ResultsLB.IsVisible && !AutoTagTB.ResultsLB.IsVisible && !AutoShareTB.ResultsLB.IsVisible
                 )
                    this.Close();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
    }
}
