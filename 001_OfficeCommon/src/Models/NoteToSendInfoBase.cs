/*
 * Describes one file queued for upload as a record LiteDB can store, which also serves as a
 * bindable row through BaseViewModel. The constructor and Clone both assign a fresh GUID string to
 * NoteToSendInfoID, so each copy gets its own identity while Id remains the LiteDB key. The
 * selection and progress setters raise change notifications only when the value really changes.
 * The read-only properties turn timestamps, the file extension and the progress text into display
 * strings and icon resource paths.
 */
using System;
using System.Globalization;
using LiteDB;
using OfficeCommon.Helpers;
using System.IO;

namespace OfficeCommon.Models
{
    [Serializable]
    public class NoteToSendInfoBase : BaseViewModel
    {
        private bool _IsSelected = false;

        private bool _IsSelectedForAutoUpload = false;

        private string _Progress;

        /// <summary>
        /// Gives each new instance a fresh GUID string as NoteToSendInfoID, independent of the
        /// LiteDB Id.
        /// </summary>
        public NoteToSendInfoBase()
        {
            this.NoteToSendInfoID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// LiteDB document key; for an int BsonId left at 0, LiteDB assigns an auto-incremented
        /// value on insert.
        /// </summary>
        [BsonId]
        public int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Settable, so a stored value can replace the GUID assigned in the constructor.
        /// </summary>
        public string NoteToSendInfoID { get; set; }

        public string FileName
        {
            get;
            set;
        }

        public string FileSystemPath
        {
            get;
            set;
        }

        public string FileAppDataPath
        {
            get;
            set;
        }

        public string ShareSettings
        {
            get;
            set;
        }

        public string Ticker
        {
            get;
            set;
        }

        public string Tags
        {
            get;
            set;
        }

        public string TagIds
        {
            get;
            set;
        }

        public string Category
        {
            get;
            set;
        }

        public string ErrorMsg
        {
            get;
            set;
        }

        public string CheckSum
        {
            get;
            set;
        }

        public bool IsAddAttachment
        {
            get;
            set;
        }

        public string ParentNoteId
        {
            get;
            set;
        }

        public string AttachmentNoteId { get; set; }

        public string AttachmentNoteName { get; set; }

        public string S3Id
        {
            get;
            set;
        }

        public string FailureReason
        {
            get;
            set;
        }

        public int BatchId { get; set; }

        public string InternalDocId { get; set; }

        #region upload_t
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Formats TimeStamp in local time with the current culture's short date pattern and short
        /// time pattern joined by one space. Under en-US, for example, this gives the layout
        /// "M/d/yyyy h:mm tt". A TimeStamp whose Kind is Unspecified is treated as UTC by
        /// ToLocalTime.
        /// </summary>
        public string UploadTime
        {
            get
            {
                return TimeStamp.ToLocalTime()
                                .ToString(CultureInfo.CurrentCulture
                                                     .DateTimeFormat.ShortDatePattern 
                                                     + " " 
                                                     + CultureInfo.CurrentCulture
                                                                  .DateTimeFormat.ShortTimePattern);
            }
        }
        public DateTime LastUploadDateTime { get; set; }

        public string LastUploadDateTimeString
        {
            get
            {
                // Year 1 means the value is still default(DateTime), so no upload has been
                // recorded and the display is blank rather than a far-past date.
                if (LastUploadDateTime.Year == 1)
                    return string.Empty;
                return LastUploadDateTime
                    .ToLocalTime()
                    .ToString(CultureInfo.CurrentCulture
                                         .DateTimeFormat.ShortDatePattern
                                         + " "
                                         + CultureInfo.CurrentCulture
                                                      .DateTimeFormat.ShortTimePattern);
            }
        }
        #endregion

        public int AppKey { get; set; }

        public string NoteIdToUpdate { get; set; }

        public string ReferenceId { get; set; }

        public bool IsSelected
        {
            // Notifies only on a real change, so setting the same value again raises no event.
            get
            {
                return _IsSelected;
            }
            set
            {
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    this.NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsSelectedForAutoUpload
        {
            // Same pattern as IsSelected: an unchanged value is ignored without notifying.
            get
            {
                return _IsSelectedForAutoUpload;
            }
            set
            {
                if (value != _IsSelectedForAutoUpload)
                {
                    _IsSelectedForAutoUpload = value;
                    this.NotifyPropertyChanged("IsSelectedForAutoUpload");
                }
            }
        }

        public string Progress
        {
            get
            {
                return _Progress;
            }
            set
            {
                // Null is ignored: the earlier progress text stays and no notification is raised,
                // so Progress can be cleared to an empty string but not to null.
                if (null != value)
                {
                    _Progress = value;
                    this.NotifyPropertyChanged("Progress");
                }
            }
        }

        /// <summary>
        /// Picks the row icon from the file extension, ignoring case, as a pack-style resource
        /// path. For example, "Report.XLSX" gives excel.png, while ".txt" or a path with no
        /// extension gives file.png.
        /// </summary>
        public string RowImage
        {
            get
            {
                try
                {
                    // GetExtension returns the extension with its leading dot, or null for a null
                    // path, which falls through to file.png. A path GetExtension rejects ends in the
                    // catch and an empty image path.
                    string exeExt = System.IO.Path.GetExtension(FileSystemPath)?.ToLowerInvariant();

                    if (exeExt == ".xls" || exeExt == ".xlsx")
                        return "/OfficeCommon;component/Resources/excel.png";
                    if (exeExt == ".doc" || exeExt == ".docx")
                        return "/OfficeCommon;component/Resources/word.png";
                    if (exeExt == ".ppt" || exeExt == ".pptx")
                        return "/OfficeCommon;component/Resources/ppt.png";
                    if (exeExt == ".pdf")
                        return "/OfficeCommon;component/Resources/pdf.png";
                    else return "/OfficeCommon;component/Resources/file.png";
                }
                catch (Exception)
                {
                    return "";
                }              
            }

        }

        /// <summary>
        /// Gives a status icon path. A file that is missing on disk takes precedence over progress,
        /// so it shows the red cross even when Progress says Completed. File.Exists returns false
        /// for a null path rather than throwing.
        /// </summary>
        public string UploadStatusImage
        {
            get
            {
                try
                {
                    // Progress is compared with the UploadStatus enum names through ToString, so
                    // it must hold exactly those names, case included, to match.
                    if (!File.Exists(FileSystemPath) || this.Progress == OfficeConstants.UploadStatus.Failed.ToString())
                    {
                        return "/OfficeCommon;component/Resources/redcross.png";
                    }
                    else if (this.Progress == OfficeConstants.UploadStatus.Completed.ToString())
                    {
                        return "/OfficeCommon;component/Resources/greentick.png";
                    }
                    // Any other Progress text, including null, yields an empty path and so no
                    // status icon.
                    return "";
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Returns object with different NoteToSendInfoID
        /// </summary>
        public NoteToSendInfoBase Clone()
        {
            // MemberwiseClone is shallow and copies every field value, including Id, BatchId and
            // the private selection and progress fields. Only NoteToSendInfoID is replaced
            // afterwards; the copied strings are immutable, so the two objects share them without
            // side effects.
            var objClone = (this.MemberwiseClone() as NoteToSendInfoBase);
            objClone.NoteToSendInfoID = Guid.NewGuid().ToString();
            return objClone ;
        }
    }
}
