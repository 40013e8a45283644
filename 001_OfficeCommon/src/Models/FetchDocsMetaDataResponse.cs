/*
 * Pairs a success flag with a string-to-string dictionary, NoteToTickers, which stays null unless
 * a caller sets it.
 */
using System.Collections.Generic;

namespace OfficeCommon.Models
{
    public class FetchDocsMetaDataResponse
    {
        public bool IsSuccess
        {
            get;
            set;
        }

        public Dictionary<string,string> NoteToTickers
        {
            get;
            set;
        }
    }
}
