/*
 * One note in a search result, held as a row a UI can bind to. Its id, title, owner, tickers,
 * tags, type, dates and thesis id are plain strings. Only IsSelected raises change notifications,
 * so changes to the other properties after binding do not reach a view on their own.
 */
namespace OfficeCommon.Models
{
    public class SearchedNote : BaseViewModel
    {
        private bool _IsSelected;

        public string NoteId
        {
            get;
            set;
        }

        public string NoteTitle
        {
            get;
            set;
        }

        public string NoteOwner
        {
            get;
            set;
        }

        public string NoteTickers
        {
            get;
            set;
        }

        public string NoteTags
        {
            get;
            set;
        }

        public string NoteType
        {
            get;
            set;
        }

        /// <summary>
        /// The dates are stored as strings, so sorting or comparing them is textual, not
        /// chronological, unless a caller parses them.
        /// </summary>
        public string CreatedDate
        {
            get;
            set;
        }

        public string LastUpdatedDate
        {
            get;
            set;
        }

        public bool IsDisabled
        {
            get;
            set;
        }

        public string ThesisId
        {
            get;
            set;
        }

        public bool IsSelected
        {
            get
            {
                return this._IsSelected;
            }
            set
            {
                // Returning early on an unchanged value keeps a bound view from receiving
                // redundant change events, for example when a selection is reset to the value it
                // already has.
                if (value == this._IsSelected)
                {
                    return;
                }

                this._IsSelected = value;
                this.NotifyPropertyChanged("IsSelected");
            }
        }
    }
}
