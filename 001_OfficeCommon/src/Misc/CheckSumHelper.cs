/*
 * Computes a file's SHA-256 hash as a lowercase hex string. One SHA256 instance is created with
 * the helper and reused for each call.
 */
using System.IO;
using System.Security.Cryptography;

namespace OfficeCommon.Misc
{
    public class CheckSumHelper
    {
        private readonly SHA256 Sha256;
        public CheckSumHelper()
        {
            Sha256 = SHA256.Create();
        }

        public string GetHashSha256(string filename)
        {
            string hash = string.Empty;
            try
            {
                // FileShare.ReadWrite lets the file be opened even while other processes have it
                // open for reading or writing.
                using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var resultbytes = Sha256.ComputeHash(stream);
                    hash = BytesToString(resultbytes);
                }
                return hash;
            }
            catch
            {
                return hash;
            }
        }
        private string BytesToString(byte[] bytes)
        {
            string result = "";
            // 0x0A becomes "0a", so the 32-byte digest gives 64 characters.
            foreach (byte b in bytes) result += b.ToString("x2");
            return result;
        }
    }
}
