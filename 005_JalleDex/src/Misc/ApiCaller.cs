/*
 * Wraps the add-in's HTTP calls to a notes back end, one public method per endpoint. Most methods
 * build a dictionary of string form values, pass it with a URL and a key to RequestsOld, and copy
 * fields from the returned JObject into a small response object. Most URLs are
 * Settings.Default.user_domain plus an /api/ path, but a few pass only a bare endpoint name with
 * an empty key and the fourth flag set to true. Errors are caught and logged through
 * Helper.LogExceptionOnSystem, then turned into an IsSuccess=false object, a partial or empty
 * collection, false, or null; the void methods only log. The attachment flow chains calls:
 * CreateFileID uploads the bytes and yields the file id, S3 key and content type that
 * CreateNoteForAttachments, SaveAttachment and UpdateAttachement take. The two autocomplete
 * methods share autoCompleteCounter so that only the reply to the newest request is used.
 */
using Newtonsoft.Json.Linq;
using OfficeCommon.Models;
using JalleDex.Models;
using JalleDex.Properties;
using JalleDex.VM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OfficeCommon;

namespace JalleDex.Misc
{
    /// <summary>
    /// Each call reads the domain, username and keys from Settings and Helper statics at the time
    /// it runs, so one instance keeps working after those values change.
    /// </summary>
    public class ApiCaller
    {
        private DataToSendVM currentDataContext;


        /// <summary>
        /// Incremented before each autocomplete request and sent as "counter". A reply is used only
        /// if its echoed counter still equals this field, so replies to superseded keystrokes are
        /// dropped. GetExcelAutocompleteOld and SearchEntities share it, so starting either one
        /// invalidates a pending reply to the other.
        /// </summary>
        int autoCompleteCounter = 0;
        /// <summary>
        /// The data context defaults to null, so callers that need no view model can use the
        /// parameterless form.
        /// </summary>
        public ApiCaller(DataToSendVM currentDataContext = null)
        {
            this.currentDataContext = currentDataContext;
        }
        /// <summary>
        /// Uploads a local file as multipart form data and returns the ids the server assigns to
        /// it. A non-200 status, any exception, or a body whose "success" is not true gives
        /// IsSuccess=false; in the last case the id fields are left unset.
        /// </summary>
        public UploadApiResponse CreateFileID(string filepathToUpload)
        {
            try
            {
                string filename = Path.GetFileName(filepathToUpload);

                string path = filepathToUpload;

                // FileShare.ReadWrite lets this handle open a file that another handle already has
                // open for reading or writing.
                FileStream fr = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The buffer is sized from the stream length, so the entire file is held in memory
                // for the upload.
                byte[] fileData = new byte[fr.Length];

                fr.Read(fileData, 0, fileData.Length);
                fr.Close();

                // The file bytes travel under "attachments[]" and its name also goes in "qqfile".
                // The key from Helper.DecryptedUsid is sent as the "apikey" form field.
                Dictionary<string, object> objDictionary = new Dictionary<string, object>
                {
                    { "qqfile", filename },
                    { "attachments[]", new FileUploader.FileParameter(fileData,filename , "application/vnd.openxmlformats-officedocument.presentationml.presentation")},
                    { "chat", "false" },
                    { "csrf_name", "csrfmiddlewaretoken" },
                    { "csrf_xname", "X-CSRFToken" },
                    { "apikey", Helper.DecryptedUsid }
                };

                // The upload goes to /upload/ on the user domain, not under /api/ like the other
                // calls.
                string postURL = Settings.Default.user_domain + "/upload/";
                const string content_type = "Excel";
                var fileUploader = new FileUploader();
                var response = fileUploader.MultipartFilePost(postURL, content_type, objDictionary);

                // Any status other than 200 ends the call here, before the body is read.
                if (!response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    return new UploadApiResponse { IsSuccess = false };
                }

                // The body is read as text and wrapped in a StringContent marked as UTF-8 JSON,
                // then read back, so postResult holds the same text as result.
                var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                string postResult = "";
                using (response)
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    responseMessage.Content = new StringContent(result, Encoding.UTF8, "application/json");
                    postResult = responseMessage.Content.ReadAsStringAsync().Result;
                }

                // JObject.Parse throws on a body that is not a JSON object; the catch then returns
                // IsSuccess=false.
                JObject jObj = JObject.Parse(postResult);
                var uploadApiResponse = new UploadApiResponse();
                // "success" is compared as lower-cased text, so a JSON true (whose ToString is
                // "True") and the string "true" both pass.
                if (jObj != null && jObj["success"] != null && jObj["success"].ToString().ToLower() == "true")
                {
                    uploadApiResponse.FileId = (string)jObj["id"];
                    uploadApiResponse.S3Id = (string)jObj["s3_key"];
                    uploadApiResponse.FileName = (string)jObj["filename"];
                    // content_type comes from a nested "data" object. If "data" is absent,
                    // indexing into null throws and the catch returns a failed response.
                    uploadApiResponse.ContentType = (string)jObj["data"]["content_type"];
                    uploadApiResponse.IsSuccess = true;
                }
                
                return uploadApiResponse;
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new UploadApiResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Asks the server to create a note holding an uploaded file. FileID, FileName and
        /// ContentType are the values returned by CreateFileID, and noteTitle becomes the note's
        /// title.
        /// </summary>
        public CreateNoteForAttachmentResponse CreateNoteForAttachments(string filepathToUpload, string noteTitle, string FileID, string FileName, string ContentType)
        {

            try
            {
                string url = Settings.Default.user_domain + "/api/create_note_for_attachments/";
                // The file descriptor is wrapped in a one-element list and sent as one JSON string
                // in the form field "dataDict". Only the first id in note_id_arr is read back.
                var dataDict = new List<Dictionary<string, object>>();
                Dictionary<string, object> fileDict = new Dictionary<string, object>()
                {
                    { "file_id", FileID },
                    { "filename", FileName },
                    { "data_id", "4" },
                    { "content_type", ContentType },
                    { "title", noteTitle }
                };
                dataDict.Add(fileDict);
                var valuesDict = new Dictionary<string, string>
                {
                    {"dataDict", Newtonsoft.Json.JsonConvert.SerializeObject(dataDict) }
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);

                CreateNoteForAttachmentResponse obj = new CreateNoteForAttachmentResponse();

                JObject jsonAttributes = requests.GetJObject();
                // An empty or missing note_id_arr throws here, and the catch returns
                // IsSuccess=false.
                obj.NoteId = jsonAttributes["response"]["note_id_arr"][0].ToString();
                // status is compared with "True", the ToString form of a JSON true; a JSON string
                // "true" would not match.
                obj.IsSuccess = jsonAttributes["response"]["status"].ToString() == "True";


                return obj;
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // After logging, this failure path also runs Helper.CheckInternetConnection; no
                // other method in this class calls it.
                Helper.CheckInternetConnection();
                return new CreateNoteForAttachmentResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Renames an attachment note by sending its note id, S3 key and new file name. Returns
        /// true only when the reply's top-level "result" renders as "True".
        /// </summary>
        public bool UpdateAttachement(string noteId, string s3key, string noteNewName)
        {
            try
            {
                
                string url = Settings.Default.user_domain + "/api/update_attachment/";
                var valuesDict = new Dictionary<string, string>
                {
                    { "note_id", noteId },
                    { "s3_id", s3key },
                    { "file_name", noteNewName}
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);

                JObject jsonAttributes = requests.GetJObject();
                // A missing "result" throws on ToString and the catch returns false, so false
                // covers both a refusal and a failed call.
                bool returnObj = jsonAttributes["result"].ToString() == "True";

                return returnObj;
                
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Searches notes by free text, optionally narrowed by one tag and one ticker. Each
        /// returned note becomes a SearchedNote whose owners, tags and tickers are comma-joined
        /// text. Only the first page is requested: start 0, size 15, most recently updated first.
        /// </summary>
        public FetchNotesListViewResponse FetchNotesListView(string query, string tag="", string ticker="")
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/fetch_notes_list_view/";
                var valuesDict = new Dictionary<string, string>
                {
                    {"query",query },
                    { "filter", "all" },
                    { "start", "0" },
                    { "size", "15" },
                    { "order", "note_updated_date:desc" },
                    { "mode", "all" },
                    { "counter", "2" }
                };

                // The tag arrives as display text and is turned into an id through
                // PowerPointRibbon.TagsDetails. If that lookup throws or yields an empty id, the
                // tag filter is dropped and the search runs without it.
                if (!string.IsNullOrEmpty(tag))
                {
                    string tagId = "";
                    try
                    {
                        tagId = CommonHelper.GetTagIdFromTagDetails(PowerPointRibbon.TagsDetails, tag);
                    }
                    catch (System.Exception ex)
                    {
                        Helper.LogExceptionOnSystem("Hashtag to ID conversion fails." + ex.ToString());
                    }

                    IList<string> lstTags = new List<string>();
                    if (!string.IsNullOrEmpty(tagId)) 
                        lstTags.Add(tagId);

                    // lstTags holds at most one id, serialized as a JSON array; an id abc is sent
                    // as ["abc"].
                    if (lstTags.Count > 0) valuesDict.Add("tags", JsonConvert.SerializeObject(lstTags));
                }

                if (!string.IsNullOrEmpty(ticker))
                {
                    // The ticker is sent as a one-element JSON array, so ABC becomes ["ABC"].
                    valuesDict.Add("tickers", JsonConvert.SerializeObject(new List<string>() { ticker }));
                }

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);
                JObject jsonAttributes = requests.GetJObject();
                // A reply without result.notes throws when the loop starts, and the whole search
                // returns IsSuccess=false.
                JToken jtknotes = jsonAttributes["result"]["notes"];

                FetchNotesListViewResponse obj = new FetchNotesListViewResponse();
                foreach (var Note in jtknotes)
                {
                    
                    // Each note is parsed inside its own try, so a note with a missing field is
                    // logged and skipped while the others are kept.
                    JObject note = (JObject)Note;

                    try
                    {
                        string values;
                        // Flattens the JSON arrays "allowed" and "allowed_groups" into text by
                        // removing newlines, brackets and quotes, then joins them with ", ". With
                        // indented ToString output, allowed ["a","b"] becomes "a,  b" and an empty
                        // allowed_groups becomes "". That gives "a,  b, " before the trim below.
                        values = note["allowed"].ToString().Replace(Environment.NewLine, string.Empty).Replace("[", "").Replace("]", "").Replace("\"", "").TrimStart().TrimStart(',') + ", " + note["allowed_groups"].ToString().Replace(Environment.NewLine, string.Empty).Replace("[", "").Replace("]", "").Replace("\"", "").TrimStart().TrimStart(',');
                        // Removes the trailing comma left when allowed_groups is empty, so the
                        // example above ends as "a,  b".
                        values = values.TrimEnd().TrimEnd(',');
                        // Both timestamps arrive in milliseconds; they are divided by 1000 and
                        // rounded to whole seconds before conversion, so 1600 ms becomes 2. A note
                        // is disabled when its "user" differs from Settings.Default.username and
                        // its "collab" is "0".
                        SearchedNote searchedNote = new SearchedNote()
                        {
                            NoteId = note["id"].ToString().Replace(Environment.NewLine, string.Empty),
                            NoteTitle = note["note_title"].ToString().Replace(Environment.NewLine, string.Empty),
                            NoteOwner = values,
                            NoteType = note["type"].ToString().Replace(Environment.NewLine, string.Empty),
                            CreatedDate = CommonHelper.ConvertUnixTimeStampToShortDateTime(Math.Round((double)note["note_creation_date"] / 1000)),
                            LastUpdatedDate = CommonHelper.ConvertUnixTimeStampToShortDateTime(Math.Round((double)note["timestamp"] / 1000)),
                            IsDisabled = note["user"].ToString() != Settings.Default.username && note["collab"].ToString() == "0"
                        };

                        // Tag ids are turned into display names through
                        // PowerPointRibbon.TagsDetails, and ids with no match are dropped. A tag
                        // with a CategoryId shows as "#Parent: Name" and a plain tag as "#Name".
                        // Each entry is followed by a comma, so two tags give "#Parent: A,#B,"
                        // before the trim after the loop.
                        var noteTags = note["tag_ids"].ToList();
                        string lstTags = "";
                        foreach (var tagId in noteTags)
                        {
                            var noteTag = PowerPointRibbon.TagsDetails.FirstOrDefault(tg => tg.Id == tagId.ToString());
                            if (noteTag != null)
                                lstTags +=  "#" + (string.IsNullOrEmpty(noteTag.CategoryId) ? noteTag.Name : $@"{noteTag.ParentCategory}: {noteTag.Name}" )+ ",";
                        }

                        searchedNote.NoteTags = lstTags.TrimEnd(',');

                        string tickers = "";
                        try
                        {
                            // Each value of ticker_details must carry a "label"; labels are
                            // upper-cased and comma-joined. When ticker_details is absent or
                            // empty, NoteTickers is set to an empty string. An error in this block
                            // is swallowed, so the note is still added, only without NoteTickers
                            // being set.
                            if (note["ticker_details"] != null && !string.IsNullOrEmpty(note["ticker_details"].ToString()))
                            {
                                foreach (var tickerDetail in note["ticker_details"].Values())
                                    tickers += tickerDetail["label"].ToString().ToUpper() + ",";
                            }

                            searchedNote.NoteTickers = tickers.TrimEnd(',');
                        }
                        catch (System.Exception)
                        {
                        }

                        obj.SearchedNotes.Add(searchedNote);
                    }
                    catch (System.Exception ex)
                    {

                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                }

                // Collects the tickers of every note whose ticker text contains ":pvt", so their
                // names can be looked up in one request. All of such a note's tickers are added,
                // not only the ":pvt" ones.
                List<string> tickerList = new List<string>();

                if (obj.SearchedNotes != null)
                {
                    foreach (var searchedNote in obj.SearchedNotes)
                    {
                        if (searchedNote.NoteTickers.Contains(":pvt"))
                            tickerList.AddRange(searchedNote.NoteTickers.Split(',').ToList());
                    }
                }

                try
                {
                    if (tickerList.Count > 0)
                    {
                        // Each key of the returned map is trimmed of spaces and square brackets
                        // and then replaced, wherever it occurs in the note's ticker text, by its
                        // mapped name. For example, key "[abc:pvt]" matches abc:pvt. Errors in
                        // this step are swallowed, and the tickers stay as plain labels.
                        Dictionary<string, string> fetchedTickerNames = FetchExcelTickerLabels(tickerList);
                        foreach (SearchedNote searchedNote in obj.SearchedNotes)
                        {
                            if (searchedNote.NoteTickers.Contains(":pvt"))
                            {
                                foreach (var tickerLabel in fetchedTickerNames.Keys)
                                {
                                    string fetchedticker = tickerLabel.TrimStart().TrimEnd().TrimStart('[').TrimEnd(']');
                                    if (searchedNote.NoteTickers.Contains(fetchedticker))
                                        searchedNote.NoteTickers = searchedNote.NoteTickers.Replace(fetchedticker, fetchedTickerNames[tickerLabel]);
                                }
                            }
                        }
                    }
                }
                catch
                {

                }

                // Overall success comes from response.status, even when some notes were skipped. A
                // missing "response" throws here, and the built result is discarded for a new
                // IsSuccess=false object.
                obj.IsSuccess = jsonAttributes["response"]["status"].ToString() == "True";


                return obj;
            }
            catch (System.Exception ex)
            {

                Helper.LogExceptionOnSystem(ex.ToString());
                return new FetchNotesListViewResponse() { IsSuccess = false };
            }
        }

        /// <summary>
        /// Fetches one note and keeps the whole reply in jobject for callers that read further
        /// fields. IsParentNote is true when parent_id is empty.
        /// </summary>
        public GetNoteHtmlResponse GetNoteHtml(string noteId)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/get_note_html/";
                var valuesDict = new Dictionary<string, string>
                {
                    {"id",noteId },
                    { "first_get", "1" },
                    { "team_hl", "true" },
                    { "title", "" },
                    { "counter", "1" }
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);
                JObject jObject = requests.GetJObject();
                JToken jToken = jObject["result"];

                // A status other than "True" returns early, before active and parent_id are read.
                if (jToken["status"].ToString() != "True")
                    return new GetNoteHtmlResponse { IsSuccess = false };

                // After the early return, the status test is always true, so success depends on
                // active being "1". An inactive note gives IsSuccess=false but still carries its
                // jobject.
                bool isSuccess = jToken["status"].ToString() == "True" && jToken["active"].ToString() == "1";

                var response = new GetNoteHtmlResponse
                {
                    IsSuccess = isSuccess,
                    jobject = jObject,
                    IsParentNote = string.IsNullOrEmpty(jToken["parent_id"].ToString())
                };


                return response;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteHtmlResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Attaches an uploaded file to an existing note. It sends the same one-element "dataDict"
        /// list as CreateNoteForAttachments, plus the S3 key and the target note id, and reads the
        /// new attachment note's id from result[0].
        /// </summary>
        public SaveAttachmentResponse SaveAttachment(string fileId, string contentType, string filename, string s3key, string noteId)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/save_attachment/";
                var dataDict = new List<Dictionary<string, object>>();
                Dictionary<string, object> fileDict = new Dictionary<string, object>()
                {
                    { "file_id", fileId },
                    { "content_type", contentType },
                    { "filename", filename },
                    { "data_id", "4" },
                    { "s3_id", s3key },
                    { "note_id", noteId }
                };
                dataDict.Add(fileDict);
                var valuesDict = new Dictionary<string, string>
                {
                    {"dataDict",  Newtonsoft.Json.JsonConvert.SerializeObject(dataDict)}
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);

                JObject jObject = requests.GetJObject();

                // If result is empty or is not an array, reading result[0] throws, and IsSuccess
                // is false even if response.status was True.
                var saveAttachmentResponse = new SaveAttachmentResponse
                {
                    IsSuccess = jObject["response"]["status"].ToString() == "True",
                    AttachmentNoteId = jObject["result"][0]["attachment_note_id"].ToString()
                };

                return saveAttachmentResponse;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return new SaveAttachmentResponse { IsSuccess = false };

            }
        }

        /// <summary>
        /// Resolves a note to its top-level note by calling GetNoteHtml for it and, for a child
        /// note, again for its parent. A parent note supplies its own title and id. A child
        /// supplies its parent's id and the parent's title. A child whose parent cannot be fetched
        /// gets the title "No Access" and DisableAddNewAttachment set. IsSuccess reflects only the
        /// first fetch.
        /// </summary>
        public GetNoteHtmlWithParentAttributesResponse GetNoteHtmlWithParentAttributes(string noteId)
        {
            try
            {
                var getNoteResponse = GetNoteHtml(noteId);
                GetNoteHtmlResponse getParentNoteRepsonse = null;
                string title = "";
                string parentNoteId = "";
                GetNoteHtmlWithParentAttributesResponse obj = new GetNoteHtmlWithParentAttributesResponse();
                if (getNoteResponse.IsSuccess)
                {
                    getParentNoteRepsonse = null;
                    if (getNoteResponse.IsParentNote)
                    {
                        title = getNoteResponse.jobject["result"]["title"].ToString();
                        parentNoteId = getNoteResponse.jobject["result"]["id"].ToString();
                    }
                    else
                    {
                        // A child note needs a second request; its parent id is kept in the result
                        // even if that request fails.
                        parentNoteId = getNoteResponse.jobject["result"]["parent_id"].ToString();
                        getParentNoteRepsonse = GetNoteHtml(parentNoteId);
                        if (getParentNoteRepsonse.IsSuccess)
                            title = getParentNoteRepsonse.jobject["result"]["title"].ToString();
                        else
                        {
                            title = "No Access";
                            obj.DisableAddNewAttachment = true;
                        }
                        
                    }

                    
                }

                
                // When the first fetch fails, title and parent id stay empty strings and jobject
                // is whatever that failed response carries.
                obj.IsSuccess = getNoteResponse.IsSuccess;
                obj.NoteTitle = title;
                obj.ParentNoteId = parentNoteId;
                obj.jobject = getNoteResponse.jobject;

                return obj;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteHtmlWithParentAttributesResponse { IsSuccess = false };

            }
        }

        /// <summary>
        /// Finds the note created from an original file, looked up by that file's S3 key. IsSuccess
        /// needs response.status "True" and a non-empty result.note_id.
        /// </summary>
        public GetNoteByOriginalFileS3IdResponse GetNoteByOriginalFileS3Id(string s3_id)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/get_note_by_original_file_s3_id/";
                var valuesDict = new Dictionary<string, string>
                {
                    {"s3_id",  s3_id}
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);

                JObject jObject = requests.GetJObject();
                JToken jToken = jObject["result"];

                GetNoteByOriginalFileS3IdResponse obj = new GetNoteByOriginalFileS3IdResponse();
                obj.IsSuccess = jObject["response"]["status"].ToString() == "True" && jToken["note_id"] != null && !string.IsNullOrEmpty(jToken["note_id"].ToString());
                // NoteId is read after IsSuccess is set; a missing note_id throws here, and the
                // catch replaces the object with a plain failed one.
                obj.NoteId = jToken["note_id"].ToString();

                return obj;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteByOriginalFileS3IdResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Fetches metadata for several notes and returns, for each note id, its entity entries
        /// joined by ", ". This call authenticates with Helper.DecryptedApid instead of
        /// DecryptedUsid.
        /// </summary>
        public FetchDocsMetaDataResponse FetchDocsMetaData(List<string> noteIds)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/fetch_docs_meta_data/";
                // Removes every occurrence of "user-" from the URL, so a host starting user-abc
                // becomes abc.
                url = url.Replace("user-", ""); ;
                var valuesDict = new Dictionary<string, string>
                {
                    {"doc_ids",  Newtonsoft.Json.JsonConvert.SerializeObject(noteIds)}
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedApid, false, false);

                JObject jObject = requests.GetJObject();
                JToken jToken = jObject["result"];

                Dictionary<string, string> noteToTickerList = new Dictionary<string, string>();
                
                foreach (var noteId in noteIds)
                {
                    // Every requested id must be present in result with an entity_info list. One
                    // missing id throws, and the whole call returns IsSuccess=false with no map.
                    JToken tickersObj = jToken[noteId]["entity_info"];
                    string tickers = "";
                    foreach (var ticker in tickersObj)
                    {
                        tickers += ticker.First.ToString() + ", ";
                    }
                    // Each entry adds the text of its first child token plus ", ". Two entries A
                    // and B build "A, B, ", which the trims reduce to "A, B". A note with no
                    // entries maps to an empty string.
                    tickers = tickers.TrimEnd().TrimEnd(',');
                    noteToTickerList[noteId] = tickers;
                }
                
                bool isSuccess = jObject["response"]["status"].ToString() == "True";

                var obj = new FetchDocsMetaDataResponse()
                {
                    IsSuccess = isSuccess,
                    NoteToTickers = noteToTickerList
                };

                return obj;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return new FetchDocsMetaDataResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Shares a note with one user by sending share_user with action "add". The RequestsOld
        /// object is built but GetJObject is never called, so nothing in the reply is checked and
        /// the caller gets no result.
        /// </summary>
        public void ShareNewUserNote(string noteId, string share_user)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/share_new_user_note/";
                var valuesDict = new Dictionary<string, string>
                {
                    {"note_id",noteId },
                    { "share_user", share_user },
                    { "action", "add" },
                    { "counter", "1" }
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Uses the same endpoint and form as ShareNewUserNote, but names a group in "user_group"
        /// instead of a user in "share_user".
        /// </summary>
        public void ShareNewUserGroupNote(string noteId, string user_group)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/share_new_user_note/";
                var valuesDict = new Dictionary<string, string>
                {
                    {"note_id",noteId },
                    { "user_group", user_group },
                    { "action", "add" },
                    { "counter", "1" }
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Adds one term to a note; field selects which list the term joins. Terms for any field
        /// other than "ticker" keep their case. As with the sharing calls, the reply is not read.
        /// </summary>
        public void UpdateNoteTagTicker(string noteId, string field, string term)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/update_note_tag_ticker/";
                if (field == "ticker")
                    term = term.ToLower();//Make the label lower character in ajax requests. For fetching the Ticker name from server.
                var valuesDict = new Dictionary<string, string>
                {
                    {"id",noteId },
                    { "field", field },
                    { "action", "add" },
                    { "term", term },
                    { "counter", "1" }
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Maps ticker labels to names in one request to a bare endpoint name with an empty key and
        /// the fourth flag true. Keys in the reply are stripped of brackets, quotes and surrounding
        /// spaces, so [ "abc:pvt" ] becomes abc:pvt. An error returns whatever entries were added
        /// before it, possibly none.
        /// </summary>
        public Dictionary<string, string> FetchExcelTickerLabels(List<string> tickerList)
        {
            Dictionary<string, string> tickerTypeTickerLabelDictionary = new Dictionary<string, string>();

            try
            {
                string url = "fetch_excel_ticker_labels";

                var valuesDict = new Dictionary<string, string>
                {
                    {"tickers",  Newtonsoft.Json.JsonConvert.SerializeObject(tickerList)}
                };
                var requests = new RequestsOld(url, valuesDict, "", true, false);
                var jObject = requests.GetJObject();

                // A "result" that is not an object throws on the cast and yields the empty map. A
                // missing "result" gives null and the same empty map, without logging.
                var tickersDataJObject = (JObject)jObject["result"];
                if (tickersDataJObject != null)
                {
                    foreach (var tickerTypeTickerLabelPair in tickersDataJObject)
                    {
                        string tickerType = tickerTypeTickerLabelPair.Key.Trim().Replace("[", "").Replace("]", "").Trim().Replace("\"", "").Trim().ToString();
                        // The indexer assignment lets a later key overwrite an earlier one that
                        // normalizes to the same text.
                        tickerTypeTickerLabelDictionary[tickerType.ToString()] = tickerTypeTickerLabelPair.Value.ToString();
                    }
                }
                
                return tickerTypeTickerLabelDictionary;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return tickerTypeTickerLabelDictionary;
            }
        }

        /// <summary>
        /// Returns the user's custom note type names in reply order, trimmed, with empty names
        /// skipped. An entry missing custom_type_name is logged and skipped, and the rest are kept.
        /// </summary>
        public List<string> GetAllNoteTypeForUser()
        {

            List<string> lstNoteType = new List<string>();
            try
            {
                string url = Settings.Default.user_domain + "/api/get_all_note_type_for_user/";
                // No form values are sent, so null is passed in place of the dictionary.
                var requests = new RequestsOld(url, null, Helper.DecryptedUsid, false, false);

                JObject jObject = requests.GetJObject();
                JArray jToken = (JArray)jObject["result"];
                
                foreach (var item in jToken)
                {
                    try
                    {
                        string category = item["custom_type_name"].ToString().Trim();
                        if (!string.IsNullOrEmpty(category))
                            lstNoteType.Add(category);
                    }
                    catch (System.Exception ex)
                    {
                        Helper.LogExceptionOnSystem("Error in parsing category", ex.Message);
                    }
                }

                return lstNoteType;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return lstNoteType;
            }
        }

        /// <summary>
        /// Loads the user's own companies as ticker and name pairs. Commas in names become spaces,
        /// so "A, Inc" becomes "A  Inc". Unlike GetAllNoteTypeForUser, one bad entry ends the loop,
        /// and the list returned holds only the entries before it.
        /// </summary>
        public List<UserEntity> FetchUserCompaniesTicker()
        {
            List<UserEntity> lstTickerWithName = new List<UserEntity>();
            try
            {
                string url = Settings.Default.user_domain + "/api/fetch_user_companies_ticker/";
                var requests = new RequestsOld(url, null, Helper.DecryptedUsid, false, false);

                JObject jObject = requests.GetJObject();
                JArray jToken = (JArray)jObject["result"];

                foreach (var item in jToken)
                    lstTickerWithName.Add(new UserEntity
                    {
                        Ticker = item["ticker"].ToString(),
                        CompanyName = item["company_name"].ToString().Replace(',', ' ') 
                    });

                return lstTickerWithName;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return lstTickerWithName;
            }
        }

        /// <summary>
        /// Sets a note's "kind" to the given category. The reply is not read, so a refusal goes
        /// unnoticed and only exceptions are logged.
        /// </summary>
        public void SetNoteCategory(string noteId, string category)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/set_note_kind/";
                var valuesDict = new Dictionary<string, string>
                {
                    {"note_id", noteId },
                    { "kind", category },
                    { "counter", "1" }
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Lists the workspaces available to the add-in, keyed by name, each with its isSso flag
        /// and ssoUrl. The map is empty when the reply is null, its status is false, or the call
        /// fails before any entry is added.
        /// </summary>
        public Dictionary<string, WorkspaceMeta> GetAddinWorkspaces()
        {

            Dictionary<string, WorkspaceMeta> wsNameToMetaDict = new Dictionary<string, WorkspaceMeta>();
            try
            {
                string url = "get_addin_workspaces";
                var requests = new RequestsOld(url, null, "", true, false);
                JObject jObject = requests.GetJObject();

                if (jObject != null)
                {
                    // A missing or null status throws on the bool cast, and the catch returns the
                    // empty map.
                    if ((bool)jObject["response"]["status"])
                    {

                        JObject jObjectResult = (JObject)jObject["result"];
                        foreach (var pair in jObjectResult)
                        {
                            string workspaceName = pair.Key;

                            // A missing isSso throws on its bool cast, ending the loop; the map
                            // then holds only the workspaces read before it.
                            var metaInfo = new WorkspaceMeta
                            {
                                isSso = (bool)pair.Value["isSso"],
                                ssoUrl = (string)pair.Value["ssoUrl"]
                            };

                            wsNameToMetaDict.Add(workspaceName, metaInfo);
                        }
                    }
                }
                return wsNameToMetaDict;
            }
            catch (System.Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return wsNameToMetaDict;
            }
        }


        /// <summary>
        /// Creates a tag within the given group. It is sent as "category_tag" when a category is
        /// given and as "hash_tag" otherwise. Each reply row adds an (id, name) pair to TagsInfo,
        /// while CategoryId, ParentCategory and Group come from the last non-null row.
        /// </summary>
        public CategoryTagsResponse CategoryTags(string tag_name, string category, string group)
        {
            try
            {
                string url = Settings.Default.user_domain + "/api/category_tags/";

                Dictionary<string, string> category_details = new Dictionary<string, string>();

                // The name is passed through CommonHelper.TrimIndividualStrings with "," and ' '
                // before it goes into the JSON details.
                tag_name = CommonHelper.TrimIndividualStrings(tag_name, ",", ' ');
                category_details.Add("category_tag_name", tag_name);
                category_details.Add("category_name", category);

                string tag_type;
                if (string.IsNullOrEmpty(category))
                    tag_type = "hash_tag";
                else
                    tag_type = "category_tag";
                var valuesDict = new Dictionary<string, string>
                {
                    {"category_tag_details",  Newtonsoft.Json.JsonConvert.SerializeObject(category_details)},
                    {"tag_type",  tag_type},
                    {"action",  "add"},
                    {"group", @group }
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);
                JObject jObject = requests.GetJObject();

                if((bool)jObject["response"]["status"] && jObject["result"] != null)
                {
                    CategoryTagsResponse categoryTagsResponse = null;
                    List<KeyValuePair<string, string>> lstTagIdName = null;

                    // result is read by position, so it must be an array. Each non-null row
                    // overwrites the category fields and adds one pair. With rows (id 1, name a)
                    // and (id 2, name b), TagsInfo holds both pairs and CategoryId is row 2's.
                    for (int i = 0; i < jObject["result"].Count(); i++)
                    {
                        if (jObject["result"][i] != null)
                        {
                            if (categoryTagsResponse == null)
                                categoryTagsResponse = new CategoryTagsResponse();

                            categoryTagsResponse.CategoryId = jObject["result"][i]["category_id"].ToString();
                            categoryTagsResponse.ParentCategory = jObject["result"][i]["parent_category"].ToString();
                            categoryTagsResponse.Group = jObject["result"][i]["group"].ToString();
                            categoryTagsResponse.IsSuccess = true;

                            if (lstTagIdName == null)
                                lstTagIdName = new List<KeyValuePair<string, string>>();

                            lstTagIdName.Add(new KeyValuePair<string, string>(jObject["result"][i]["id"].ToString(), jObject["result"][i]["name"].ToString()));
                        }
                    }

                    if (categoryTagsResponse != null)
                    {
                        categoryTagsResponse.TagsInfo = lstTagIdName;
                        return categoryTagsResponse;
                    }
                    else
                    {
                        // A result with no non-null rows, such as an empty array, counts as
                        // failure.
                        return new CategoryTagsResponse { IsSuccess = false };
                    }
                }

                return new CategoryTagsResponse { IsSuccess = false };
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return new CategoryTagsResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Older ticker autocomplete that queries get_excel_autocomplete on
        /// OfficeConstants.apiEndPointDomain with an empty key. pagetype is "company" for formulas
        /// and "notebook" otherwise. Matching user companies from Helper.UserEntityData are merged
        /// in, and ids without ":" are listed before ids with one.
        /// </summary>
        public List<TickerInfo> GetExcelAutocompleteOld(string textBoxText, bool forExcelFormula = false)
        {
            List<TickerInfo> tickerMatchNames = new List<TickerInfo>();
            List<TickerInfo> orderedTickerMatchNames = new List<TickerInfo>();
            try
            {
                // Bumped before the request, so an earlier call that is still waiting sees a
                // different value and discards its reply.
                autoCompleteCounter++;
                var url = OfficeConstants.apiEndPointDomain + "api/get_excel_autocomplete/";
                var type = forExcelFormula ? "company" : "notebook";
                var valuesDict = new Dictionary<string, string>
                {
                    {"pagetype",  type},
                    {"suggest",  textBoxText},
                    {"counter",  autoCompleteCounter.ToString() }
                };
                var requests = new RequestsOld(url, valuesDict, "", false, false);

                JObject objectData = requests.GetJObject();
                if (objectData == null)
                    return orderedTickerMatchNames;

                // When the echoed counter differs, the server rows are skipped, but matching user
                // companies are still added below.
                int counter = (int)requests.GetJObject()["counter"];
                if (autoCompleteCounter == counter)
                {
                    foreach (var tickerMatch in requests.GetJObject()["result"])
                    {
                        // For formulas only unmapped rows are kept and all are flagged
                        // IsDalretoTicker; for the add-in every row is kept and the flag follows
                        // whether "mapped" is present.
                        if (forExcelFormula && tickerMatch["mapped"] == null) //We don't want other user's ticker for formula
                        {
                            tickerMatchNames.Add(new TickerInfo
                            {
                                TickerId = tickerMatch["_id"].ToString(),
                                TokenLabel = tickerMatch["token_label"].ToString(),
                                Name = tickerMatch["name"].ToString(),
                                IsDalretoTicker = true
                            });
                        }
                        else if (!forExcelFormula) //For addin every ticker is valid
                        {
                            tickerMatchNames.Add(new TickerInfo
                            {
                                TickerId = tickerMatch["_id"].ToString(),
                                TokenLabel = tickerMatch["token_label"].ToString(),
                                Name = tickerMatch["name"].ToString(),
                                IsDalretoTicker = tickerMatch["mapped"] != null
                            });
                        }
                    }
                }

                // User companies are matched by substring on ticker or name and always flagged
                // IsDalretoTicker.
                if (Helper.UserEntityData != null && Helper.UserEntityData.Any())
                {
                    foreach (var userCompanyTicker in Helper.UserEntityData)
                    {
                        // Duplicates of server rows are not removed.
                        if(userCompanyTicker.Ticker.ToUpper().Contains(textBoxText.ToUpper()) || userCompanyTicker.CompanyName.ToUpper().Contains(textBoxText.ToUpper()))
                        {
                            tickerMatchNames.Add(new TickerInfo
                            {
                                TickerId = userCompanyTicker.Ticker.ToString(),
                                TokenLabel = userCompanyTicker.Ticker.ToString(),
                                Name = userCompanyTicker.CompanyName.ToString(),
                                IsDalretoTicker = true
                            });
                        }
                    }
                }
                // Two passes keep a stable order: ids without ":" first, then ids with ":", each
                // group in insertion order. Ids B:pvt, A and C come out as A, C, B:pvt.
                if (tickerMatchNames != null && tickerMatchNames.Any())
                {
                    foreach (var tickerMatch in tickerMatchNames)
                        if (!tickerMatch.TickerId.Contains(":"))
                            orderedTickerMatchNames.Add(tickerMatch);

                    foreach (var tickerMatch in tickerMatchNames)
                        if (tickerMatch.TickerId.Contains(":"))
                            orderedTickerMatchNames.Add(tickerMatch);
                }
                return orderedTickerMatchNames;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                // On error, the unordered list built so far is returned, not the ordered one.
                return tickerMatchNames;
            }
        }

        /// <summary>
        /// Sends a note's ticker list to /api/notes/{id}/ and returns true when the reply carries a
        /// non-empty "id". Blank labels are dropped and duplicates removed by exact, case-sensitive
        /// match, so "ABC" and "abc" both stay. A null list throws and returns false.
        /// </summary>
        public bool UpdateNoteTags(string noteId, List<string> tokenLabels)
        {
            try
            {

                tokenLabels = tokenLabels.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
                var isSuccess = false;
                // The note id is placed in the path, so id 42 gives a URL ending /api/notes/42/.
                var url = Settings.Default.user_domain + "/api/notes/" + noteId + "/";

                var valuesDict = new Dictionary<string, string>
                {
                    { "tickers",  Newtonsoft.Json.JsonConvert.SerializeObject(tokenLabels)}
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);

                JObject objectData = requests.GetJObject();
                isSuccess = !string.IsNullOrEmpty(objectData["id"].ToString());

                return isSuccess;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem("Error in /api/notes/ ", ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Runs the same empty first-page search as FetchNotesListView and reads only the ticker
        /// facet. Each term becomes a TickerInfo with "key" as its id and the upper-cased "term" as
        /// its label; the notes themselves are ignored.
        /// </summary>
        public List<TickerInfo> GetAllUsedTags()
        {
            List<TickerInfo> tags = new List<TickerInfo>();
            try
            {

                string url = Settings.Default.user_domain + "/api/fetch_notes_list_view/";
                var valuesDict = new Dictionary<string, string>
                {
                    {"query","" },
                    { "filter", "all" },
                    { "start", "0" },
                    { "size", "15" },
                    { "order", "note_updated_date:desc" },
                    { "mode", "all" },
                    { "counter", "2" }
                };

                var requests = new RequestsOld(url, valuesDict, Helper.DecryptedUsid, false, false);
                JObject jsonAttributes = requests.GetJObject();
                JToken tickers = jsonAttributes["result"]["facets"]["tickers"]["terms"];
                foreach (var ticker in tickers)
                {
                    JObject tickerObject = (JObject)ticker;
                    tags.Add(new TickerInfo
                    {
                        TickerId = tickerObject["key"].ToString(),
                        TokenLabel = tickerObject["term"].ToString().ToUpper()
                    });
                }

                return tags;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return tags;
            }
        }

        /// <summary>
        /// Entity search that applies the same counter check, user-company merge and ordering as
        /// GetExcelAutocompleteOld, but calls search_entities with paging. Results arrive grouped
        /// under named keys in result.data. Formulas ask for up to 50 rows and other callers for
        /// 20, always starting at 0.
        /// </summary>
        public List<TickerInfo> SearchEntities(string textBoxText, bool forExcelFormula = false)
        {
            List<TickerInfo> tickerMatchNames = new List<TickerInfo>();
            List<TickerInfo> orderedTickerMatchNames = new List<TickerInfo>();

            var type = forExcelFormula ? "company" : "notebook";
            var maxSuggest = forExcelFormula ? "50" : "20";
            try
            {
                autoCompleteCounter++;
                // allow_pvt_company is "false" for formulas; otherwise it follows
                // OfficeConstants.show_pvt_companies.
                var valuesDict = new Dictionary<string, string>
                {
                    {"pagetype", type},
                    {"dalretoentity", "0" },
                    {"suggest", textBoxText },
                    {"allow_pvt_company",
                        forExcelFormula
                        ? "false"
                        : OfficeConstants.show_pvt_companies
                            ? "true"
                            : "false"
                    },
                    {"preserve_user_mapping","1"},
                    {"start", "0"},
                    { "end",  maxSuggest },
                    {"counter", autoCompleteCounter.ToString() }
                };
                // The endpoint is passed as a bare name with an empty key and the fourth flag
                // true.
                var requests = new RequestsOld("search_entities", valuesDict, "", true);

                JObject objectData = requests.GetJObject();
                // A null reply returns the empty list without adding user companies, unlike a
                // counter mismatch, which still adds them.
                if (objectData == null)
                    return tickerMatchNames;

                if (autoCompleteCounter == (int)objectData["counter"])
                {
                    List<string> keysInResults = new List<string>();
                    List<JToken> rowsInResults = new List<JToken>();
                    // Key names are gathered first, then each key's rows are appended in key
                    // order, flattening every group into one list.
                    foreach (var item in objectData["result"]["data"].Children())
                        keysInResults.Add(((JProperty)item).Name);
                    foreach (var key in keysInResults)
                    {
                        if (objectData["result"]["data"][key] != null)
                        {
                            foreach (var row in objectData["result"]["data"][key])
                                rowsInResults.Add(row);
                        }
                    }

                    // The filter matches the older method: formulas keep only rows without
                    // "mapped", while other callers keep every row and flag it by whether "mapped"
                    // exists.
                    foreach (var tickerMatch in rowsInResults)
                    {
                        if (forExcelFormula && tickerMatch["mapped"] == null) //We don't want other user's ticker for formula
                        {
                            tickerMatchNames.Add(new TickerInfo
                            {
                                TickerId = tickerMatch["_id"].ToString(),
                                TokenLabel = tickerMatch["token_label"].ToString(),
                                Name = tickerMatch["name"].ToString(),
                                IsDalretoTicker = true
                            });
                        }
                        else if (!forExcelFormula) //For addin every ticker is valid
                        {
                            tickerMatchNames.Add(new TickerInfo
                            {
                                TickerId = tickerMatch["_id"].ToString(),
                                TokenLabel = tickerMatch["token_label"].ToString(),
                                Name = tickerMatch["name"].ToString(),
                                IsDalretoTicker = tickerMatch["mapped"] != null
                            });
                        }
                    }
                }

                if (Helper.UserEntityData != null && Helper.UserEntityData.Any())
                {
                    foreach (var userCompanyTicker in Helper.UserEntityData)
                    {
                        // Ticker, name and query are all upper-cased, so matching ignores case.
                        if (userCompanyTicker.Ticker.ToUpper().Contains(textBoxText.ToUpper()) || userCompanyTicker.CompanyName.ToUpper().Contains(textBoxText.ToUpper()))
                        {
                            tickerMatchNames.Add(new TickerInfo
                            {
                                TickerId = userCompanyTicker.Ticker.ToString(),
                                TokenLabel = userCompanyTicker.Ticker.ToString(),
                                Name = userCompanyTicker.CompanyName.ToString(),
                                IsDalretoTicker = true
                            });
                        }
                    }
                }

                if (tickerMatchNames != null && tickerMatchNames.Any())
                {
                    foreach (var tickerMatch in tickerMatchNames)
                        if (!tickerMatch.TickerId.Contains(":"))
                            orderedTickerMatchNames.Add(tickerMatch);

                    foreach (var tickerMatch in tickerMatchNames)
                        if (tickerMatch.TickerId.Contains(":"))
                            orderedTickerMatchNames.Add(tickerMatch);
                }
                
                return orderedTickerMatchNames;
            }
            catch (System.Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                // On error, the unordered list built so far is returned.
                return tickerMatchNames;
            }
        }


        /// <summary>
        /// Reads notebook settings with a GET and returns the parsed object, or null when the
        /// request or the parse fails.
        /// </summary>
        public async Task<JObject> FetchNotebookSettings()
        {
            JObject jObject = null;
            try
            {
                string postURL = Settings.Default.user_domain + "/api/notebook_settings/";
                Uri uri = new Uri(postURL);

                // Helper.httpClient is replaced on every call with a client from
                // Helper.GetHttpClient for this URI, and later users of the shared field get that
                // client.
                Helper.httpClient = Helper.GetHttpClient(uri);

                string responseContent = await Helper.httpClient.GetStringAsync(uri);


                jObject = JObject.Parse(responseContent);
                return jObject;
            }
            catch (Exception ex)
            {
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return jObject;
            }
        }
    }
}
