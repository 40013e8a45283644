using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OfficeCommon.Models;

namespace OfficeCommon.Windows
{
	/// <summary>
	/// Interaction logic for NoteSearchWindow.xaml
	/// </summary>
	public partial class NoteSearchWindow : Window
	{
		public NoteSearchWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Handles when the cancel button is clicked. Closes the window.
		/// </summary>
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// When user hits space while a dataGrid row is selected, toggles the IsSelected property of the SearchedNote.
		/// </summary>
		private void FieldSuggestionDG_KeyUp(object sender, KeyEventArgs e)
		{
			// Toggling on key release flips the note once per press, even if space is held down.
			if (e.Key == Key.Space)
			{
				// With no selected row the note is null and nothing changes.
				SearchedNote note = (sender as DataGrid).SelectedItem as SearchedNote;
				// Keep this rule in step with the double-click handler so both inputs treat
				// disabled notes alike.
				if (note != null && !note.IsDisabled)
				{
					note.IsSelected = !note.IsSelected;
				}
			}
		}

		/// <summary>
		/// When user double clicks dataGrid row, toggles the IsSelected property of the SearchedNote.
		/// </summary>
		private void FieldSuggestionDG_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// The grid raises this for double-clicks anywhere in it, headers included, and always
			// toggles the currently selected row.
			SearchedNote note = (sender as DataGrid).SelectedItem as SearchedNote;
			if (note != null && !note.IsDisabled)
			{
				note.IsSelected = !note.IsSelected;
			}
		}

		/// <summary>
		/// Allows default UP and DOWN button functionality to scroll through the lookup list.
		/// Also autoexpands
		/// </summary>
		private void TagsComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			(sender as ComboBox).IsDropDownOpen = true;
		}

		/// <summary>
		/// Allows default UP and DOWN button functionality to scroll through the lookup list.
		/// Also autoexpands
		/// </summary>
		private void TickersComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			(sender as ComboBox).IsDropDownOpen = true;
		}
	}
}
