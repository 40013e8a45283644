/*
 * Pairs a ticker with a company name, both plain strings.
 */
namespace OfficeCommon.Models
{
    public class UserEntity
    {
        public string Ticker
        {
            get;
            set;
        }

        public string CompanyName
        {
            get;
            set;
        }
    }
}
