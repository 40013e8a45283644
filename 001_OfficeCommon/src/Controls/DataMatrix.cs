/*
 * View model holding an observable collection of MatrixRow items; replacing the whole collection
 * raises a Rows change notification.
 */
using System.Collections.ObjectModel;
using OfficeCommon.Misc;

namespace OfficeCommon.Controls
{
    public class DataMatrix : BaseViewModel
    {
        ObservableCollection<MatrixRow> _rows;
        public ObservableCollection<MatrixRow> Rows
        {
            get { return _rows; }
            set { _rows = value; NotifyPropertyChanged("Rows"); }
        }
    }
}
