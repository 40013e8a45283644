/*
 * Keeps upload records (NoteToSendInfoBase) in the "filechecksums" collection of a LiteDB file,
 * matched by NoteToSendInfoID. Each public method first creates a SingleGlobalInstance with
 * 300000, then opens its own LiteDatabase, and releases both when it finishes, so no connection is
 * held between calls. Records are written by an insert-or-update on the id, read back by AppKey or
 * all at once, and removed by id.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;
using OfficeCommon.Models;

namespace OfficeCommon.Misc
{
    public class LiteDbHelperNew
    {
        readonly string DbPath;

        public LiteDbHelperNew(string dbPath)
        {
            if (!Directory.Exists(dbPath))
                Directory.CreateDirectory(dbPath);
            // Only the folder comes from the caller; the file name is fixed. The folder is created
            // here if missing, and the file is opened separately in each method.
            DbPath = dbPath + "\\DalretoDb.db";

        }

        #region uploader
        public void DbUpdateUploaderFileInfo(NoteToSendInfoBase noteToSendInfo)
        {
            using (var GetGlobalDbConnection = new SingleGlobalInstance(300000))
            {
                using (var d = new LiteDatabase(DbPath))
                {
                    var filechecksums = d.GetCollection<NoteToSendInfoBase>("filechecksums");
                    // When several records share the id, only the one FindOne returns is updated.
                    var idx = filechecksums.FindOne(x => x.NoteToSendInfoID == noteToSendInfo.NoteToSendInfoID);
                    if (idx != null)
                    {
                        // The fields below are copied, so a revision after a restart still
                        // finds its note; any other field on the stored record keeps its old value.
                        idx.FileName = noteToSendInfo.FileName;
                        idx.FileSystemPath = noteToSendInfo.FileSystemPath;
                        idx.CheckSum = noteToSendInfo.CheckSum;
                        idx.TimeStamp = noteToSendInfo.TimeStamp;
                        idx.LastUploadDateTime = noteToSendInfo.LastUploadDateTime;
                        idx.Progress = noteToSendInfo.Progress;
                        idx.AppKey = noteToSendInfo.AppKey;
                        idx.AttachmentNoteName = noteToSendInfo.AttachmentNoteName;
                        idx.Ticker = noteToSendInfo.Ticker;
                        idx.TagIds = noteToSendInfo.TagIds;
                        idx.ShareSettings = noteToSendInfo.ShareSettings;
                        idx.Category = noteToSendInfo.Category;
                        idx.S3Id = noteToSendInfo.S3Id;
                        idx.ParentNoteId = noteToSendInfo.ParentNoteId;
                        idx.AttachmentNoteId = noteToSendInfo.AttachmentNoteId;
                        idx.IsAddAttachment = noteToSendInfo.IsAddAttachment;
                        idx.IsSelectedForAutoUpload = noteToSendInfo.IsSelectedForAutoUpload;
                        idx.Tags = noteToSendInfo.Tags;
                        // Writes back the stored object, not the argument, after the fields above
                        // have been copied onto it.
                        filechecksums.Update(idx);
                    }
                    else
                    {
                        // With no record for this id, the argument itself is inserted as a new
                        // document.
                        filechecksums.Insert(noteToSendInfo);
                    }
                }

            }
           
        }

        public List<NoteToSendInfoBase> GetAllUploaderFileInfo(int appTypeKey, bool allFiles = false)
        {
            using (var GetGlobalDbConnection = new SingleGlobalInstance(300000))
            {
                // ToList reads the results before the database is disposed, so the returned list
                // can be used afterwards. With no matches it is empty.
                List<NoteToSendInfoBase> queryResults = new List<NoteToSendInfoBase>();
                using (var d = new LiteDatabase(DbPath))
                {
                    var filechecksums = d.GetCollection<NoteToSendInfoBase>("filechecksums");
                    // When allFiles is true, appTypeKey is ignored and every record is returned;
                    // otherwise only records whose AppKey equals it are returned.
                    if (allFiles)
                        queryResults = filechecksums.FindAll().ToList();
                    else
                        queryResults = filechecksums.Find(x => x.AppKey == appTypeKey).ToList();
                }

                return queryResults;
            }
              
        }

        public void DbDeleteFileEntryForUploader(string noteToSendInfoId1)
        {
            using (var GetGlobalDbConnection = new SingleGlobalInstance(300000))
            {
                using (var d = new LiteDatabase(DbPath))
                {
                    var filechecksums = d.GetCollection<NoteToSendInfoBase>("filechecksums");
                    // FindOne only checks that a match exists. DeleteMany then removes every
                    // record with this id, duplicates included, and an unknown id changes nothing.
                    var idx = filechecksums.FindOne(x => x.NoteToSendInfoID == noteToSendInfoId1);
                    if (idx != null)
                    {
                        filechecksums.DeleteMany(x => x.NoteToSendInfoID == noteToSendInfoId1);
                    }
                }
            }
            
        }
        #endregion
    }
}
