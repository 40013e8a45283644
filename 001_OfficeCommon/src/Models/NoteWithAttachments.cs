/*
 * Groups a note's id and name with a list of Attachment items; the list stays null until a caller
 * assigns one.
 */
using System.Collections.Generic;
namespace OfficeCommon.Models
{
    public class NoteWithAttachments
    {
        public string NoteId
        {
            get;
            set;
        }

        public string NoteName
        {
            get;
            set;
        }

        public List<Attachment> ChildAttachments
        {
            get;
            set;
        }
    }
}
