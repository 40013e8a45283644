/*
 * Holds a note id and a success flag returned together as one result.
 */
namespace OfficeCommon.Models
{
    public class CreateNoteForAttachmentResponse
    {
        public string NoteId
        {
            get;
            set;
        }

        public bool IsSuccess
        {
            get;
            set;
        }
    }
}
