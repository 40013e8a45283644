using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using PriteTec.Helpers;
using PriteTec.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriteTec.Models
{
    /// <summary>
    /// The uploader's work on its file rows: which rows an upload sends, the upload of one row as a
    /// new note (or an attachment of the note picked for it), and the new revision of a changed
    /// file; each result is recorded on the row, its status entry and the uploader database. It
    /// names no window, so FileUploaderVM runs it on its pool thread.
    /// </summary>
    public class NoteUploader
    {
        readonly LiteDbHelperNew liteDbHelper;

        public NoteUploader(LiteDbHelperNew liteDbHelper)
        {
            this.liteDbHelper = liteDbHelper;
        }

        /// <summary>
        /// The selected rows not yet uploaded; on a retry the rows whose status entry failed.
        /// </summary>
        public static List<NoteToSendInfoBase> RowsToUpload(List<NoteToSendInfoBase> rows, List<UploadLogInfo> sendStatusList, bool isRetry)
        {
            if (isRetry)
                return rows.Where(row => sendStatusList.Any(log => log.NoteToSendInfoID == row.NoteToSendInfoID && log.Progress == OfficeConstants.UploadStatus.Failed.ToString())).ToList();
            return rows.Where(row => row.IsSelected && row.Progress != OfficeConstants.UploadStatus.Completed.ToString()).ToList();
        }

        /// <summary>
        /// The row's status entry, marked Uploading: the one listed already (a retry), else a new
        /// one added to both the current and the all-uploads list.
        /// </summary>
        public static UploadLogInfo LogEntry(NoteToSendInfoBase row, List<UploadLogInfo> sendStatusList, List<UploadLogInfo> allUploadsList)
        {
            UploadLogInfo log = sendStatusList.FirstOrDefault(l => l.NoteToSendInfoID == row.NoteToSendInfoID);
            if (log == null)
            {
                log = new UploadLogInfo { NoteToSendInfoID = row.NoteToSendInfoID, FileName = row.FileName };
                sendStatusList.Add(log);
                allUploadsList.Insert(0, log);
            }
            log.Progress = OfficeConstants.UploadStatus.Uploading.ToString();
            log.LastUploadDateTime = DateTime.Now;
            return log;
        }

        /// <summary>
        /// Uploads the file, then adds it to the note picked for it, or creates a new note and sets
        /// its tickers, tags, shares and category. Completed or Failed goes on the row and the
        /// entry, and the row into the database.
        /// </summary>
        public bool Upload(NoteToSendInfoBase row, UploadLogInfo log)
        {
            bool uploaded = false;
            try
            {
                row.Progress = OfficeConstants.UploadStatus.Uploading.ToString();
                ApiCaller api = new ApiCaller();
                UploadApiResponse file = api.CreateFileID(row.FileSystemPath);
                if (file.IsSuccess && row.IsAddAttachment && !string.IsNullOrEmpty(row.ParentNoteId))
                {
                    SaveAttachmentResponse attachment = api.SaveAttachment(file.FileId, file.ContentType, file.FileName, file.S3Id, row.ParentNoteId);
                    uploaded = attachment.IsSuccess;
                    row.AttachmentNoteId = attachment.AttachmentNoteId;
                }
                else if (file.IsSuccess)
                {
                    CreateNoteForAttachmentResponse note = new ApiCaller(new DataToSendVM { NoteTickers = row.Ticker, NoteTags = row.TagIds, NoteShareSettings = row.ShareSettings })
                        .CreateNoteForAttachments(row.FileSystemPath, row.FileName, file.FileId, file.FileName, file.ContentType);
                    uploaded = note.IsSuccess;
                    if (uploaded)
                    {
                        row.ParentNoteId = note.NoteId;
                        Helper.UpdateNoteTickerTagAndUser(note.NoteId, row.Ticker, row.TagIds, row.ShareSettings, row.Category);
                    }
                }
                if (uploaded)
                {
                    row.S3Id = file.S3Id;
                    row.CheckSum = new CheckSumHelper().GetHashSha256(row.FileSystemPath);
                    row.LastUploadDateTime = DateTime.Now;
                    row.FailureReason = null;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            if (!uploaded)
                row.FailureReason = Helper.noInternet ? "NoInternet" : null;
            row.Progress = log.Progress = (uploaded ? OfficeConstants.UploadStatus.Completed : OfficeConstants.UploadStatus.Failed).ToString();
            log.ParentNoteId = row.ParentNoteId;
            log.AttachmentNoteId = row.AttachmentNoteId;
            log.LastUploadDateTime = DateTime.Now;
            liteDbHelper.DbUpdateUploaderFileInfo(row);
            return uploaded;
        }

        /// <summary>
        /// Sends the file of a completed row chosen for automatic upload as a new revision of its
        /// note when its hash changed. Returns the entry for the history (Completed or Failed), or
        /// null when nothing was sent.
        /// </summary>
        public UploadLogInfo UploadRevision(NoteToSendInfoBase row)
        {
            if (!row.IsSelectedForAutoUpload || row.Progress != OfficeConstants.UploadStatus.Completed.ToString() || !File.Exists(row.FileSystemPath))
                return null;
            string checkSum = new CheckSumHelper().GetHashSha256(row.FileSystemPath);
            if (checkSum == row.CheckSum)
                return null;
            UploadLogInfo log = new UploadLogInfo { NoteToSendInfoID = row.NoteToSendInfoID, FileName = row.FileName, LastUploadDateTime = DateTime.Now, Progress = OfficeConstants.UploadStatus.Failed.ToString() };
            try
            {
                ApiCaller api = new ApiCaller();
                UploadApiResponse file = api.CreateFileID(row.FileSystemPath);
                if (!file.IsSuccess)
                    return log;
                string noteId = !string.IsNullOrEmpty(row.AttachmentNoteId) ? row.AttachmentNoteId
                    : !string.IsNullOrEmpty(row.ParentNoteId) ? row.ParentNoteId : api.GetNoteByOriginalFileS3Id(row.S3Id).NoteId;
                if (!api.UpdateAttachement(noteId, file.S3Id, row.FileName))
                    return log;
                row.CheckSum = checkSum;
                row.S3Id = file.S3Id;
                row.LastUploadDateTime = log.LastUploadDateTime;
                liteDbHelper.DbUpdateUploaderFileInfo(row);
                log.Progress = OfficeConstants.UploadStatus.Completed.ToString();
                log.ParentNoteId = noteId;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return log;
        }
    }
}
