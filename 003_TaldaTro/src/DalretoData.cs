/*
 * Shared static state: the version string appended to API URLs, and a group map that starts null.
 */
using System;
using System.Collections.Generic;

namespace TaldaTro
{
    public class DalretoData
    {
        public DalretoData()
        {
        }
        public static String userDllVersion = "2.0";
        public static Dictionary<String,String> userGroupData = null;
    }
}
