/*
 * Shared helpers for the Office add-ins. They convert between Unix seconds and DateTime, read
 * files, log errors, probe connectivity, and turn comma-separated hashtag text into tag IDs and
 * back against a list of Tag objects. An instance is built with a numeric application ID, and that
 * ID picks the log file that LogExceptionOnSystem appends to. The instance-based tag methods log
 * their own failures through it, while the static helpers need no instance. Most methods swallow
 * exceptions and return an empty string, the input or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using OfficeCommon.Models;
using System.IO;
using System.Threading;

namespace OfficeCommon
{
    public class CommonHelper
    {
        private static readonly object lockObject = new object();

        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// One static lock is shared by every instance, so appends from different application IDs
        /// in one process are serialized.
        /// </summary>
        private static readonly ReaderWriterLock locker = new ReaderWriterLock();

       /// <summary>
       /// This field is static, so each constructed CommonHelper overwrites it for the whole
       /// process; it stays None until the first construction.
       /// </summary>
       public static OfficeConstants.ApplicationIdEnum ApplicationType = OfficeConstants.ApplicationIdEnum.None;
       public int ApplicationId;
        public string LogDirectory
        {
            get
            {
                // Maps the numeric ID onto the enum values in OfficeConstants, e.g. 2 gives the
                // Excel log path; 0 or any undefined ID gives an empty path, and logging then
                // fails quietly inside LogExceptionOnSystem's catch.
                if (ApplicationId == (int)OfficeConstants.ApplicationIdEnum.Companion)
                    return OfficeConstants.priteTecLogsDir;
                if (ApplicationId == (int)OfficeConstants.ApplicationIdEnum.Excel)
                    return OfficeConstants.dalretoExcelLogsDir;
                if (ApplicationId == (int)OfficeConstants.ApplicationIdEnum.Outlook)
                    return OfficeConstants.dalretoOutlookLogsDir;
                if (ApplicationId == (int)OfficeConstants.ApplicationIdEnum.Powerpoint)
                    return OfficeConstants.dalretoPowerPointLogsDir;
                if (ApplicationId == (int)OfficeConstants.ApplicationIdEnum.Word)
                    return OfficeConstants.dalretoWordLogsDir;
                if (ApplicationId == (int)OfficeConstants.ApplicationIdEnum.OneNote)
                    return OfficeConstants.dalretoOneNoteLogsDir;
                return "";
            }
        }
        public CommonHelper(int applicationId)
        {
            ApplicationId = applicationId;
            // Enum.TryParse accepts the numeric string, so any int parses, even one with no named
            // member; the result goes into the static field shared by all instances.
            Enum.TryParse<OfficeConstants.ApplicationIdEnum>(applicationId.ToString(), out ApplicationType);
        }
        /// <summary>
        /// Get text between string
        /// </summary>
        [Obsolete]
        public static string GetFirstStringBetweenChars(string input, string startChar, string endChar)
        {
            try
            {
                // If startChar is absent, IndexOf gives -1 and the slice starts at
                // startChar.Length - 1; an endChar that is absent or lies before the start makes
                // Substring throw, and the input comes back unchanged. Example: "[abc]" with "["
                // and "]" gives startIndex 1 and endIndex 4, so the result is "abc".
                int startIndex = input.IndexOf(startChar) + startChar.Length;
                int endIndex = input.IndexOf(endChar);
                var word = input.Substring(startIndex, endIndex - startIndex);
                return word;
            }
            catch
            {
                return input;
            }
        }
        /// <summary>
        /// Get Datetime From Epoch Timestamp
        /// </summary>
        public static DateTime GetDateTimeFromEpochTimestamp(long unixTime)
        {
            // Returns a UTC-kind value: 86400 gives midnight one day after the epoch, and negative
            // values go back before it.
            return epoch.AddSeconds(unixTime);
        }


        /// <summary>
        /// Current Unix epoch time
        /// </summary>
        public static int GetCurrentUnixTimeStamp(DateTime? datetime = null)
        {
            // The int cast truncates fractional seconds. The given value's Kind is ignored, so a
            // local time is counted as though it were UTC; with no argument the current UTC time
            // is used.
            if(datetime != null)
                return (int)(datetime.Value.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            else
                return (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

        }
        /// <summary>
        /// Reads file from the file path
        /// </summary>
        public static string ReadFileUsingFilestream(string filePath)
        {
            string text = "";
            try
            {
                // Read sharing lets other processes keep the file open for reading, but a process
                // holding it open for writing makes this open fail. Disposing the reader also
                // closes this stream, and any failure, such as a missing file, leaves the result
                // empty.
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                using (StreamReader sr = new StreamReader(fs))
                {
                    text = sr.ReadToEnd();
                }
            }
            catch
            {

            }
            return text;
        }
        public string GetValidHashTagName(string hashtag)
        {

            try
            {
                // Null or empty input is returned as is.
                if (string.IsNullOrEmpty(hashtag)) return hashtag;

                var arr = hashtag.ToCharArray();
                // Each disallowed character is replaced everywhere in the string at once while the
                // loop walks the original copy. Whitespace, letters, digits and
                // OfficeConstants.ValidHashtagCharacters are kept, so "a&b c" becomes "a_b c".
                foreach (var c in arr)
                {
                    if (char.IsWhiteSpace(c) || char.IsLetterOrDigit(c) || OfficeConstants.ValidHashtagCharacters.Contains(c))
                    {
                        continue;
                    }
                    else
                    {
                        hashtag = hashtag.Replace(c, '_');
                    }
                }
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }
            return hashtag;
        }
        /// <summary>
        /// Log Data in the error file in form of string
        /// </summary>
        public void LogExceptionOnSystem(string messageArg, params object[] args)
        {
            try
            {
                var message = messageArg;
                // Each extra argument is appended on its own line through ToString(); a null
                // element throws, and the whole message is dropped by the outer catch.
                if (args != null && args.Any())
                {
                    foreach (var e in args)
                        message = message + Environment.NewLine + e.ToString();
                }
                // Integer division means the file is emptied only once it reaches 11 KB: 11264
                // bytes gives 11, which passes the check, while 11263 gives 10 and does not.
                if (File.Exists(LogDirectory) && (new FileInfo(LogDirectory).Length / 1024) > 10)
                {
                    File.WriteAllText(LogDirectory, string.Empty);
                    File.WriteAllText(LogDirectory, string.Empty);
                }
                // Each entry is a blank line, the local timestamp, the message and a trailing
                // newline.
                message = Environment.NewLine + DateTime.Now.ToString() + Environment.NewLine + message;
                try
                {
                    // Waits for the lock with no practical limit; the finally block releases it
                    // even if the append throws.
                    locker.AcquireWriterLock(int.MaxValue);
                    File.AppendAllText(LogDirectory, message + Environment.NewLine);
                }
                finally
                {
                    locker.ReleaseWriterLock();
                }
            }
            catch
            {

            }

        }
        
        /// <summary>
        /// Check Internet Connection
        /// </summary>
        public static bool CheckInternetConnection()
        {
            try
            {
                // Only a successful open of the response stream counts as connected, and any
                // exception, such as a timeout or a DNS failure, reports no connection. The call
                // blocks the calling thread until the request completes.
                using (var client = new WebClient())
                {
                    using (client.OpenRead("https://google.com/generate_204"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// This is the inverse of GetTagFromTagId's output format, returning the matching tag's Id
        /// as text.
        /// </summary>
        public static string GetTagIdFromTagDetails(List<Tag> TagsDetails, string tag)
        {
            string Tag;
            string Category;
            Tag resultTag = null;
            // Leading '#' characters are removed and the rest is split on ':'. "#Sector: Tech"
            // yields category "Sector" and tag "Tech" (only the tag part is left-trimmed), matched
            // on Name and ParentCategory, while "#Tech" must match a tag with no parent category.
            // Parts after a second ':' are ignored, and a null tag throws to the caller.
            List<string> splittedTagString = tag.TrimStart(new char[] { '#' }).Split(new char[] { ':' }).ToList();
            if (splittedTagString.Count > 1)
            {
                Category = splittedTagString[0];
                Tag = splittedTagString[1].TrimStart();
                if (!string.IsNullOrEmpty(Tag))
                {
                    resultTag = TagsDetails.FirstOrDefault(n => n.Name == Tag && n.ParentCategory == Category);
                }
                else
                {
                    resultTag = null;
                }
            }
            else
            {
                Tag = splittedTagString[0];
                if (!string.IsNullOrEmpty(Tag))
                {
                    resultTag = TagsDetails.FirstOrDefault(n => n.Name == Tag && string.IsNullOrEmpty(n.ParentCategory));
                }
                else
                {
                    resultTag = null;
                }
            }
            // The result is null when nothing matches or the tag part is empty; otherwise it is
            // the first match's Id.
            if (resultTag != null)
            {
                return resultTag.Id.ToString();
            }
            else
            {
                return null;
            }

        }
        /// <summary>
        /// Splits on the first character of separator only but rejoins with the whole separator, so
        /// separator must not be empty; e.g. " a , b " becomes "a,b".
        /// </summary>
        public static string TrimIndividualStrings(string InputString, string separator = ",", Char charToTrim = ' ')
        {
            if (string.IsNullOrEmpty(InputString))
                return InputString;
            List<string> SplittedStrings = new List<string>();
            foreach (var splittedString in (InputString.Split(separator[0]).ToList()))
            {
                SplittedStrings.Add(splittedString.Trim(charToTrim));
            }
            return String.Join(separator, SplittedStrings);
        }
        /// <summary>
        /// Get Tag From Tag ID
        /// </summary>
        public string GetTagFromTagId(List<Tag> TagsDetail, string tagId)
        {
            try
            {
                if (string.IsNullOrEmpty(tagId))
                    return null;

                // Tags whose CategoryId is set are rendered as "#ParentCategory: Name", the form
                // GetTagIdFromTagDetails parses back; the others are rendered as "#Name". An empty
                // id, no match or an empty name gives null.
                var resultTag = TagsDetail.FirstOrDefault(n => n.Id == tagId);
                if (resultTag != null && !string.IsNullOrEmpty(resultTag.Name))
                    return string.IsNullOrEmpty(resultTag.CategoryId) ? "#" + resultTag.Name : "#" + resultTag.ParentCategory + ": " + resultTag.Name;
                return null;
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
                return null;
            }
        }
        /// <summary>
        /// Convert Hash Tags To Hash Tag IDs
        /// </summary>
        public string ConvertHashTagsToHashTagIds(List<Tag> TagsDetail, string NoteTags)
        {
            var hashTagIds = "";
            try
            {
                // Entries are not trimmed, so in "#a, #b" the second entry keeps a space before
                // '#' and will not match; TrimIndividualStrings can normalise the list first.
                if (!string.IsNullOrEmpty(NoteTags))
                {
                    var hashtags = NoteTags.Split(',');
                    foreach (var hashTag in hashtags)
                    {
                        string hashTagId = null;
                        try
                        {
                            // A failing lookup is logged and skipped, so one bad entry does not
                            // stop the rest.
                            hashTagId = GetTagIdFromTagDetails(TagsDetail, hashTag);
                        }
                        catch (Exception e)
                        {
                            LogExceptionOnSystem(e.ToString());
                        }
                        // Each matched ID is followed by a comma, so a result looks like "12,34,";
                        // an empty result means nothing matched.
                        if (!string.IsNullOrEmpty(hashTagId))
                            hashTagIds = hashTagIds + hashTagId + ",";
                    }
                }
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }
            return hashTagIds;
        }
        /// <summary>
        /// Convert Hash Tag IDs To Hash Tags
        /// </summary>
        public string ConvertHashTagIdsToHashTags(List<Tag> TagsDetail, string TagIds)
        {
            var hashTags = "";
            try
            {
                // A null TagIds throws here, and the catch returns an empty string. The empty
                // entry after a trailing comma, as produced by ConvertHashTagsToHashTagIds, maps
                // to null and is skipped.
                var hashtags = TagIds.Split(',');
                foreach (var hashTagId in hashtags)
                {
                    var hashTag = GetTagFromTagId(TagsDetail, hashTagId);
                    if (!string.IsNullOrEmpty(hashTag))
                        hashTags = hashTags + hashTag + ",";
                }
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }
            return hashTags;
        }
        /// <summary>
        /// Convert UnixTime Stamp To Short DateTime
        /// </summary>
        public static string ConvertUnixTimeStampToShortDateTime(double unixTimeStamp)
        {
            var dateTime = "";
            try
            {
                // ToLocalTime treats this Unspecified-kind epoch as UTC, so the result is in the
                // machine's time zone. It is formatted with the current culture's short date and
                // short time patterns, and an out-of-range stamp throws and leaves the empty
                // string.
                DateTime dsDateTime = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
                dsDateTime = dsDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
                dateTime = dsDateTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern) + " " + dsDateTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
            }
            catch
            {

            }
            return dateTime;
        }
    }
    /// <summary>
    /// Has no members, so constructing it has no effect.
    /// </summary>
    public class GetRequest
    {
        public GetRequest()
        {

        }

    }
};
