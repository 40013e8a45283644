using System;

namespace GalmeLix.Models
{
    /// <summary>
    /// A mail picked for upload: the reopened disk copy, where that copy lies, and the original's
    /// entry id and date. Status rows match on MailItemWrapperId.
    /// </summary>
    public class MailItemWrapper
    {
        public Microsoft.Office.Interop.Outlook.MailItem MailItem { get; set; }
        public string MailItemWrapperId { get; set; } = Guid.NewGuid().ToString();
        public string MailItemEntryId { get; set; }
        public string MailDateUtcISO { get; set; }
        public string MailFileDiskLocation { get; set; }
    }
}
