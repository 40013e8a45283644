using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Xml.Linq;
using Backend;
using GalmeLix;
using GalmeLix.Misc;
using GalmeLix.Properties;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GalmeLix (Outlook add-in) jobs through its own WPF-free classes (ApiCaller, RequestsOld, Helper)
    /// against the backend replacement. The ribbon, windows and view models cannot load under Mono.
    /// </summary>
    [Collection("Backend")]
    public class GalmeLixTests : IDisposable
    {
        readonly Server server;
        readonly string userDomain;

        public GalmeLixTests()
        {
            server = TestBackend.Start("ann@example.com:secret:tfa", "bob@example.com:pw");
            userDomain = "http://127.0.0.1:" + server.Port;
            Settings.Default.user_domain = userDomain;
            Settings.Default.login_status = false;
            Helper.httpClient = new HttpClient();
            Helper.DecryptedApid = Helper.DecryptedUsid = "";
        }

        public void Dispose() => server.Stop();

        /// <summary>Signs in as LoginWindow does for a user without a one-time code and keeps the keys as handleLogin does.</summary>
        void SignIn(string email = "bob@example.com", string password = "pw")
        {
            var login = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", email }, { "password", password } }, "", false);
            Helper.DecryptedUsid = (string)login.GetJObject()["response"]["usid"];
            Helper.DecryptedApid = (string)login.GetJObject()["response"]["apid"];
            Settings.Default.username = email;
        }

        // J1: workspaces, check_domain, login_1 asking for a code, login_2 with the code the backend issued,
        // fetch_firewall_test with the new key; the tokens survive Encrypt/Decrypt as handleLogin stores them.
        [Fact]
        public void LoginWithOneTimeCode()
        {
            Assert.False(new ApiCaller(null).GetAddinWorkspaces()["app"].isSso);

            var domain = new RequestsOld(OfficeConstants.checkDomainUrl, new Dictionary<string, string> { { "email", "ann@example.com" }, { "excel", "app" } }, "", false);
            Assert.Equal(server.Domain, (string)domain.GetJObject()["domain"]);

            var login1 = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "ann@example.com" }, { "password", "secret" } }, "", false);
            Assert.True((bool)login1.GetJObject()["response"]["tfa"]);
            string ff = (string)login1.GetJObject()["response"]["ff"];

            var wrongCode = new RequestsOld(userDomain + "/api/login_2/", new Dictionary<string, string> { { "email", "ann@example.com" }, { "otp", "000000" }, { "ff", ff } }, "", false);
            Assert.False((bool)wrongCode.GetJObject()["response"]["status"]);
            Assert.False(string.IsNullOrEmpty((string)wrongCode.GetJObject()["response"]["msg"]));

            var login2 = new RequestsOld(userDomain + "/api/login_2/", new Dictionary<string, string> { { "email", "ann@example.com" }, { "otp", server.LastOtp }, { "ff", ff } }, "", false);
            Assert.True((bool)login2.GetJObject()["response"]["status"]);
            string usid = (string)login2.GetJObject()["response"]["usid"];

            var firewall = new RequestsOld(userDomain + "/api/fetch_firewall_test/?apikey=" + usid, null, usid, false);
            Assert.Equal("ann@example.com", (string)firewall.GetJObject()["result"]["username"]);
            Assert.NotNull(firewall.GetJObject()["result"]["other_flags"]);
            Assert.Equal(usid, Helper.Decrypt(Helper.Encrypt(usid, Helper.encryptKey), Helper.encryptKey));
            Assert.Equal("", Helper.Decrypt("not base64", Helper.encryptKey));
        }

        // RequestsOld's failure flags, which LoginWindow turns into its messages, and the invalid-session
        // reply, which signs the user out.
        [Fact]
        public void RequestFailuresSetTheirFlags()
        {
            var missing = new RequestsOld(userDomain + "/api/no_such_view/", null, "", false);
            Assert.True(missing.webException);
            Assert.Null(missing.GetJObject());

            server.Stop();
            var offline = new RequestsOld(userDomain + "/api/login_1/", null, "", false);
            Assert.True(offline.noInternet);

            Settings.Default.login_status = true;
            Settings.Default.apid = "stored";
            Helper.DecryptedApid = "stale-key";
            var restarted = new Server(server.Port, new string[0]);
            restarted.Start();
            try
            {
                var expired = new RequestsOld(userDomain + "/api/get_all_tags/", null, "stale-key", false);
                Assert.True(expired.invalidSession);
            }
            finally { restarted.Stop(); }
            Assert.False(Settings.Default.login_status);
            Assert.Equal("", Settings.Default.apid);
            Assert.Equal("", Helper.DecryptedApid);
        }

        // J9: fetch_outlook_meta by view name (outlook_version in the query) against the latest version.
        [Fact]
        public void UpdateMetaTellsWhetherANewerVersionExists()
        {
            Assert.True(Helper.FetchOutlookMeta().IsNewestVersion);

            server.LatestVersions["outlook"] = "2.1";
            server.UpdateMessage = "New ribbon.";
            var meta = Helper.FetchOutlookMeta();
            Assert.False(meta.IsNewestVersion);
            Assert.Equal("2.1", meta.OutlookVersion);
            Assert.Equal("New ribbon.", meta.UpdateMessage);
        }

        // J10 and J7: the lists the ribbon syncs and the settings window's ticker search.
        [Fact]
        public void SyncListsAndSearchEntities()
        {
            SignIn();
            server.Notes.Add(new Server.Note { Id = "1", Title = "Q3", User = "bob@example.com", Tickers = { "msft" } });
            var api = new ApiCaller();

            Assert.Equal(server.NoteKinds, api.GetAllNoteTypeForUser());
            Assert.Equal("acme:pvt", api.FetchUserCompaniesTicker().Single().Ticker);
            Assert.Equal("MSFT", api.GetAllUsedTags().Single().TokenLabel);
            Assert.Equal(new[] { "aapl" }, api.SearchEntities("apple").Select(t => t.TickerId));
        }

        // J11: tags created through category_tags come back with their ids; without a session nothing is made.
        [Fact]
        public void CreateTags()
        {
            Assert.False(new ApiCaller().CategoryTags("deals", "", "").IsSuccess);

            SignIn();
            var response = new ApiCaller().CategoryTags("deals, ideas", "", "");
            Assert.True(response.IsSuccess);
            Assert.Equal(new[] { "deals", "ideas" }, response.TagsInfo.Select(t => t.Value));
            Assert.Equal(new[] { "deals", "ideas" }, server.Tags.Select(t => t.Name));
        }

        // J4: thesis group, users to publish to, then the worker's order: upload the file, add it (refused
        // until the thesis is locked), lock, add, create the block, publish.
        [Fact]
        public void ThesisBlockAndPublish()
        {
            SignIn();
            var thesis = server.AddThesis("Cloud thesis", "bob@example.com", "Summary");
            var api = new ApiCaller();
            Assert.Equal("Analysts", Helper.GetThesisGroup());
            Assert.Equal(new[] { "ann", "bob" }, api.FetchAllUsers().allUsers.Select(u => u.UserName));

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(file, "attachment");
            var upload = api.CreateFileID(file);
            File.Delete(file);
            Assert.True(upload.IsSuccess);
            Assert.Equal("text/plain", upload.ContentType);
            var attachments = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "file_id", upload.FileId }, { "content_type", upload.ContentType }, { "filename", upload.FileName }, { "s3_id", upload.S3Id }, { "note_id", thesis.NoteId } } };

            var refused = api.ThesisEntityPost("add_attachments", thesis.Id, null, null, null, attachments);
            Assert.Equal("0", refused["result"]["status"].ToString());
            Assert.Equal("Published", refused["result"]["res"]["state"].ToString());
            Assert.Equal("1", api.ThesisEntityPost("lock", thesis.Id)["result"]["status"].ToString());
            Assert.Equal("1", api.ThesisEntityPost("add_attachments", thesis.Id, null, null, null, attachments)["result"]["status"].ToString());
            Assert.Equal("1", api.ThesisEntityPost("create_note_section_at_position", null, thesis.Tabs[0].Id, "Mail subject", "<p>body</p>")["result"]["status"].ToString());

            var published = api.ThesisEntityPublish(thesis.Id, "Please read", "true", new List<string> { "ann@example.com" });
            Assert.Equal("true", published["response"]["status"].ToString().ToLower());
            Assert.Equal(new[] { "Mail subject", "<p>body</p>" }, thesis.Tabs[0].Sections.Single());
            Assert.Equal(upload.FileId, (string)thesis.Attachments.Single()["file_id"]);
            Assert.Equal("Please read", thesis.LastPublish["comment"]);
            Assert.Equal("", thesis.LockedBy);
        }

        // J4 error path: a thesis locked by someone else answers status 0 with locked_by; the takeover lock wins.
        [Fact]
        public void ThesisLockedByOtherUserIsTakenOverOnlyWithForceLock()
        {
            SignIn();
            var thesis = server.AddThesis("Cloud thesis", "ann@example.com", "Summary");
            thesis.LockedBy = "ann@example.com";
            var api = new ApiCaller();

            var locked = api.ThesisEntityPost("lock", thesis.Id);
            Assert.Equal("0", locked["result"]["status"].ToString());
            Assert.Equal("ann@example.com", locked["result"]["res"]["locked_by"].ToString());
            Assert.Equal("1", api.ThesisEntityPost("lock", thesis.Id, null, null, null, null, "true")["result"]["status"].ToString());
            Assert.Equal("bob@example.com", thesis.LockedBy);
        }

        // J0: each callback in the ribbon XML is a public OutlookRibbon method of the form Office calls (one
        // IRibbonControl argument, IRibbonUI for onLoad, any further one optional), on the control ids the
        // ribbon code switches on. OutlookRibbon cannot load under Mono, so its methods are read from metadata.
        [Fact]
        public void RibbonCallbacksAreOutlookRibbonMethodsOfTheFormOfficeCalls()
        {
            var forms = new Dictionary<string, string>
            {
                { "onLoad", "Void(Microsoft.Office.Core.IRibbonUI)" },
                { "getLabel", "String(Microsoft.Office.Core.IRibbonControl)" },
                { "getSupertip", "String(Microsoft.Office.Core.IRibbonControl)" },
                { "getImage", "System.Drawing.Bitmap(Microsoft.Office.Core.IRibbonControl)" },
                { "getEnabled", "Boolean(Microsoft.Office.Core.IRibbonControl)" },
                { "getVisible", "Boolean(Microsoft.Office.Core.IRibbonControl)" },
                { "onAction", "Void(Microsoft.Office.Core.IRibbonControl)" }
            };
            Assembly addIn = typeof(RequestsOld).Assembly;
            XDocument ribbon;
            using (var xml = addIn.GetManifestResourceStream("GalmeLix.OutlookRibbon.xml"))
                ribbon = XDocument.Load(xml);
            var callbacks = ribbon.Descendants().SelectMany(e => e.Attributes()).Where(a => forms.ContainsKey(a.Name.LocalName)).ToList();
            Assert.Equal(19, callbacks.Select(a => a.Value).Distinct().Count());
            var ids = ribbon.Descendants().Select(e => (string)e.Attribute("id")).ToList();
            Assert.Empty(new[] { "LoginButton", "uploadButton", "SendManuallyButton", "SendThesisButton", "AutoSendButton", "SyncButton", "maintenenceButton", "SettingsMenu", "setProxyButton" }.Except(ids));

            var methods = new HashSet<string>();
            using (var pe = new PEReader(File.OpenRead(addIn.Location)))
            {
                MetadataReader md = pe.GetMetadataReader();
                TypeDefinition type = md.TypeDefinitions.Select(md.GetTypeDefinition).Single(t => md.GetString(t.Name) == "OutlookRibbon");
                foreach (MethodDefinition method in type.GetMethods().Select(md.GetMethodDefinition))
                {
                    if ((method.Attributes & MethodAttributes.Public) != MethodAttributes.Public)
                        continue;
                    bool restOptional = method.GetParameters().Select(md.GetParameter).Where(p => p.SequenceNumber > 1).All(p => (p.Attributes & ParameterAttributes.Optional) != 0);
                    MethodSignature<string> signature = method.DecodeSignature(new TypeNames(md), null);
                    if (restOptional)
                        methods.Add(md.GetString(method.Name) + signature.ReturnType + "(" + signature.ParameterTypes.FirstOrDefault() + ")");
                }
            }
            foreach (XAttribute callback in callbacks)
                Assert.Contains(callback.Value + forms[callback.Name.LocalName], methods);
        }

        class TypeNames : ISignatureTypeProvider<string, object>
        {
            readonly MetadataReader md;
            public TypeNames(MetadataReader md) { this.md = md; }
            public string GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode.ToString();
            public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => md.GetString(md.GetTypeDefinition(handle).Namespace) + "." + md.GetString(md.GetTypeDefinition(handle).Name);
            public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => md.GetString(md.GetTypeReference(handle).Namespace) + "." + md.GetString(md.GetTypeReference(handle).Name);
            public string GetTypeFromSpecification(MetadataReader reader, object genericContext, TypeSpecificationHandle handle, byte rawTypeKind) => "?";
            public string GetSZArrayType(string elementType) => elementType + "[]";
            public string GetArrayType(string elementType, ArrayShape shape) => elementType + "[,]";
            public string GetByReferenceType(string elementType) => elementType + "&";
            public string GetPointerType(string elementType) => elementType + "*";
            public string GetPinnedType(string elementType) => elementType;
            public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) => unmodifiedType;
            public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) => genericType;
            public string GetGenericMethodParameter(object genericContext, int index) => "!!" + index;
            public string GetGenericTypeParameter(object genericContext, int index) => "!" + index;
            public string GetFunctionPointerType(MethodSignature<string> signature) => "fn";
        }
    }
}
