/*
 * Describes a thesis and its selectable sections. Each Section carries a name, an id, an
 * IsSelected flag that notifies, and an IsDisabled flag that does not.
 */
using System.Collections.Generic;

namespace OfficeCommon.Models
{
    public class ThesisWithSections : BaseViewModel
    {
        /// <summary>
        /// ThesisId and NoteId are separate properties that nothing here keeps in sync, so each
        /// must be set on its own.
        /// </summary>
        public string ThesisId
        {
            get;
            set;
        }

        /// <summary>
        /// This is ThesisId
        /// </summary>
        public string NoteId
        {
            get;
            set;
        }

        public string ThesisName
        {
            get;
            set;
        }

        public List<Section> Sections
        {
            get;
            set;
        }
    }

    public class Section : BaseViewModel
    {
        private bool _IsSelected = false;

        public string SectionName
        {
            get;
            set;
        }

        public string SectionId
        {
            get;
            set;
        }

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                // Only IsSelected notifies. Changing IsDisabled after binding does not update a
                // view by itself.
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    this.NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsDisabled
        {
            get;
            set;
        }
    }
}
