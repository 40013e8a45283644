/*
 * Process-wide constants for the add-ins. They cover the numeric application IDs that CommonHelper
 * maps to log files, user-facing message text, the extra characters a hashtag may contain, and
 * image file extensions. They also cover upload and update enums, per-application database keys,
 * service endpoints, and per-application log and data paths under the roaming application data
 * folder. Many members are static readonly, but several are plain public static fields that any
 * code can reassign at run time.
 */
using OfficeCommon.Models;
using System;

namespace OfficeCommon
{
    public class OfficeConstants
    {
        /// <summary>
        /// The int values serve as application IDs and database keys; None is 0, the value for an
        /// unset ID.
        /// </summary>
        public enum ApplicationIdEnum
        {
            Companion = 1,
            Excel = 2,
            Outlook = 3,
            Powerpoint = 4,
            Word = 5,
            OneNote = 6,
            None = 0,
        }
        public static readonly string tagSyncedMsg = "Tag Synced";
        public static readonly string excelUpdateDownloadMessage = "A new version of Dalreto Excel plugin is ready to download; Press \"Ok\" to download it now, or \"Cancel\" to be reminded next time you open Excel";
        public static readonly string outlookUpdateDownloadMessage = "A new version of Dalreto Outlook plugin is ready to download; Press \"Ok\" to download it now, or \"Cancel\" to be reminded next time you open Outlook";
        public static readonly string powerpointUpdateDownloadMessage = "A new version of Dalreto Powerpoint plugin is ready to download; Press \"Ok\" to download it now, or \"Cancel\" to be reminded next time you open MS Powerpoint";
        public static readonly string wordUpdateDownloadMessage = "A new version of Dalreto Word plugin is ready to download; Press \"Ok\" to download it now, or \"Cancel\" to be reminded next time you open MS Word";
        public static readonly string onenoteUpdateDownloadMessage = "A new version of Dalreto OneNote plugin is ready to download; Press \"Ok\" to download it now, or \"Cancel\" to be reminded next time you open OneNote";
        public static readonly string companionUpdateDownloadMessage = "A new version of Dalreto Companion is ready to download; Press \"Ok\" to download it now, or \"Cancel\" to be reminded next time you open Companion App";
        public static readonly string TagCreationMessageBoxTitle = "Create New Tag";
        public static readonly string EmptyHashTagMessage = "Tag cannot be empty!";
        public static readonly string HashTagCreationFailedMessage = "Tag couldn't be created!";

        public static readonly string ThesisTakeOverWarningMessage = "Are you sure you want to take over this note? \nYou can take over editing of this note or wait until they finish making changes";
        public static readonly string ThesisTakenOverMessage = "This Thesis has been taken over by you";
        public static readonly string ThesisUnselectedMessage = "Please select the thesis to which you want to add a block";

        /// <summary>
        /// CommonHelper.GetValidHashTagName keeps these characters and replaces everything else
        /// with '_'. ':', '#' and ',' are also the separators the tag conversion methods split on,
        /// so removing them here would turn those separators into underscores.
        /// </summary>
        public static char[] ValidHashtagCharacters = new char[] { '.', '~', ':', '_', '#', ',', '+', '-', '/' };
        public static string uncategorized = "(Uncategorized)";
        public static bool show_pvt_companies = true;

        public static int DefaultThesisPageSize = 10;
        public static int DefaultThesisPageIndex = 0;
        /// <summary>
        /// Every entry is lowercase with a leading dot.
        /// </summary>
        public static string[] AllImageExtensions = new string[] {
           ".jpg",".jpeg",".jpe",".jif",".jfif",".jfi",".jp2",".j2k",".jpf",".jpx",".jpm",
            ".mj2",".png",".gif",".webp",".tiff",".tif",".raw",".arw",".cr2",".nrw",
            ".k25",".ind",".indd",".indt",".bmp",".dib",".heif",".heic",".svg",".svgz",".ai",".eps"
        };
        /// <summary>
        /// No explicit values are given, so Completed is 0 and default(UploadStatus) reads as
        /// Completed.
        /// </summary>
        public enum UploadStatus
        {
            Completed,
            Uploading,
            Failed,
            NotSupported,
            Queued,
            NotStarted
        }
        public static readonly string customDocPropertyKey = "dalretonoteids";
        public static readonly string customDocPropertyKeyInternalId = "dalretointernalids";

        /// <summary>
        /// Numbering starts at 1, so 0 is not a named member.
        /// </summary>
        public enum UpdateMessageTypes
        {
            SyncingData = 1,
            DataSynced = 2,
            AlreadyUpdated = 3,
            UpdateNeeded = 4,
            ErrorOccured = 5,
            RestartExcel = 6,
            UpdateAvailable = 7,
            WaitMessage = 8
        }

        /// <summary>
        /// The member names, not the numbers, serve as keys in OfficeData.uploadTypeDict.
        /// </summary>
        public enum UploadType
        {
            Note = 1,
            ThesisBlock = 2,
            ThesisPublish = 3
        };

        /// <summary>
        /// Each key is the int of the matching application ID, e.g. excelDbKey is 2.
        /// </summary>
        public static readonly int uploaderDbKey = (int)ApplicationIdEnum.Companion;
        public static readonly int excelDbKey = (int)ApplicationIdEnum.Excel;
        public static readonly int outlookDbKey = (int)ApplicationIdEnum.Outlook;
        public static readonly int pptDbKey = (int)ApplicationIdEnum.Powerpoint;
        public static readonly int wordDbKey = (int)ApplicationIdEnum.Word;
        public static readonly int onenoteDbKey = (int)ApplicationIdEnum.OneNote;

        /// <summary>
        /// These are mutable static fields, so a reassignment changes the endpoint for the whole
        /// process.
        /// </summary>
        public static string apiEndPointDomain = "https://excelapp.dalreto.example/";
        public static string checkDomainUrl = "https://app.dalreto.example/api/check_domain/";

        // Shared Constants
        public static string dalretoExcelLogsDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/DalretoExcelAddIn/DalretoErrorLog.txt";
        /// <summary>
        /// Each path names a text file, not a folder, and CommonHelper.LogDirectory returns one per
        /// application ID. Nothing here creates the parent folder.
        /// </summary>
        public static string dalretoOutlookLogsDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/GalmeLix/DalretoErrorLog.txt";
        public static string dalretoPowerPointLogsDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/JalleDex/DalretoErrorLog.txt";
        public static string dalretoWordLogsDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/PririRex/DalretoErrorLog.txt";
        public static string priteTecLogsDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/PriteTec/DalretoErrorLog.txt";
        public static string dalretoOneNoteLogsDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/TaldaTro/DalretoErrorLog.txt";

        /// <summary>
        /// Folder paths use backslashes and no trailing separator, unlike the forward-slash log
        /// paths. The Outlook temporary folder sits inside the Outlook folder, and there is one
        /// database folder not split by application.
        /// </summary>
        public static string dalretoOutlookFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\GalmeLix";
        public static string dalretoOutlookTempFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\GalmeLix" + @"\sentemp";
        public static string dalretoPowerPointFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\JalleDex";
        public static string dalretoExcelFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\DalretoExcelAddIn";
        public static string dalretoWordFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\PririRex";
        public static string priteTecFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\PriteTec";
        public static string dalretoOneNoteFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\TaldaTro";
        public static string dalretoDatabaseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\DalretoDb";
    }
};
