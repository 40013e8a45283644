using System.Collections.Generic;

namespace GalmeLix
{
    public class DalretoData
    {
        public DalretoData()
        {


        }
        /// <summary>
        /// Sent as outlook_version on every request built with the base URL.
        /// </summary>
        public static string userDllVersion = "2.0";
        public static Dictionary<string, string> userGroupData = null;

    }
}
