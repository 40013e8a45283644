/*
 * Holds static values shared across the add-in: the version string that request URLs carry, and a
 * group dictionary that starts out null.
 */
using System.Collections.Generic;

namespace JalleDex
{
    public class DalretoData
    {
        public DalretoData()
        {


        }
        public static string userDllVersion = "2.0";
        public static Dictionary<string, string> userGroupData = null;

    }
}
