using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Backend;
using JalleDex;
using JalleDex.Misc;
using JalleDex.Properties;
using JalleDex.VM;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using OfficeCommon;
using OfficeCommon.Models;
using Xunit;

namespace Tests
{
    /// <summary>
    /// JalleDex's send flow (J4, J5): SendToDalretoVM's WPF-free steps, the existing notes of a deck and the
    /// upload of one item, against the backend replacement.
    /// </summary>
    [Collection("Backend")]
    public class JalleDexSendTests : IDisposable
    {
        readonly Server server;
        readonly string dir = Path.Combine(Path.GetTempPath(), "jalledex-" + Guid.NewGuid().ToString("N"));
        readonly List<NoteToSendInfoBase> offline = new List<NoteToSendInfoBase>();
        readonly List<string> queue = new List<string>();

        public JalleDexSendTests()
        {
            server = TestBackend.Start("bob@example.com:pw");
            server.Tags.Add(new Server.Tag { Id = "7", Name = "deal" });
            Settings.Default.user_domain = "http://127.0.0.1:" + server.Port;
            Helper.httpClient = new HttpClient();
            Helper.noInternet = false;
            var login = new RequestsOld(Settings.Default.user_domain + "/api/login_1/", new Dictionary<string, string> { { "email", "bob@example.com" }, { "password", "pw" } }, "", false);
            Helper.DecryptedUsid = (string)login.GetJObject()["response"]["usid"];
            Helper.DecryptedApid = (string)login.GetJObject()["response"]["apid"];
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Helper.noInternet = false;
            server.Stop();
            Directory.Delete(dir, true);
        }

        /// <summary>The deck's copy and its item as OnSendClick builds them from the send window.</summary>
        NoteToSendInfoBase Item(string content, string noteIdToUpdate = null)
        {
            string copy = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pptx");
            File.WriteAllText(copy, content);
            var item = new NoteToSendInfoBase
            {
                FileName = "deck.pptx", FileSystemPath = Path.Combine(dir, "deck.pptx"), FileAppDataPath = copy, AttachmentNoteName = "Q3 deck",
                Ticker = "AAPL,MSFT,", TagIds = "7,", ShareSettings = "@ann,@Analysts(Group),", Category = "Research", NoteIdToUpdate = noteIdToUpdate
            };
            queue.Add(copy);
            return item;
        }

        static void Eventually(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }

        // J4: the deck becomes a new note with its tickers, tag, shares and kind; the note id saved in the deck
        // lists it as an existing note (an id it can't read is left out); sent again for that note, the note's
        // attachment becomes the new upload.
        [Fact]
        public void DeckBecomesANoteAndThenUpdatesItsAttachment()
        {
            NoteToSendInfoBase item = Item("first deck");
            Assert.True(SendToDalretoVM.SendItem(item, offline, queue));
            Server.Note note = server.Notes.Single();
            // Tickers, tags, kind and shares are added on the thread pool, users last.
            Eventually(() => note.Allowed.Count > 0);
            Assert.Equal(new object[] { "Q3 deck", "first deck", "aapl,msft", "7", "ann", "Analysts", "Research" },
                new object[] { note.Title, System.Text.Encoding.UTF8.GetString(server.Files.Single(f => f.Id == note.FileId).Bytes), string.Join(",", note.Tickers),
                    note.TagIds.Single(), note.Allowed.Single(), note.AllowedGroups.Single(), note.Kind });
            Assert.Equal(new object[] { note.Id, "Completed", false }, new object[] { item.AttachmentNoteId, item.Progress, File.Exists(item.FileAppDataPath) });
            Assert.Empty(queue);

            Globals.ThisAddIn = new ThisAddIn { Application = new Application { ActivePresentation = new Presentation { Name = "deck.pptx", Path = dir } } };
            new CustomPropertyHandler().SaveCustomProperty(OfficeConstants.customDocPropertyKey, JsonConvert.SerializeObject(new Dictionary<string, int> { { note.Id, 1700000000 }, { "999", 1700000000 } }));
            Attachment existing = SendToDalretoVM.GetExistingNotes().Single();
            Assert.Equal(new object[] { note.Id, note.Id, "Q3 deck", "AAPL, MSFT", CommonHelper.ConvertUnixTimeStampToShortDateTime(1700000000) },
                new object[] { existing.AttNoteId, existing.ParentNoteId, existing.ParentNoteTitle, existing.ParentTickers, existing.LastUpdated });

            NoteToSendInfoBase again = Item("second deck", existing.AttNoteId);
            again.Category = "Model";
            Assert.True(SendToDalretoVM.SendItem(again, offline, queue));
            Eventually(() => note.Kind == "Model");
            Assert.Equal("second deck", System.Text.Encoding.UTF8.GetString(server.Files.Single(f => f.S3Key == note.S3Key).Bytes));
            Assert.Single(server.Notes);
        }

        // J5: a failure while offline marks the item failed and queues it once, keeping its copy; saved and read
        // back as InternetFailedNotes.txt holds it, it is resent once online and leaves the queue.
        [Fact]
        public void OfflineFailureIsQueuedAndResent()
        {
            NoteToSendInfoBase item = Item("deck");
            File.Move(item.FileAppDataPath, item.FileAppDataPath + ".later");
            // The connection probe (an outside host, not called here) said offline.
            Helper.noInternet = true;
            Assert.False(SendToDalretoVM.SendItem(item, offline, queue));
            Assert.False(SendToDalretoVM.SendItem(item, offline, queue));
            Assert.Equal(new object[] { "Failed", "NoInternet", item }, new object[] { item.Progress, item.FailureReason, offline.Single() });
            Assert.Empty(queue);
            Assert.Empty(server.Notes);

            string saved = JsonConvert.SerializeObject(new NoteToSendInfoBaseWrapper { SavedNoteInfoList = offline });
            List<NoteToSendInfoBase> loaded = JsonConvert.DeserializeObject<NoteToSendInfoBaseWrapper>(saved).SavedNoteInfoList;
            File.Move(item.FileAppDataPath + ".later", item.FileAppDataPath);
            Helper.noInternet = false;
            Assert.True(SendToDalretoVM.SendItem(loaded[0], loaded, queue));
            Assert.Empty(loaded);
            Assert.Equal("Q3 deck", server.Notes.Single().Title);
            Eventually(() => server.Notes.Single().Allowed.Count > 0);
        }
    }
}
