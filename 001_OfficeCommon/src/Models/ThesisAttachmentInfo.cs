/*
 * Holds one attachment's index, display name, file name, parent mail entity ID and three view
 * flags, for binding to a view. The index and the three flags raise PropertyChanged only when they
 * are set to a different value. The three string properties are plain auto-properties and raise
 * nothing, so a bound view sees only the values they held when it read them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OfficeCommon.Models
{
    public class ThesisAttachmentInfo : INotifyPropertyChanged
    {
        #region attributes

        int _AttachmentIndex;
        bool _IsSelected;
        bool _IsInline;
        bool _ShowAttachment;


        
        public int AttachmentIndex
        {
            get { return _AttachmentIndex; }
            set
            {
                // Comparing first means writing back the current value raises no event: setting
                // IsSelected to true twice notifies once.
                if (value != _AttachmentIndex)
                {
                    _AttachmentIndex = value;
                    NotifyPropertyChanged("AttachmentIndex");
                }
            }
        }

        /// <summary>
        /// No change notification; a view bound here will not update if this is set after binding.
        /// </summary>
        public string AttachmentDisplayName
        {
            get;
            set;
        }

        public string AttachmentFileName
        {
            get;
            set;
        }

        public string ParentMailEntityID
        {
            get;
            set;
        }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsInline
        {
            get { return _IsInline; }
            set
            {
                if (value != _IsInline)
                {
                    _IsInline = value;
                    NotifyPropertyChanged("IsInline");
                }
            }
        }

        public bool ShowAttachment
        {
            get { return _ShowAttachment; }
            set
            {
                if (value != _ShowAttachment)
                {
                    _ShowAttachment = value;
                    NotifyPropertyChanged("ShowAttachment");
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised by the index and flag setters, each passing its property name as a literal
        /// string.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName = "")
        {
            // With no subscriber, a setter just stores the value and returns.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
