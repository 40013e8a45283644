/*
 * Returns a success flag together with the id of the note for the saved attachment.
 */
namespace OfficeCommon.Models
{
    public class SaveAttachmentResponse
    {
        public bool IsSuccess
        {
            get;
            set;
        }

        public string AttachmentNoteId
        {
            get;
            set;
        }
    }
}
