namespace OfficeCommon.Models
{
    /// <summary>
    /// Selectable attachment row. Only IsSelected raises change notifications. The other properties
    /// are plain, so changing them after binding does not refresh the view.
    /// </summary>
    public class Attachment : BaseViewModel
    {
        private bool _IsSelected = false;

        /// <summary>
        /// ParentNote it's attached to
        /// </summary>
        public string ParentNoteId { get; set; }

        public string ParentNoteTitle { get; set; }

        public string AttNoteId { get; set; }

        public string FileId { get; set; }

        /// <summary>
        /// To get Original file from S3
        /// </summary>
        public string S3Id { get; set; }

        public string AttName { get; set; }

        /// <summary>
        /// PDF, EXE, ORIGINALFILE, OUR EXTRACTED ATTACHMENT
        /// </summary>
        public string AttachmentType { get; set; }

        public string ParentNoteOwner { get; set; }

        /// <summary>
        /// Last Updated Time
        /// </summary>
        public string LastUpdated { get; set; }

        public bool IsDisabled { get; set; }

        /// <summary>
        /// Attachment's Parent Ticker
        /// </summary>
        public string ParentTickers { get; set; }

        /// <summary>
        /// Attachment's Parent Tags
        /// </summary>
        public string ParentTags { get; set; }

        public string ParentSharedUsers { get; set; }

        public string ParentCategory { get; set; }

        public bool IsSelected
        {
            get
            {
                return this._IsSelected;
            }
            set
            {
                // Returns early on an equal value, so setting the same selection again raises no
                // PropertyChanged and does not trigger bound handlers twice.
                if (value == this.IsSelected)
                {
                    return;
                }

                this._IsSelected = value;
                this.NotifyPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// True, if Attachment receieved from thesis (add a block-> select section), otherwise false (receieved by clicking AddAttachment button)
        /// </summary>
        public bool IsAddAttachment { get; set; }

        /// <summary>
        /// Attachment was received by clicking on Add Attachment button, so a new note is created for this attachment.
        /// </summary>
        public bool IsNewNote { get; set; }
    }
}
