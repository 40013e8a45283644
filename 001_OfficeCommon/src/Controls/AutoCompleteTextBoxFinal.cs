using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace OfficeCommon.Controls
{
    public delegate IEnumerable ChangeItemsSourceHandler(string text, bool fromBackSpace);

    public delegate void EnterOnTextBoxHandler(object sender, RoutedEventArgs e, ItemCollection Items, bool IsAppending);

    /// <summary>
    /// A text box with a suggestion list under it. Each key the user types asks ChangeItemsSource for
    /// the suggestions; Up/Down highlight one, Enter or a click takes it (SelectionChanged), Enter with
    /// nothing highlighted raises EnterOnTextBox. Text set by a binding or a handler asks for nothing.
    /// </summary>
    public class AutoCompleteTextBoxFinal : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string),
            typeof(AutoCompleteTextBoxFinal), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        private readonly TextBox _textBox = new TextBox();
        private readonly Popup _popup = new Popup();
        private bool _settingText;
        private bool _fromBackSpace;
        private bool _upDownClicked;

        public event ChangeItemsSourceHandler ChangeItemsSource;
        public event RoutedEventHandler SelectionChanged;
        public event EnterOnTextBoxHandler EnterOnTextBox;
        public event RoutedEventHandler OnEmptyText;

        public ListBox ResultsLB { get; } = new ListBox();

        public string SelectedValue { get; private set; } = "";

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public AutoCompleteTextBoxFinal()
        {
            _popup.Child = ResultsLB;
            _popup.PlacementTarget = _textBox;
            _popup.Placement = PlacementMode.Bottom;
            ResultsLB.MaxHeight = 200;
            var panel = new Grid();
            panel.Children.Add(_textBox);
            panel.Children.Add(_popup);
            Content = panel;

            _textBox.TextChanged += TextBox_TextChanged;
            _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            _textBox.LostKeyboardFocus += (s, e) => { if (!ResultsLB.IsKeyboardFocusWithin) _popup.IsOpen = false; };
            ResultsLB.PreviewMouseLeftButtonUp += (s, e) =>
            {
                if (ItemsControl.ContainerFromElement(ResultsLB, e.OriginalSource as DependencyObject) is ListBoxItem item)
                {
                    TakeItem(item.Content, false, e);
                    _popup.IsOpen = false;
                    _textBox.Focus();
                }
            };
        }

        protected virtual void SetUpDownClicked(bool value)
        {
            _upDownClicked = value;
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (AutoCompleteTextBoxFinal)d;
            string text = (string)e.NewValue ?? "";
            if (box._textBox.Text == text)
                return;
            box._settingText = true;
            box._textBox.Text = text;
            box._textBox.CaretIndex = text.Length;
            box._settingText = false;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settingText)
                return;
            Text = _textBox.Text;
            bool fromBackSpace = _fromBackSpace;
            _fromBackSpace = false;
            if (_textBox.Text.Length == 0)
            {
                _popup.IsOpen = false;
                OnEmptyText?.Invoke(this, new RoutedEventArgs());
                return;
            }
            ResultsLB.ItemsSource = ChangeItemsSource?.Invoke(_textBox.Text, fromBackSpace);
            _popup.IsOpen = ResultsLB.ItemsSource != null && ResultsLB.ItemsSource.Cast<object>().Any();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            _fromBackSpace = e.Key == Key.Back;
            if (e.Key == Key.Escape)
            {
                _popup.IsOpen = false;
            }
            else if ((e.Key == Key.Down || e.Key == Key.Up) && _popup.IsOpen && ResultsLB.Items.Count > 0)
            {
                int index = ResultsLB.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                ResultsLB.SelectedIndex = (index + ResultsLB.Items.Count) % ResultsLB.Items.Count;
                ResultsLB.ScrollIntoView(ResultsLB.SelectedItem);
                TakeItem(ResultsLB.SelectedItem, true, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                bool suggestionsShowing = _popup.IsOpen && ResultsLB.Items.Count > 0;
                if (suggestionsShowing && ResultsLB.SelectedItem != null)
                {
                    TakeItem(ResultsLB.SelectedItem, false, e);
                }
                else
                {
                    SetUpDownClicked(false);
                    EnterOnTextBox?.Invoke(_textBox, e, ResultsLB.Items, !suggestionsShowing);
                }
                _popup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void TakeItem(object item, bool upDown, RoutedEventArgs e)
        {
            SelectedValue = item?.ToString() ?? "";
            SetUpDownClicked(upDown);
            SelectionChanged?.Invoke(this, e);
        }
    }
}
