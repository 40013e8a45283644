using System;
using System.Collections.Generic;
using System.IO;
using OfficeCommon;
using GalmeLix.Models;

namespace GalmeLix.VM
{
    /// <summary>
    /// One mail of a send, bound by SendToDalretoInner: title, comment, tickers, tags ("#Cat: name,"),
    /// share settings ("@user,@grp(Group),"), category and the two choices. The texts the handlers
    /// split are never null. The suggestion lists are the ribbon's, handed on by SendToDalretoVM.
    /// </summary>
    public class DataToSendVM : BaseViewModel
    {
        private static string uniqueSeparator = "_!_!_";
        public MailItemWrapper Mail { get; set; }
        public string EmailSubject { get; set; }
        public List<string> CategoryData { get; set; }
        public List<string> TagsData { get; set; }
        public List<string> UserGroupData { get; set; }

        private string _NoteTitle = "";
        public string NoteTitle { get { return _NoteTitle; } set { if (value != _NoteTitle) { _NoteTitle = value; NotifyPropertyChanged("NoteTitle"); } } }

        private string _NoteComment = "";
        public string NoteComment { get { return _NoteComment; } set { if (value != _NoteComment) { _NoteComment = value; NotifyPropertyChanged("NoteComment"); } } }

        private string _NoteTickers = "";
        public string NoteTickers { get { return _NoteTickers; } set { if (value != _NoteTickers) { _NoteTickers = value ?? ""; NotifyPropertyChanged("NoteTickers"); } } }

        private string _NoteTags = "";
        public string NoteTags { get { return _NoteTags; } set { if (value != _NoteTags) { _NoteTags = value ?? ""; NotifyPropertyChanged("NoteTags"); } } }

        private string _NoteShareSettings = "";
        public string NoteShareSettings { get { return _NoteShareSettings; } set { if (value != _NoteShareSettings) { _NoteShareSettings = value ?? ""; NotifyPropertyChanged("NoteShareSettings"); } } }

        private string _NoteCategory = "";
        public string NoteCategory { get { return _NoteCategory; } set { if (value != _NoteCategory) { _NoteCategory = value; NotifyPropertyChanged("NoteCategory"); } } }

        private bool _KeepAttachments;
        public bool KeepAttachments { get { return _KeepAttachments; } set { if (value != _KeepAttachments) { _KeepAttachments = value; NotifyPropertyChanged("KeepAttachments"); } } }

        private bool _UseEmailDate;
        public bool UseEmailDate { get { return _UseEmailDate; } set { if (value != _UseEmailDate) { _UseEmailDate = value; NotifyPropertyChanged("UseEmailDate"); } } }

        /// <summary>
        /// Builds the queued note of this mail. Kept attachments are saved to the temp folder
        /// now (COM is read on the calling thread) as [path, safe name, "true"/"false" inline].
        /// </summary>
        internal NoteToSendInfo CreateNoteToSend(string tagIds)
        {
            MailItemWrapper mail = Mail;
            NoteToSendInfo noteToSend = new NoteToSendInfo
            {
                ItemType = "Email",
                UploadType = OfficeData.uploadTypeDict[OfficeConstants.UploadType.Note.ToString()],
                Title = NoteTitle,
                Comment = NoteComment,
                Tickers = NoteTickers,
                Tags = NoteTags,
                TagIds = tagIds ?? "",
                ShareSettings = NoteShareSettings,
                Category = NoteCategory,
                MailItemWrapperId = mail.MailItemWrapperId,
                OriginalMailEntryId = mail.MailItemEntryId,
                MailFileDiskLocation = mail.MailFileDiskLocation,
                MailDateUtcISO = UseEmailDate ? mail.MailDateUtcISO : null,
                EmailHtml = mail.MailItem.HTMLBody,
                CurrentMailWrapper = mail,
                Progress = OfficeConstants.UploadStatus.Queued.ToString(),
                TimeStamp = DateTime.Now,
                AttachmentDetails = new List<List<string>>()
            };
            if (KeepAttachments)
            {
                // Outlook attachment collections start at 1.
                for (int i = 1; i <= mail.MailItem.Attachments.Count; i++)
                {
                    Microsoft.Office.Interop.Outlook.Attachment attachment = mail.MailItem.Attachments[i];
                    string fileName;
                    try
                    {
                        fileName = attachment.FileName;
                    }
                    catch
                    {
                        // As in SendToThesisVM: an attachment without a readable name gets a numbered one.
                        fileName = "Picture Device Independent (Bitmap) " + i + ".png";
                    }
                    string safeFilename = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
                    string filePath = Path.Combine(OfficeConstants.dalretoOutlookTempFilesDir, Guid.NewGuid().ToString() + uniqueSeparator + safeFilename);
                    attachment.SaveAsFile(filePath);
                    noteToSend.AttachmentDetails.Add(new List<string> { filePath, safeFilename, IsAttachmentInline(attachment) ? "true" : "false" });
                }
            }
            return noteToSend;
        }

        /// <summary>
        /// As in SendToThesisVM: an attachment with a content id is shown inside the mail body.
        /// </summary>
        private static bool IsAttachmentInline(Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            try
            {
                object object_type = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E");
                return !(object_type is string) || !String.IsNullOrEmpty(object_type as string);
            }
            catch
            {
                return false;
            }
        }
    }
}
