using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OfficeCommon.Models;

namespace OfficeCommon.Windows
{
	/// <summary>
	/// Interaction logic for AttachmentSelectionWindow.xaml
	/// </summary>
	public partial class AttachmentSelectionWindow : Window
	{
		public AttachmentSelectionWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Sets the listbox that will contain all notes with attachments that matched the given search.
		/// </summary>
		/// <param name="noteWithAttList">A list of NotesWithAttachments that matched the user's search query.</param>
		public void SetListBoxItemsSource(List<NoteWithAttachments> noteWithAttList)
		{
			// The list is bound as given, and a List raises no change notifications, so later
			// edits to it do not refresh the listbox.
			listbox.ItemsSource = noteWithAttList;
		}

		/// <summary>
		/// Handles when user hits space when a listboxitem is selected. We're overriding the checkbox's keyup event 
		/// so this is the new input method for checkboxes in the listbox.
		/// </summary>
		private void CheckBox_KeyUp(object sender, KeyEventArgs e) 
		{
			try
			{
				if (e.Key == Key.Space) 
				{
					// Items whose data context is not an Attachment are left unchanged.
					Attachment att = (sender as ListBoxItem).DataContext as Attachment;
					if (att != null) 
					{
						// Disabled attachments keep their current selection state.
						if (att.IsDisabled) 
						{
							return;
						}
						att.IsSelected = !att.IsSelected;
					}
				}
			}
			catch
			{
				// likely that we've hit the space bar while the focus is not on a checkbox
				return;
			}
		}
	}
}
