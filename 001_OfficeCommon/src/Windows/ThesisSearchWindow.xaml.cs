/*
 * Code-behind for the thesis search window. Space key-up or a double-click on the suggestion grid
 * flips the selection of the current SearchedNote. Space or a mouse-up on a list item flips the
 * selection of its Section. Disabled notes and sections are never toggled. The tag and ticker
 * combo boxes open their drop-downs on any key press. Both Section handlers swallow every
 * exception.
 */
using OfficeCommon.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SharpRaven.Data;
using SharpRaven;

namespace OfficeCommon.Windows
{
    /// <summary>
    /// Interaction logic for ThesisSearchWindow.xaml
    /// </summary>
    public partial class ThesisSearchWindow : Window
    {
        public ThesisSearchWindow()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }



        private void FieldSuggestionDG_KeyUp(object sender, KeyEventArgs e)
        {
            // Any key other than Space leaves the grid's default handling untouched.
            if (e.Key != Key.Space)
                return;


            // Acts on the grid's selected row, not on the row under the pointer; with no
            // selection, or a row that is not a SearchedNote, nothing changes.
            SearchedNote workingNote = (sender as DataGrid).SelectedItem as SearchedNote;
            if (workingNote != null)
            {
                if (!workingNote.IsDisabled)
                {
                    workingNote.IsSelected = !workingNote.IsSelected;
                }
            }
        }

        /// <summary>
        /// Each double-click flips the flag once, so two double-clicks restore the original state.
        /// </summary>
        private void FieldSuggestionDG_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SearchedNote workingNote = (sender as DataGrid).SelectedItem as SearchedNote;
            if (workingNote != null)
            {
                if (!workingNote.IsDisabled)
                {
                    workingNote.IsSelected = !workingNote.IsSelected;
                }
            }
        }

        private void TagsComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ComboBox cmb = sender as ComboBox;
            cmb.IsDropDownOpen = true;
        }

        private void TickersComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ComboBox cmb = sender as ComboBox;
            cmb.IsDropDownOpen = true;

        }

        /// <summary>
        /// Reads the Section from the ListBoxItem's DataContext, so the sender must be a
        /// ListBoxItem.
        /// </summary>
        private void CheckBox_KeyUp(object sender, KeyEventArgs e)
        {
            // If the sender is not a ListBoxItem, the resulting exception is caught and the key
            // press is ignored.
            try
            {
                if (e.Key != Key.Space)
                    return;

                Section currentSection = (sender as ListBoxItem).DataContext as Section;
                if (currentSection != null)
                {
                    if (currentSection.IsDisabled)
                        return;
                    else
                        currentSection.IsSelected = !currentSection.IsSelected;
                }

            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// MouseUp fires on release of any mouse button, so a right-click also toggles the section.
        /// </summary>
        private void ListBoxItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try {
                Section currentSection = (sender as ListBoxItem).DataContext as Section;
                if (currentSection != null)
                {
                    if (currentSection.IsDisabled)
                        return;
                    else
                        currentSection.IsSelected = !currentSection.IsSelected;
                }
            }
            catch (Exception)
            {

            }
        }

    }
}
