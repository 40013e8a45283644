using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using Xunit;

namespace Tests
{
    public class CommonHelperTests
    {
        private static readonly List<Tag> Tags = new List<Tag>
        {
            new Tag { Id = "1", Name = "Oil", CategoryId = "10", ParentCategory = "Energy" },
            new Tag { Id = "2", Name = "Oil" },
            new Tag { Id = "3", Name = "Gas" },
        };

        [Fact]
        public void TagNamesAreCleanedOfInvalidCharacters()
        {
            var helper = new CommonHelper(0);
            Assert.Equal("q_a_ #x:y.z", helper.GetValidHashTagName("q&a! #x:y.z"));
            Assert.Null(helper.GetValidHashTagName(null));
        }

        [Fact]
        public void TagTextAndTagIdsConvertBothWays()
        {
            var helper = new CommonHelper(0);
            // A category tag only matches under its category; a plain name only matches an uncategorized tag.
            Assert.Equal("1,2,", helper.ConvertHashTagsToHashTagIds(Tags, "#Energy: Oil,#Oil,#Unknown,#Other: Gas"));
            Assert.Equal("#Energy: Oil,#Gas,", helper.ConvertHashTagIdsToHashTags(Tags, "1,3,99,"));
        }

        [Fact]
        public void UnixTimeIsShownAsLocalShortDateTime()
        {
            var local = new DateTime(2020, 1, 2, 3, 4, 0, DateTimeKind.Utc).ToLocalTime();
            var format = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
            Assert.Equal(local.ToString(format.ShortDatePattern) + " " + local.ToString(format.ShortTimePattern),
                CommonHelper.ConvertUnixTimeStampToShortDateTime(1577934240));
        }

        [Fact]
        public void RowImageIgnoresExtensionCase()
        {
            Assert.Equal("/OfficeCommon;component/Resources/pdf.png", new NoteToSendInfoBase { FileSystemPath = "REPORT.PDF" }.RowImage);
        }

        [Fact]
        public void DelegateCommandRunsTheActionItWasMadeWith()
        {
            object seen = "unset";
            new DelegateCommand(p => seen = p).Execute(null);
            Assert.Null(seen);
            int runs = 0;
            new DelegateCommand(() => runs++).Execute("ignored");
            Assert.Equal(1, runs);
        }
    }

    public class LiteDbHelperNewTests
    {
        [Fact]
        public void StoresUpdatesFindsAndDeletesUploaderRows()
        {
            string dir = Path.Combine(Path.GetTempPath(), "litedb-" + Guid.NewGuid().ToString("N"));
            try
            {
                var db = new LiteDbHelperNew(dir);
                var note = new NoteToSendInfoBase { FileName = "a.pdf", AppKey = 1, Progress = "Queued" };
                db.DbUpdateUploaderFileInfo(note);
                db.DbUpdateUploaderFileInfo(new NoteToSendInfoBase { FileName = "b.pdf", AppKey = 2 });
                note.Progress = "Completed";
                note.ParentNoteId = "n1";
                db.DbUpdateUploaderFileInfo(note);

                var rows = db.GetAllUploaderFileInfo(1);
                Assert.Single(rows);
                Assert.Equal("Completed", rows[0].Progress);
                Assert.Equal("n1", rows[0].ParentNoteId);
                Assert.Equal(2, db.GetAllUploaderFileInfo(1, allFiles: true).Count);

                db.DbDeleteFileEntryForUploader(note.NoteToSendInfoID);
                Assert.Empty(db.GetAllUploaderFileInfo(1));
            }
            finally
            {
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(dir), Path.GetFileName(dir) + "*"))
                    File.Delete(f);
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }
    }

    public class SingleGlobalInstanceTests
    {
        [Fact]
        public async Task SecondHolderWaitsThenGetsTheLock()
        {
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var holder = Task.Run(() =>
            {
                using (new SingleGlobalInstance(1000))
                {
                    held.Set();
                    release.Wait();
                }
            });
            held.Wait();
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Run(() => new SingleGlobalInstance(100)));
            var waiter = Task.Run(() => { using (new SingleGlobalInstance(5000)) { } });
            release.Set();
            await holder;
            Assert.Same(waiter, await Task.WhenAny(waiter, Task.Delay(5000)));
        }
    }
}
