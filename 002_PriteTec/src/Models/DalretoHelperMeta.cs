/*
 * Carries three settable values: two version-related strings and a boolean flag.
 */
namespace PriteTec.Models
{
    public class DalretoHelperMeta
    {
        public string UploaderVersion { get; set; }
        public string UpdateMessage { get; set; }
        public bool IsNewestVersion { get; set; }
    }
}
