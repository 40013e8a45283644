using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Backend;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using PriteTec;
using PriteTec.Helpers;
using PriteTec.Models;
using PriteTec.Properties;
using PriteTec.ViewModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PriteTec's start, sign-in and sync requests against the backend replacement. App, MainVM,
    /// LoginVM and FileUploaderVM cannot load under Mono (WPF fields), so the requests they make are
    /// driven here through RequestsOld and ApiCaller, in their order, and the uploads through
    /// NoteUploader as FileUploaderVM runs it.
    /// </summary>
    [Collection("Backend")]
    public class PriteTecTests : IDisposable
    {
        readonly Server server;
        readonly string userDomain;
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetec-" + Guid.NewGuid().ToString("N"));
        readonly LiteDbHelperNew db;

        public PriteTecTests()
        {
            server = TestBackend.Start("bob@example.com:pw", "tia@example.com:pw:tfa");
            userDomain = "http://127.0.0.1:" + server.Port;
            Settings.Default.UserDomain = userDomain;
            Helper.httpClient = new HttpClient();
            Helper.DecryptedApid = Helper.DecryptedUsid = "";
            Directory.CreateDirectory(dir);
            db = new LiteDbHelperNew(dir);
        }

        public void Dispose()
        {
            server.Stop();
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(dir), Path.GetFileName(dir) + "*"))
                File.Delete(f);
            Directory.Delete(dir, true);
        }

        // J1, J3, J9: sign in as LoginVM does, keep the keys encrypted as it does and decrypt them as
        // the start does; the start's session probe and the sync's calls (full UserDomain URLs) answer;
        // an invalid session then signs out: both keys cleared, MainVM told.
        [Fact]
        public void SignInProbeSyncAndInvalidSession()
        {
            var login = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "bob@example.com" }, { "password", "pw" } }, "", false);
            string usid = (string)login.GetJObject()["response"]["usid"];
            string apid = (string)login.GetJObject()["response"]["apid"];
            var firewall = new RequestsOld(userDomain + "/api/fetch_firewall_test/?apikey=" + usid, null, usid, false);
            Assert.Equal("bob@example.com", (string)firewall.GetJObject()["result"]["username"]);
            Settings.Default.USID = Helper.Encrypt(usid, Helper.encryptKey);
            Settings.Default.APID = Helper.Encrypt(apid, Helper.encryptKey);
            Helper.DecryptedUsid = Helper.Decrypt(Settings.Default.USID, Helper.encryptKey);
            Helper.DecryptedApid = Helper.Decrypt(Settings.Default.APID, Helper.encryptKey);
            Assert.Equal(usid, Helper.DecryptedUsid);

            Assert.Equal("AAPL", new ApiCaller().FetchExcelTickerLabels(new List<string> { "aapl" })["aapl"]);
            Assert.Contains("Research", new ApiCaller().GetAllNoteTypeForUser());
            Assert.Contains(new ApiCaller().FetchUserCompaniesTicker(), entity => entity.Ticker == "acme:pvt");

            bool told = false;
            Action onInvalidated = () => told = true;
            RequestsOld.SessionInvalidated += onInvalidated;
            Settings.Default.LoginStatus = true;
            Helper.DecryptedApid = "stale";
            try
            {
                Assert.Empty(new ApiCaller().FetchExcelTickerLabels(new List<string> { "aapl" }));
            }
            finally
            {
                RequestsOld.SessionInvalidated -= onInvalidated;
            }
            Assert.True(told);
            Assert.False(Settings.Default.LoginStatus);
            Assert.Equal("", Helper.DecryptedApid);
            Assert.Equal("", Helper.DecryptedUsid);
        }

        // J3 with a one-time code, as LoginVM asks: check_domain, login_1 (a refused password, then
        // the code's form id), login_2 (a wrong code refused, the right one gives the keys).
        [Fact]
        public void SignInStepsWithOneTimeCode()
        {
            Assert.False(new ApiCaller(null).GetAddinWorkspaces()["app"].isSso);
            var domain = new RequestsOld(OfficeConstants.checkDomainUrl, new Dictionary<string, string> { { "email", "tia@example.com" }, { "excel", "app" } }, "", false);
            Assert.Equal(server.Domain, (string)domain.GetJObject()["domain"]);
            var refused = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "tia@example.com" }, { "password", "no" } }, "", false);
            Assert.False((bool)refused.GetJObject()["response"]["status"]);

            var login1 = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "tia@example.com" }, { "password", "pw" } }, "", false);
            Assert.True((bool)login1.GetJObject()["response"]["tfa"]);
            string ff = (string)login1.GetJObject()["response"]["ff"];
            Func<string, RequestsOld> login2 = otp => new RequestsOld(userDomain + "/api/login_2/", new Dictionary<string, string> { { "email", "tia@example.com" }, { "otp", otp }, { "ff", ff } }, "", false);
            Assert.False((bool)login2(server.LastOtp == "000000" ? "111111" : "000000").GetJObject()["response"]["status"]);
            var response = login2(server.LastOtp).GetJObject()["response"];
            Assert.True((bool)response["status"]);
            Assert.Contains(server.Sessions, s => s.Usid == (string)response["usid"] && s.Apid == (string)response["apid"] && s.Email == "tia@example.com");
        }

        // J10, J5, J9, J6: a new tag; two files uploaded as new notes with their tickers, tags,
        // shares and category, found in the backend with their bytes; their tickers then listed
        // as used; a changed file goes up again as a new revision of the same note.
        [Fact]
        public void UploadsFilesAsNotesThenAChangedFileAsRevision()
        {
            SignIn();
            var tag = new ApiCaller(null).CategoryTags("q3", "", "");
            Assert.True(tag.IsSuccess);
            Assert.Contains(server.Tags, t => t.Id == tag.TagsInfo[0].Key && t.Name == "q3");

            var rows = new[] { "a.txt", "b.pdf" }.Select(name => Row(name, name + " bytes")).ToList();
            var status = new List<UploadLogInfo>();
            var all = new List<UploadLogInfo>();
            foreach (var row in NoteUploader.RowsToUpload(rows, status, false))
            {
                row.Ticker = "AAPL,MSFT";
                row.TagIds = tag.TagsInfo[0].Key + ",";
                row.ShareSettings = "@Analysts(Group),@ann";
                row.Category = "Research";
                Assert.True(new NoteUploader(db).Upload(row, NoteUploader.LogEntry(row, status, all)));
            }
            Assert.All(status, log => Assert.Equal("Completed", log.Progress));
            Assert.Equal(2, all.Count);
            foreach (var row in rows)
            {
                Server.Note note = null;
                Until(() => (note = server.Notes.Single(n => n.Id == row.ParentNoteId)).Kind == "Research");
                Assert.Equal(File.ReadAllBytes(row.FileSystemPath), server.Files.Single(f => f.S3Key == note.S3Key).Bytes);
                Assert.Equal(new[] { "aapl", "msft" }, note.Tickers);
                Assert.Equal(new[] { tag.TagsInfo[0].Key }, note.TagIds);
                Assert.Equal(new[] { "ann" }, note.Allowed);
                Assert.Equal(new[] { "Analysts" }, note.AllowedGroups);
            }
            Assert.Contains(new ApiCaller().GetAllUsedTags(), t => t.TokenLabel == "MSFT");
            // The note is created with the last share entry too (no trailing comma).
            var shared = new ApiCaller(new DataToSendVM { NoteShareSettings = "@ann" }).CreateNoteForAttachments(rows[1].FileSystemPath, "b", server.Files[1].Id, "b.pdf", "application/pdf");
            Assert.Equal(new[] { "ann" }, server.Notes.Single(n => n.Id == shared.NoteId).Allowed);

            var changed = rows[0];
            changed.IsSelectedForAutoUpload = true;
            Assert.Null(new NoteUploader(db).UploadRevision(changed));
            File.WriteAllText(changed.FileSystemPath, "a.txt changed");
            Assert.Equal("Completed", new NoteUploader(db).UploadRevision(changed).Progress);
            var revised = server.Notes.Single(n => n.Id == changed.ParentNoteId);
            Assert.Equal("a.txt changed", System.Text.Encoding.UTF8.GetString(server.Files.Single(f => f.S3Key == revised.S3Key).Bytes));
            Assert.Equal(3, server.Notes.Count);
            Assert.Equal(changed.S3Id, db.GetAllUploaderFileInfo(OfficeConstants.uploaderDbKey).Single(r => r.FileName == "a.txt").S3Id);
        }

        // An upload the server refuses (a stale session) is recorded as failed on the row, its
        // entry and in the database; the retry picks it and sends it on the same entry.
        [Fact]
        public void FailedUploadIsRecordedAndRetrySendsIt()
        {
            var row = Row("c.txt", "c");
            var status = new List<UploadLogInfo>();
            var all = new List<UploadLogInfo>();
            Helper.DecryptedUsid = "stale";
            Assert.False(new NoteUploader(db).Upload(row, NoteUploader.LogEntry(row, status, all)));
            Assert.Equal("Failed", status.Single().Progress);
            Assert.Equal("Failed", db.GetAllUploaderFileInfo(OfficeConstants.uploaderDbKey).Single().Progress);
            Assert.Empty(server.Files);

            SignIn();
            row.IsSelected = false;
            Assert.Empty(NoteUploader.RowsToUpload(new List<NoteToSendInfoBase> { row }, status, false));
            var retry = NoteUploader.RowsToUpload(new List<NoteToSendInfoBase> { row }, status, true).Single();
            Assert.True(new NoteUploader(db).Upload(retry, NoteUploader.LogEntry(retry, status, all)));
            Assert.Equal("Completed", all.Single().Progress);
            Assert.Equal(row.ParentNoteId, server.Notes.Single().Id);
        }

        // J14: a file picked for an existing note goes up as that note's attachment (save_attachment).
        [Fact]
        public void AddsFileToExistingNote()
        {
            SignIn();
            var parent = Row("p.txt", "p");
            Assert.True(new NoteUploader(db).Upload(parent, NoteUploader.LogEntry(parent, new List<UploadLogInfo>(), new List<UploadLogInfo>())));
            var row = Row("d.txt", "d");
            row.ParentNoteId = parent.ParentNoteId;
            row.IsAddAttachment = true;
            Assert.True(new NoteUploader(db).Upload(row, NoteUploader.LogEntry(row, new List<UploadLogInfo>(), new List<UploadLogInfo>())));
            var child = server.Notes.Single(n => n.Id == row.AttachmentNoteId);
            Assert.Equal(parent.ParentNoteId, child.ParentId);
            Assert.Equal("d", System.Text.Encoding.UTF8.GetString(server.Files.Single(f => f.S3Key == child.S3Key).Bytes));
        }

        // J15: errors are appended to the log file, which is emptied once past 10 KB.
        [Fact]
        public void ErrorLogAppendsAndEmptiesPast10KB()
        {
            string logPath = OfficeConstants.priteTecLogsDir;
            OfficeConstants.priteTecLogsDir = Path.Combine(dir, "DalretoErrorLog.txt");
            try
            {
                Helper.LogExceptionOnSystem("first", "detail");
                Assert.Contains("first" + Environment.NewLine + "detail", File.ReadAllText(OfficeConstants.priteTecLogsDir));
                File.AppendAllText(OfficeConstants.priteTecLogsDir, new string('x', 11 * 1024));
                Helper.LogExceptionOnSystem("second");
                string text = File.ReadAllText(OfficeConstants.priteTecLogsDir);
                Assert.DoesNotContain("first", text);
                Assert.Contains("second", text);
            }
            finally
            {
                OfficeConstants.priteTecLogsDir = logPath;
            }
        }

        void SignIn()
        {
            var login = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "bob@example.com" }, { "password", "pw" } }, "", false);
            Helper.DecryptedUsid = (string)login.GetJObject()["response"]["usid"];
            Helper.DecryptedApid = (string)login.GetJObject()["response"]["apid"];
        }

        // A row as the uploader's Add makes it, selected for upload.
        NoteToSendInfoBase Row(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return new NoteToSendInfoBase { FileName = name, FileSystemPath = path, CheckSum = new CheckSumHelper().GetHashSha256(path), AppKey = OfficeConstants.uploaderDbKey, IsSelected = true, Progress = "Queued" };
        }

        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 100; i++, System.Threading.Thread.Sleep(100))
                try { if (done()) return; } catch (InvalidOperationException) { }
            Assert.True(done());
        }
    }
}
