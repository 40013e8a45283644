namespace TaldaTro.Models
{
    /// <summary>
    /// Plain data holder with no logic.
    /// </summary>
    public class DalretoOneNoteMeta
    {
        public string OneNoteVersion { get; set; }
        public string UpdateMessage { get; set; }
        public bool IsNewestVersion { get; set; }
    }
}
