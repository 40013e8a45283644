/*
 * Describes one uploaded file as a result: file id, S3 id, file name, content type, and whether
 * the upload succeeded.
 */
namespace OfficeCommon.Models
{
    public class UploadApiResponse
    {
        public string FileId
        {
            get;
            set;
        }

        public string S3Id
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public string ContentType
        {
            get;
            set;
        }

        public bool IsSuccess
        {
            get;
            set;
        }
    }
}
