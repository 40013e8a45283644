/*
 * Describes a ticker: its identity, security name, exchange, listing flags and status, plus a
 * selection flag for a list view. Only IsSelected raises PropertyChanged from its own setter.
 * OnPropertyChanged is public, so outside code can raise the event for any name, including the
 * auto-properties, after changing them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OfficeCommon.Models
{
    public class TickerInfo : INotifyPropertyChanged
    {
        public string TokenLabel
        {
            get;
            set;
        }

        public string TickerId
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public bool IsDalretoTicker
        {
            get;
            set;
        }

        public string Ticker
        {
            get;
            set;
        }

        public string SecurityName
        {
            get;
            set;
        }

        public string Exchange
        {
            get;
            set;
        }

        public bool IsPrimarySecurity
        {
            get;
            set;
        }

        public bool IsPrimaryListing
        {
            get;
            set;
        }

        public string TickerStatus
        {
            get;
            set;
        }

        #region event
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public, unlike the private raisers in the other models here, so callers can notify for
        /// properties whose setters do not.
        /// </summary>
        public void OnPropertyChanged(string propname)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propname));
        }
        #endregion

        #region attributes

        /// <summary>
        /// New tickers start unselected.
        /// </summary>
        private bool _IsSelected = false;

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                // Raises only on a real change, so re-setting the same value notifies nobody.
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        #endregion
    }
}
