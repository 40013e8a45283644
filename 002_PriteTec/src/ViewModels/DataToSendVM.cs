using OfficeCommon;

namespace PriteTec.ViewModels
{
    /// <summary>
    /// What one note is created with: share settings, tickers and tags (comma lists).
    /// </summary>
    public class DataToSendVM : BaseViewModel
    {
        public string NoteShareSettings { get; set; }
        public string NoteTickers { get; set; }
        public string NoteTags { get; set; }
    }
}
