using System.Collections.Generic;
namespace OfficeCommon.Models
{
    public class FetchNotesListViewResponse
    {
        /// <summary>
        /// Starts with an empty list and IsSuccess false. A failed call still leaves callers a
        /// non-null SearchedNotes to iterate.
        /// </summary>
        public FetchNotesListViewResponse()
        {
            this.SearchedNotes = new List<SearchedNote>();
            this.IsSuccess = false;
        }

        /// <summary>
        /// List of search result notes
        /// </summary>
        public List<SearchedNote> SearchedNotes
        {
            get;
            set;
        }

        /// <summary>
        /// True, if API was successful
        /// </summary>
        public bool IsSuccess
        {
            get;
            set;
        }
    }
}
