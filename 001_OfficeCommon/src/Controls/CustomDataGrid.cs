/*
 * Extends the WPF DataGrid with a bindable SelectedItemsList dependency property that follows the
 * grid's multi-row selection. The property is reassigned on every SelectionChanged event.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace OfficeCommon.Controls
{
    public class CustomDataGrid : DataGrid
    {
        public CustomDataGrid()
        {
            this.SelectionChanged += CustomDataGrid_SelectionChanged;
        }

        private void CustomDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Assigns the grid's SelectedItems list reference, not a copy. Until the first
            // selection change the property stays null.
            SelectedItemsList = this.SelectedItems;
        }

        /// <summary>
        /// SelectedItemsList Dependency Property
        /// </summary>
        public static readonly DependencyProperty SelectedItemsListProperty =
            DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(CustomDataGrid),
                new PropertyMetadata(null));

        public IList SelectedItemsList
        {
            get { return (IList)GetValue(SelectedItemsListProperty); }
            set { SetValue(SelectedItemsListProperty, value); }
        }
    }
}
