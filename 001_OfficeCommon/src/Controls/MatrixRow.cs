/*
 * One row of a DataMatrix: a row index kept as text, an observable collection of MatrixColumn
 * cells and the currently selected cell. Each setter raises a change notification named after its
 * own property, for data binding.
 */
using System.Collections.ObjectModel;
using OfficeCommon.Misc;

namespace OfficeCommon.Controls
{
    public class MatrixRow : BaseViewModel
    {
        string _rowIdx;
        ObservableCollection<MatrixColumn> _columns;
        MatrixColumn _selectedColumn;


        public string RowIdx
        {
            get { return _rowIdx; }
            set { _rowIdx = value; NotifyPropertyChanged("RowIdx"); }
        }
        public ObservableCollection<MatrixColumn> Columns
        {
            get { return _columns; }
            set { _columns = value; NotifyPropertyChanged("Columns"); }
        }
        public MatrixColumn SelectedColumn
        {
            get { return _selectedColumn; }
            set { _selectedColumn = value; NotifyPropertyChanged("SelectedColumn"); }
        }
    }
}
