using System.Collections.Generic;

namespace OfficeCommon.Models
{
    /// <summary>
    /// The saved failed-notes file: the list of notes still to send.
    /// </summary>
    public class NoteToSendInfoBaseWrapper
    {
        public List<NoteToSendInfoBase> SavedNoteInfoList { get; set; }
    }
}
