using System.Collections.Generic;
using GalmeLix.VM;

namespace GalmeLix.Models
{
    /// <summary>
    /// Root of the two state files (offline failures and upload history).
    /// </summary>
    public class NoteToSendInfoWrapper
    {
        public List<NoteToSendInfoBase> SavedNoteInfoList { get; set; }
    }
}
