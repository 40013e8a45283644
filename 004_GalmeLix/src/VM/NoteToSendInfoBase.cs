using System;
using System.ComponentModel;

namespace GalmeLix.VM
{
    /// <summary>
    /// Marked serializable so queued notes can be saved and restored along with their upload state.
    /// </summary>
    [Serializable]
    public class NoteToSendInfoBase
    {
        public int NoteToSendInfoID { get; set; }
        public string MailItemWrapperId { get; set; }
        public string OriginalMailEntryId { get; set; }
        public string ItemType { get; set; }
        public string Title { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Progress, FailureReason, Tickers, Tags, TagIds and ShareSettings are all plain strings,
        /// so any format rules for their contents come from the code that writes and reads them.
        /// </summary>
        public string Progress { get; set; }
        public string FailureReason { get; set; }
        public string MailFileDiskLocation { get; set; }
        public string Tickers { get; set; }
        public string Tags { get; set; }
        public string TagIds { get; set; }
        public string Category { get; set; }
        public string ShareSettings { get; set; }
        /// <summary>
        /// TimeStamp defaults to DateTime.MinValue unless a value is set, and MailDateUtcISO is
        /// held as text rather than as a date.
        /// </summary>
        public DateTime TimeStamp { get; set; }
        public string MailDateUtcISO { get; set; }
        public string UploadType { get; set; }
        public string SectionId { get; set; }
        public string EmailHtml { get; set; }
        public string BlockTitle { get; set; }
        public string ThesisId { get; set; }
        public string NoteId { get; set; }
        public bool SendNotification { get; set; }
        public bool Publish { get; set; }

        public NoteToSendInfoBase()
        {
        }
    }
}
