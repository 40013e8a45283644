using Dalreto.NoteStorer;
using GalmeLix.Models;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;





namespace GalmeLix.VM
{
    /// <summary>
    /// A note queued for upload, with a process-wide unique id.
    /// </summary>
    public class NoteToSendInfo : NoteToSendInfoBase
    {
        private static int nextId = 0;

        public string UploadTime
        {
            get
            {
                // Local time in the current culture's short date and time patterns, e.g. "M/d/yyyy
                // h:mm tt" under en-US.
                return TimeStamp.ToLocalTime().ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
            }
        }
        public MailItemWrapper CurrentMailWrapper { get; set; }
        public List<List<string>> AttachmentDetails { get; set; }
        public NoteToSendInfo()
        {
            // The atomic increment keeps ids unique across threads. The first id is 1.
            NoteToSendInfoID = Interlocked.Increment(ref nextId);
        }
    }
}
