/*
 * Carries a success flag and a note id as one result.
 */
namespace OfficeCommon.Models
{
    public class GetNoteByOriginalFileS3IdResponse
    {
        public bool IsSuccess { get; set; }

        public string NoteId { get; set; }
    }
}
