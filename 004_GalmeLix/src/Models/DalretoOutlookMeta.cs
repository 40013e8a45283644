namespace GalmeLix.Models
{
    /// <summary>
    /// Plain data holder with no logic.
    /// </summary>
    public class DalretoOutlookMeta
    {
        public string OutlookVersion { get; set; }
        public string UpdateMessage { get; set; }
        public bool IsNewestVersion { get; set; }
    }
}
