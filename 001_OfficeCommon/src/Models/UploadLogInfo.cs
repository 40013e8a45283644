/*
 * Upload log entry holding the ids and file name of a note, its last upload time with a
 * culture-formatted text form, and a progress text. Only LastUploadDateTime and Progress raise
 * change notifications; the other properties are plain auto-properties.
 */
using OfficeCommon.Misc;
using System;

namespace OfficeCommon.Models
{
    public class UploadLogInfo : BaseViewModel
    {
        private DateTime _LastUploadDateTime;
        public string UploadLogInfoId { get; set; }
        public string NoteToSendInfoID { get; set; }
        public string FileName { get; set; }
        public string ParentNoteId { get; set; }
        public string AttachmentNoteId { get; set; }
        public DateTime LastUploadDateTime
        {
            set
            {
                _LastUploadDateTime = value;
                NotifyPropertyChanged("LastUploadDateTime");
                // LastUploadDateTimeString is computed from this value, so its notification is
                // raised here as well.
                NotifyPropertyChanged("LastUploadDateTimeString");
            }
            get
            { return _LastUploadDateTime; }
        }
        public string LastUploadDateTimeString
        {
            get
            {
                // A time in year 1, such as the unset default DateTime, shows as empty text. Any
                // other time uses the current culture's short date and short time patterns joined
                // by a space.
                if (LastUploadDateTime.Year == 1)
                    return string.Empty;
                return LastUploadDateTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
            }
        }
        private string _Progress;
        public string Progress
        {
            get
            { return _Progress; }
            set
            {

                // Assigning null is ignored, which keeps the previous text and raises no
                // notification.
                if (value != null)
                {
                    _Progress = value; NotifyPropertyChanged("Progress");
                }
            }
        }
        public UploadLogInfo()
        {
            // Each instance gets a fresh GUID string as its UploadLogInfoId.
            UploadLogInfoId = Guid.NewGuid().ToString();
        }
    }
}
