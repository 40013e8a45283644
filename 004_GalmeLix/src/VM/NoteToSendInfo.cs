using GalmeLix.Misc;
using GalmeLix.Models;
using OfficeCommon;
using OfficeCommon.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Uploads one note: the .eml next to the mail's .msg copy, each kept attachment that is not
        /// inline (inline images stay in the mail), the note with them, the e-mail date when asked,
        /// then the ticker, tag, share and category update. False when a step fails.
        /// </summary>
        internal bool UploadNote()
        {
            try
            {
                ApiCaller api = new ApiCaller();
                UploadApiResponse mailFile = api.CreateFileID(Path.ChangeExtension(MailFileDiskLocation, ".eml"));
                if (!mailFile.IsSuccess)
                    return false;
                List<string> childFileIds = new List<string>();
                foreach (List<string> attachmentDetails in AttachmentDetails)
                {
                    if (attachmentDetails[2] == "true" || !File.Exists(attachmentDetails[0]))
                        continue;
                    UploadApiResponse attachmentFile = api.CreateFileID(attachmentDetails[0]);
                    if (!attachmentFile.IsSuccess)
                        return false;
                    childFileIds.Add(attachmentFile.FileId);
                }
                NotesApiResponse note = api.CreateNote(mailFile.FileId, childFileIds, this);
                if (!note.IsSuccess)
                    return false;
                if (!string.IsNullOrEmpty(MailDateUtcISO))
                    api.Notes(note.ParentNoteId, MailDateUtcISO);
                Helper.UpdateNoteTickerTagAndUser(note.ParentNoteId, Tickers, TagIds, ShareSettings, Category);
                return true;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Success: Completed, out of the failed and saved lists, its .eml and attachment copies
        /// deleted. Failure: Failed and listed once as failed; offline (Helper.noInternet) it is
        /// also saved for SendFailedItems, once per mail and id.
        /// </summary>
        internal void RecordUploadResult(bool uploaded, List<NoteToSendInfo> failedItems, List<NoteToSendInfoBase> savedNotes)
        {
            if (uploaded)
            {
                Progress = OfficeConstants.UploadStatus.Completed.ToString();
                FailureReason = null;
                failedItems.RemoveAll(fi => fi.MailItemWrapperId == MailItemWrapperId && fi.NoteToSendInfoID == NoteToSendInfoID);
                savedNotes.RemoveAll(fi => fi.MailItemWrapperId == MailItemWrapperId && fi.NoteToSendInfoID == NoteToSendInfoID);
                List<string> copies = AttachmentDetails.Select(ad => ad[0]).ToList();
                copies.Add(Path.ChangeExtension(MailFileDiskLocation, ".eml"));
                foreach (string copy in copies)
                    if (File.Exists(copy))
                        File.Delete(copy);
                return;
            }
            Progress = OfficeConstants.UploadStatus.Failed.ToString();
            ReplaceOrAddTo(failedItems);
            if (!Helper.noInternet)
                return;
            FailureReason = "NoInternet";
            if (!savedNotes.Any(ss => ss.MailItemWrapperId == MailItemWrapperId && ss.NoteToSendInfoID == NoteToSendInfoID))
                savedNotes.Add(new NoteToSendInfoBase
                {
                    NoteToSendInfoID = NoteToSendInfoID,
                    MailItemWrapperId = MailItemWrapperId,
                    OriginalMailEntryId = OriginalMailEntryId,
                    ItemType = ItemType,
                    UploadType = UploadType,
                    Title = Title,
                    Comment = Comment,
                    Progress = Progress,
                    FailureReason = FailureReason,
                    MailFileDiskLocation = MailFileDiskLocation,
                    Tickers = Tickers,
                    TagIds = TagIds,
                    Category = Category,
                    ShareSettings = ShareSettings,
                    TimeStamp = TimeStamp,
                    MailDateUtcISO = MailDateUtcISO
                });
        }

        /// <summary>
        /// Puts this row where the list has one for the same mail and id, else adds it.
        /// </summary>
        internal void ReplaceOrAddTo(List<NoteToSendInfo> list)
        {
            int at = list.FindIndex(ss => ss.MailItemWrapperId == MailItemWrapperId && ss.NoteToSendInfoID == NoteToSendInfoID);
            if (at >= 0)
                list[at] = this;
            else
                list.Add(this);
        }
    }
}
