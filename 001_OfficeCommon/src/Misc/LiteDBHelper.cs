/*
 * Ensures the given folder exists and stores the database path as that folder joined to the name
 * with a backslash.
 */
using OfficeCommon.Models;
using System.IO;

namespace OfficeCommon.Misc
{
    public class LiteDBHelper
    {
        public string DbPath;

        public LiteDBHelper(string dbPath, string dbName)
        {
            if (!Directory.Exists(dbPath))
                Directory.CreateDirectory(dbPath);

            DbPath = dbPath + "\\" + dbName;
        }
    }
}
