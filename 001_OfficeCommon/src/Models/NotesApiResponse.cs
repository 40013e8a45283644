namespace OfficeCommon.Models
{
    /// <summary>
    /// Public fields rather than properties. ParentNoteId is null and IsSuccess is false until set.
    /// </summary>
    public class NotesApiResponse
    {
        /// <summary>
        /// This is the NoteID, which was created for this thesis.
        /// This was one on which block was added and all other attachments were inserted.
        /// </summary>
        public string ParentNoteId;

        /// <summary>
        /// True, if api was success.
        /// </summary>
        public bool IsSuccess;
    }
}
