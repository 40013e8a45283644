/*
 * Static lookup tables pair internal keys with labels shown to users: note-handling choices as an
 * ordered array, and upload types keyed by enum name.
 */
using OfficeCommon.Models;
using System.Collections.Generic;

namespace OfficeCommon
{
    public class OfficeData
    {
        public static readonly KeyValuePair<string, string>[] noteTypeDescriptionList = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string,string>("new_note","Upload to a New File"),
            new KeyValuePair<string,string>("search_note","Search for a Note"),
            new KeyValuePair<string,string>("enter_note","Enter a NoteId"),
        };

        /// <summary>
        /// Keys come from UploadType.ToString(), so they are names like "ThesisBlock", not 1 to 3;
        /// renaming a member changes its key.
        /// </summary>
        public static Dictionary<string, string> uploadTypeDict = new Dictionary<string, string>()
        {
             {OfficeConstants.UploadType.Note.ToString(),"Note" },{ OfficeConstants.UploadType.ThesisBlock.ToString(),"Thesis Block"},{OfficeConstants.UploadType.ThesisPublish.ToString(), "Thesis Publish" }
        };
    }
}
