/*
 * Code-behind for a dialog that edits upload details: tickers, share settings and tags each use an
 * AutoCompleteTextBoxFinal whose events are forwarded to the EditUploadInfoVM held in DataContext.
 * The three ChangeItemsSource methods build suggestion lists and drop any entry already present in
 * the view model's comma-joined field, so a value cannot be suggested twice. The OnEmptyText
 * handlers reset that field to an empty string. Almost every handler catches exceptions and passes
 * them to Helper.LogExceptionOnSystem instead of letting them reach the UI.
 */
using OfficeCommon.Models;
using PriteTec.Controls;
using PriteTec.Helpers;
using PriteTec.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;

namespace PriteTec.Windows
{
    public partial class EditUploadDetailWindow
    {
        public int autoCompleteCounter = 0;

        public EditUploadDetailWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        #region "TickerAutoCompleteTextBox"
        /// <summary>
        /// Only the segment after the last comma is searched, so typing "ABC, XY" queries "XY".
        /// Each result becomes "TokenLabel,Name", and results whose label is already in Tickers are
        /// removed.
        /// </summary>
        private System.Collections.IEnumerable AutoCompleteTickerTextBox_ChangeItemsSource(string ticker, bool fromBackSpace)
        {
            try
            {
                var filter = ticker;

                if (filter.Contains(','))
                {
                    // The last element of Split is the text after the final comma; a trailing
                    // comma yields an empty segment, which becomes an empty filter after Trim.
                    filter = filter.Split(',')[(filter.Split(',').Count()) - 1];
                }
                filter = filter.Trim();
                List<TickerInfo> tickerInfo = new ApiCaller(null).SearchEntities(filter, false);
                List<string> allData = new List<string>();
                foreach (TickerInfo ti in tickerInfo)
                    allData.Add(ti.TokenLabel + "," + ti.Name);
                try
                {
                    // If DataContext is not an EditUploadInfoVM or Tickers is null, this inner
                    // catch swallows the error and the unfiltered list is returned.
                    var tickerSplit = (DataContext as EditUploadInfoVM).Tickers.Split(',');
                    List<string> alreadyAdded = new List<string>();
                    if (tickerSplit.Length > 0)
                    {
                        foreach (var r in tickerSplit)
                        {
                            // Empty segments, such as the one after a trailing comma in "ABC,",
                            // match nothing and are skipped.
                            if (r.Length > 0)
                            {
                                foreach (var h in allData)
                                {
                                    // The comparison ignores case, so a Tickers value of "abc,"
                                    // removes the suggestion "ABC,Some Name".
                                    if (h.Split(',')[0].ToLower() == r.ToLower())
                                        alreadyAdded.Add(h);
                                }
                            }

                        }
                        // Matches are collected first and removed afterwards, because removing
                        // from allData while enumerating it would throw.
                        foreach (var o in alreadyAdded)
                            allData.Remove(o);
                    }
                }
                catch
                {

                }
                return allData;
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            // Reached only when the search or list building fails; the caller then receives null
            // rather than an empty list.
            return null;
        }

        private void AutoCompleteTickerTextBox_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The control itself is passed on, so the view model reads the selection from it.
                var autoText = sender as AutoCompleteTextBoxFinal;
                (DataContext as EditUploadInfoVM).TickerSelectionChanged(autoText);
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Besides the routed-event pair, the handler receives the control's Items and an
        /// IsAppending flag, and passes them to the view model together with the text box.
        /// </summary>
        private void AutoCompleteTickerTextBox_EnterOnTextBox(object sender, System.Windows.RoutedEventArgs e, ItemCollection Items, bool IsAppending = false)
        {
            try
            {
                (DataContext as EditUploadInfoVM).TickerEnterOnTextBox(sender as TextBox, Items, IsAppending);
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #endregion



        #region "AutoCompleteShareTextBox"

        private void AutoCompleteShareSettingTextBox_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var autoText = sender as AutoCompleteTextBoxFinal;
                (DataContext as EditUploadInfoVM).ShareSettingSelectionChanged(autoText);
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void AutoCompleteShareSettingTextBox_EnterOnTextBox(object sender, System.Windows.RoutedEventArgs e, ItemCollection Items, bool IsAppending = false)
        {
            try
            {
                (DataContext as EditUploadInfoVM).ShareSettingsEnterOnTextBox(sender as TextBox, Items, IsAppending);
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }



        #endregion



        #region "TagsAutoCompleteTextBox"


        private void AutoCompleteTagTextBox_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var autoText = sender as AutoCompleteTextBoxFinal;
                (DataContext as EditUploadInfoVM).TagSelectionChanged(autoText);

            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void AutoCompleteTagTextBox_EnterOnTextBox(object sender, System.Windows.RoutedEventArgs e, ItemCollection Items, bool IsAppending = false)
        {
            try
            {
                (DataContext as EditUploadInfoVM).TagEnterOnTextBox(sender as TextBox, Items, IsAppending);
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }


        #endregion



        /// <summary>
        /// Suggestions come from the view model's UserList. An entry is removed when the part
        /// before its first comma equals, ignoring case, any non-empty entry in ShareSettings.
        /// </summary>
        private System.Collections.IEnumerable AutoCompleteShareSettingTextBox_ChangeItemsSource(string text, bool fromBackSpace)
        {

            try
            {

                var vm = DataContext as EditUploadInfoVM;


                // ToList makes a new list, so the Remove calls below leave vm.UserList unchanged.
                var allUserList = vm.UserList.ToList();

                var shareSettingAdded = vm.ShareSettings.Split(',');

                List<string> alreadyAdded = new List<string>();

                foreach (var share in shareSettingAdded)
                {
                    if (share.Length > 0)
                    {
                        foreach (var r in allUserList)
                        {
                            if (r.Split(',')[0].ToLower() == share.ToLower())
                                alreadyAdded.Add(r);
                        }
                    }
                }
                foreach (var a in alreadyAdded)
                {
                    allUserList.Remove(a);
                }

                return allUserList;
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            // Fallback after a failure: the complete UserList is offered without filtering, and
            // DataContext is read again.
            return (DataContext as EditUploadInfoVM).UserList;
        }

        /// <summary>
        /// Tags are matched ignoring case and leading '#', so "#Growth" in TagList is hidden when
        /// Tags contains "growth".
        /// </summary>
        private System.Collections.IEnumerable AutoCompleteTagTextBox_ChangeItemsSource(string text, bool fromBackSpace)
        {

            try
            {

                var vm = DataContext as EditUploadInfoVM;

                // As with the user list, a copy is made so that vm.TagList keeps every tag.
                var allTagList = vm.TagList.ToList();

                var tagsAdded = vm.Tags.Split(',');


                List<string> alreadyAdded = new List<string>();

                foreach (var tag in tagsAdded)
                {
                    if (tag.Length > 0)
                    {
                        foreach (var r in allTagList)
                        {
                            if (r.TrimStart('#').ToLower() == tag.TrimStart('#').ToLower())
                                alreadyAdded.Add(r);
                        }
                    }
                }
                foreach (var a in alreadyAdded)
                {
                    allTagList.Remove(a);
                }

                return allTagList;
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return (DataContext as EditUploadInfoVM).TagList;
        }
        /// <summary>
        /// When the control reports empty text, Tickers is reset so that later ticker suggestions
        /// are no longer filtered by stale entries.
        /// </summary>
        private void AutoCompleteTickerTextBox_OnEmptyText(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                (DataContext as EditUploadInfoVM).Tickers = "";
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

        }

        private void AutoCompleteTagTextBox_OnEmptyText(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                (DataContext as EditUploadInfoVM).Tags = "";
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void AutoCompleteShareSettingTextBox_OnEmptyText(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                (DataContext as EditUploadInfoVM).ShareSettings = "";
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }




        /// <summary>
        /// Typing into the category combo box opens its drop-down, so matching items show while the
        /// user types.
        /// </summary>
        private void CategoryComboBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            cb.IsDropDownOpen = true;
        }
    }
}
