/*
 * Plain data holder with an isSso flag and an ssoUrl string.
 */
namespace OfficeCommon.Models
{
    public class WorkspaceMeta
    {
        public bool isSso;
        public string ssoUrl;
    }
}
