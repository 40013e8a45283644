using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OfficeCommon;
using TaldaTro.Controls;
using TaldaTro.Helpers;

namespace TaldaTro.VM
{
    /// <summary>
    /// The input of one send: tickers, tags, share settings and category, each a comma list
    /// ending in a comma ("AAPL,", "#Energy: Oil,", "@jdoe,@team(Group),"), with the suggestion
    /// lists of the three boxes of SendToDalretoInner.
    /// </summary>
    public class DataToSendVM : BaseViewModel
    {
        // The SendToDalretoInner showing this input. Held as object: a field of a control type
        // would keep this class from loading without WPF, where its rules are tested.
        private object control;
        private readonly List<string> tagsData;
        private readonly List<string> userGroupData;
        // One caller for all ticker searches, so its counter tells the latest search.
        private readonly ApiCaller apiCaller;

        public DataToSendVM(List<string> tagsData, List<string> userGroupData, List<string> categoryData)
        {
            this.tagsData = tagsData ?? new List<string>();
            this.userGroupData = userGroupData ?? new List<string>();
            CategoryList = categoryData ?? new List<string>() { OfficeConstants.uncategorized };
            NoteCategory = OfficeConstants.uncategorized;
            apiCaller = new ApiCaller(this);
        }

        public List<string> CategoryList { get; set; }

        private List<string> _TickerResults, _TagResults, _ShareResults;
        public List<string> TickerResults
        {
            get { return _TickerResults; }
            set { _TickerResults = value; NotifyPropertyChanged("TickerResults"); }
        }
        public List<string> TagResults
        {
            get { return _TagResults; }
            set { _TagResults = value; NotifyPropertyChanged("TagResults"); }
        }
        public List<string> ShareResults
        {
            get { return _ShareResults; }
            set { _ShareResults = value; NotifyPropertyChanged("ShareResults"); }
        }

        private string _NoteCategory;
        public string NoteCategory
        {
            get { return _NoteCategory; }
            set { _NoteCategory = value; NotifyPropertyChanged("NoteCategory"); }
        }

        private string _NoteTickers;
        public string NoteTickers
        {
            get { return _NoteTickers; }
            set
            {
                if (value == _NoteTickers)
                    return;
                _NoteTickers = value;
                NotifyPropertyChanged("NoteTickers");
                SearchTickers(value);
            }
        }

        private string _NoteTags;
        public string NoteTags
        {
            get { return _NoteTags; }
            set
            {
                if (value == _NoteTags)
                    return;
                _NoteTags = value;
                NotifyPropertyChanged("NoteTags");
                TagResults = Suggestions(tagsData, value);
                if (control != null)
                    ShowResults("TagResultsLB", TagResults);
            }
        }

        private string _NoteShareSettings;
        public string NoteShareSettings
        {
            get { return _NoteShareSettings; }
            set
            {
                if (value == _NoteShareSettings)
                    return;
                _NoteShareSettings = value;
                NotifyPropertyChanged("NoteShareSettings");
                ShareResults = Suggestions(userGroupData, value);
                if (control != null)
                    ShowResults("ShareResultsLB", ShareResults);
            }
        }

        /// <summary>
        /// The suggestions for the entry being typed (the text after the last comma): the items
        /// containing it, less those already chosen before it. Items are compared by the part
        /// before their first comma ("AAPL,Apple Inc.", "@jdoe, John Doe"), without '#' or '@'
        /// and ignoring case. Nothing is typed after a comma: no suggestions.
        /// </summary>
        private static List<string> Suggestions(IEnumerable<string> items, string text)
        {
            text = text ?? "";
            string typed = Entry(text.Substring(text.LastIndexOf(',') + 1));
            if (typed == "")
                return new List<string>();
            List<string> chosen = Enumerable.Reverse(text.Split(',')).Skip(1).Select(Entry).ToList();
            return items.Where(i => i.ToLower().Contains(typed) && !chosen.Contains(Entry(i.Split(',')[0]))).ToList();
        }

        /// <summary>The backend's entities for the ticker being typed, as "label,name", less those chosen.</summary>
        private static List<string> TickerSuggestions(ApiCaller apiCaller, string text)
        {
            string typed = text == null ? "" : text.Substring(text.LastIndexOf(',') + 1).Trim();
            if (typed == "")
                return new List<string>();
            return Suggestions(apiCaller.SearchEntities(typed).Select(t => t.TokenLabel + "," + t.Name), text);
        }

        /// <summary>The text with the entry being typed replaced by the item's first part and a comma.</summary>
        internal static string Choose(string text, string item)
        {
            text = text ?? "";
            return text.Substring(0, text.LastIndexOf(',') + 1) + item.Split(',')[0].Trim() + ",";
        }

        private static string Entry(string entry)
        {
            return entry.Trim().TrimStart('#', '@').ToLower();
        }

        public void SetControl(SendToDalretoInner control)
        {
            this.control = control;
        }

        /// <summary>
        /// The search runs off the UI thread; a reply is shown only while the box still holds
        /// the text it was made for.
        /// </summary>
        private void SearchTickers(string text)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    List<string> items = TickerSuggestions(apiCaller, text);
                    if (text != NoteTickers)
                        return;
                    TickerResults = items;
                    if (control != null)
                        ShowResults("TickerResultsLB", items);
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
            });
        }

        /// <summary>A list of the control shows while it has suggestions.</summary>
        private void ShowResults(string listName, List<string> items)
        {
            SendToDalretoInner inner = (SendToDalretoInner)control;
            inner.Dispatcher.Invoke(new Action(() =>
                ((ListBox)inner.FindName(listName)).Visibility = items.Any() ? Visibility.Visible : Visibility.Collapsed));
        }

        /// <summary>
        /// In a box: Down moves into its open list, Enter takes the first suggestion, Escape
        /// closes the list (with no list open the window closes, SendToDalretoInner).
        /// </summary>
        private void BoxKeyDown(ListBox list, KeyEventArgs e, Action<string> take)
        {
            if (list.Visibility != Visibility.Visible || list.Items.Count == 0)
                return;
            if (e.Key == Key.Down)
            {
                list.SelectedIndex = 0;
                list.UpdateLayout();
                (list.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            }
            else if (e.Key == Key.Enter)
                take((string)list.Items[0]);
            else if (e.Key == Key.Escape)
                list.Visibility = Visibility.Collapsed;
            else
                return;
            e.Handled = true;
        }

        /// <summary>In a list: Enter (or a click) takes the selected item, Escape goes back to the box.</summary>
        private void ListKeyDown(TextBox box, ListBox list, KeyEventArgs e, Action<string> take)
        {
            if (e.Key == Key.Enter)
                Take(box, list, take);
            else if (e.Key == Key.Escape)
            {
                list.Visibility = Visibility.Collapsed;
                box.Focus();
            }
            else
                return;
            e.Handled = true;
        }

        private void Take(TextBox box, ListBox list, Action<string> take)
        {
            if (list.SelectedItem != null)
                take((string)list.SelectedItem);
            list.Visibility = Visibility.Collapsed;
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }

        private SendToDalretoInner Inner
        {
            get { return (SendToDalretoInner)control; }
        }

        public void ACTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            BoxKeyDown(Inner.TickerResultsLB, e, i => NoteTickers = Choose(NoteTickers, i));
        }

        public void TickerResultsLB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ListKeyDown(Inner.ACTextBox, Inner.TickerResultsLB, e, i => NoteTickers = Choose(NoteTickers, i));
        }

        public void TickerResultsLB_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Take(Inner.ACTextBox, Inner.TickerResultsLB, i => NoteTickers = Choose(NoteTickers, i));
        }

        public void TagACTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            BoxKeyDown(Inner.TagResultsLB, e, i => NoteTags = Choose(NoteTags, i));
        }

        public void TagResultsLB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ListKeyDown(Inner.TagACTextBox, Inner.TagResultsLB, e, i => NoteTags = Choose(NoteTags, i));
        }

        public void TagResultsLB_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Take(Inner.TagACTextBox, Inner.TagResultsLB, i => NoteTags = Choose(NoteTags, i));
        }

        public void ShareACTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            BoxKeyDown(Inner.ShareResultsLB, e, i => NoteShareSettings = Choose(NoteShareSettings, i));
        }

        public void ShareResultsLB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ListKeyDown(Inner.ShareACTextBox, Inner.ShareResultsLB, e, i => NoteShareSettings = Choose(NoteShareSettings, i));
        }

        public void ShareResultsLB_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Take(Inner.ShareACTextBox, Inner.ShareResultsLB, i => NoteShareSettings = Choose(NoteShareSettings, i));
        }
    }
}
