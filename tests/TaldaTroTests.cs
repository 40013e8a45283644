using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Xml.Linq;
using Backend;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Models;
using TaldaTro;
using TaldaTro.Helpers;
using TaldaTro.Models;
using TaldaTro.VM;
using OneNote = Microsoft.Office.Interop.OneNote;
using Settings = TaldaTro.Properties.Settings;
using Xunit;

namespace Tests
{
    public class TaldaTroRibbonTests
    {
        // J3: each callback in the ribbon XML is a public AddIn method of the form Office calls
        // (one IRibbonControl / IRibbonUI argument, any further parameter optional), and the ids
        // that RibbonImage and ShowLoginForm switch on are in the XML. AddIn itself cannot load
        // under Mono (its fields are WPF windows), so its methods are read from the metadata.
        [Fact]
        public void RibbonCallbacksAreAddInMethodsOfTheFormOfficeCalls()
        {
            var forms = new Dictionary<string, string>
            {
                { "onLoad", "System.Void(Microsoft.Office.Core.IRibbonUI)" },
                { "getLabel", "System.String(Microsoft.Office.Core.IRibbonControl)" },
                { "getSupertip", "System.String(Microsoft.Office.Core.IRibbonControl)" },
                { "getImage", "System.Runtime.InteropServices.ComTypes.IStream(Microsoft.Office.Core.IRibbonControl)" },
                { "getEnabled", "System.Boolean(Microsoft.Office.Core.IRibbonControl)" },
                { "onAction", "System.Void(Microsoft.Office.Core.IRibbonControl)" }
            };
            XDocument ribbon = XDocument.Parse(TaldaTro.Properties.Resources.Ribbon);
            HashSet<string> methods = AddInMethods();
            var callbacks = ribbon.Descendants().SelectMany(e => e.Attributes()).Where(a => forms.ContainsKey(a.Name.LocalName)).ToList();
            Assert.Equal(18, callbacks.Select(a => a.Value).Distinct().Count());
            foreach (XAttribute callback in callbacks)
                Assert.Contains(callback.Value + forms[callback.Name.LocalName], methods);
            var ids = ribbon.Descendants().Select(e => (string)e.Attribute("id")).ToList();
            Assert.Subset(new HashSet<string>(ids), new HashSet<string> { "LoginButton", "SettingsMenu", "SendManuallyButton", "maintenenceButton", "SyncButton" });
        }

        static HashSet<string> AddInMethods()
        {
            var methods = new HashSet<string>();
            using (var pe = new PEReader(File.OpenRead(typeof(RequestsOld).Assembly.Location)))
            {
                MetadataReader md = pe.GetMetadataReader();
                TypeDefinition addIn = md.TypeDefinitions.Select(md.GetTypeDefinition).Single(t => md.GetString(t.Namespace) == "TaldaTro" && md.GetString(t.Name) == "AddIn");
                foreach (MethodDefinition method in addIn.GetMethods().Select(md.GetMethodDefinition))
                {
                    MethodSignature<string> signature = method.DecodeSignature(new TypeNames(md), null);
                    bool restOptional = method.GetParameters().Select(md.GetParameter).Where(p => p.SequenceNumber > 1).All(p => (p.Attributes & ParameterAttributes.Optional) != 0);
                    if ((method.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public && signature.ParameterTypes.Length > 0 && restOptional)
                        methods.Add(md.GetString(method.Name) + signature.ReturnType + "(" + signature.ParameterTypes[0] + ")");
                }
            }
            return methods;
        }

        class TypeNames : ISignatureTypeProvider<string, object>
        {
            readonly MetadataReader md;
            public TypeNames(MetadataReader md) { this.md = md; }
            public string GetPrimitiveType(PrimitiveTypeCode typeCode) => "System." + typeCode;
            public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => md.GetString(md.GetTypeDefinition(handle).Namespace) + "." + md.GetString(md.GetTypeDefinition(handle).Name);
            public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => md.GetString(md.GetTypeReference(handle).Namespace) + "." + md.GetString(md.GetTypeReference(handle).Name);
            public string GetTypeFromSpecification(MetadataReader reader, object genericContext, TypeSpecificationHandle handle, byte rawTypeKind) => "?";
            public string GetSZArrayType(string elementType) => elementType + "[]";
            public string GetArrayType(string elementType, ArrayShape shape) => elementType + "[,]";
            public string GetByReferenceType(string elementType) => elementType + "&";
            public string GetPointerType(string elementType) => elementType + "*";
            public string GetPinnedType(string elementType) => elementType;
            public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) => unmodifiedType;
            public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) => genericType + "<" + string.Join(",", typeArguments) + ">";
            public string GetGenericMethodParameter(object genericContext, int index) => "!!" + index;
            public string GetGenericTypeParameter(object genericContext, int index) => "!" + index;
            public string GetFunctionPointerType(MethodSignature<string> signature) => "fn";
        }
    }

    // The jobs' WPF-free code (RequestsOld, ApiCaller, Helper, the send view models' steps) against
    // the backend replacement. Helper and SendToDalretoVM are loaded first in every test: under Mono
    // neither can load once something has tried to load AddIn (Helper.ribbon and the view model's
    // ribbon are of that type; InvalidSessionLogsOut makes RequestsOld try).
    public class TaldaTroJobTests
    {
        static readonly Server server = TestBackend.Start("user@example.com:password:tfa", "plain@example.com:password");
        static readonly string userDomain = "http://127.0.0.1:" + server.Port;

        public TaldaTroJobTests()
        {
            Helper.httpClient = new HttpClient();
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SendToDalretoVM).TypeHandle);
            OfficeConstants.apiEndPointDomain = userDomain + "/";
            OfficeConstants.checkDomainUrl = userDomain + "/api/check_domain/";
            Settings.Default.user_domain = userDomain;
            OfficeConstants.dalretoOneNoteFilesDir = Path.Combine(Path.GetTempPath(), "TaldaTroTests");
        }

        static RequestsOld Post(string url, Dictionary<string, string> fields, string apiKey = "") => new RequestsOld(url, fields, apiKey, false, false);

        // What NewLoginWindow does after the workspace: login_1, and the keys handleLogin keeps.
        static void SignIn()
        {
            JObject response = (JObject)Post(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "plain@example.com" }, { "password", "password" } }).GetJObject()["response"];
            Helper.DecryptedUsid = (string)response["usid"];
            Helper.DecryptedApid = (string)response["apid"];
        }

        // J4: workspace, check_domain, login_1 (asks for a code), login_2 with the code,
        // fetch_firewall_test with the new usid; the keys are stored encrypted and read back.
        [Fact]
        public void LoginRequestsSignInWithTheOneTimeCode()
        {
            Assert.False(new ApiCaller(null).GetAddinWorkspaces()["app"].isSso);
            var domain = Post(OfficeConstants.checkDomainUrl, new Dictionary<string, string> { { "email", "user@example.com" }, { "excel", "app" } });
            Assert.Equal(server.Domain, (string)domain.GetJObject()["domain"]);

            var wrong = Post(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "user@example.com" }, { "password", "nope" } });
            Assert.False((bool)wrong.GetJObject()["response"]["status"]);
            var login1 = Post(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "user@example.com" }, { "password", "password" } });
            Assert.True((bool)login1.GetJObject()["response"]["tfa"]);
            string ff = (string)login1.GetJObject()["response"]["ff"];
            var badCode = Post(userDomain + "/api/login_2/", new Dictionary<string, string> { { "email", "user@example.com" }, { "otp", "000000" }, { "ff", ff } });
            Assert.False((bool)badCode.GetJObject()["response"]["status"]);
            var login2 = Post(userDomain + "/api/login_2/", new Dictionary<string, string> { { "email", "user@example.com" }, { "otp", server.LastOtp }, { "ff", ff } });
            JObject data = login2.GetJObject();
            Assert.True((bool)data["response"]["status"]);
            string usid = (string)data["response"]["usid"];

            var firewall = Post(userDomain + "/api/fetch_firewall_test/?apikey=" + usid, null, usid);
            Assert.Equal("user@example.com", (string)firewall.GetJObject()["result"]["username"]);
            Assert.NotNull(firewall.GetJObject()["result"]["user_group_with_fullname"].ToObject<Dictionary<string, string>>());
            string stored = Helper.Encrypt(usid, Helper.encryptKey);
            Assert.NotEqual(usid, stored);
            Assert.Equal(usid, Helper.Decrypt(stored, Helper.encryptKey));
        }

        // J9: the lists the start-up sync reads (note types, private companies, used tickers).
        [Fact]
        public void SyncFetchesNoteTypesCompaniesAndUsedTickers()
        {
            SignIn();
            server.Notes.Add(new Server.Note { Id = "900", Title = "Q3", User = "plain@example.com", Tickers = { "msft" } });
            var api = new ApiCaller();
            Assert.Equal(server.NoteKinds, api.GetAllNoteTypeForUser());
            Assert.Equal("acme:pvt", Assert.Single(api.FetchUserCompaniesTicker()).Ticker);
            Assert.Contains(api.GetAllUsedTags(), t => t.TickerId == "msft" && t.TokenLabel == "MSFT");
        }

        // J10: tags are created in a category on the backend; an empty name is refused.
        [Fact]
        public void CreateTagAddsTagsToTheCategory()
        {
            SignIn();
            CategoryTagsResponse created = new ApiCaller().CategoryTags("Oil, Gas", "Energy", "");
            Assert.True(created.IsSuccess);
            Assert.Equal(new[] { "Oil", "Gas" }, created.TagsInfo.Select(t => t.Value));
            Assert.Equal("Energy", created.ParentCategory);
            Assert.Contains(server.Tags, t => t.Name == "Gas" && t.ParentCategory == "Energy");
            Assert.False(new ApiCaller().CategoryTags(" ", "", "").IsSuccess);
        }

        // J2/J11: fetch_onenote_meta tells whether this version (2.0) is the newest.
        [Fact]
        public void UpdateMetaTellsWhetherANewerVersionExists()
        {
            DalretoOneNoteMeta meta = Helper.FetchOneNoteMeta();
            Assert.True(meta.IsNewestVersion);
            server.LatestVersions["onenote"] = "2.1";
            try
            {
                meta = Helper.FetchOneNoteMeta();
                Assert.False(meta.IsNewestVersion);
                Assert.Equal("2.1", meta.OneNoteVersion);
                Assert.Equal(server.UpdateMessage, meta.UpdateMessage);
            }
            finally { server.LatestVersions["onenote"] = "2.0"; }
        }

        // A reply with invalid_session logs the add-in out: flag and key cleared and saved.
        [Fact]
        public void InvalidSessionLogsOut()
        {
            Settings.Default.login_status = true;
            Settings.Default.apid = "stored";
            Helper.DecryptedApid = "stale";
            var request = new RequestsOld(userDomain + "/api/get_all_tags/", null, "stale", false);
            Assert.True(request.invalidSession);
            Assert.False(Settings.Default.login_status);
            Assert.Equal("", Settings.Default.apid);
            Assert.Equal("", Helper.DecryptedApid);
        }

        // The failures the callers check: an error status sets webException, no server sets
        // noInternet; the meta and workspace lookups then give null / nothing.
        [Fact]
        public void FailedRequestsSetTheFlagsTheCallersCheck()
        {
            var missing = new RequestsOld(userDomain + "/api/no_such_view/", null, "", false);
            Assert.True(missing.webException);
            Assert.Null(missing.GetJObject());
            OfficeConstants.apiEndPointDomain = "http://127.0.0.1:1/";
            try
            {
                var down = new RequestsOld(OfficeConstants.apiEndPointDomain + "api/login_2/", null, "", false);
                Assert.True(down.noInternet);
                Assert.False(down.webException || down.isTimeOut);
                Assert.Null(Helper.FetchOneNoteMeta());
                Assert.Empty(new ApiCaller().GetAddinWorkspaces());
            }
            finally { OfficeConstants.apiEndPointDomain = userDomain + "/"; }
        }

        const string One = "http://schemas.microsoft.com/office/onenote/2013/onenote";

        // The OneNote stand-in holding a section whose pages are given as (id, name, selected, page XML inside one:Page).
        static OneNote.Application OneNoteSection(params string[][] pages)
        {
            var app = new OneNote.Application();
            app.Windows.CurrentWindow.CurrentSectionId = "{S}";
            app.Hierarchy["{S}"] = "<one:Section xmlns:one='" + One + "' ID='{S}' name='Calls'>" + string.Concat(pages.Select(p =>
                "<one:Page ID='" + p[0] + "' name='" + p[1] + "'" + (p[2] == "all" ? " selected='all'" : "") + "/>")) + "</one:Section>";
            foreach (var p in pages)
                app.PageContent[p[0]] = "<one:Page xmlns:one='" + One + "' ID='" + p[0] + "'>" + p[3] + "</one:Page>";
            return app;
        }

        // J5/J7: the two selected pages of the section are exported (PDF, inserted file under its name) and sent as
        // two notes with their files, tickers, tags, shares and category; a page sent again gives its note (409).
        [Fact]
        public void SelectedPagesAreSentAsNotesWithTheirFilesAndInput()
        {
            SignIn();
            string cached = Path.Combine(Path.GetTempPath(), "TaldaTroTests-cache.bin");
            File.WriteAllText(cached, "slide bytes");
            string p1 = "{P1-" + Guid.NewGuid() + "}", p3 = "{P3-" + Guid.NewGuid() + "}";
            var app = OneNoteSection(
                new[] { p1, "Q3 call", "all", "<one:Outline><one:OEChildren><one:OE><one:InsertedFile pathCache='" + cached + "' preferredName='slides.pptx'/></one:OE></one:OEChildren></one:Outline>" },
                new[] { "{P2}", "Not selected", "", "" },
                new[] { p3, "Site visit", "all", "" });

            List<NoteToSendInfoBase> pages = SendToDalretoVM.ExportSelectedPages(app);
            Assert.Equal(new[] { "Q3 call", "Site visit" }, pages.Select(p => p.FileName));
            Assert.Equal("slide bytes", File.ReadAllText(Path.Combine(pages[0].FileAppDataPath, "slides.pptx")));
            foreach (var page in pages)
            {
                File.WriteAllText(page.FileSystemPath, "%PDF " + page.FileName); // what OneNote's Publish writes
                SendToDalretoVM.FillNote(page, "AAPL,", "#Energy: Oil,", "7,", "@Analysts(Group)", "Research", 1);
                Assert.True(SendToDalretoVM.UploadNote(page, null));
            }

            Server.Note q3 = server.Notes.Single(n => n.Ref == p1), visit = server.Notes.Single(n => n.Ref == p3);
            Assert.Equal(new[] { "Q3 call", "Site visit" }, new[] { q3.Title, visit.Title });
            Assert.Equal("%PDF Q3 call", Encoding.UTF8.GetString(server.Files.Single(f => f.Id == q3.FileId).Bytes));
            Assert.Equal("slides.pptx", server.Files.Single(f => f.Id == Assert.Single(q3.Attachments)).FileName);
            Assert.Empty(visit.Attachments);
            Assert.Equal(new[] { "aapl" }, visit.Tickers);
            Assert.Equal(new[] { "7" }, visit.TagIds);
            Assert.Equal(new[] { "Analysts" }, visit.AllowedGroups);
            Assert.Equal("Research", visit.Kind);

            string id = pages[0].ParentNoteId;
            Assert.Equal(q3.Id, id);
            Assert.True(SendToDalretoVM.UploadNote(pages[0], null));
            Assert.Equal(id, pages[0].ParentNoteId);
            Assert.Single(server.Notes, n => n.Ref == p1);
        }

        // J6: a note that fails while offline (Helper.noInternet, as the connection check leaves it; the PDF is not
        // written yet) is queued once for resending and listed once for Retry; sent later, it leaves both lists and
        // its folder is deleted.
        [Fact]
        public void ANoteFailingOfflineIsQueuedAndResent()
        {
            SignIn();
            string pageId = "{P-" + Guid.NewGuid() + "}";
            NoteToSendInfoBase note = Assert.Single(SendToDalretoVM.ExportSelectedPages(OneNoteSection(new[] { pageId, "Offline page", "all", "" })));
            SendToDalretoVM.FillNote(note, "MSFT,", "", "", "", OfficeConstants.uncategorized, 2);
            var failed = new List<NoteToSendInfoBase>();
            var offline = new List<NoteToSendInfoBase>();
            Helper.noInternet = true;
            for (int i = 0; i < 2; i++)
                SendToDalretoVM.SetResult(note, SendToDalretoVM.UploadNote(note, null), failed, offline);
            Assert.Same(note, Assert.Single(offline));
            Assert.Same(note, Assert.Single(failed));
            Assert.Equal("Failed", note.Progress);
            Assert.Equal("NoInternet", note.FailureReason);

            File.WriteAllText(note.FileSystemPath, "%PDF");
            SendToDalretoVM.SetResult(note, SendToDalretoVM.UploadNote(note, null), failed, offline);
            Assert.Equal("Completed", note.Progress);
            Assert.Empty(offline);
            Assert.Empty(failed);
            Assert.False(Directory.Exists(note.FileAppDataPath));
            Assert.Equal(new[] { "msft" }, server.Notes.Single(n => n.Ref == pageId).Tickers);
        }

        // B.3: as the user types, each box offers the items matching the entry being typed, less those chosen
        // before it (the ticker box asks the backend); a chosen item replaces the typed entry.
        [Fact]
        public void SuggestionListsFilterAsTheUserTypes()
        {
            SignIn();
            var data = new DataToSendVM(new List<string> { "#Energy: Oil", "#Energy: Gas", "#Macro" }, new List<string> { "@jdoe, John Doe", "@Analysts(Group), Analysts" }, null);
            data.NoteTags = "#ener";
            Assert.Equal(new[] { "#Energy: Oil", "#Energy: Gas" }, data.TagResults);
            data.NoteTags = "#Energy: Oil,ENER";
            Assert.Equal(new[] { "#Energy: Gas" }, data.TagResults);
            data.NoteTags = "#Energy: Oil,";
            Assert.Empty(data.TagResults);
            data.NoteShareSettings = "@jdoe,a";
            Assert.Equal(new[] { "@Analysts(Group), Analysts" }, data.ShareResults);
            Assert.Equal("@jdoe,@Analysts(Group),", DataToSendVM.Choose(data.NoteShareSettings, data.ShareResults[0]));

            data.NoteTickers = "MSFT,a";
            Assert.True(System.Threading.SpinWait.SpinUntil(() => data.TickerResults != null, 5000));
            Assert.Contains("AAPL,Apple Inc.", data.TickerResults);
            Assert.DoesNotContain(data.TickerResults, t => t.StartsWith("MSFT,"));
        }
    }
}
