/*
 * Wraps the add-in's HTTP calls to the notes service. Each public method builds a parameter
 * dictionary and sends it through RequestsOld, except file upload, which is a multipart
 * FileUploader post. The target is either a full URL under Properties.Settings.Default.user_domain
 * or a bare endpoint name, and the method then reads fixed JSON paths from the reply into a
 * response model or collection. An attachment flow uploads a file with CreateFileID, then passes
 * the returned id, S3 key, name and content type to CreateNoteForAttachments, CreateNote or
 * SaveAttachment. Every method catches exceptions, logs them with Helper.LogExceptionOnSystem and
 * returns a failure model, partial collection, false or null. The only instance state is an
 * optional DataToSendVM and the counter the autocomplete searches use to drop stale replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OfficeCommon.Models;
using TaldaTro.VM;
using System.Net;
using System.Net.Http;
using System.IO;
using OfficeCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.OneNote;
using TaldaTro.Helpers;

namespace TaldaTro.Helpers
{
    /// <summary>
    /// One instance may serve many calls; the two autocomplete methods share its counter, so
    /// replies are only compared against requests made through the same instance.
    /// </summary>
    public class ApiCaller
    {
        /// <summary>
        /// Optional view model holding share, ticker and tag text; CreateNoteForAttachments reads
        /// and normalises it, and CreateNote only checks whether it is null.
        /// </summary>
        DataToSendVM currentDataContext = null;
        /// <summary>
        /// Incremented before each autocomplete request and echoed back by the server as "counter";
        /// a reply whose counter no longer equals this value came from an older request and its
        /// server results are ignored.
        /// </summary>
        int autoCompleteCounter = 0;
        /// <summary>
        /// A null context is allowed: CreateNoteForAttachments then skips the share/ticker/tag
        /// parsing, and CreateNote leaves an empty Category as an empty string instead of turning
        /// it into null.
        /// </summary>
        public ApiCaller(DataToSendVM currentDataContext = null)
        {
            this.currentDataContext = currentDataContext;
        }
        
        /// <summary>
        /// Reads the whole file into memory and posts it as multipart form data to user_domain +
        /// "/upload/", then maps the JSON reply into an UploadApiResponse. A non-OK status gives
        /// IsSuccess false, and so does any exception, such as a missing file, a network error or
        /// an unparsable body. A reply whose "success" is not true yields a model with none of its
        /// fields set by this method.
        /// </summary>
        public UploadApiResponse CreateFileID(string filepathToUpload)
        {
            try
            {
                string filename = Path.GetFileName(filepathToUpload);
                string filepath = filepathToUpload;
                // FileShare.ReadWrite lets the open succeed even while another handle has the file
                // open for writing.
                FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The buffer is sized from the stream length, so the memory used grows with the
                // file size.
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();
                Dictionary<string, object> nvc = new Dictionary<string, object>();
                nvc.Add("qqfile", filename);
                // The attachment part is always labelled with the PowerPoint presentation MIME
                // type, whatever the file's actual extension.
                nvc.Add("attachments[]", new FileUploader.FileParameter(data, filename, "application/vnd.openxmlformats-officedocument.presentationml.presentation"));
                nvc.Add("chat", "false");
                // These CSRF names are sent as plain form values alongside the file; no token
                // value is fetched here.
                nvc.Add("csrf_name", "csrfmiddlewaretoken");
                nvc.Add("csrf_xname", "X-CSRFToken");
                // The decrypted key travels as an ordinary form field named "apikey" rather than
                // as a header.
                nvc.Add("apikey", Helper.DecryptedUsid);
                string apiUrl = Properties.Settings.Default.user_domain + "/upload/";
                string userAgent = "Excel";
                FileUploader fu = new FileUploader();

                // All form fields and the file go out in one request; the returned HttpWebResponse
                // is disposed by the using block below, and only on the OK path.
                HttpWebResponse wr = fu.MultipartFilePost(apiUrl, userAgent, nvc);

                if (wr.StatusCode == HttpStatusCode.OK)
                {
                    HttpResponseMessage mess = new HttpResponseMessage(HttpStatusCode.OK);
                    string wresp = "";
                    using (HttpWebResponse response = wr)
                    {
                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            // The raw body is wrapped in a UTF-8 StringContent and read straight
                            // back, so wresp ends up holding the same JSON text that was read from
                            // the stream.
                            mess.Content = new StringContent(result, Encoding.UTF8, "application/json");
                            wresp = mess.Content.ReadAsStringAsync().Result;
                        }
                    }

                    JObject jsonResponse = JObject.Parse(wresp);
                    var uploadApiResponse = new UploadApiResponse();
                    // Lower-casing the token's text accepts both a JSON boolean true (rendered
                    // "True") and the string "true".
                    if (jsonResponse != null && jsonResponse["success"] != null && (jsonResponse["success"]).ToString().ToLower() == "true")
                    {
                        uploadApiResponse.FileId = (string) jsonResponse["id"];
                        uploadApiResponse.S3Id = (string) jsonResponse["s3_key"];
                        uploadApiResponse.FileName = (string) jsonResponse["filename"];
                        // content_type is nested under "data"; if "data" is absent the indexer
                        // returns null, the next index throws, and the catch turns the whole
                        // upload into a failure.
                        uploadApiResponse.ContentType = (string)jsonResponse["data"]["content_type"];
                        uploadApiResponse.IsSuccess = true;
                    }
                    return uploadApiResponse;
                }
                else
                {
                    return new UploadApiResponse() { IsSuccess = false };
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new UploadApiResponse() { IsSuccess = false };
            }
        }

        /// <summary>
        /// Posts a single-element "dataDict" list describing an already uploaded file to
        /// create_note_for_attachments, and returns the first note id plus the status flag from the
        /// reply. When a context is set, it also normalises the context's share, ticker and tag
        /// text into lists of users, groups, tickers and tags.
        /// </summary>
        public CreateNoteForAttachmentResponse CreateNoteForAttachments(string filepathToUpload, string noteTitle, string FileID, string FileName, string ContentType)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/create_note_for_attachments/";
                List<Dictionary<string, object>> ListFileToSend = new List<Dictionary<string, object>>();
                Dictionary<string, object> DictFileToSend = new Dictionary<string, object>();

                DictFileToSend.Add("file_id", FileID);
                DictFileToSend.Add("filename", FileName);
                // data_id is sent as the fixed string "4", the same value SaveAttachment sends.
                DictFileToSend.Add("data_id", "4");
                DictFileToSend.Add("content_type", ContentType); ;
                DictFileToSend.Add("title", noteTitle);
                ListFileToSend.Add(DictFileToSend);

                List<string> TickersList = new List<string>();
                List<string> UserGroupsList = new List<string>();
                List<string> TagsList = new List<string>();
                List<string> UsersList = new List<string>();
                if (currentDataContext != null)
                {
                    // Null strings are replaced with empty strings on the shared view model
                    // itself, so the Replace and Split calls below never see null and later
                    // readers of the context see "" instead.
                    if (currentDataContext.NoteShareSettings == null) currentDataContext.NoteShareSettings = "";
                    if (currentDataContext.NoteTickers == null) currentDataContext.NoteTickers = "";
                    if (currentDataContext.NoteTags == null) currentDataContext.NoteTags = "";
                    // Share text is a comma list such as "@userA,Sales(Group),". Stripping "@"
                    // gives "userA,Sales(Group),", which splits into ["userA","Sales(Group)",""].
                    string unformattedSharewithList = currentDataContext.NoteShareSettings.Replace("@", "");

                    string unformattedTagsList = currentDataContext.NoteTags.Replace("#", "");
                    List<string> lstOfSharewith = unformattedSharewithList.Split(',').ToList();
                    // Tickers are lower-cased before splitting; tags have "#" removed, so
                    // "#t1,#t2," becomes ["t1","t2",""].
                    TickersList = currentDataContext.NoteTickers.ToLower().Split(',').ToList();
                    TagsList = unformattedTagsList.Split(',').ToList();
                    // The last share entry is removed unconditionally, which relies on the share
                    // text ending with a comma. Ticker and tag lists lose their last element only
                    // when it is empty. Any exception in this line is swallowed.
                    try { if (lstOfSharewith.Any()) lstOfSharewith.RemoveAt(lstOfSharewith.Count - 1); if (TickersList.Last() == "") TickersList.RemoveAt(TickersList.Count - 1); if (TagsList.Last() == "") TagsList.RemoveAt(TagsList.Count - 1); } catch { }
                    foreach (var sh in lstOfSharewith)
                    {
                        // 7 is the length of "(Group)". With the example above, "Sales(Group)"
                        // adds "Sales" to the group list and "userA" goes to the user list.
                        if (sh.EndsWith("(Group)")) UserGroupsList.Add(sh.Substring(0, sh.Length - 7));
                        else UsersList.Add(sh);
                    }
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // The serialised value looks like
                // [{"file_id":…,"filename":…,"data_id":"4","content_type":…,"title":…}], sent as
                // one form field.
                parameters.Add("dataDict", JsonConvert.SerializeObject(ListFileToSend));

                // Full-URL calls pass the decrypted user key and false; bare endpoint names
                // elsewhere in this class pass an empty key and true.
                RequestsOld req = new RequestsOld(url, parameters, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                // JValue.ToString renders a JSON boolean true as "True", hence the string
                // comparison. A missing path or an empty note_id_arr throws, and the catch below
                // turns that into IsSuccess false.
                var noteApiResponse = new CreateNoteForAttachmentResponse()
                {
                    NoteId = ((JValue)jsonResponse["response"]["note_id_arr"][0]).ToString(),
                    IsSuccess = ((JValue)jsonResponse["response"]["status"]).ToString() == "True"
                };

                return noteApiResponse;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // On any failure the connection is also checked, after the exception has been
                // logged.
                Helper.CheckInternetConnection();
                return new CreateNoteForAttachmentResponse()
                {
                    IsSuccess = false
                };
            }

        }

        /// <summary>
        /// Renames the attachment stored under s3key for the given note; returns true only when the
        /// reply's "result" renders as "True". A missing "result" or any exception gives false.
        /// </summary>
        public bool UpdateAttachement(string noteId, string s3key, string noteNewName)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/update_attachment/";
                var req = new RequestsOld(url, new Dictionary<string, string>() {
                    { "note_id", noteId },
                    { "s3_id", s3key },
                    { "file_name", noteNewName }
                }, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                bool success = ((JValue)jsonResponse["result"]).ToString() == "True";
                return success;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Fetches the first page of up to 15 notes, newest update first, optionally filtered by
        /// one tag and/or one ticker. It maps each note into a SearchedNote with owners, dates,
        /// tags and tickers, then replaces private ticker ids with labels from
        /// FetchExcelTickerLabels. IsSuccess comes from the reply's response.status.
        /// </summary>
        public FetchNotesListViewResponse FetchNotesListView(string query, string tag = "", string ticker = "")
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/fetch_notes_list_view/";
                var parametersList = new Dictionary<string, string>() {
                    { "query", query },
                    { "filter", "all" },
                    { "start", "0" },
                    { "size", "15" },
                    { "order", "note_updated_date:desc" },
                    { "mode", "all" },
                    { "counter", "2" }
                };

                if (!string.IsNullOrEmpty(tag))
                {
                    var tagId = "";
                    try
                    {
                        // The tag text is resolved to an id through the cached AddIn.TagsDetails;
                        // if that throws, the failure is logged and tagId stays empty.
                        tagId = CommonHelper.GetTagIdFromTagDetails(AddIn.TagsDetails, tag);
                    }
                    catch(Exception ex)
                    {
                        Helper.LogExceptionOnSystem("Hashtag to ID conversion fails." + ex.ToString());
                    }
                    // An unresolved tag leaves the filter out entirely, so the search then runs
                    // unfiltered by tag rather than failing. A resolved tag is sent as a
                    // one-element JSON array.
                    if (!string.IsNullOrEmpty(tagId)) parametersList.Add("tags", JsonConvert.SerializeObject(new List<string>() { tagId }));
                }

                // The ticker is sent exactly as given, with no case change, unlike
                // UpdateNoteTagTicker and CreateNote, which lower-case tickers.
                if (!string.IsNullOrEmpty(ticker)) parametersList.Add("tickers", JsonConvert.SerializeObject(new List<string>() { ticker }));

                var req = new RequestsOld(url, parametersList, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                JToken resultTag = jsonResponse["result"]["notes"];

                var searchNoteResponse = new FetchNotesListViewResponse();
                foreach (JObject obj in resultTag)
                {
                    try
                    {
                        // Flattens the "allowed" and "allowed_groups" JSON arrays into one display
                        // string. For example, indented ["userA","userB"] with empty groups loses
                        // newlines, brackets and quotes to become "userA,  userB, ". The trim on
                        // the next line reduces that to "userA,  userB", keeping the inner spacing
                        // from the indented JSON.
                        string allowed = obj["allowed"].ToString().Replace(Environment.NewLine, string.Empty).Replace("[", "").Replace("]", "").Replace("\"", "").TrimStart().TrimStart(new char[] { ',' }) + ", " + obj["allowed_groups"].ToString().Replace(Environment.NewLine, string.Empty).Replace("[", "").Replace("]", "").Replace("\"", "").TrimStart().TrimStart(new char[] { ',' });
                        allowed = allowed.TrimEnd().TrimEnd(new char[] { ',' });
                        // IsDisabled is true only when the note belongs to someone other than the
                        // stored username and its "collab" value is "0".
                        var searchedNote = new OfficeCommon.Models.SearchedNote()
                        {
                            NoteId = obj["id"].ToString().Replace(Environment.NewLine, string.Empty),
                            NoteTitle = obj["note_title"].ToString().Replace(Environment.NewLine, string.Empty),
                            NoteOwner = allowed,
                            NoteType = obj["type"].ToString().Replace(Environment.NewLine, string.Empty),
                            CreatedDate = CommonHelper.ConvertUnixTimeStampToShortDateTime(Math.Round(((double)obj["note_creation_date"] / 1000))),
                            LastUpdatedDate = CommonHelper.ConvertUnixTimeStampToShortDateTime(Math.Round(((double)obj["timestamp"] / 1000))),
                            IsDisabled = obj["user"].ToString() != Properties.Settings.Default.username
                            && obj["collab"].ToString() == "0"
                        };
                        // Each tag id is looked up in AddIn.TagsDetails and ids not found there
                        // are skipped. A tag with a CategoryId shows as "#Parent: Name" (e.g.
                        // "#Sector: Tech"), others as "#Name", joined with commas.
                        var tags = obj["tag_ids"].ToList();
                        var tagsString = "";
                        foreach (var tagId in tags)
                        {
                            var tagDetail = AddIn.TagsDetails.FirstOrDefault(tg => tg.Id == tagId.ToString());
                            if (tagDetail != null) tagsString += "#" + (string.IsNullOrEmpty(tagDetail.CategoryId) ? tagDetail.Name : tagDetail.ParentCategory + ": " + tagDetail.Name) + ",";
                        }
                        searchedNote.NoteTags = tagsString.TrimEnd(new char[] { ',' });
                        
                        string combinedTickers = "";
                        try
                        {
                            // Values() yields the property values of the ticker_details object,
                            // and each entry's "label" is upper-cased. If anything here throws,
                            // the exception is swallowed and NoteTickers is not assigned for this
                            // note.
                            if (obj["ticker_details"] != null && !string.IsNullOrEmpty(obj["ticker_details"].ToString()))
                            {
                                var tickerDetails = obj["ticker_details"].Values();
                                foreach (var tickerDetail in tickerDetails) combinedTickers += tickerDetail["label"].ToString().ToUpper() + ",";
                            }
                            searchedNote.NoteTickers = combinedTickers.TrimEnd(new char[] { ',' });
                        }
                        catch (Exception) { }
                        searchNoteResponse.SearchedNotes.Add(searchedNote);
                    }
                    catch (Exception ex)
                    {
                        // A note that fails to parse is logged and left out; the remaining notes
                        // are still processed.
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                }
                // Collects every ticker of each note whose ticker string contains ":pvt",
                // including that note's non-private tickers, as one batch for the label lookup.
                var pvtTickers = new List<string>();
                if (searchNoteResponse.SearchedNotes != null)
                    foreach (OfficeCommon.Models.SearchedNote searchedNote in searchNoteResponse.SearchedNotes)
                        if (searchedNote.NoteTickers.Contains(":pvt")) pvtTickers.AddRange(searchedNote.NoteTickers.Split(',').ToList());

                try
                {
                    if (pvtTickers.Count > 0)
                    {
                        var excelTickersLabels = FetchExcelTickerLabels(pvtTickers);
                        foreach (OfficeCommon.Models.SearchedNote s in searchNoteResponse.SearchedNotes)
                        {
                            if (s.NoteTickers.Contains(":pvt"))
                            {
                                foreach (string sTicker in excelTickersLabels.Keys)
                                {
                                    // Response keys are stripped of spaces and surrounding
                                    // brackets before matching, and each match is replaced by
                                    // plain substring replacement in the note's ticker string.
                                    string pKey = sTicker.TrimStart().TrimEnd().TrimStart(new char[] { '[' }).TrimEnd(new char[] { ']' });
                                    if (s.NoteTickers.Contains(pKey)) s.NoteTickers = s.NoteTickers.Replace(pKey, excelTickersLabels[sTicker]);
                                }
                            }
                        }
                    }
                }
                catch { }
                // The status is read only after all notes are mapped; if response.status is
                // missing, the outer catch discards the notes already collected and returns a
                // failure.
                searchNoteResponse.IsSuccess = jsonResponse["response"]["status"].ToString() == "True";
                return searchNoteResponse;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new FetchNotesListViewResponse()
                {
                    IsSuccess = false
                };
            }
        }

        /// <summary>
        /// Fetches one note's HTML payload and keeps the whole reply in jobject for callers.
        /// IsSuccess needs result.status "True" and result.active "1", and IsParentNote is true
        /// when parent_id renders empty. A missing "result" or "parent_id" throws and becomes
        /// IsSuccess false.
        /// </summary>
        public GetNoteHtmlResponse GetNoteHtml(string noteId)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/get_note_html/";
                var req = new RequestsOld(url, new Dictionary<string, string>() {
                    { "id", noteId },
                    { "first_get", "1" },
                    { "team_hl", "true" },
                    { "title", "" },
                    { "counter", "1" }
                }, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                JToken resultTag = jsonResponse["result"];
                // Returns early when the status is not "True", so in that case jobject and
                // IsParentNote are left unset.
                if (((JValue)resultTag["status"]).ToString() != "True") return new GetNoteHtmlResponse() { IsSuccess = false };
                bool noteFetchSuccess = ((JValue)resultTag["status"]).ToString() == "True" && ((JValue)resultTag["active"]).ToString() == "1";
                var noteApiResponse = new GetNoteHtmlResponse()
                {
                    IsSuccess = noteFetchSuccess,
                    jobject = jsonResponse,
                    IsParentNote = string.IsNullOrEmpty(((JValue)resultTag["parent_id"]).ToString())
                };
                return noteApiResponse;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteHtmlResponse()
                {
                    IsSuccess = false
                };
            }
        }

        /// <summary>
        /// Links an already uploaded file, identified by file id and S3 key, to an existing note by
        /// posting a one-element "dataDict" list. Success follows response.status only.
        /// </summary>
        public SaveAttachmentResponse SaveAttachment(string fileId, string contentType, string filename, string s3key, string noteId)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/save_attachment/";
                List<Dictionary<string, object>> ListFileToSend = new List<Dictionary<string, object>>();
                Dictionary<string, object> DictFileToSend = new Dictionary<string, object>();
                DictFileToSend.Add("file_id", fileId);
                DictFileToSend.Add("content_type", contentType);
                DictFileToSend.Add("filename", filename);
                DictFileToSend.Add("data_id", "4");
                DictFileToSend.Add("s3_id", s3key);
                DictFileToSend.Add("note_id", noteId);
                ListFileToSend.Add(DictFileToSend);
                var req = new RequestsOld(url, new Dictionary<string, string>() {{ "dataDict", JsonConvert.SerializeObject(ListFileToSend) }}, Helper.DecryptedUsid, false);

                JObject jsonResponse = req.GetJObject();
                var noteApiResponse = new SaveAttachmentResponse()
                {
                    IsSuccess = ((JValue)jsonResponse["response"]["status"]).ToString() == "True"
                };

                return noteApiResponse;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new SaveAttachmentResponse()
                {
                    IsSuccess = false
                };
            }

        }

        /// <summary>
        /// Resolves which note is the parent and its title. If the fetched note is itself a parent,
        /// its own title and id are used; otherwise a second GetNoteHtml call fetches the parent.
        /// When the first fetch fails, IsSuccess is false, the title and parent id stay empty, and
        /// jobject is whatever that failed response carried.
        /// </summary>
        public GetNoteHtmlWithParentAttributesResponse GetNoteHtmlWithParentAttributes(string noteId)
        {
            try
            {
                var response = GetNoteHtml(noteId);
                GetNoteHtmlResponse parentNoteResponse = null;
                string parentNoteTitle = "";
                string noteParentId = "";
                var fetchNoteHtmlAndParentAttributesResponse = new GetNoteHtmlWithParentAttributesResponse();
                if (response.IsSuccess)
                {
                    parentNoteResponse = null;
                    if (response.IsParentNote)
                    {
                        parentNoteTitle = ((JValue)response.jobject["result"]["title"]).ToString();
                        noteParentId = ((JValue)response.jobject["result"]["id"]).ToString();
                    }
                    else
                    {
                        noteParentId = ((JValue)response.jobject["result"]["parent_id"]).ToString();
                        parentNoteResponse = GetNoteHtml(noteParentId);
                        // If the parent cannot be fetched, the title becomes "No Access" and
                        // adding attachments is disabled, while IsSuccess still reflects the child
                        // fetch and jobject still holds the child's reply.
                        if (parentNoteResponse.IsSuccess) parentNoteTitle = ((JValue)parentNoteResponse.jobject["result"]["title"]).ToString();
                        else
                        {
                            parentNoteTitle = "No Access";
                            fetchNoteHtmlAndParentAttributesResponse.DisableAddNewAttachment = true;
                        }
                    }
                }
                fetchNoteHtmlAndParentAttributesResponse.IsSuccess = response.IsSuccess;
                fetchNoteHtmlAndParentAttributesResponse.NoteTitle = parentNoteTitle;
                fetchNoteHtmlAndParentAttributesResponse.ParentNoteId = noteParentId;
                fetchNoteHtmlAndParentAttributesResponse.jobject = response.jobject;
                return fetchNoteHtmlAndParentAttributesResponse;

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteHtmlWithParentAttributesResponse()
                {
                    IsSuccess = false
                };
            }
        }

        /// <summary>
        /// Looks up the note created from an original file by its S3 key. An empty result object
        /// ("{}") means no such note and gives IsSuccess false.
        /// </summary>
        public GetNoteByOriginalFileS3IdResponse GetNoteByOriginalFileS3Id(string s3_id)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/get_note_by_original_file_s3_id/";
                var req = new RequestsOld(url, new Dictionary<string, string>() { { "s3_id", s3_id } }, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                JToken resultTag = jsonResponse["result"];
                if (resultTag.ToString() == "{}") return new GetNoteByOriginalFileS3IdResponse() { IsSuccess = false };
                // IsSuccess is evaluated before NoteId, but NoteId reads note_id unconditionally,
                // so a result without note_id throws and ends in the catch with IsSuccess false.
                var noteApiResponse = new GetNoteByOriginalFileS3IdResponse()
                {
                    IsSuccess = ((JValue)jsonResponse["response"]["status"]).ToString() == "True" && resultTag["note_id"] != null && !string.IsNullOrEmpty(((JValue)resultTag["note_id"]).ToString()),
                    NoteId = ((JValue)resultTag["note_id"]).ToString()
                };
                return noteApiResponse;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteByOriginalFileS3IdResponse()
                {
                    IsSuccess = false
                };
            }
        }

        /// <summary>
        /// Requests metadata for several notes at once and builds a map from each note id to a
        /// comma-joined string of its entity entries. Any requested id missing from the result
        /// throws, so the whole call fails.
        /// </summary>
        public FetchDocsMetaDataResponse FetchDocsMetaData(List<string> noteIds)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/fetch_docs_meta_data/";
                // Removes every "user-" substring from the URL, so a domain beginning "user-abc"
                // is addressed as "abc"; this endpoint also uses the decrypted Apid key instead of
                // the Usid key.
                url = url.Replace("user-", "");
                var req = new RequestsOld(url, new Dictionary<string, string>() { { "doc_ids", JsonConvert.SerializeObject(noteIds) } }, Helper.DecryptedApid, false);
                JObject jsonResponse = req.GetJObject();
                JToken resultTag = jsonResponse["result"];

                var noteToTickersMap = new Dictionary<string, string>();
                foreach (string noteId in noteIds)
                {
                    JToken entitiesToken = resultTag[noteId]["entity_info"];
                    string tickersString = "";
                    foreach (JToken tickerToken in entitiesToken)
                    {
                        // Each entry contributes its first child token. For example, two entries
                        // produce "A, B, ", which the next line trims to "A, B".
                        tickersString += tickerToken.First + ", ";
                    }
                    tickersString = tickersString.TrimEnd().TrimEnd(new char[] { ',' });
                    noteToTickersMap[noteId] = tickersString;
                }
                var isSuccess = ((JValue)jsonResponse["response"]["status"]).ToString() == "True";
                var fetchDocsMetaDataResponse = new FetchDocsMetaDataResponse()
                {
                    IsSuccess = isSuccess,
                    NoteToTickers = noteToTickersMap
                };
                return fetchDocsMetaDataResponse;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new FetchDocsMetaDataResponse()
                {
                    IsSuccess = false
                };
            }
        }

        /// <summary>
        /// Builds a share request granting one user access to the note. The reply is never read, so
        /// the caller gets no result, and only exceptions raised while building the request are
        /// logged.
        /// </summary>
        public void ShareNewUserNote(string noteId, string share_user)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/share_new_user_note/";
                var req = new RequestsOld(url, new Dictionary<string, string>() {
                    { "note_id", noteId },
                    { "share_user", share_user },
                    { "action", "add" },
                    { "counter", "1" }
                }, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Uses the same share endpoint as ShareNewUserNote but sends "user_group" instead of
        /// "share_user"; the reply is likewise not read.
        /// </summary>
        public void ShareNewUserGroupNote(string noteId, string user_group)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/share_new_user_note/";
                var req = new RequestsOld(url, new Dictionary<string, string>() {
                    { "note_id", noteId },
                    { "user_group", user_group },
                    { "action", "add" },
                    { "counter", "1" }
                }, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Adds one tag or ticker term to a note; field names which one. Only tickers are
        /// lower-cased first, matching the lower-case tickers CreateNote sends, and no reply is
        /// read.
        /// </summary>
        public void UpdateNoteTagTicker(string noteId, string field, string term)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/update_note_tag_ticker/";
                if (field == "ticker")
                    term = term.ToLower();
                var req = new RequestsOld(url, new Dictionary<string, string>() {
                    { "id", noteId },
                    { "field", field },
                    { "action", "add" },
                    { "term", term },
                    { "counter", "1" }
                }, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Asks the bare "fetch_excel_ticker_labels" endpoint for display labels of the given
        /// ticker ids and returns a map from cleaned id to label. If anything throws, the entries
        /// collected so far are returned.
        /// </summary>
        public Dictionary<string, string> FetchExcelTickerLabels(List<string> tickerList)
        {
            Dictionary<string, string> retMap = new Dictionary<string, string>();
            try
            {
                string fetchLabelExcelTickerApiUrl = "fetch_excel_ticker_labels";
                RequestsOld excelTickerTokenLabelReq = new RequestsOld(fetchLabelExcelTickerApiUrl, new Dictionary<string, string>() 
                {
                    { "tickers", JsonConvert.SerializeObject(tickerList)}
                }, "", true);
                JObject excelTickerjsonResponse = excelTickerTokenLabelReq.GetJObject();

                // A null result is skipped and gives an empty map; a result that is not a JSON
                // object makes the cast throw, which also ends with the map as filled so far.
                JObject excelTickerFetchToken = (JObject)excelTickerjsonResponse["result"];
                if (excelTickerFetchToken != null)
                {
                    foreach (var item in excelTickerFetchToken)
                    {
                        // Keys are stripped of brackets, quotes and spaces, so a key written as
                        // ["abc:pvt"] is stored as abc:pvt.
                        string ticker = item.Key.Trim().Replace("[", "").Replace("]", "").Trim().Replace("\"", "").Trim().ToString();
                        retMap[ticker.ToString()] = item.Value.ToString();
                    }
                }
                return retMap;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return retMap;
            }
        }
        

        /// <summary>
        /// Returns the user's custom note type names, trimmed, with blank names dropped. An entry
        /// that fails to parse is logged with its message and skipped, and an outer failure returns
        /// what was gathered so far.
        /// </summary>
        public List<string> GetAllNoteTypeForUser()
        {
            List<string> categoryList = new List<string>();
            try
            {
                RequestsOld req = new RequestsOld(Properties.Settings.Default.user_domain + "/api/get_all_note_type_for_user/", null, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                JArray jsonResult = (JArray)jsonResponse["result"];
                foreach (var category in jsonResult)
                {
                    try
                    {
                        var categoryName = ((JValue)category["custom_type_name"]).ToString().Trim();
                        if (!string.IsNullOrEmpty(categoryName)) categoryList.Add(categoryName);
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem("Error in parsing category", new object[] { ex.Message });
                    }
                }
                return categoryList;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return categoryList;
            }
        }

        /// <summary>
        /// Returns the user's own company entries as ticker and name pairs; if parsing fails part
        /// way, the entries added so far are returned.
        /// </summary>
        public List<UserEntity> FetchUserCompaniesTicker()
        {
            List<UserEntity> retList = new List<UserEntity>();
            try
            {
                RequestsOld req = new RequestsOld(Properties.Settings.Default.user_domain + "/api/fetch_user_companies_ticker/", null, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                JArray jsonResult = (JArray)jsonResponse["result"];
                // Commas in company names become spaces, so "Foo, Ltd" is stored as "Foo  Ltd". A
                // missing ticker or company_name throws and stops the loop.
                foreach (var data in jsonResult) retList.Add(new UserEntity() { Ticker = ((JValue)data["ticker"]).ToString(), CompanyName = ((JValue)data["company_name"]).ToString().Replace(',', ' ') });
                return retList;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return retList;
            }
        }
        /// <summary>
        /// Sets a note's category, which the server receives under the name "kind"; no reply is
        /// read.
        /// </summary>
        public void SetNoteCategory(string noteId, string category)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/set_note_kind/";
                var req = new RequestsOld(url, new Dictionary<string, string>() {
                    { "note_id", noteId },
                    { "kind", category },
                    { "counter", "1" }
                }, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Creates an attachment note with one parent file, any number of child files, tickers, tag
        /// ids, allowed users and groups, and an optional category. The id of the created note is
        /// returned as ParentNoteId. A null Ticker or ShareSettings throws and yields IsSuccess
        /// false.
        /// </summary>
        public NotesApiResponse CreateNote(string parentFileId, List<string> childFileIdList, NoteToSendInfoBase noteToSendInfo)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/notes/";
                string type = "attachment";
                // Parent and child files go out as JSON arrays of {"file_id":…} objects; an empty
                // childFileIdList sends "[]".
                var parentFile = new List<Dictionary<string, string>>() { new Dictionary<string, string>() { { "file_id", parentFileId } } };
                var childFiles = new List<Dictionary<string, string>>();
                foreach (string childFileId in childFileIdList) childFiles.Add(new Dictionary<string, string>() { { "file_id", childFileId } });
                List<string> excludeCompanyList = new List<string>();
                // Tickers are lower-cased and a trailing empty entry is dropped, so "ABC,xyz,"
                // becomes ["abc","xyz"].
                excludeCompanyList = noteToSendInfo.Ticker.ToLower().Split(',').ToList();
                try { if (excludeCompanyList.Last() == "") excludeCompanyList.RemoveAt(excludeCompanyList.Count - 1); } catch { }
                List<string> excludeTagsList = new List<string>();
                // Tag ids are split only when present; an empty string keeps the list empty, so
                // "[]" is sent.
                if (!string.IsNullOrEmpty(noteToSendInfo.TagIds)) excludeTagsList = noteToSendInfo.TagIds.Split(',').ToList();
                try { if (excludeTagsList.Last() == "") excludeTagsList.RemoveAt(excludeTagsList.Count - 1); } catch { }
                List<string> excludeUsersList = new List<string>();
                List<string> excludeUserGroupsList = new List<string>();
                string unformattedSharewithList = noteToSendInfo.ShareSettings.Replace("@", "");
                List<string> lstOfSharewith = unformattedSharewithList.Split(',').ToList();
                // As in CreateNoteForAttachments, the last share entry is always removed, which
                // expects ShareSettings to end with a comma; "(Group)" entries go to groups with
                // the suffix cut off.
                try { if (lstOfSharewith.Any()) lstOfSharewith.RemoveAt(lstOfSharewith.Count - 1); } catch { }
                foreach (var sh in lstOfSharewith)
                {
                    if (sh.EndsWith("(Group)")) excludeUserGroupsList.Add(sh.Substring(0, sh.Length - 7));
                    else excludeUsersList.Add(sh);
                }
                if(currentDataContext != null)
                {
                    // An empty category becomes null only when a context was supplied; without
                    // one, "" is sent as is.
                    if (noteToSendInfo.Category == "") noteToSendInfo.Category = null;
                }

                var parameters = new Dictionary<string, string>() {
                    { "ref", noteToSendInfo.ReferenceId },
                    { "type", type },
                    { "title", noteToSendInfo.FileName },
                    { "file", JsonConvert.SerializeObject(parentFile) },
                    { "attachments", JsonConvert.SerializeObject(childFiles) },
                    { "tickers", JsonConvert.SerializeObject(excludeCompanyList) },
                    { "tags", JsonConvert.SerializeObject(excludeTagsList) },
                    { "allowed_users", JsonConvert.SerializeObject(excludeUsersList) },
                    { "allowed_groups", JsonConvert.SerializeObject(excludeUserGroupsList) },
                    { "category", noteToSendInfo.Category }
                };


                RequestsOld req = new RequestsOld(url, parameters, Helper.DecryptedUsid, false);

                JObject jsonResponse = req.GetJObject();
                var noteApiResponse = new NotesApiResponse();
                if (jsonResponse != null)
                {
                    // When there is no top-level "id", the id is taken from error.inner_error.id,
                    // and IsSuccess is still set to true. An error reply that carries a note id
                    // therefore counts as success; a reply with neither path throws and becomes a
                    // failure.
                    if (jsonResponse.ContainsKey("id")) noteApiResponse.ParentNoteId = jsonResponse["id"].ToString();
                    else noteApiResponse.ParentNoteId = ((JValue)jsonResponse["error"]["inner_error"]["id"]).ToString();
                    noteApiResponse.IsSuccess = true;
                }
                return noteApiResponse;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                Helper.CheckInternetConnection();
                return new NotesApiResponse()
                {
                    IsSuccess = false
                };
            }
        }

        /// <summary>
        /// Returns workspace names mapped to their SSO flag and SSO URL from the bare
        /// "get_addin_workspaces" endpoint. A false status or null reply gives an empty map, and an
        /// exception part way returns the entries added so far.
        /// </summary>
        public Dictionary<string, WorkspaceMeta> GetAddinWorkspaces() 
        {
            Dictionary<String, WorkspaceMeta> retMap = new Dictionary<string, WorkspaceMeta>();
            try
            {
                string apiUrl = "get_addin_workspaces";
                RequestsOld Req = new RequestsOld(apiUrl, null, "", true);
                JObject jsonResponse = Req.GetJObject();
                if (jsonResponse != null)
                {
                    // The explicit bool cast throws if status is missing or not convertible, which
                    // the catch turns into the current map.
                    if ((bool)jsonResponse["response"]["status"])
                    {
                        JObject resobj = (JObject)jsonResponse["result"];
                        foreach (var item in resobj)
                        {
                            string workspace = item.Key;
                            WorkspaceMeta workspaceMeta = new WorkspaceMeta();
                            workspaceMeta.isSso = (bool)item.Value["isSso"];
                            workspaceMeta.ssoUrl = (string)item.Value["ssoUrl"];
                            retMap.Add(workspace, workspaceMeta);
                        }
                    }
                }
                
                return retMap;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return retMap;
            }
        }

        /// <summary>
        /// Creates one or more tags, as hash tags when category is null or empty and as category
        /// tags otherwise, and returns the created tags' ids and names. An empty or non-true reply
        /// gives IsSuccess false.
        /// </summary>
        public CategoryTagsResponse CategoryTags(string tag_name, string category, string group)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/category_tags/";
                Dictionary<string, string> cat_tag_detail = new Dictionary<string, string>();
                // The tag text is passed through CommonHelper.TrimIndividualStrings with ',' and '
                // ' before it is placed in the JSON detail object.
                tag_name = CommonHelper.TrimIndividualStrings(tag_name, ",", ' ');
                cat_tag_detail.Add("category_tag_name", tag_name);
                cat_tag_detail.Add("category_name", category);
                string tag_type;
                if (string.IsNullOrEmpty(category)) tag_type = "hash_tag";
                else tag_type = "category_tag";

                var req = new RequestsOld(url, new Dictionary<string, string>() {
                    { "category_tag_details", JsonConvert.SerializeObject(cat_tag_detail) },
                    { "tag_type", tag_type },
                    { "action", "add" },
                    { "group", group }
                }, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                if ((bool)jsonResponse["response"]["status"] && jsonResponse["result"] != null)
                {
                    CategoryTagsResponse catresp = null;
                    List<KeyValuePair<string, string>> tagsNameIdMapping = null;
                    // Every non-null entry overwrites CategoryId, ParentCategory and Group, so
                    // with several entries the last one's values are kept. All entries add an (id,
                    // name) pair to TagsInfo in reply order.
                    for (int i = 0; i < jsonResponse["result"].Count(); i++)
                    {
                        if (jsonResponse["result"][i] != null)
                        {
                            if (catresp == null) catresp = new CategoryTagsResponse();
                            catresp.CategoryId = ((JValue)jsonResponse["result"][i]["category_id"]).ToString();
                            catresp.ParentCategory = ((JValue)jsonResponse["result"][i]["parent_category"]).ToString();
                            catresp.Group = ((JValue)jsonResponse["result"][i]["group"]).ToString();
                            catresp.IsSuccess = true;
                            if (tagsNameIdMapping == null) tagsNameIdMapping = new List<KeyValuePair<string, string>>();
                            tagsNameIdMapping.Add(new KeyValuePair<string, string>(((JValue)jsonResponse["result"][i]["id"]).ToString(), ((JValue)jsonResponse["result"][i]["name"]).ToString()));
                        }
                    }
                    if (catresp != null)
                    {
                        catresp.TagsInfo = tagsNameIdMapping;
                        return catresp;
                    }
                    return new CategoryTagsResponse()
                    {
                        IsSuccess = false
                    };
                }
                return new CategoryTagsResponse()
                {
                    IsSuccess = false
                };
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new CategoryTagsResponse()
                {
                    IsSuccess = false
                };
            }
        }
        

        /// <summary>
        /// Autocomplete for entity search through OfficeConstants.apiEndPointDomain. Server results
        /// are kept only when the reply's counter matches the latest request, local user entities
        /// matching the text are added, and entries whose TickerId has no ':' are ordered ahead of
        /// those with one.
        /// </summary>
        public List<TickerInfo> GetExcelAutocompleteOld(string textBoxText, bool forExcelFormula = false)
        {
            List<TickerInfo> autoCompleteTickerBodyModelSortedList = new List<TickerInfo>();
            List<TickerInfo> autoCompleteheterBodyModel = new List<TickerInfo>();
            try
            {
                // Incremented before the request is built; a newer call made before this reply is
                // handled changes the value, so the check below rejects this reply's server
                // results.
                autoCompleteCounter++;
                String url = OfficeConstants.apiEndPointDomain + "api/get_excel_autocomplete/";
                string pagetype = forExcelFormula ? "company" : "notebook";
                var req = new RequestsOld(url, new Dictionary<string, string>() {
                    { "pagetype", pagetype },
                    { "suggest", textBoxText },
                    { "counter", autoCompleteCounter.ToString() }
                }, "", false);

                JObject jsonResponse = req.GetJObject();
                // A null reply returns the still empty list.
                if (jsonResponse == null) return autoCompleteheterBodyModel; //Return from here if connection activation failed and jsonResponse is null
                // Reply counter mismatch: server entries are dropped, but local UserEntityData
                // matches are still added below.
                if (autoCompleteCounter == (Int32)(req.GetJObject()["counter"]))
                {
                    foreach (var data in req.GetJObject()["result"])
                    {
                        // For formula use only unmapped entities are kept, all flagged
                        // IsDalretoTicker; otherwise every entity is kept and the flag records
                        // whether "mapped" is present.
                        if (forExcelFormula && data["mapped"] == null)
                        {
                            autoCompleteheterBodyModel.Add(new TickerInfo()
                            {
                                TickerId = ((JValue)data["_id"]).ToString(),
                                TokenLabel = ((JValue)data["token_label"]).ToString(),
                                Name = ((JValue)data["name"]).ToString(),
                                IsDalretoTicker = true
                            });
                        }
                        else if (!forExcelFormula)
                        {
                            autoCompleteheterBodyModel.Add(new TickerInfo()
                            {
                                TickerId = ((JValue)data["_id"]).ToString(),
                                TokenLabel = ((JValue)data["token_label"]).ToString(),
                                Name = ((JValue)data["name"]).ToString(),
                                IsDalretoTicker = data["mapped"] != null
                            });
                        }
                    }
                }

                // Matching upper-cases the stored ticker and name but not textBoxText, so letters
                // in the search text only match when typed in upper case; every match is flagged
                // IsDalretoTicker.
                if (Helper.UserEntityData != null && Helper.UserEntityData.Any())
                {
                    foreach (var ue in Helper.UserEntityData)
                        if (ue.Ticker.ToUpper().Contains(textBoxText) || ue.CompanyName.ToUpper().Contains(textBoxText))
                        {

                            autoCompleteheterBodyModel.Add(new TickerInfo()
                            {
                                TickerId = ue.Ticker.ToString(),
                                TokenLabel = ue.Ticker.ToString(),
                                Name = ue.CompanyName.ToString(),
                                IsDalretoTicker = true
                            });
                        }
                }
                // The two passes keep the original order within each group, e.g. ["a:1","B","c:2"]
                // becomes ["B","a:1","c:2"].
                if (autoCompleteheterBodyModel != null && autoCompleteheterBodyModel.Any())
                    foreach (var data in autoCompleteheterBodyModel) if (!data.TickerId.Contains(":")) autoCompleteTickerBodyModelSortedList.Add(data);
                foreach (var data in autoCompleteheterBodyModel) if (data.TickerId.Contains(":")) autoCompleteTickerBodyModelSortedList.Add(data);
                return autoCompleteTickerBodyModelSortedList;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // On an exception the list is returned in its unsorted order with whatever entries
                // were added before the failure.
                return autoCompleteheterBodyModel;
            }
        }

        /// <summary>
        /// Replaces a note's tickers with the given labels after dropping blank and duplicate
        /// entries; returns true when the reply carries a non-empty "id". A missing id or any
        /// exception gives false.
        /// </summary>
        public bool UpdateNoteTags(string noteId, List<string> tokenLabels)
        {
            try
            {
                tokenLabels = tokenLabels.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
                bool result = false;

                // The note id is placed in the URL path, so the request targets that specific note
                // at /api/notes/{id}/.
                String url = Properties.Settings.Default.user_domain + "/api/notes/" + noteId + "/";
                var dictObject = new Dictionary<string, string>() { { "tickers", JsonConvert.SerializeObject(tokenLabels) } };
                var req = new RequestsOld(url, dictObject, Helper.DecryptedUsid, false);
                JObject jsonResponse = req.GetJObject();
                result = !string.IsNullOrEmpty(((JValue)jsonResponse["id"]).ToString());
                return result;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem("Error in /api/notes/ ", new object[] { ex.ToString() });
                return false;
            }
        }

        /// <summary>
        /// Issues the same first-page, empty-query listing request as FetchNotesListView, but reads
        /// only the ticker facet terms. Each term becomes a TickerInfo whose id is the facet key
        /// and whose label is the upper-cased term.
        /// </summary>
        public List<TickerInfo> GetAllUsedTags()
        {
            List<TickerInfo> returnList = new List<TickerInfo>();
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/fetch_notes_list_view/";
                var parameters = new Dictionary<string, string>() {
                    { "query", "" },
                    { "filter", "all" },
                    { "start", "0" },
                    { "size", "15" },
                    { "order", "note_updated_date:desc" },
                    { "mode", "all" },
                    { "counter", "2" }
                };
                var req = new RequestsOld(url, parameters, Helper.DecryptedUsid, false);

                JObject jsonResponse = req.GetJObject();
                // Any missing level of result.facets.tickers.terms throws, and an empty list is
                // returned.
                JToken jsonResponseTerms = jsonResponse["result"]["facets"]["tickers"]["terms"];

                foreach (var token in jsonResponseTerms)
                {
                    JObject jtoken = (JObject)token;
                    returnList.Add(new TickerInfo() { TickerId = ((JValue)jtoken["key"]).ToString(), TokenLabel = ((JValue)jtoken["term"]).ToString().ToUpper() });
                }
                return returnList;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return returnList;
            }
        }

        /// <summary>
        /// Current entity search on the bare "search_entities" endpoint. Formula lookups ask for up
        /// to 50 companies and never allow private companies; other lookups ask for 20 and follow
        /// OfficeConstants.show_pvt_companies. Filtering, the stale-reply check, local matches and
        /// ordering work as in GetExcelAutocompleteOld.
        /// </summary>
        public List<TickerInfo> SearchEntities(string textBoxText, bool forExcelFormula = false)
        {
            List<TickerInfo> autoCompleteTickerBodyModelSortedList = new List<TickerInfo>();
            List<TickerInfo> autoCompleteheterBodyModel = new List<TickerInfo>();
            var pagetype = forExcelFormula ? "company" : "notebook";
            var searchBoxSize = forExcelFormula ? "50" : "20";
            try
            {
                autoCompleteCounter++;
                var parameters = new Dictionary<string, string>() {
                    { "pagetype", pagetype },
                    { "dalretoentity", "0" },
                    { "suggest", textBoxText },
                    { "allow_pvt_company", forExcelFormula ? "false" : ((OfficeConstants.show_pvt_companies) ? "true" : "false") },
                    { "preserve_user_mapping", "1" },
                    { "start", "0" },
                    { "end", searchBoxSize },
                    { "counter", autoCompleteCounter.ToString() }
                };
                var req = new RequestsOld("search_entities", parameters, "", true);

                JObject jsonResponse = req.GetJObject();
                if (jsonResponse == null) return autoCompleteheterBodyModel; //Return from here if connection activation failed and jsonResponse is null

                // The stale-reply check is the same as in the older method: only a reply echoing
                // the latest counter contributes server entities.
                if (autoCompleteCounter == (Int32)(jsonResponse["counter"]))
                {
                    List<string> propertyList = new List<string>();
                    List<JToken> entities = new List<JToken>();
                    // result.data is an object of named groups. Their arrays are flattened in
                    // order, so {"g1":[e1,e2],"g2":[e3]} yields e1, e2, e3.
                    foreach (JProperty jpr in jsonResponse["result"]["data"].Children()) propertyList.Add(jpr.Name);
                    foreach (string property in propertyList) if (jsonResponse["result"]["data"][property] != null) foreach (var val in jsonResponse["result"]["data"][property]) entities.Add(val);
                    foreach (var data in entities)
                    {
                        // Formula lookups keep only entities without "mapped", all flagged
                        // IsDalretoTicker; other lookups keep every entity and set the flag from
                        // the presence of "mapped".
                        if (forExcelFormula && data["mapped"] == null)
                        {
                            autoCompleteheterBodyModel.Add(new TickerInfo()
                            {
                                TickerId = ((JValue)data["_id"]).ToString(),
                                TokenLabel = ((JValue)data["token_label"]).ToString(),
                                Name = ((JValue)data["name"]).ToString(),
                                IsDalretoTicker = true
                            });
                        }
                        else if (!forExcelFormula)
                        {
                            autoCompleteheterBodyModel.Add(new TickerInfo()
                            {
                                TickerId = ((JValue)data["_id"]).ToString(),
                                TokenLabel = ((JValue)data["token_label"]).ToString(),
                                Name = ((JValue)data["name"]).ToString(),
                                IsDalretoTicker = data["mapped"] != null
                            });
                        }
                    }
                }

                // Local matches use the same case rule as the older method: only upper-case search
                // text matches letters in the stored ticker or name.
                if (Helper.UserEntityData != null && Helper.UserEntityData.Any())
                {
                    foreach (var ue in Helper.UserEntityData)
                        if (ue.Ticker.ToUpper().Contains(textBoxText) || ue.CompanyName.ToUpper().Contains(textBoxText))
                        {
                            autoCompleteheterBodyModel.Add(new TickerInfo()
                            {
                                TickerId = ue.Ticker.ToString(),
                                TokenLabel = ue.Ticker.ToString(),
                                Name = ue.CompanyName.ToString(),
                                IsDalretoTicker = true
                            });
                        }
                }
                if (autoCompleteheterBodyModel != null && autoCompleteheterBodyModel.Any())
                    foreach (var data in autoCompleteheterBodyModel) if (!data.TickerId.Contains(":")) autoCompleteTickerBodyModelSortedList.Add(data);
                foreach (var data in autoCompleteheterBodyModel) if (data.TickerId.Contains(":")) autoCompleteTickerBodyModelSortedList.Add(data);
                return autoCompleteTickerBodyModelSortedList;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return autoCompleteheterBodyModel;
            }
            
        }
        /// <summary>
        /// Performs a GET of the notebook settings and returns the parsed JSON, or null on any
        /// failure. Callers must await it.
        /// </summary>
        public async Task<JObject> FetchNotebookSettings()
        {
            JObject jsonObject = null;
            try
            {
                string postURL = Properties.Settings.Default.user_domain + "/api/notebook_settings/";
                Uri uri = new Uri(postURL);
                // The shared static Helper.httpClient is replaced with a client for this URI on
                // every call, so other code reading that field afterwards gets this client.
                Helper.httpClient = Helper.GetHttpClient(uri);
                string responseContent = await Helper.httpClient.GetStringAsync(uri);
                jsonObject = JObject.Parse(responseContent);
                return jsonObject;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return jsonObject;
            }
        }
    }
}
