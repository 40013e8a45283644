/*
 * Gathers what is sent together: a block title, an email subject, a list of ThesisWithSections, a
 * list of ThesisAttachmentInfo items, and the AddBlock and AddBlockAndPublish flags. The two lists
 * and the two flags raise change notifications when they change. BlockTitle and EmailSubject are
 * plain properties that raise no notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace OfficeCommon.Models
{
    public class ThesisDataToSendVM : BaseViewModel, INotifyPropertyChanged
    {
        private List<ThesisWithSections> _ThesisWithSectionsList;

        public string BlockTitle
        {
            get;
            set;
        }

        public string EmailSubject
        {
            get;
            set;
        }

        public List<ThesisWithSections> ThesisWithSectionsList
        {
            get
            {
                return this._ThesisWithSectionsList;
            }
            set
            {
                // Lists are compared by reference. Assigning a different list notifies, but adding
                // or removing items in the current list raises nothing, so callers must assign a
                // new list for bindings to refresh.
                if (value == this._ThesisWithSectionsList)
                {
                    return;
                }

                this._ThesisWithSectionsList = value;
                this.NotifyPropertyChanged("ThesisWithSectionsList");
            }
        }

        private List<ThesisAttachmentInfo> _NoteAttachments;
        public List<ThesisAttachmentInfo> NoteAttachments
        {
            get
            {
                return this._NoteAttachments;
            }
            set
            {
                if (value == this._NoteAttachments)
                {
                    return;
                }

                this._NoteAttachments = value;
                this.NotifyPropertyChanged("NoteAttachments");
            }
        }

        private bool _AddBlock;
        public bool AddBlock
        {
            get
            {
                return this._AddBlock;
            }
            set
            {
                if (value == this._AddBlock)
                {
                    return;
                }

                this._AddBlock = value;
                this.NotifyPropertyChanged("AddBlock");
            }
        }

        private bool _AddBlockAndPublish;
        public bool AddBlockAndPublish
        {
            get
            {
                return this._AddBlockAndPublish;
            }
            set
            {
                if (value == this._AddBlockAndPublish)
                {
                    return;
                }

                this._AddBlockAndPublish = value;
                this.NotifyPropertyChanged("AddBlockAndPublish");
            }
        }
        /// <summary>
        /// AddBlock starts true and AddBlockAndPublish starts false. Nothing here makes the two
        /// exclusive, so setting one never clears the other.
        /// </summary>
        public ThesisDataToSendVM()
        {
            this.AddBlock = true;
        }
    }
}
