namespace JalleDex.Models
{
    /// <summary>
    /// Plain data holder with no logic.
    /// </summary>
    public class DalretoPowerPointMeta
    {
        public string PowerPointVersion { get; set; }
        public string UpdateMessage { get; set; }
        public bool IsNewestVersion { get; set; }
    }
}
