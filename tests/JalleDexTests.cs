using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;
using System.Xml.Linq;
using Backend;
using JalleDex;
using JalleDex.Misc;
using JalleDex.Models;
using JalleDex.Properties;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using OfficeCommon;
using OfficeCommon.Models;
using Xunit;

namespace Tests
{
    public class JalleDexRibbonTests
    {
        // J1: each callback in the ribbon XML (the embedded resource GetCustomUI reads) is a public
        // PowerPointRibbon method of the form Office calls: one IRibbonControl (IRibbonUI for onLoad)
        // argument, any further one optional. PowerPointRibbon cannot load under Mono (WPF fields),
        // so its methods are read from the metadata.
        [Fact]
        public void RibbonCallbacksArePowerPointRibbonMethodsOfTheFormOfficeCalls()
        {
            var forms = new Dictionary<string, string>
            {
                { "onLoad", "Void(Microsoft.Office.Core.IRibbonUI)" },
                { "getLabel", "String(Microsoft.Office.Core.IRibbonControl)" },
                { "getSupertip", "String(Microsoft.Office.Core.IRibbonControl)" },
                { "getImage", "System.Drawing.Bitmap(Microsoft.Office.Core.IRibbonControl)" },
                { "getEnabled", "Boolean(Microsoft.Office.Core.IRibbonControl)" },
                { "onAction", "Void(Microsoft.Office.Core.IRibbonControl)" }
            };
            Assembly addIn = typeof(RequestsOld).Assembly;
            XDocument ribbon;
            using (var xml = addIn.GetManifestResourceStream("JalleDex.PowerPointRibbon.xml"))
                ribbon = XDocument.Load(xml);
            var callbacks = ribbon.Descendants().SelectMany(e => e.Attributes()).Where(a => forms.ContainsKey(a.Name.LocalName)).ToList();
            Assert.Equal(14, callbacks.Select(a => a.Value).Distinct().Count());

            var methods = new HashSet<string>();
            using (var pe = new PEReader(File.OpenRead(addIn.Location)))
            {
                MetadataReader md = pe.GetMetadataReader();
                TypeDefinition type = md.TypeDefinitions.Select(md.GetTypeDefinition).Single(t => md.GetString(t.Name) == "PowerPointRibbon");
                foreach (MethodDefinition method in type.GetMethods().Select(md.GetMethodDefinition))
                {
                    string name = md.GetString(method.Name);
                    if (!callbacks.Any(a => a.Value == name) || (method.Attributes & MethodAttributes.Public) != MethodAttributes.Public)
                        continue;
                    MethodSignature<string> signature = method.DecodeSignature(new TypeNames(md), null);
                    bool restOptional = method.GetParameters().Select(md.GetParameter).Where(p => p.SequenceNumber > 1).All(p => (p.Attributes & ParameterAttributes.Optional) != 0);
                    if (restOptional)
                        methods.Add(name + signature.ReturnType + "(" + signature.ParameterTypes.FirstOrDefault() + ")");
                }
            }
            foreach (XAttribute callback in callbacks)
                Assert.Contains(callback.Value + forms[callback.Name.LocalName], methods);
            Assert.DoesNotContain(ribbon.Descendants(), e => (string)e.Attribute("id") == "AutoSendButton");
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

        // J4: the note ids of a deck live in its custom properties, split into 255-character pieces.
        [Fact]
        public void CustomDocPropertyIsSplitSavedAndReadBackOnTheActivePresentation()
        {
            var deck = new Presentation { Name = "deck.pptx", Path = "/tmp" };
            Globals.ThisAddIn = new ThisAddIn { Application = new Application { ActivePresentation = deck } };
            var handler = new CustomPropertyHandler();
            string ids = JsonConvert.SerializeObject(Enumerable.Range(0, 30).ToDictionary(i => "note" + i, i => 1700000000 + i));

            handler.SaveCustomProperty(OfficeConstants.customDocPropertyKey, ids);
            Assert.True(ids.Length > 255);
            Assert.Equal(ids, handler.GetCustomPropertyFromKey(OfficeConstants.customDocPropertyKey));
            Assert.Equal(MsoTriState.msoTrue, deck.Saved);

            handler.SaveCustomProperty(OfficeConstants.customDocPropertyKey, "{\"n1\":1}");
            Assert.Equal("{\"n1\":1}", handler.GetCustomPropertyFromKey(OfficeConstants.customDocPropertyKey));
            Assert.Equal("", handler.GetCustomPropertyFromKey("absent"));
        }
    }

    /// <summary>
    /// JalleDex (PowerPoint add-in) jobs through its own WPF-free classes (RequestsOld, ApiCaller, Helper)
    /// against the backend replacement; the URLs and forms are those the ribbon and LoginWindow send.
    /// </summary>
    [Collection("Backend")]
    public class JalleDexJobTests : IDisposable
    {
        readonly Server server;
        readonly string userDomain;

        public JalleDexJobTests()
        {
            server = TestBackend.Start("ann@example.com:secret:tfa", "bob@example.com:pw");
            userDomain = "http://127.0.0.1:" + server.Port;
            Settings.Default.user_domain = userDomain;
            Settings.Default.login_status = false;
            Helper.httpClient = new HttpClient();
            Helper.DecryptedApid = Helper.DecryptedUsid = "";
        }

        public void Dispose() => server.Stop();

        /// <summary>login_1 for a user without a one-time code; the keys kept as HandleLogin keeps them.</summary>
        void SignIn()
        {
            var login = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "bob@example.com" }, { "password", "pw" } }, "", false);
            Helper.DecryptedUsid = (string)login.GetJObject()["response"]["usid"];
            Helper.DecryptedApid = (string)login.GetJObject()["response"]["apid"];
            Settings.Default.login_status = true;
        }

        // J2: workspaces, check_domain, login_1 (a wrong password is refused), login_2 with the code the backend
        // issued (a wrong one is refused), fetch_firewall_test with the new key; Encrypt/Decrypt keep the keys.
        [Fact]
        public void LoginWithOneTimeCode()
        {
            Assert.False(new ApiCaller(null).GetAddinWorkspaces()["app"].isSso);
            var domain = new RequestsOld(OfficeConstants.checkDomainUrl, new Dictionary<string, string> { { "email", "ann@example.com" }, { "excel", "app" } }, "", false);
            Assert.Equal(server.Domain, (string)domain.GetJObject()["domain"]);

            var refused = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "ann@example.com" }, { "password", "wrong" } }, "", false);
            Assert.False((bool)refused.GetJObject()["response"]["status"]);
            var login1 = new RequestsOld(userDomain + "/api/login_1/", new Dictionary<string, string> { { "email", "ann@example.com" }, { "password", "secret" } }, "", false);
            Assert.True((bool)login1.GetJObject()["response"]["tfa"]);
            string ff = (string)login1.GetJObject()["response"]["ff"];

            var wrongCode = new RequestsOld(userDomain + "/api/login_2/", new Dictionary<string, string> { { "email", "ann@example.com" }, { "otp", "000000" }, { "ff", ff } }, "", false);
            Assert.False((bool)wrongCode.GetJObject()["response"]["status"]);
            var login2 = new RequestsOld(userDomain + "/api/login_2/", new Dictionary<string, string> { { "email", "ann@example.com" }, { "otp", server.LastOtp }, { "ff", ff } }, "", false);
            Assert.True((bool)login2.GetJObject()["response"]["status"]);
            string usid = (string)login2.GetJObject()["response"]["usid"];

            var firewall = new RequestsOld(userDomain + "/api/fetch_firewall_test/?apikey=" + usid, null, usid, false);
            Assert.Equal("ann@example.com", (string)firewall.GetJObject()["result"]["username"]);
            Assert.Equal(usid, Helper.Decrypt(Helper.Encrypt(usid, Helper.encryptKey), Helper.encryptKey));
        }

        // The failure flags of RequestsOld that LoginWindow turns into its messages.
        [Fact]
        public void RequestFailuresSetTheirFlags()
        {
            var missing = new RequestsOld(userDomain + "/api/no_such_view/", null, "", false);
            Assert.True(missing.webException);
            Assert.Null(missing.GetJObject());
            server.Stop();
            var offline = new RequestsOld(userDomain + "/api/login_1/", null, "", false);
            Assert.True(offline.noInternet);
        }

        // J3: the logout call ends the session; the next request with the old key comes back as an invalid
        // session, which signs the add-in out (login_status and apid cleared).
        [Fact]
        public void LogoutEndsTheSession()
        {
            SignIn();
            Settings.Default.apid = "stored";
            new RequestsOld(Settings.Default.user_domain + "/api/logout_account/", new Dictionary<string, string> { { "redirect", "False" } }, Helper.DecryptedUsid, false, false);
            Assert.Empty(server.Sessions);

            var expired = new RequestsOld(userDomain + "/api/get_all_tags/", null, Helper.DecryptedUsid, false);
            Assert.True(expired.invalidSession);
            Assert.False(Settings.Default.login_status);
            Assert.Equal("", Settings.Default.apid);
            Assert.Equal("", Helper.DecryptedApid);
        }

        // J10: the lists the sync fills: users and groups, tags and categories, note kinds, user companies,
        // used tickers and the notebook settings.
        [Fact]
        public async Task SyncFetchesTheUserLists()
        {
            SignIn();
            server.Tags.Add(new Server.Tag { Id = "7", Name = "deal" });
            server.Notes.Add(new Server.Note { Id = "50", Title = "Deck", User = "bob@example.com", Tickers = { "acme" } });
            var users = new RequestsOld(Settings.Default.user_domain + "/user/get_username_with_group_details/?apikey = " + Helper.DecryptedUsid, new Dictionary<string, string>(), Helper.DecryptedUsid, false);
            Assert.NotNull(users.GetJObject()["response"]["result"]["user_data"]["bob"]);
            Assert.NotNull(users.GetJObject()["response"]["result"]["group_data"]["Analysts"]);
            var tags = new RequestsOld(Settings.Default.user_domain + "/api/get_all_tags/", new Dictionary<string, string>(), Helper.DecryptedUsid, false);
            Assert.Equal("deal", (string)tags.GetJObject()["result"]["tags"][0]["name"]);

            var api = new ApiCaller();
            Assert.Equal(server.NoteKinds, api.GetAllNoteTypeForUser());
            Assert.Equal(server.Entities.Count(e => e.Private), api.FetchUserCompaniesTicker().Count);
            Assert.Equal("ACME", api.GetAllUsedTags().Single().TokenLabel);
            server.ShowPvtCompanies = false;
            Assert.False((bool)(await api.FetchNotebookSettings())["result"]["show_pvt_companies"]);
        }

        // J9: category_tags creates the comma-separated tags, which the reloaded tag list then holds; without a
        // session the creation fails.
        [Fact]
        public void CreateTagAddsTheTags()
        {
            SignIn();
            CategoryTagsResponse created = new ApiCaller().CategoryTags("deal, idea", "", "");
            Assert.True(created.IsSuccess);
            Assert.Equal(new[] { "deal", "idea" }, created.TagsInfo.Select(t => t.Value));
            var tags = new RequestsOld(Settings.Default.user_domain + "/api/get_all_tags/", new Dictionary<string, string>(), Helper.DecryptedUsid, false);
            Assert.Equal(created.TagsInfo.Select(t => t.Key), tags.GetJObject()["result"]["tags"].Select(t => (string)t["id"]));

            Helper.DecryptedUsid = "expired";
            Assert.False(new ApiCaller().CategoryTags("late", "", "").IsSuccess);
        }

        // J11: fetch_powerpoint_meta compares the add-in's version with the latest; no reply gives no meta.
        [Fact]
        public void UpdateMetaTellsWhetherANewerVersionExists()
        {
            Assert.True(Helper.FetchPowerPointMeta().IsNewestVersion);
            server.LatestVersions["powerpoint"] = "2.1";
            DalretoPowerPointMeta meta = Helper.FetchPowerPointMeta();
            Assert.False(meta.IsNewestVersion);
            Assert.Equal("2.1", meta.PowerPointVersion);
            Assert.Equal(server.UpdateMessage, meta.UpdateMessage);
            server.Stop();
            Assert.Null(Helper.FetchPowerPointMeta());
        }

        // J7: typed ticker text matches the user's own companies whatever its case.
        [Fact]
        public void SearchEntitiesMatchesUserCompaniesIgnoringCase()
        {
            SignIn();
            Helper.UserEntityData = new List<UserEntity> { new UserEntity { Ticker = "ZQX", CompanyName = "Zed Corp" } };
            try
            {
                Assert.Contains(new ApiCaller().SearchEntities("zed"), t => t.TickerId == "ZQX");
            }
            finally { Helper.UserEntityData = null; }
        }
    }
}
