/*
 * Holds a Json.NET JObject with a success flag and an IsParentNote flag; until set, the JObject is
 * null and both flags are false.
 */
using Newtonsoft.Json.Linq;

namespace OfficeCommon.Models
{
    public class GetNoteHtmlResponse
    {
        public JObject jobject
        {
            get;
            set;
        }

        public bool IsSuccess
        {
            get;
            set;
        }
        public bool IsParentNote
        {
            get;
            set;
        }

    }
}
