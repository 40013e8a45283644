using System.Collections.Generic;
using OfficeCommon;

namespace JalleDex.VM
{
    /// <summary>
    /// The input of one send, bound by SendToDalretoInner: tickers, tags ("#Cat: name,"), share
    /// settings ("@user,@grp(Group),") and the note category. The texts are never null.
    /// </summary>
    public class DataToSendVM : BaseViewModel
    {
        public PowerPointRibbon ribbon;

        public DataToSendVM(PowerPointRibbon ribbon)
        {
            this.ribbon = ribbon;
        }

        private string _NoteTickers = "";
        public string NoteTickers
        {
            get { return _NoteTickers; }
            set { if (value != _NoteTickers) { _NoteTickers = value ?? ""; NotifyPropertyChanged("NoteTickers"); } }
        }

        private string _NoteTags = "";
        public string NoteTags
        {
            get { return _NoteTags; }
            set { if (value != _NoteTags) { _NoteTags = value ?? ""; NotifyPropertyChanged("NoteTags"); } }
        }

        private string _NoteShareSettings = "";
        public string NoteShareSettings
        {
            get { return _NoteShareSettings; }
            set { if (value != _NoteShareSettings) { _NoteShareSettings = value ?? ""; NotifyPropertyChanged("NoteShareSettings"); } }
        }

        private string _NoteCategory;
        public string NoteCategory
        {
            get { return _NoteCategory; }
            set { if (value != _NoteCategory) { _NoteCategory = value; NotifyPropertyChanged("NoteCategory"); } }
        }

        public List<string> UserCategories => ribbon.CategoryData;
    }
}
