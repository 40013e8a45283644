/*
 * LiteDB record keyed by the int Id, storing one s3id string.
 */
using LiteDB;

namespace OfficeCommon.Models
{
    public class DbS3IDInfo
    {
        [BsonId]
        public int Id
        {
            get;
            set;
        }

        public string s3id { get; set; }
    }
}
