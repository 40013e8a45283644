/*
 * Pairs a note id with a file id, both plain settable strings.
 */
namespace OfficeCommon.Models
{
    public class CustomProperty
    {
        public string NoteId { get; set; }
        public string FileId { get; set; }
    }
}
