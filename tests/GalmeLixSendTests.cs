using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Backend;
using GalmeLix;
using GalmeLix.Models;
using GalmeLix.Properties;
using GalmeLix.VM;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GalmeLix's send flow (J2, J3, J6): the WPF-free steps of SendToDalretoVM's worker (DataToSendVM builds the note,
    /// NoteToSendInfo uploads it and records the result), run as the worker runs them after the
    /// ribbon has turned the mail's .msg copy into an .eml, against the backend replacement.
    /// </summary>
    [Collection("Backend")]
    public class GalmeLixSendTests : IDisposable
    {
        readonly Server server;
        readonly string tempDir = Path.Combine(Path.GetTempPath(), "galmelix-" + Guid.NewGuid().ToString("N"));

        public GalmeLixSendTests()
        {
            server = TestBackend.Start("bob@example.com:pw");
            Settings.Default.user_domain = "http://127.0.0.1:" + server.Port;
            Settings.Default.login_status = false;
            Helper.httpClient = new HttpClient();
            Helper.noInternet = false;
            Directory.CreateDirectory(tempDir);
            OfficeConstants.dalretoOutlookTempFilesDir = tempDir;
            var login = new RequestsOld(Settings.Default.user_domain + "/api/login_1/", new Dictionary<string, string> { { "email", "bob@example.com" }, { "password", "pw" } }, "", false);
            Helper.DecryptedUsid = (string)login.GetJObject()["response"]["usid"];
            Helper.DecryptedApid = (string)login.GetJObject()["response"]["apid"];
        }

        public void Dispose()
        {
            Helper.noInternet = false;
            server.Stop();
            Directory.Delete(tempDir, true);
        }

        /// <summary>A mail with two attachments as the ribbon hands it on: the reopened .msg copy and the .eml beside it.</summary>
        DataToSendVM Mail(out string eml)
        {
            string msg = Path.Combine(tempDir, Guid.NewGuid() + "Q3 results.msg");
            eml = Path.ChangeExtension(msg, ".eml");
            File.WriteAllText(eml, "From: ann@example.com\r\nTo: bob@example.com\r\nSubject: Q3 results\r\nDate: Fri, 01 Mar 2024 09:30:00 +0000\r\n" +
                "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/html\r\n\r\n<p>Numbers</p>\r\n" +
                "--b\r\nContent-Type: text/plain; name=\"notes.txt\"\r\nContent-Disposition: attachment; filename=\"notes.txt\"\r\n\r\nmargin up\r\n" +
                "--b\r\nContent-Type: text/csv; name=\"q3.csv\"\r\nContent-Disposition: attachment; filename=\"q3.csv\"\r\n\r\nrevenue,12\r\n--b--\r\n");
            var mail = new MailItem { Subject = "Q3 results", HTMLBody = "<p>Numbers</p>" };
            foreach (var file in new[] { new[] { "notes.txt", "margin up" }, new[] { "q3.csv", "revenue,12" } })
            {
                var attachment = new Attachment { FileName = file[0], DisplayName = file[0], Content = Encoding.UTF8.GetBytes(file[1]) };
                attachment.PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x3712001E"] = "";
                mail.Attachments.Add(attachment);
            }
            var wrapper = new MailItemWrapper { MailItem = mail, MailItemEntryId = "entry-1", MailFileDiskLocation = msg, MailDateUtcISO = "2024-03-01T09:30:00" };
            return new DataToSendVM() { Mail = wrapper, NoteTitle = "Q3 results", NoteTickers = "AAPL,MSFT,", NoteShareSettings = "@ann,@Analysts(Group),", KeepAttachments = true, UseEmailDate = true };
        }

        // J3/J2: the .eml becomes the note's file, the two kept attachments its attachments, with the title, tickers,
        // tag ids and shares; the e-mail date only when asked. Success clears the copies.
        [Fact]
        public void MailWithTwoAttachmentsBecomesOneNote()
        {
            var data = Mail(out string eml);
            byte[] emlBytes = File.ReadAllBytes(eml);
            data.UseEmailDate = false;
            Assert.Null(data.CreateNoteToSend("11,12,").MailDateUtcISO);
            data.UseEmailDate = true;
            var noteToSend = data.CreateNoteToSend("11,12,");
            Assert.Equal(2, noteToSend.AttachmentDetails.Count);

            Assert.True(noteToSend.UploadNote());
            noteToSend.RecordUploadResult(true, new List<NoteToSendInfo>(), new List<NoteToSendInfoBase>());

            var note = server.Notes.Single();
            Assert.True(SpinWait.SpinUntil(() => note.Updated > note.Created, 5000), "the ticker/tag/share update ran");
            Assert.Equal(noteToSend.MailItemWrapperId, note.Ref);
            Assert.Equal("Q3 results", note.Title);
            Assert.Equal(emlBytes, server.Files.Single(f => f.Id == note.FileId).Bytes);
            Assert.Equal(new[] { "margin up", "revenue,12" }, note.Attachments.Select(id => Encoding.UTF8.GetString(server.Files.Single(f => f.Id == id).Bytes)));
            Assert.Equal(new[] { "aapl", "msft" }, note.Tickers);
            Assert.Equal(new[] { "11", "12" }, note.TagIds);
            Assert.Equal(new[] { "ann" }, note.Allowed);
            Assert.Equal(new[] { "Analysts" }, note.AllowedGroups);
            Assert.Equal(new DateTimeOffset(2024, 3, 1, 9, 30, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), note.Created);
            Assert.Equal("Completed", noteToSend.Progress);
            Assert.False(File.Exists(eml));
            Assert.DoesNotContain(noteToSend.AttachmentDetails, a => File.Exists(a[0]));
        }

        // J6: a failure while offline is listed once as failed and saved for SendFailedItems; resent once the
        // connection is back, it leaves both lists. A second resend finds the note made by the first.
        [Fact]
        public void OfflineFailureLandsInTheOfflineQueue()
        {
            var data = Mail(out string eml);
            var note = data.CreateNoteToSend("");
            var failed = new List<NoteToSendInfo>();
            var saved = new List<NoteToSendInfoBase>();
            // The mail copy was not converted yet, and the connection probe (an outside host, not called here) said offline.
            File.Move(eml, eml + ".later");
            Helper.noInternet = true;
            note.RecordUploadResult(note.UploadNote(), failed, saved);
            note.RecordUploadResult(false, failed, saved);

            Assert.Equal("Failed", note.Progress);
            Assert.Equal("NoInternet", note.FailureReason);
            Assert.Same(note, failed.Single());
            Assert.Equal(new[] { note.MailItemWrapperId, "entry-1", "Q3 results", "AAPL,MSFT,", "@ann,@Analysts(Group)," },
                new[] { saved.Single().MailItemWrapperId, saved.Single().OriginalMailEntryId, saved.Single().Title, saved.Single().Tickers, saved.Single().ShareSettings });
            Assert.Empty(server.Notes);

            File.Move(eml + ".later", eml);
            Helper.noInternet = false;
            note.RecordUploadResult(note.UploadNote(), failed, saved);
            Assert.Equal("Completed", note.Progress);
            Assert.Empty(failed);
            Assert.Empty(saved);
            var created = server.Notes.Single();
            Assert.Equal(note.MailItemWrapperId, created.Ref);
            Assert.True(SpinWait.SpinUntil(() => created.Updated > created.Created, 5000), "the ticker/tag/share update ran");
            // A resend of a note the backend already has (same ref) finds that note instead of failing.
            File.WriteAllText(eml, "again");
            Assert.True(note.UploadNote());
            Assert.Same(created, server.Notes.Single());
            Assert.True(SpinWait.SpinUntil(() => created.Updated > created.Created, 5000));
        }

        // J6: the clean-up timer's pass deletes the temp copies older than a day and keeps newer ones.
        [Fact]
        public void ClearTempNotesDeletesCopiesOlderThanADay()
        {
            string old = Path.Combine(tempDir, "old.msg"), recent = Path.Combine(tempDir, "recent.msg");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            // Mono takes a file's creation time from its oldest time stamp, Windows from its own.
            File.SetCreationTime(old, DateTime.Now.AddDays(-2));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
            Helper.ClearTempNotes();
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(old), 5000));
            Assert.True(File.Exists(recent));
        }
    }
}
