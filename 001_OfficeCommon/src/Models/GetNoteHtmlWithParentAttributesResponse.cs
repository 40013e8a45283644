/*
 * Bundles a Json.NET JObject with a note title, a parent note id, a success flag and a flag for
 * disabling new attachments.
 */
using Newtonsoft.Json.Linq;

namespace OfficeCommon.Models
{
    public class GetNoteHtmlWithParentAttributesResponse
    {
        public JObject jobject
        {
            get;
            set;
        }

        public string NoteTitle
        {
            get;
            set;
        }

        public string ParentNoteId
        {
            get;
            set;
        }
            
        public bool IsSuccess
        {
            get;
            set;
        }

        /// <summary>
        /// Initialised to false, the same as the bool default, so only an explicit assignment
        /// changes it.
        /// </summary>
        public bool DisableAddNewAttachment
        {
            get;
            set;
        } = false;
    }
}
