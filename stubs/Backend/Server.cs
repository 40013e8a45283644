// Backend (stubs/Backend): small working replacement of the web backend that every part calls over HTTP (that
// backend can't be had here). An HttpListener on http://127.0.0.1:PORT/ keeps all data in memory, does the work of
// each endpoint the parts' ApiCaller/RequestsOld/FileUploader/Helper classes call and answers in the JSON they parse.
// Sign-in (check_domain, login_1, login_2 with a one-time code it issues, fetch_firewall_test) is a plain stand-in
// for the user list given at start. Start alone: mono Backend.exe PORT [email:password[:tfa] ...]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class Server
    {
        // A user signs in by email; shares and user lists name the user by handle (the email before '@').
        public class User { public string Email, Password, FullName; public bool Tfa; public string Handle => Email.Split('@')[0]; }
        public class Session { public string Usid, Apid, Email; }
        public class StoredFile { public string Id, S3Key, FileName, ContentType; public byte[] Bytes; }
        public class Note
        {
            public string Id, Title, Type = "attachment", User, Ref, ParentId = "", FileId, S3Key, Kind, ThesisId = "", Active = "1", Collab = "0";
            public List<string> Allowed = new List<string>(), AllowedGroups = new List<string>(), Tickers = new List<string>(), TagIds = new List<string>(), Attachments = new List<string>();
            public long Created, Updated;
        }
        public class Tag { public string Id, Name, CategoryId = "", ParentCategory = "", Group = ""; public bool Private; }
        public class Category { public string Id, Name, Group; }
        public class Entity { public string Id, Label, Name; public bool Private, Mapped; }
        public class Tab { public string Id, Name; public List<string[]> Sections = new List<string[]>(); }
        public class Thesis
        {
            public string Id, Name, NoteId, Owner, State = "Published", LockedBy = "", Collab = "1";
            public List<Tab> Tabs = new List<Tab>();
            public List<JObject> Attachments = new List<JObject>();
            public Dictionary<string, string> LastPublish;
        }

        // Everything the server holds, readable (and seedable) by tests.
        public readonly int Port;
        public readonly List<User> Users = new List<User>();
        public readonly List<Session> Sessions = new List<Session>();
        public readonly List<StoredFile> Files = new List<StoredFile>();
        public readonly List<Note> Notes = new List<Note>();
        public readonly List<Tag> Tags = new List<Tag>();
        public readonly List<Category> Categories = new List<Category>();
        public readonly List<Entity> Entities = new List<Entity>
        {
            new Entity { Id = "aapl", Label = "AAPL", Name = "Apple Inc." },
            new Entity { Id = "msft", Label = "MSFT", Name = "Microsoft Corporation" },
            new Entity { Id = "googl", Label = "GOOGL", Name = "Alphabet Inc." },
            new Entity { Id = "acme:pvt", Label = "ACME", Name = "Acme Holdings", Private = true, Mapped = true },
        };
        public readonly List<Thesis> Theses = new List<Thesis>();
        // Group name -> member handles.
        public readonly Dictionary<string, List<string>> Groups = new Dictionary<string, List<string>>();
        public readonly List<string> NoteKinds = new List<string> { "Meeting Note", "Research", "Model" };
        public readonly Dictionary<string, string> LatestVersions = new Dictionary<string, string> { ["uploader"] = "2.0", ["onenote"] = "2.0", ["outlook"] = "2.0", ["powerpoint"] = "2.0" };
        public string UpdateMessage = "Bug fixes and improvements.";
        public string Domain, ThesisGroup = "Analysts";
        public bool ShowPvtCompanies = true, NotebookRms = false;
        public string LastOtp;

        class Req
        {
            public NameValueCollection Form = new NameValueCollection(), Query;
            public string Method, View, Id, Key, User;
            public int Status = 200;
            public List<StoredFile> Parts = new List<StoredFile>();
            public string F(string name) { var v = Form.GetValues(name)?.FirstOrDefault(); return string.IsNullOrEmpty(v) ? null : v; }
            // A JSON list field without its empty entries.
            public List<string> L(string name) { var v = F(name); return v == null ? new List<string>() : JArray.Parse(v).Select(t => t.ToString()).Where(t => t != "").ToList(); }
            public List<string> Tickers(string name) => L(name).Select(t => t.ToLower()).Distinct().ToList();
        }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Func<Req, JObject>> routes;
        // Views answered without a session; all others answer the invalid-session reply to a missing or unknown key.
        static readonly HashSet<string> open = new HashSet<string> { "check_domain", "login_1", "login_2", "get_addin_workspaces",
            "fetch_uploader_meta", "fetch_onenote_meta", "fetch_outlook_meta", "fetch_powerpoint_meta" };
        readonly Dictionary<string, string[]> pendingOtp = new Dictionary<string, string[]>();
        readonly object sync = new object();
        readonly Random random = new Random();
        int nextId = 100;

        /// <summary>users: "email:password" or "email:password:tfa" (tfa = sign-in asks for a one-time code).</summary>
        public Server(int port, IEnumerable<string> users)
        {
            Port = port;
            Domain = "127.0.0.1:" + port;
            foreach (var u in users)
            {
                var p = u.Split(':');
                Users.Add(new User { Email = p[0], Password = p.Length > 1 ? p[1] : "", Tfa = p.Length > 2 && p[2] == "tfa", FullName = Cap(p[0].Split('@')[0]) + " User" });
            }
            Groups["Analysts"] = Users.Select(u => u.Handle).ToList();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            routes = new Dictionary<string, Func<Req, JObject>>
            {
                ["check_domain"] = CheckDomain, ["login_1"] = Login1, ["login_2"] = Login2,
                ["get_addin_workspaces"] = r => Reply(new { app = new { isSso = false, ssoUrl = "" } }),
                ["fetch_uploader_meta"] = Meta, ["fetch_onenote_meta"] = Meta, ["fetch_outlook_meta"] = Meta, ["fetch_powerpoint_meta"] = Meta,
                ["fetch_firewall_test"] = FirewallTest,
                ["logout_account"] = r => { Sessions.RemoveAll(x => x.Usid == r.Key || x.Apid == r.Key); return Reply(null); },
                ["get_username_with_group_details"] = UsersWithGroups,
                ["fetch_all_users"] = r => Reply(Users.Select(u => new[] { "user", u.Handle, u.FullName }).Concat(Groups.Keys.Select(g => new[] { "group", g, g }))),
                ["notebook_data"] = r => Reply(new { user_groups = Groups.Select(g => new { name = g.Key, members = g.Value }) }),
                ["initial_loading"] = r => Reply(new { other_flags = new { notebook_thesis = ThesisGroup } }),
                ["notebook_settings"] = r => Reply(new { show_pvt_companies = ShowPvtCompanies }),
                ["get_all_tags"] = r => Reply(new { tags = Tags.Select(TagJson), categories = Categories.Select(c => new { id = c.Id, name = c.Name, group = c.Group }) }),
                ["category_tags"] = CategoryTags,
                ["get_all_note_type_for_user"] = r => Reply(NoteKinds.Select(k => new { custom_type_name = k })),
                ["fetch_user_companies_ticker"] = r => Reply(Entities.Where(e => e.Private).Select(e => new { ticker = e.Id, company_name = e.Name })),
                ["search_entities"] = SearchEntities, ["get_excel_autocomplete"] = SearchEntities,
                ["fetch_excel_ticker_labels"] = TickerLabels,
                ["upload"] = Upload,
                ["create_note_for_attachments"] = CreateNoteForAttachments, ["notes"] = NotesApi,
                ["save_attachment"] = SaveAttachment, ["update_attachment"] = UpdateAttachment,
                ["get_note_html"] = GetNoteHtml, ["get_note_by_original_file_s3_id"] = NoteByS3Id,
                ["fetch_docs_meta_data"] = DocsMetaData, ["fetch_notes_list_view"] = ListView,
                ["share_new_user_note"] = Share, ["update_note_tag_ticker"] = UpdateTagTicker,
                ["set_note_kind"] = r => Edit(r, "note_id", n => n.Kind = r.F("kind")),
                ["thesis_entity"] = ThesisEntity,
            };
        }

        static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string NewId() => (nextId++).ToString();

        volatile bool stopped;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                // Mono's HttpListener still says IsListening after Close, so the loop ends on its own flag.
                while (!stopped)
                {
                    // A request the listener answered itself (411 to a POST without length) or whose client left
                    // fails in Handle; the server stays up.
                    try { var ctx = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => { try { Handle(ctx); } catch (Exception) { } }); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped = true;
            listener.Close();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5599;
            var users = args.Length > 1 ? args.Skip(1) : new[] { "user@example.com:password:tfa", "plain@example.com:password" };
            var server = new Server(port, users);
            server.Start();
            Console.WriteLine("Backend stand-in on http://127.0.0.1:" + port + "/ users: " + string.Join(", ", server.Users.Select(u => u.Email + (u.Tfa ? " (one-time code)" : ""))));
            Thread.Sleep(Timeout.Infinite);
        }

        // ---- request plumbing ----

        void Handle(HttpListenerContext ctx)
        {
            var r = new Req { Method = ctx.Request.HttpMethod, Query = HttpUtility.ParseQueryString(ctx.Request.Url.Query) };
            JObject answer;
            try
            {
                var body = new MemoryStream();
                ctx.Request.InputStream.CopyTo(body);
                var type = ctx.Request.ContentType ?? "";
                if (type.StartsWith("multipart/form-data"))
                    ReadMultipart(body.ToArray(), type.Substring(type.IndexOf("boundary=") + 9).Trim('"'), r);
                else
                    r.Form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()));
                // The path is /api/VIEW/[ID/], /user/VIEW/ or /upload/; any other path is no endpoint.
                var segs = ctx.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segs.Length > 0 && (segs[0] == "api" || segs[0] == "user")) segs = segs.Skip(1).ToArray();
                r.View = segs.Length == 1 || segs.Length == 2 ? segs[0] : "";
                r.Id = segs.Length == 2 ? segs[1] : null;
                // The key: form field apikey, else the query's, else the usid or apid cookie (the GETs send cookies).
                r.Key = r.F("apikey") ?? r.Query["apikey"] ?? ctx.Request.Cookies["usid"]?.Value ?? ctx.Request.Cookies["apid"]?.Value;
                lock (sync)
                {
                    r.User = Sessions.FirstOrDefault(s => r.Key != null && (s.Usid == r.Key || s.Apid == r.Key))?.Email;
                    if (!routes.TryGetValue(r.View, out var route))
                    {
                        r.Status = 404;
                        answer = Reply(null, new { status = false, msg = "No such endpoint" });
                    }
                    else if (r.User == null && !open.Contains(r.View))
                        answer = new JObject { ["success"] = false, ["response"] = JObject.FromObject(new { status = false, invalid_session = true, msg = "Invalid session" }) };
                    else
                        answer = route(r);
                }
            }
            catch (Exception ex)
            {
                r.Status = 500;
                answer = Reply(null, new { status = false, msg = ex.Message });
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.StatusCode = r.Status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // RFC 2046: each delimiter is CRLF "--boundary" (the first may open the body); a part's content ends at the next one.
        static void ReadMultipart(byte[] body, string boundary, Req r)
        {
            body = Encoding.ASCII.GetBytes("\r\n").Concat(body).ToArray();
            var mark = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            int pos = IndexOf(body, mark, 0);
            while (pos >= 0)
            {
                int start = pos + mark.Length, next = IndexOf(body, mark, start);
                if (next < 0) break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headEnd < 0 || headEnd > next) { pos = next; continue; }
                var head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int from = headEnd + 4, to = next;
                var content = new byte[to - from];
                Array.Copy(body, from, content, 0, content.Length);
                string name = Attr(head, "name"), file = Attr(head, "filename");
                if (file == null) r.Form[name] = Encoding.UTF8.GetString(content);
                else
                {
                    var ct = head.Split('\n').FirstOrDefault(l => l.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase));
                    r.Parts.Add(new StoredFile { FileName = file, Bytes = content, ContentType = ct?.Substring(13).Trim() });
                }
                pos = next;
            }
        }

        static string Attr(string head, string name)
        {
            int i = head.IndexOf(" " + name + "=\"");
            return i < 0 ? null : head.Substring(i + name.Length + 3, head.IndexOf('"', i + name.Length + 3) - i - name.Length - 3);
        }

        static int IndexOf(byte[] hay, byte[] needle, int start)
        {
            for (int i = start; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>{"response": {status: true, ...response}, "result": result}; result left out when null.</summary>
        static JObject Reply(object result, object response = null)
        {
            var resp = response == null ? new JObject() : JObject.FromObject(response);
            if (resp["status"] == null) resp["status"] = true;
            var o = new JObject { ["response"] = resp };
            if (result != null) o["result"] = JToken.FromObject(result);
            return o;
        }

        // ---- sign-in ----

        User FindUser(string email) => Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        JObject CheckDomain(Req r)
        {
            if (FindUser(r.F("email")) == null) return Reply(null, new { status = false, msg = "No account for this email" });
            var o = Reply(null);
            o["domain"] = Domain;
            return o;
        }

        JObject Login1(Req r)
        {
            var user = FindUser(r.F("email"));
            if (user == null || user.Password != r.F("password")) return Reply(null, new { status = false, msg = "Invalid login" });
            if (!user.Tfa) return SignIn(user);
            var ff = Guid.NewGuid().ToString("N");
            LastOtp = random.Next(100000, 1000000).ToString();
            pendingOtp[ff] = new[] { user.Email, LastOtp };
            Console.WriteLine("One-time code for " + user.Email + ": " + LastOtp);
            return Reply(null, new { status = true, tfa = true, ff });
        }

        JObject Login2(Req r)
        {
            var ff = r.F("ff") ?? "";
            if (!pendingOtp.TryGetValue(ff, out var p) || FindUser(r.F("email"))?.Email != p[0] || r.F("otp") != p[1])
                return Reply(null, new { status = false, msg = "The code is not valid." });
            pendingOtp.Remove(ff);
            return SignIn(FindUser(p[0]));
        }

        JObject SignIn(User user)
        {
            var s = new Session { Usid = Guid.NewGuid().ToString("N"), Apid = Guid.NewGuid().ToString("N"), Email = user.Email };
            Sessions.Add(s);
            return Reply(null, new { status = true, tfa = false, usid = s.Usid, apid = s.Apid });
        }

        JObject FirewallTest(Req r)
        {
            var names = Users.ToDictionary(u => u.Handle, u => u.FullName);
            foreach (var g in Groups.Keys) names[g] = g;
            return Reply(new { username = r.User, user_group_with_fullname = names, other_flags = new { notebook_rms = NotebookRms } });
        }

        JObject Meta(Req r)
        {
            var kind = r.View.Substring(6, r.View.Length - 11);
            bool newest = Version.TryParse(r.Query[kind + "_version"], out var sent) && sent >= Version.Parse(LatestVersions[kind]);
            return Reply(new JObject { [kind + "_version"] = LatestVersions[kind], ["update_msg"] = UpdateMessage }, new { newest_version = newest ? "true" : "false" });
        }

        JObject UsersWithGroups(Req r)
        {
            var data = new
            {
                user_data = Users.ToDictionary(u => u.Handle, u => u.FullName.Split(' ')),
                group_data = Groups.Keys.ToDictionary(g => g, g => new[] { g })
            };
            return Reply(data, new { status = true, result = data });
        }

        // ---- tags and tickers ----

        static object TagJson(Tag t) => new { id = t.Id, name = t.Name, category_id = t.CategoryId, parent_category = t.ParentCategory, @private = t.Private, group = t.Group };

        JObject CategoryTags(Req r)
        {
            var details = JObject.Parse(r.F("category_tag_details") ?? "{}");
            var names = ((string)details["category_tag_name"] ?? "").Split(',').Select(n => n.Trim()).Where(n => n != "").ToList();
            if (names.Count == 0) return Reply(null, new { status = false, msg = "No tag name" });
            string group = r.F("group") ?? "", catName = (string)details["category_name"];
            Category cat = null;
            if (r.F("tag_type") == "category_tag" && !string.IsNullOrEmpty(catName))
            {
                cat = Categories.FirstOrDefault(c => string.Equals(c.Name, catName, StringComparison.OrdinalIgnoreCase));
                if (cat == null) Categories.Add(cat = new Category { Id = NewId(), Name = catName, Group = group });
            }
            var result = names.Select(n =>
            {
                var tag = Tags.FirstOrDefault(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase) && t.CategoryId == (cat?.Id ?? ""));
                if (tag == null) Tags.Add(tag = new Tag { Id = NewId(), Name = n, CategoryId = cat?.Id ?? "", ParentCategory = cat?.Name ?? "", Group = group });
                return TagJson(tag);
            }).ToList();
            return Reply(result);
        }

        static JObject EntityJson(Entity e)
        {
            var o = new JObject { ["_id"] = e.Id, ["token_label"] = e.Label, ["name"] = e.Name };
            if (e.Mapped) o["mapped"] = true;
            return o;
        }

        // search_entities answers {counter, result: {data: {group: [...]}}}; get_excel_autocomplete {counter, result: [...]}.
        JObject SearchEntities(Req r)
        {
            var q = (r.F("suggest") ?? "").Trim();
            bool pvt = r.F("allow_pvt_company") == "true" || r.View == "get_excel_autocomplete";
            int start = int.TryParse(r.F("start"), out var s) ? s : 0, end = int.TryParse(r.F("end"), out var e) ? e : 20;
            var found = Entities.Where(x => (pvt || !x.Private) && (x.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || x.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                .Skip(start).Take(Math.Max(0, end - start)).Select(EntityJson).ToList();
            var o = r.View == "search_entities" ? Reply(new { data = new Dictionary<string, object> { ["company"] = found } }) : Reply(found);
            o["counter"] = int.TryParse(r.F("counter"), out var c) ? c : 0;
            return o;
        }

        Entity FindEntity(string t) => Entities.FirstOrDefault(x => string.Equals(x.Id, t, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Label, t, StringComparison.OrdinalIgnoreCase));

        string Label(string ticker) => FindEntity(ticker)?.Label ?? ticker;

        // Keys are the sent tickers as JSON lists (the callers strip brackets and quotes), values the labels.
        JObject TickerLabels(Req r)
        {
            var result = new JObject();
            foreach (var t in r.L("tickers"))
                if (FindEntity(t.Trim()) is Entity e) result[JsonConvert.SerializeObject(new[] { t })] = e.Label;
            return Reply(result);
        }

        // ---- files and notes ----

        JObject Upload(Req r)
        {
            var part = r.Parts.FirstOrDefault();
            if (part == null) return new JObject { ["success"] = false, ["error"] = "No file" };
            part.Id = NewId();
            part.S3Key = "attachments/" + Guid.NewGuid().ToString("N") + "/" + part.FileName;
            var byName = MimeMapping.GetMimeMapping(part.FileName);
            part.ContentType = byName != "application/octet-stream" ? byName : part.ContentType ?? byName;
            Files.Add(part);
            return JObject.FromObject(new { success = true, id = part.Id, s3_key = part.S3Key, filename = part.FileName, data = new { content_type = part.ContentType } });
        }

        // Shares and groups name users by handle.
        bool Visible(Note n, string user)
        {
            var handle = FindUser(user)?.Handle;
            return n.User == user || n.Allowed.Contains(handle) || n.AllowedGroups.Any(g => Groups.TryGetValue(g, out var m) && m.Contains(handle));
        }

        Note Find(string id, string user) => Notes.FirstOrDefault(n => n.Id == id && Visible(n, user));

        Note AddNote(Req r, string title, string fileId, string s3Key = null)
        {
            var file = Files.FirstOrDefault(f => f.Id == fileId || (s3Key != null && f.S3Key == s3Key));
            var n = new Note { Id = NewId(), Title = title, User = r.User, FileId = file?.Id ?? fileId, S3Key = s3Key ?? file?.S3Key, Created = Now, Updated = Now };
            Notes.Add(n);
            return n;
        }

        JObject CreateNoteForAttachments(Req r)
        {
            var ids = new List<string>();
            foreach (var d in JArray.Parse(r.F("dataDict") ?? "[]"))
            {
                var n = AddNote(r, (string)d["title"] ?? (string)d["filename"], (string)d["file_id"]);
                n.Allowed.AddRange(r.L("shared_users"));
                n.AllowedGroups.AddRange(r.L("shared_groups"));
                n.Tickers.AddRange(r.Tickers("added_tickers"));
                n.TagIds.AddRange(r.L("added_tags"));
                ids.Add(n.Id);
            }
            return Reply(null, new { status = ids.Count > 0, note_id_arr = ids });
        }

        // POST notes/ creates (a second note with the same ref answers 409 with the existing id); notes/{id}/ updates.
        JObject NotesApi(Req r)
        {
            Note n;
            if (r.Id == null)
            {
                var existing = r.F("ref") == null ? null : Notes.FirstOrDefault(x => x.Ref == r.F("ref") && x.User == r.User);
                if (existing != null)
                {
                    r.Status = 409;
                    return JObject.FromObject(new { error = new { message = "A note with this ref exists", inner_error = new { id = existing.Id } } });
                }
                n = AddNote(r, r.F("title"), (string)JArray.Parse(r.F("file") ?? "[]").FirstOrDefault()?["file_id"]);
                n.Ref = r.F("ref");
                n.Type = r.F("type") ?? n.Type;
                n.Kind = r.F("category");
                n.Attachments.AddRange(JArray.Parse(r.F("attachments") ?? "[]").Select(a => (string)a["file_id"]));
                n.Tickers.AddRange(r.Tickers("tickers"));
                n.TagIds.AddRange(r.L("tags"));
                n.Allowed.AddRange(r.L("allowed_users"));
                n.AllowedGroups.AddRange(r.L("allowed_groups"));
            }
            else
            {
                if ((n = Find(r.Id, r.User)) == null)
                {
                    r.Status = 404;
                    return JObject.FromObject(new { error = new { message = "No such note" } });
                }
                if (r.F("tickers") != null) n.Tickers = r.Tickers("tickers");
                if (r.F("created_at") != null) n.Created = Time(r.F("created_at"));
                n.Updated = r.F("updated_at") != null ? Time(r.F("updated_at")) : Now;
            }
            var ok = Reply(null);
            ok["id"] = n.Id;
            return ok;
        }

        static long Time(string v) => long.TryParse(v, out var ms) ? ms : new DateTimeOffset(DateTime.Parse(v, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal)).ToUnixTimeMilliseconds();

        JObject SaveAttachment(Req r)
        {
            var result = new List<object>();
            foreach (var d in JArray.Parse(r.F("dataDict") ?? "[]"))
            {
                var parent = Find((string)d["note_id"], r.User);
                if (parent == null) return Reply(result, new { status = false, msg = "No such note" });
                var child = AddNote(r, (string)d["filename"], (string)d["file_id"], (string)d["s3_id"]);
                child.ParentId = parent.Id;
                parent.Attachments.Add(child.FileId);
                parent.Updated = Now;
                result.Add(new { attachment_note_id = child.Id });
            }
            return Reply(result);
        }

        JObject UpdateAttachment(Req r) => Edit(r, "note_id", n =>
        {
            n.S3Key = r.F("s3_id");
            n.FileId = Files.FirstOrDefault(f => f.S3Key == n.S3Key)?.Id ?? n.FileId;
            n.Title = r.F("file_name") ?? n.Title;
        });

        /// <summary>Changes the visible note named by field idField; answers result true/false.</summary>
        JObject Edit(Req r, string idField, Action<Note> change)
        {
            var n = Find(r.F(idField), r.User);
            if (n == null) return Reply(false, new { status = false, msg = "No such note" });
            change(n);
            n.Updated = Now;
            return Reply(true);
        }

        JObject GetNoteHtml(Req r)
        {
            var n = Find(r.F("id"), r.User);
            if (n == null) return Reply(new { status = false, msg = "No access" });
            return Reply(new
            {
                status = true, active = n.Active, parent_id = n.ParentId, title = n.Title, id = n.Id,
                userTickers = n.Tickers, tag_ids = n.TagIds, allowed = n.Allowed, allowed_groups = n.AllowedGroups
            });
        }

        JObject NoteByS3Id(Req r)
        {
            var n = Notes.FirstOrDefault(x => x.S3Key == r.F("s3_id") && Visible(x, r.User));
            return Reply(n == null ? new JObject() : new JObject { ["note_id"] = n.Id });
        }

        JObject DocsMetaData(Req r)
        {
            var result = new JObject();
            foreach (var n in r.L("doc_ids").Select(id => Find(id, r.User)).Where(n => n != null))
                result[n.Id] = JObject.FromObject(new { entity_info = n.Tickers.Select(t => new[] { Label(t).ToUpper(), FindEntity(t)?.Name ?? t }) });
            return Reply(result);
        }

        JObject Share(Req r) => Edit(r, "note_id", n =>
        {
            if (r.F("share_user") != null && !n.Allowed.Contains(r.F("share_user"))) n.Allowed.Add(r.F("share_user"));
            if (r.F("user_group") != null && !n.AllowedGroups.Contains(r.F("user_group"))) n.AllowedGroups.Add(r.F("user_group"));
        });

        JObject UpdateTagTicker(Req r) => Edit(r, "id", n =>
        {
            var list = r.F("field") == "ticker" ? n.Tickers : n.TagIds;
            var term = r.F("field") == "ticker" ? r.F("term")?.ToLower() : r.F("term");
            if (term != null && !list.Contains(term)) list.Add(term);
        });

        // Notes the user sees, filtered (query, mode all/mine/shared, typ, tags, tickers), newest first, one page
        // (start, size), with the tickers of all matches as facets.
        JObject ListView(Req r)
        {
            string q = r.F("query") ?? "", mode = r.F("mode") ?? "all";
            List<string> types = r.L("typ"), tags = r.L("tags"), tickers = r.Tickers("tickers");
            var found = Notes.Where(n => Visible(n, r.User)
                    && (mode != "mine" || n.User == r.User) && (mode != "shared" || n.User != r.User)
                    && (q == "" || (n.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || n.Tickers.Contains(q.ToLower()))
                    && (types.Count == 0 || types.Contains(n.Type)) && tags.All(n.TagIds.Contains) && tickers.All(n.Tickers.Contains))
                .OrderByDescending(n => n.Updated).ToList();
            int start = int.TryParse(r.F("start"), out var s) ? s : 0, size = int.TryParse(r.F("size"), out var z) ? z : 15;
            var notes = found.Skip(start).Take(size).Select(n => new
            {
                id = n.Id, thesis_id = n.ThesisId, note_title = n.Title, allowed = n.Allowed, allowed_groups = n.AllowedGroups, type = n.Type,
                note_creation_date = n.Created, timestamp = n.Updated, user = n.User, collab = n.Collab, tag_ids = n.TagIds,
                ticker_details = n.Tickers.ToDictionary(t => t, t => new { label = Label(t) })
            });
            var terms = found.SelectMany(n => n.Tickers).GroupBy(t => t).Select(g => new { key = g.Key, term = Label(g.Key), count = g.Count() });
            return Reply(new { notes, total = found.Count, facets = new { tickers = new { terms } } });
        }

        // ---- thesis ----

        /// <summary>Seeds a thesis (published, unlocked) with its note and tabs; there is no endpoint that makes one.</summary>
        public Thesis AddThesis(string name, string owner, params string[] tabs)
        {
            lock (sync)
            {
                var t = new Thesis { Id = NewId(), Name = name, Owner = owner };
                t.Tabs.AddRange(tabs.Select(n => new Tab { Id = NewId(), Name = n }));
                var note = new Note { Id = NewId(), Title = name, Type = "thesis", ThesisId = t.Id, User = owner, Created = Now, Updated = Now, Collab = "1" };
                if (ThesisGroup != "") note.AllowedGroups.Add(ThesisGroup);
                Notes.Add(note);
                t.NoteId = note.Id;
                Theses.Add(t);
                return t;
            }
        }

        static JObject ThesisState(Thesis t) => JObject.FromObject(new { collab = t.Collab, locked_by = t.LockedBy, username = t.Owner, state = t.State, locked = t.LockedBy == "" ? "0" : "1", name = t.Name });

        // GET thesis_entity/{id}/ reads it; POST does action add_attachments, create_note_section_at_position (by tab_id),
        // lock (force_lock=true takes it over) or publish. Changes need the user's lock; otherwise status 0 and res.
        JObject ThesisEntity(Req r)
        {
            var t = r.Id != null ? Theses.FirstOrDefault(x => x.Id == r.Id) : Theses.FirstOrDefault(x => x.Tabs.Any(tab => tab.Id == r.F("tab_id")));
            if (r.Method == "GET")
            {
                if (t == null) return Reply(new { res = new object[0] }, new { status = false });
                var res = ThesisState(t);
                res["root_id"] = t.Id;
                res["note_id"] = t.NoteId;
                res["children"] = JArray.FromObject(t.Tabs.Select(x => new { entity_type = "Tab", id = x.Id, name = x.Name }));
                return Reply(new { res = new[] { res } });
            }
            if (t == null) return Reply(new { status = 0 }, new { status = false, msg = "No such thesis" });
            string action = r.F("action"), user = r.User;
            bool mayEdit = t.Collab == "1" || t.Owner == user, held = t.LockedBy == user || (action == "publish" && t.LockedBy == "");
            if (action == "lock" && mayEdit && (t.LockedBy == "" || t.LockedBy == user || r.F("force_lock") == "true"))
            {
                t.LockedBy = user;
                t.State = "Draft";
            }
            else if (!held || !mayEdit || action == "lock")
                return Reply(new { status = 0, res = ThesisState(t) }, new { status = false });
            else if (action == "add_attachments")
                t.Attachments.AddRange(JArray.Parse(r.F("attachment_list") ?? "[]").Cast<JObject>());
            else if (action == "create_note_section_at_position")
            {
                var data = JObject.Parse(r.F("note_section_data") ?? "{}");
                t.Tabs.First(x => x.Id == r.F("tab_id")).Sections.Add(new[] { (string)data["title"], (string)data["content"] });
            }
            else if (action == "publish")
            {
                t.State = "Published";
                t.LockedBy = "";
                t.LastPublish = r.Form.AllKeys.ToDictionary(k => k, k => r.Form[k]);
            }
            else return Reply(new { status = 0 }, new { status = false, msg = "Unknown action" });
            var note = Notes.FirstOrDefault(n => n.Id == t.NoteId);
            if (note != null) note.Updated = Now;
            return Reply(new { status = 1 });
        }
    }
}
