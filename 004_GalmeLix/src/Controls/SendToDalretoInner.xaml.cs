using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeCommon.Models;
using GalmeLix.Misc;
using GalmeLix.VM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalmeLix.Controls
{
    /// <summary>
    /// Interaction logic for SendToDalretoInner.xaml
    /// </summary>
    public partial class SendToDalretoInner : UserControl
    {
        private int autoCompleteCounter;
        public SendToDalretoInner()
        {

            InitializeComponent();
            this.PreviewKeyDown += new KeyEventHandler(SendToDalretoInner_PreviewKeyDown);
        }
        #region Common Methods

        /// <summary>
        /// Hooked on the preview (tunnelling) event in the constructor, so it runs before the child
        /// text boxes handle Escape.
        /// </summary>
        public void SendToDalretoInner_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                Window win = Window.GetWindow(this);
                if (e.Key == Key.Escape)
                {
                    // Escape first belongs to an open suggestion list; the window closes only when
                    // none of the three lists is showing.
                    if (!SendTickerTB.ResultsLB.IsVisible && !SendTagTB.ResultsLB.IsVisible && !NoteShareTB.ResultsLB.IsVisible)
                        win.Close();
                }

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        #endregion

        #region Ticker Event Handlers

        private System.Collections.IEnumerable SendTickerTB_ChangeItemsSource(string ticker, Boolean fromBackSpace)
        {
            System.Collections.IEnumerable Items = null;
            try
            {
                DataToSendVM ctx = this.DataContext as DataToSendVM;

                // On backspace the view model takes the edited text as is, so later filtering sees
                // the shortened list.
                if (fromBackSpace)
                {
                    ctx.NoteTickers = ticker;
                }

                string Tickers = ticker;
                if (Tickers.Contains(','))
                {
                    // Only the text after the last comma is searched, e.g. "AAA,BB" searches "BB";
                    // a trailing comma gives an empty term and returns null, so no suggestions are
                    // shown.
                    Tickers = Tickers.Split(',')[Tickers.Split(',').Count() - 1];
                }
                Tickers = Tickers.Trim();

                if (string.IsNullOrEmpty(Tickers))
                {
                    return Items;
                }

                var lstReturn = new ApiCaller(null).SearchEntities(Tickers, false);
                List<string> newlist = new List<string>();
                foreach (var tickerInfo in lstReturn)
                    newlist.Add(tickerInfo.TokenLabel + ',' + tickerInfo.Name);

                try
                {
                    string[] x = new string[] { "" };
                    // Entries before the last comma are already chosen; the text after it is still
                    // being typed and is not used to filter. With no comma the array holds one
                    // empty string, which the length check skips, so nothing is removed.
                    if (!(ctx.NoteTickers.LastIndexOf(",") == -1))
                        x = ctx.NoteTickers.Substring(0, ctx.NoteTickers.LastIndexOf(",")).Split(',');
                    List<string> remlist = new List<string>();
                    if (x.Length > 0)
                    {
                        foreach (string s in x)
                        {
                            if (s.Length > 0)
                            {
                                foreach (string s1 in newlist)
                                {
                                    // Suggestions have the form "label,name"; only the label part
                                    // is compared with chosen entries, ignoring case.
                                    if (s1.Split(',')[0].ToLower() == s.ToLower())
                                        remlist.Add(s1);
                                }
                            }
                        }

                        // Removal is done after the scan so the list is not changed while it is
                        // being enumerated.
                        foreach (string s2 in remlist)
                            newlist.Remove(s2);
                    }
                }
                catch
                {
                }

                Items = newlist;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return Items;
        }

        private void SendTickerTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var ctx = this.DataContext as DataToSendVM;
            try
            {
                AutoCompleteTextBoxFinal alistb = sender as AutoCompleteTextBoxFinal;
                if (alistb != null && alistb.SelectedValue != null && alistb.SelectedValue != "")
                {
                    string tlabel = alistb.SelectedValue.ToString();

                    if (ctx.NoteTickers != null && ctx.NoteTickers != "")
                    {
                        int idx1 = ctx.NoteTickers.LastIndexOf(',');
                        // Keeps everything up to and including the last comma, dropping the partly
                        // typed entry. When not stepping with Up/Down an extra comma is added and
                        // collapsed in finally; with Up/Down no trailing comma is added, so the
                        // next highlight replaces the same entry instead of appending.
                        ctx.NoteTickers = !Helper.IsUpDownClicked ? ctx.NoteTickers.Substring(0, idx1 + 1) + "," : ctx.NoteTickers.Substring(0, idx1 + 1);
                    }
                    int idx = tlabel.IndexOf(',');

                    if (idx > 0)
                    {
                        if (!Helper.IsUpDownClicked)
                            ctx.NoteTickers = ctx.NoteTickers + tlabel.Substring(0, idx) + ",";
                        else
                            ctx.NoteTickers += tlabel.Substring(0, idx);
                    }

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (ctx.NoteTickers != null && ctx.NoteTickers.Length > 1)
                {
                    // Collapses runs of commas left by the trim-then-append steps above, e.g.
                    // "AAA,,BBB,," becomes "AAA,BBB,"; the leading trim then drops a comma left
                    // when the list was empty, so ",AAA," becomes "AAA,".
                    ctx.NoteTickers = System.Text.RegularExpressions.Regex.Replace(ctx.NoteTickers, @"\,+", ",");
                    ctx.NoteTickers = ctx.NoteTickers.TrimStart(',');
                }
            }
        }

        /// <summary>
        /// IsAppending means the box text is taken verbatim. Otherwise Enter completes the partly
        /// typed entry with the label of the first suggestion.
        /// </summary>
        private void SendTickerTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, Boolean IsAppending)
        {
            var ctx = this.DataContext as DataToSendVM;
            try
            {
                if (IsAppending)
                {
                    ctx.NoteTickers = (sender as TextBox).Text;
                }
                else if (Items != null && Items.Count > 0)
                {
                    string txtMsg = (sender as TextBox).Text;

                    // A trailing comma means no entry is being typed, so Enter adds nothing.
                    if (txtMsg.EndsWith(","))
                        return;

                    string suffix = Items[0].ToString();
                    if (txtMsg != null && txtMsg != "")
                    {
                        int idx1 = txtMsg.LastIndexOf(',');
                        // With no comma LastIndexOf gives -1, so Substring(0, 0) clears the text
                        // and the suggestion becomes the first entry.
                        txtMsg = txtMsg.Substring(0, idx1 + 1);
                    }
                    int idx = suffix.IndexOf(',');
                    if (idx > 0)
                        txtMsg += suffix.Substring(0, idx);

                    ctx.NoteTickers = !Helper.IsUpDownClicked ? txtMsg + "," : txtMsg;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void SendTickerTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            var ctx = this.DataContext as DataToSendVM;
            try
            {
                ctx.NoteTickers = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion


        #region Tag Event Handlers

        /// <summary>
        /// Offers every known tag except those already chosen. Matching ignores a leading '#' and
        /// case, so "#abc" and "ABC" count as the same tag.
        /// </summary>
        private System.Collections.IEnumerable SendTagTB_ChangeItemsSource(string text, Boolean fromBackSpace)
        {
            DataToSendVM ctx = this.DataContext as DataToSendVM;
            try
            {
                List<string> lstTag = ctx.TagsData.ToList();
                string[] arrItem = ctx.NoteTags.Split(',');
                string lastitem = arrItem[arrItem.Length - 1];
                List<string> newlstTag = new List<string>();
                foreach (var item in arrItem)
                {
                    // The last item is the one being typed; any earlier item equal to it is also
                    // left in the suggestions, so it can still be completed.
                    if (item.TrimStart('#').ToLower() != lastitem.TrimStart('#').ToLower())
                    {
                        if (item.Length > 0)
                        {
                            foreach (var item1 in lstTag)
                            {
                                if (item1.TrimStart('#').ToLower() == item.TrimStart('#').ToLower())
                                    newlstTag.Add(item1);
                            }
                        }
                    }

                }
                foreach (var item in newlstTag)
                {
                    lstTag.Remove(item);
                }


                return lstTag;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // On failure the full tag list is offered unfiltered.
                return ctx.TagsData;
            }
        }
        private void SendTagTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var ctx = this.DataContext as DataToSendVM;
            AutoCompleteTextBoxFinal alistb = sender as AutoCompleteTextBoxFinal;
            try
            {
                if (alistb != null && alistb.SelectedValue != null && alistb.SelectedValue != "")
                {
                    string tlabel = alistb.SelectedValue.ToString();
                    // A leading comma would give an empty first item and a wrong duplicate check,
                    // so it is trimmed both before and after the cut.
                    ctx.NoteTags = ctx.NoteTags.TrimStart(',');

                    if (ctx.NoteTags != null && ctx.NoteTags != "")
                    {
                        int idx1 = ctx.NoteTags.LastIndexOf(',');
                        ctx.NoteTags = !Helper.IsUpDownClicked ? ctx.NoteTags.Substring(0, idx1 + 1) + "," : ctx.NoteTags.Substring(0, idx1 + 1);
                    }
                    ctx.NoteTags = ctx.NoteTags.TrimStart(',');
                    // A tag that is already in the list is not added a second time; the list stays
                    // cut back to its last comma.
                    if (ctx.NoteTags.ToLower().Split(',').Contains(alistb.SelectedValue.Split(',')[0].ToLower()))
                    {
                        string x = ctx.NoteTags;
                        ctx.NoteTags = x;
                        return;
                    }
                    int idx = tlabel.IndexOf(',');
                    // Tag suggestions may have no comma; the whole value is then appended, with no
                    // trailing comma.
                    if (idx == -1)
                    {
                        ctx.NoteTags += tlabel;
                        return;
                    }
                    if (idx > 0)
                    {
                        if (!Helper.IsUpDownClicked)
                            ctx.NoteTags = ctx.NoteTags + tlabel.Substring(0, idx) + ",";
                        else
                            ctx.NoteTags += tlabel.Substring(0, idx);
                    }
                }

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (ctx.NoteTags != null && ctx.NoteTags.Length > 1)
                {
                    ctx.NoteTags = System.Text.RegularExpressions.Regex.Replace(ctx.NoteTags, @"\,+", ",");
                    ctx.NoteTags = ctx.NoteTags.TrimStart(',');
                }
            }

        }

        private void SendTagTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, Boolean IsAppending)
        {
            var ctx = this.DataContext as DataToSendVM;
            try
            {
                string txtMsg = (sender as TextBox).Text;
                if (ctx.NoteTags != null && ctx.NoteTags != "")
                {
                    int idx1 = ctx.NoteTags.LastIndexOf(',');
                    // The partly typed tag is dropped from the list before the check, so the
                    // duplicate test runs only against tags already complete.
                    ctx.NoteTags = ctx.NoteTags.Substring(0, idx1 + 1);
                }
                if (Items != null && Items.Count > 0 && txtMsg != null && txtMsg != "")
                {

                    string suffix = Items[0].ToString();
                    if (txtMsg != null && txtMsg != "")
                    {
                        int idx1 = txtMsg.LastIndexOf(',');
                        txtMsg = txtMsg.Substring(0, idx1 + 1);
                    }
                    ctx.NoteTags = ctx.NoteTags.TrimStart(',');
                    // Tags are compared whole, not by the part before a comma as in the other
                    // fields.
                    if (ctx.NoteTags.ToLower().Split(',').Contains(suffix.ToLower()))
                    {
                        // On a duplicate, the list and the box text are both reset to the chosen
                        // entries followed by one comma.
                        ctx.NoteTags = ctx.NoteTags.Substring(0, ctx.NoteTags.LastIndexOf(',')) + ",";
                        (sender as TextBox).Text = ctx.NoteTags;
                        return;
                    }
                    int idx = suffix.IndexOf(',');
                    if (idx == -1)
                    {
                        ctx.NoteTags = ctx.NoteTags + suffix + ",";
                        return;
                    }
                    if (idx > 0)
                        txtMsg += suffix.Substring(0, idx);

                    ctx.NoteTags = !Helper.IsUpDownClicked ? txtMsg + "," : txtMsg;

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (ctx.NoteTags != null && ctx.NoteTags.Length > 1)
                {
                    ctx.NoteTags = System.Text.RegularExpressions.Regex.Replace(ctx.NoteTags, @"\,+", ",");
                    ctx.NoteTags = ctx.NoteTags.TrimStart(',');
                }
            }
        }

        private void SendTagTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            var ctx = this.DataContext as DataToSendVM;
            try
            {
                ctx.NoteTags = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        #endregion


        #region Note Share Event Handlers

        private System.Collections.IEnumerable NoteShareTB_ChangeItemsSource(string text, Boolean fromBackSpace)
        {
            DataToSendVM ctx = this.DataContext as DataToSendVM;

            try
            {
                string[] myItems = null;
                // On backspace the chosen entries are read from the box text before its last
                // comma, since the view model may not yet hold the edit. Text with no comma leaves
                // myItems null, so nothing is filtered out.
                if (fromBackSpace)
                {
                    if (text.Contains(","))
                    {
                        string s = text.Remove(text.LastIndexOf(','));
                        myItems = s.Split(',');
                    }

                }
                else
                    myItems = ctx.NoteShareSettings.Split(',');

                List<string> lstUGroup = ctx.UserGroupData.ToList();

                List<string> newlistUGroup = new List<string>();
                if (myItems != null)
                {

                    if (myItems != null)
                    {
                        foreach (var item in myItems)
                        {
                            if (item.Length > 0)
                            {
                                foreach (var item1 in lstUGroup)
                                {
                                    // User and group suggestions are "name,..." strings; only the
                                    // part before the first comma is matched, ignoring case.
                                    if (item1.Split(',')[0].ToLower() == item.ToLower())
                                        newlistUGroup.Add(item1);
                                }
                            }
                        }
                    }
                }

                foreach (var item in newlistUGroup)
                {
                    lstUGroup.Remove(item);
                }
                return lstUGroup;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // On failure the full user and group list is offered unfiltered.
                return ctx.UserGroupData;
            }
        }
        private void NoteShareTB_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var ctx = this.DataContext as DataToSendVM;
            AutoCompleteTextBoxFinal alistb = sender as AutoCompleteTextBoxFinal;
            try
            {
                if (alistb != null && alistb.SelectedValue != null && alistb.SelectedValue != "")
                {
                    string tlabel = alistb.SelectedValue.ToString();

                    if (ctx.NoteShareSettings != null && ctx.NoteShareSettings != "")
                    {
                        int idx1 = ctx.NoteShareSettings.LastIndexOf(',');
                        ctx.NoteShareSettings = !Helper.IsUpDownClicked ? ctx.NoteShareSettings.Substring(0, idx1 + 1) + "," : ctx.NoteShareSettings.Substring(0, idx1 + 1);
                    }
                    int idx = tlabel.IndexOf(',');
                    // A person or group already in the list is not added again; the list stays cut
                    // back to its last comma.
                    if (ctx.NoteShareSettings.ToLower().Split(',').Contains(alistb.SelectedValue.Split(',')[0].ToLower()))
                    {
                        string x = ctx.NoteShareSettings;
                        ctx.NoteShareSettings = x;
                        return;
                    }

                    if (idx > 0)
                    {
                        if (!Helper.IsUpDownClicked)
                            ctx.NoteShareSettings = ctx.NoteShareSettings + tlabel.Substring(0, idx) + ",";
                        else
                            ctx.NoteShareSettings += tlabel.Substring(0, idx);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (ctx.NoteShareSettings != null && ctx.NoteShareSettings.Length > 1)
                {
                    ctx.NoteShareSettings = System.Text.RegularExpressions.Regex.Replace(ctx.NoteShareSettings, @"\,+", ",");
                    ctx.NoteShareSettings = ctx.NoteShareSettings.TrimStart(',');
                }
            }
        }

        private void NoteShareTB_EnterOnTextBox(object sender, RoutedEventArgs e, ItemCollection Items, Boolean IsAppending)
        {
            var ctx = this.DataContext as DataToSendVM;
            try
            {
                string txtMsg = (sender as TextBox).Text;

                if (Items != null && Items.Count > 0 && txtMsg != null && txtMsg != "")
                {
                    string suffix = Items[0].ToString();
                    if (txtMsg != null && txtMsg != "")
                    {
                        int idx1 = txtMsg.LastIndexOf(',');
                        txtMsg = txtMsg.Substring(0, idx1 + 1);
                    }
                    if (ctx.NoteShareSettings.ToLower().Split(',').Contains(suffix.Split(',')[0].ToLower()))
                    {
                        // On a duplicate, the list and the box text are both reset to end with the
                        // comma after the last complete entry.
                        ctx.NoteShareSettings = ctx.NoteShareSettings.Substring(0, ctx.NoteShareSettings.LastIndexOf(',')) + ",";
                        (sender as TextBox).Text = ctx.NoteShareSettings;
                        return;
                    }
                    int idx = suffix.IndexOf(',');
                    if (idx > 0)
                        txtMsg += suffix.Substring(0, idx);

                    ctx.NoteShareSettings = !Helper.IsUpDownClicked ? txtMsg + "," : txtMsg;

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (ctx.NoteShareSettings != null && ctx.NoteShareSettings.Length > 1)
                {
                    ctx.NoteShareSettings = System.Text.RegularExpressions.Regex.Replace(ctx.NoteShareSettings, @"\,+", ",");
                    ctx.NoteShareSettings = ctx.NoteShareSettings.TrimStart(',');
                }
            }
        }

        private void NoteShareTB_OnEmptyText(object sender, RoutedEventArgs e)
        {
            var ctx = this.DataContext as DataToSendVM;
            try
            {
                ctx.NoteShareSettings = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        #endregion

        private void CategoryComboBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            // Typing into the category box opens its drop-down, so the matching items can be seen
            // as the user types.
            combo.IsDropDownOpen = true;
        }
    }
}
