/*
 * Wraps the server's note, attachment, tag and entity endpoints and turns each reply into a typed
 * response object or a plain collection. Most methods build a form dictionary, pass it to
 * RequestsOld with Helper.DecryptedUsid and a URL under Settings.Default.UserDomain, read the
 * reply through GetJObject and map its fields. Every method catches its own exceptions, logs them
 * through Helper.LogExceptionOnSystem, and returns an IsSuccess=false response, an empty or partly
 * filled collection, or null instead of rethrowing. An attachment goes through CreateFileID first,
 * whose file id, s3 key, name and content type feed CreateNoteForAttachments or SaveAttachment.
 * The instance keeps an optional DataToSendVM for share, ticker and tag text, plus a counter that
 * lets the two autocomplete searches ignore replies to older requests.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Models;
using PriteTec.Models;
using PriteTec.Properties;
using PriteTec.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace PriteTec.Helpers
{
    public class ApiCaller
    {
        /// <summary>
        /// Source of the share, ticker and tag text read by CreateNoteForAttachments; it may be
        /// null, and its null strings are replaced with "" in place when a note is created.
        /// </summary>
        private DataToSendVM currentDataContext;
        /// <summary>
        /// Incremented on each GetExcelAutocompleteOld or SearchEntities call and sent as
        /// "counter"; a reply is used only when its echoed counter still equals this value, so a
        /// reply to an earlier keystroke is dropped once a newer request has started.
        /// </summary>
        private int autoCompleteCounter = 0;

        /// <summary>
        /// The data context is optional because only CreateNoteForAttachments reads it; without it,
        /// that method sends empty share, ticker and tag lists.
        /// </summary>
        public ApiCaller(DataToSendVM currentDataContext = null)
        {
            this.currentDataContext = currentDataContext;
        }

        /// <summary>
        /// Uploads the file as multipart form data and returns the server's ids for it; any
        /// failure, including an unreadable file or a reply missing data.content_type, ends in a
        /// response with IsSuccess false.
        /// </summary>
        public UploadApiResponse CreateFileID(string filepathToUpload)
        {
            try
            {
                var fileName = Path.GetFileName(filepathToUpload);
                var path = filepathToUpload;
                // FileShare.ReadWrite lets the read succeed while another process still has the
                // file open for writing.
                FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] data = new byte[stream.Length]; stream.Read(data, 0, data.Length); stream.Close();

                var extraParams = new Dictionary<string, object>
                {
                    {"qqfile",fileName},
                    {"attachments[]", new FileUploader.FileParameter(data, fileName, System.Web.MimeMapping.GetMimeMapping(fileName))},
                    {"chat","false"},
                    {"csrf_name","csrfmiddlewaretoken"},
                    {"csrf_xname","X-CSRFToken"},
                    {"apikey",Helper.DecryptedUsid}
                };

                string url = Settings.Default.UserDomain + "/upload/";
                string method = "Excel";
                FileUploader multipartFilePost = new FileUploader();
                // The method name "Excel" and this dictionary are passed to FileUploader, which
                // builds and sends the multipart request and returns the raw HttpWebResponse.
                var response = multipartFilePost.MultipartFilePost(url, method, extraParams);

                // Only a 200 status is parsed; any other status returns a failed response without
                // reading the body.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    HttpResponseMessage responsePost = new HttpResponseMessage(HttpStatusCode.OK);
                    string responseJsonDataPost = "";
                    // Disposing the HttpWebResponse here releases the connection once the body
                    // text has been copied out.
                    using (HttpWebResponse httpWebResponseTemp = response)
                    {
                        using (StreamReader reader = new StreamReader(httpWebResponseTemp.GetResponseStream()))
                        {
                            var res = reader.ReadToEnd();
                            // The body is wrapped in a UTF-8 StringContent and read back with
                            // .Result, which blocks the calling thread until the string is
                            // available.
                            responsePost.Content = new StringContent(res, Encoding.UTF8, "application/json");
                            responseJsonDataPost = responsePost.Content.ReadAsStringAsync().Result;
                        }
                    }

                    var jObject = Newtonsoft.Json.Linq.JObject.Parse(responseJsonDataPost);
                    var result = new UploadApiResponse();
                    // "success" is compared case-insensitively as text, so a JSON true (which
                    // ToString gives as "True") and a string "true" both count; otherwise the
                    // result is returned with IsSuccess left unset.
                    if (jObject != null && jObject["success"] != null && jObject["success"].ToString().ToLower() == "true")
                    {
                        result.FileId = (string)jObject["id"];
                        result.S3Id = (string)jObject["s3_key"];
                        result.FileName = (string)jObject["filename"];
                        // content_type is nested under "data"; if "data" is absent this indexing
                        // throws and the catch returns a failed response.
                        result.ContentType = (string)jObject["data"]["content_type"];
                        result.IsSuccess = true;
                    }

                    return result;
                }
                else
                {
                    return new UploadApiResponse { IsSuccess = false };
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new UploadApiResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Creates a note that carries an already uploaded file and shares, tags and tickers it
        /// from the data context; filepathToUpload is not read here.
        /// </summary>
        public CreateNoteForAttachmentResponse CreateNoteForAttachments(string filepathToUpload, string noteTitle, string FileID, string FileName, string ContentType)
        {
            try
            {
                string createNoteApiPoint = Settings.Default.UserDomain + "/api/create_note_for_attachments/";

                var dataDict = new List<Dictionary<string, object>>();

                // One entry per attachment, serialized as a JSON array in the "dataDict" form
                // field; the file id, name and content type are the values CreateFileID returned.
                var dataSettings = new Dictionary<string, object>
                {
                    {"file_id",FileID},
                    {"filename",FileName},
                    {"data_id","4"},
                    {"content_type",ContentType},
                    { "title", noteTitle }
                };
                dataDict.Add(dataSettings);
                List<string> listShareUser = new List<string>();
                List<string> listShareGroup = new List<string>();
                List<string> listAddedTickers = new List<string>();
                List<string> listAddedtags = new List<string>();

                if (currentDataContext != null)
                {
                    // Null fields become "" here, on the shared view model itself, so the string
                    // operations below cannot fail on null.
                    if (currentDataContext.NoteShareSettings == null) currentDataContext.NoteShareSettings = "";
                    if (currentDataContext.NoteTickers == null) currentDataContext.NoteTickers = "";
                    if (currentDataContext.NoteTags == null) currentDataContext.NoteTags = "";

                    // "@" prefixes are stripped from share entries and "#" from tags; entries are
                    // not trimmed, so "a, b" splits into "a" and " b".
                    var noteShareSettings = currentDataContext.NoteShareSettings.Replace("@", "");
                    string noteTags = currentDataContext.NoteTags.Replace("#", "");
                    List<string> shareToList = noteShareSettings.Split(',').ToList();
                    
                    // Tickers are lowercased before sending, matching UpdateNoteTagTicker, which
                    // also lowercases tickers.
                    listAddedTickers = currentDataContext.NoteTickers.ToLower().Split(',').ToList();
                    
                    listAddedtags = noteTags.Split(',').ToList();
                    try
                    {
                        // Like tickers and tags, the share list loses its last element only when it
                        // is the empty entry after a trailing comma. The surrounding empty catch
                        // swallows any failure here so the note is still created.
                        if (shareToList.Last() == "")
                        {
                            shareToList.RemoveAt(shareToList.Count - 1);
                        }
                        if (listAddedTickers.Last() == "")
                        {
                            listAddedTickers.RemoveAt(listAddedTickers.Count - 1);
                        }
                        if (listAddedtags.Last() == "")
                        {
                            listAddedtags.RemoveAt(listAddedtags.Count - 1);
                        }
                    }
                    catch { }

                    // Entries ending in "(Group)" become group names with that 7-character suffix
                    // cut off, e.g. "Sales(Group)" becomes "Sales"; all other entries are treated
                    // as user names.
                    foreach (string sU in shareToList)
                    {
                        if (sU.EndsWith("(Group)")) listShareGroup.Add(sU.Substring(0, sU.Length - 7));
                        else listShareUser.Add(sU);
                    }
                }

                // Each list is sent as a JSON-encoded string inside a form field; with no data
                // context all four lists are sent as [].
                var purpose = new RequestsOld(createNoteApiPoint, new Dictionary<string, string>
                {
                    {"dataDict",JsonConvert.SerializeObject(dataDict) },
                    {"shared_users",JsonConvert.SerializeObject(listShareUser) },
                    {"shared_groups",JsonConvert.SerializeObject(listShareGroup) },
                    {"added_tickers",JsonConvert.SerializeObject(listAddedTickers) },
                    {"added_tags",JsonConvert.SerializeObject(listAddedtags) },
                }, Helper.DecryptedUsid, false);

                var result = new CreateNoteForAttachmentResponse();
                JObject jObject = purpose.GetJObject();
                // The note id is the first element of note_id_arr; an empty or missing array
                // throws, and the catch returns IsSuccess false.
                result.NoteId = jObject["response"]["note_id_arr"][0].ToString();
                result.IsSuccess = jObject["response"]["status"].ToString() == "True";
                return result;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // Unlike the other failure paths, this one also calls
                // Helper.CheckInternetConnection after logging.
                Helper.CheckInternetConnection();
                return new CreateNoteForAttachmentResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Sends the note id, s3 key and new file name, and reports success only when the reply's
        /// "result" prints as "True"; a missing "result" throws and yields false.
        /// </summary>
        public bool UpdateAttachement(string noteId, string s3key, string noteNewName)
        {
            try
            {
                string updateAttachmentApiPoint = Settings.Default.UserDomain + "/api/update_attachment/";

                var purpose = new RequestsOld(updateAttachmentApiPoint, new Dictionary<string, string>
                {
                    {"note_id",noteId },
                    {"s3_id",s3key },
                    {"file_name",noteNewName }
                }, Helper.DecryptedUsid, false);

                JObject jObject = purpose.GetJObject();
                var result = jObject["result"].ToString() == "True";

                return result;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Runs one page of a note search (start 0, size 15, newest update first) and converts each
        /// hit into a SearchedNote with owners, tags, tickers and dates.
        /// </summary>
        public FetchNotesListViewResponse FetchNotesListView(string query, string tag="",string ticker="")
        {
            try
            {
                string fetchNotesListViewApiPoint = Settings.Default.UserDomain + "/api/fetch_notes_list_view/";

                var dictionary = new Dictionary<string, string>
                {
                    {"query",query },
                    {"filter","all" },
                    {"start","0" },
                    {"size","15" },
                    {"order","note_updated_date:desc" },
                    {"mode","all" },
                    {"counter","2" }
                };

                // A tag filter is sent as its id, looked up in FileUploaderVM.TagsDetails; if the
                // lookup throws or finds nothing, the search runs without a tag filter rather than
                // failing.
                if(!string.IsNullOrEmpty(tag))
                {
                    var tagID = "";
                    try
                    {
                        tagID = CommonHelper.GetTagIdFromTagDetails(FileUploaderVM.TagsDetails, tag);
                    }
                    catch(Exception ex)
                    {
                        Helper.LogExceptionOnSystem("Hashtag to ID conversion fails." + ex.ToString());
                    }

                    if (!string.IsNullOrEmpty(tagID))
                        dictionary.Add("tags", JsonConvert.SerializeObject(new List<string> { tagID }));
                }

                // The ticker filter is sent as given, in a one-element JSON array, with no case
                // change.
                if (!string.IsNullOrEmpty(ticker))
                    dictionary.Add("tickers", JsonConvert.SerializeObject(new List<string> { ticker }));

                var purpose = new RequestsOld(fetchNotesListViewApiPoint, dictionary, Helper.DecryptedUsid, false);
                 
                JObject jObject = purpose.GetJObject();

                JToken result = jObject["result"]["notes"];

                var response = new FetchNotesListViewResponse();
                // Each note is parsed in its own try, so a malformed note is logged and skipped
                // while the others are still returned.
                foreach (JObject res in result)
                {
                    try
                    {
                        // The JSON array text is flattened by removing newlines, brackets and
                        // quotes, then leading spaces and commas are trimmed, leaving the names
                        // separated by commas.
                        string allowed = res["allowed"].ToString().Replace(Environment.NewLine, string.Empty).Replace("[", "").Replace("]", "").Replace("\"", "").TrimStart().TrimStart(',');
                        string allowedGrp = res["allowed_groups"].ToString().Replace(Environment.NewLine, string.Empty).Replace("[", "").Replace("]", "").Replace("\"", "").TrimStart().TrimStart(',');
                        var concatOwner = allowed + ", "+ allowedGrp;

                        // When allowed_groups is empty the joined text ends with ", "; TrimEnd
                        // removes the space, then TrimEnd(',') removes the comma, so only the user
                        // names remain.
                        concatOwner =   concatOwner.TrimEnd().TrimEnd(',');

                        // The two timestamps arrive in milliseconds and are divided by 1000 and
                        // rounded to seconds, e.g. 1234567 becomes 1234.567 and rounds to 1235.
                        // IsDisabled is true only when the note belongs to another user and collab
                        // is "0".
                        var temp = new SearchedNote
                        {
                            NoteId = res["id"].ToString().Replace(Environment.NewLine, string.Empty),
                            NoteTitle = res["note_title"].ToString().Replace(Environment.NewLine, string.Empty),
                            NoteOwner = concatOwner,
                            NoteType = res["type"].ToString().Replace(Environment.NewLine, string.Empty),
                            CreatedDate = CommonHelper.ConvertUnixTimeStampToShortDateTime(Math.Round((double)res["note_creation_date"] / 1000)),
                            LastUpdatedDate = CommonHelper.ConvertUnixTimeStampToShortDateTime(Math.Round((double)res["timestamp"] / 1000)),
                            IsDisabled = res["user"].ToString() != Settings.Default.UserName && res["collab"].ToString() == "0"
                        };

                        // Tag ids missing from FileUploaderVM.TagsDetails are skipped. A found tag
                        // shows as "#Name", or as "#Parent: Name" when it has a CategoryId, and
                        // the entries are joined by commas.
                        var tagIds = ((JArray)res["tag_ids"]).ToList();
                        var tagsInStringList = "";
                        foreach (var tagId in tagIds)
                        {
                            var foundTagId = FileUploaderVM.TagsDetails.FirstOrDefault(tg => tg.Id == tagId.ToString());
                            if (foundTagId != null)
                                tagsInStringList += "#" + (string.IsNullOrEmpty(foundTagId.CategoryId) ? foundTagId.Name : foundTagId.ParentCategory + ": " + foundTagId.Name) + ",";
                        }

                        temp.NoteTags = tagsInStringList.TrimEnd(',');

                        string tickersInStringList = "";
                        try
                        {
                            // Labels from ticker_details are uppercased and joined by commas; if
                            // this block throws, NoteTickers is left as it was and the note is
                            // still added.
                            if(res["ticker_details"] != null && !string.IsNullOrEmpty(res["ticker_details"].ToString()))
                            {
                                foreach (JToken tickerDetail in res["ticker_details"].Values())
                                    tickersInStringList += tickerDetail["label"].ToString().ToUpper() + ",";
                            }
                            temp.NoteTickers = tickersInStringList.TrimEnd(',');
                        }
                        catch (Exception)
                        {
                        }


                        response.SearchedNotes.Add(temp);
                    }
                    catch(Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                }

                //-------------------------------Handle Pvt entity case-----------------------------

                var lstPvtTags = new List<string>();
                // Every ticker of any note whose ticker text contains ":pvt" is collected, the
                // other tickers of that note included, so that one FetchExcelTickerLabels call can
                // resolve all of them.
                if(response.SearchedNotes != null)
                {
                    foreach (var note in response.SearchedNotes)
                    {
                        if (note.NoteTickers.Contains(":pvt"))
                            lstPvtTags.AddRange(note.NoteTickers.Split(',').ToList());
                    }
                }

                try
                {
                    if (lstPvtTags.Count > 0)
                    {
                        // Each returned key, with surrounding whitespace and outer brackets
                        // trimmed, is replaced by its label wherever it occurs in a matching
                        // note's ticker text; failures here are swallowed and the notes keep their
                        // raw tickers.
                        var dict = FetchExcelTickerLabels(lstPvtTags);
                        foreach (var note in response.SearchedNotes)
                        {
                            if (note.NoteTickers.Contains(":pvt"))
                            {
                                foreach (var key in dict.Keys)
                                {
                                    var keyWithoutBrackets = key.TrimStart().TrimEnd().TrimStart('[').TrimEnd(']');
                                    if (note.NoteTickers.Contains(keyWithoutBrackets))
                                        note.NoteTickers = note.NoteTickers.Replace(keyWithoutBrackets, dict[key]);
                                }
                            }
                        }
                    }
                }
                catch { }

                //-------------------------------Handle Pvt entity case-----------------------------

                response.IsSuccess = jObject["response"]["status"].ToString() == "True";

                // Success comes from response.status alone; the notes have already been parsed,
                // whatever that status is.
                return response;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new FetchNotesListViewResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Fetches one note's full reply and keeps the whole JObject, so callers can read fields
        /// such as title, id and parent_id.
        /// </summary>
        public GetNoteHtmlResponse GetNoteHtml(string noteId)
        {
            try
            {
                string getNoteHtmlApiPoint = Settings.Default.UserDomain + "/api/get_note_html/";

                var purpose = new RequestsOld(getNoteHtmlApiPoint, new Dictionary<string, string>
                {
                    {"id",noteId }, 
                    {"first_get","1" },
                    {"team_hl","true" },
                    {"title","" },
                    {"counter","1" }
                }, Helper.DecryptedUsid, false);

                var response = new GetNoteHtmlResponse();
                JObject jObject = purpose.GetJObject();

                var resultObject = jObject["result"];
                // A false status returns a bare failure with no jobject; otherwise access also
                // requires "active" to be "1", so an inactive note yields IsSuccess false but
                // still carries its jobject.
                if (resultObject["status"].ToString() != "True") return new GetNoteHtmlResponse { IsSuccess = false };
                var hasAccessToNote = resultObject["status"].ToString() == "True" && resultObject["active"].ToString() == "1";

                response = new GetNoteHtmlResponse
                {
                    IsSuccess = hasAccessToNote,
                    jobject = jObject,
                    IsParentNote = string.IsNullOrEmpty(resultObject["parent_id"].ToString())
                };
                return response;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteHtmlResponse { IsSuccess = false };
            }
        }

        public SaveAttachmentResponse SaveAttachment(string fileId, string contentType, string filename, string s3key, string noteId)
        {
            try
            {
                string saveAttachmentApiPoint = Settings.Default.UserDomain + "/api/save_attachment/";

                var dataDict = new List<Dictionary<string, object>>();

                var dataSettings = new Dictionary<string, object>
                {
                    {"file_id",fileId},
                    {"content_type",contentType},
                    {"filename", filename},
                    {"data_id","4"},
                    {"s3_id",s3key },
                    {"note_id",noteId }
                };
                dataDict.Add(dataSettings);

                var purpose = new RequestsOld(saveAttachmentApiPoint, new Dictionary<string, string>
                {
                    {"dataDict",JsonConvert.SerializeObject(dataDict) }
                }, Helper.DecryptedUsid, false);

                JObject jObject = purpose.GetJObject();
                var response = new SaveAttachmentResponse
                {
                    IsSuccess = jObject["response"]["status"].ToString() == "True",
                    AttachmentNoteId = jObject["result"][0]["attachment_note_id"].ToString()
                };
                return response;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new SaveAttachmentResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Resolves the id and title of a note's top-level parent: one request when the note is a
        /// parent itself, and a second GetNoteHtml call for the parent otherwise.
        /// </summary>
        public GetNoteHtmlWithParentAttributesResponse GetNoteHtmlWithParentAttributes(string noteId)
        {
            try
            {
                GetNoteHtmlResponse response1 = GetNoteHtml(noteId);
                GetNoteHtmlResponse response2 = null;
                string ParentNoteTitle = "";
                string ParentNoteId = "";
                GetNoteHtmlWithParentAttributesResponse response = new GetNoteHtmlWithParentAttributesResponse();
                if (response1.IsSuccess)
                {
                    response2 = null;
                    // For a parent note the note's own title and id are used, so NoteTitle and
                    // ParentNoteId describe the same note that was requested.
                    if (response1.IsParentNote)
                    {
                        ParentNoteTitle = response1.jobject["result"]["title"].ToString();
                        ParentNoteId = response1.jobject["result"]["id"].ToString();
                    }
                    else
                    {
                        ParentNoteId = response1.jobject["result"]["parent_id"].ToString();
                        response2 = GetNoteHtml(ParentNoteId);
                        if(response2.IsSuccess)
                            ParentNoteTitle = response2.jobject["result"]["title"].ToString();
                        else
                        {
                            // When the parent cannot be fetched or is inactive, the parent id is
                            // still returned, but the title becomes "No Access" and adding new
                            // attachments is disabled.
                            ParentNoteTitle = "No Access";
                            response.DisableAddNewAttachment = true;
                        }
                    }
                }

                // If the first fetch failed, the response has IsSuccess false, an empty title and
                // id, and whatever jobject that fetch returned.
                response.IsSuccess = response1.IsSuccess;
                response.NoteTitle = ParentNoteTitle;
                response.ParentNoteId = ParentNoteId;
                response.jobject = response1.jobject;

                return response;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteHtmlWithParentAttributesResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Looks up the note created from an uploaded file by the file's s3 id.
        /// </summary>
        public GetNoteByOriginalFileS3IdResponse GetNoteByOriginalFileS3Id(string s3_id)
        {
            try
            {
                string getNoteHtmlApiPoint = Settings.Default.UserDomain + "/api/get_note_by_original_file_s3_id/";

                var purpose = new RequestsOld(getNoteHtmlApiPoint, new Dictionary<string, string>
                {
                    {"s3_id",s3_id }
                }, Helper.DecryptedUsid, false);

                JObject jObject = purpose.GetJObject();
                GetNoteByOriginalFileS3IdResponse response = new GetNoteByOriginalFileS3IdResponse();
                JToken result = jObject["result"];
                // Success requires a true status and a non-empty note_id; if note_id is absent,
                // the next line throws and the catch returns a failure.
                response.IsSuccess = jObject["response"]["status"].ToString() == "True" && result["note_id"] != null && !string.IsNullOrEmpty(result["note_id"].ToString());
                response.NoteId = result["note_id"].ToString();
                return response;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteByOriginalFileS3IdResponse { IsSuccess = false };
            }
        }




        /// <summary>
        /// Fetches metadata for several notes at once and returns, for each requested id, the
        /// comma-separated text of its entity_info entries.
        /// </summary>
        public FetchDocsMetaDataResponse FetchDocsMetaData(List<string> noteIds)
        {
            try
            {
                string fetchDocsMetaDataApiPoint = Settings.Default.UserDomain + "/api/fetch_docs_meta_data/";

                // Every "user-" in the URL is removed, so this endpoint is called on the domain
                // without that prefix. It also uses Helper.DecryptedApid instead of DecryptedUsid.
                fetchDocsMetaDataApiPoint = fetchDocsMetaDataApiPoint.Replace("user-", "");

                var purpose = new RequestsOld(fetchDocsMetaDataApiPoint, new Dictionary<string, string>
                {
                    {"doc_ids",JsonConvert.SerializeObject(noteIds) },
                }, Helper.DecryptedApid, false);

                JObject jObject = purpose.GetJObject();
                var result = jObject["result"];

                var noteToTickers = new Dictionary<string, string>();
                foreach (var noteId in noteIds)
                {
                    // Every requested id must appear in the result; a missing id makes this
                    // indexing throw, and the whole call then fails instead of skipping that note.
                    var arr = result[noteId]["entity_info"];
                    var tickers = "";
                    foreach (var item in arr)
                    {
                        // The first child token of each entity_info entry is appended with ", ";
                        // after the loop the trailing space and comma are trimmed, and a note with
                        // no entries maps to "".
                        tickers = tickers  + item.First + ", ";
                    }
                    tickers = tickers.TrimEnd().TrimEnd(',');
                    noteToTickers[noteId] = tickers;
                }
                var isSuccess = jObject["response"]["status"].ToString() == "True";

                var response = new FetchDocsMetaDataResponse
                {
                    IsSuccess = isSuccess,
                    NoteToTickers = noteToTickers
                };

                return response;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new FetchDocsMetaDataResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Only builds the share request for one user; no reply is read, so the caller gets no
        /// success signal, and construction errors are only logged.
        /// </summary>
        public void ShareNewUserNote(string noteId, string share_user)
        {
            try
            {
                string shareNewUserNoteApiPoint = Settings.Default.UserDomain + "/api/share_new_user_note/";

                var purpose = new RequestsOld(shareNewUserNoteApiPoint, new Dictionary<string, string>
                {
                    {"note_id",noteId }, 
                    {"share_user",share_user},
                    {"action","add" },
                    {"counter","1" },
                }, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Same as ShareNewUserNote, except that it names a user group under "user_group" instead
        /// of "share_user".
        /// </summary>
        public void ShareNewUserGroupNote(string noteId, string user_group)
        {
            try
            {
                string shareNewUserNoteApiPoint = Settings.Default.UserDomain + "/api/share_new_user_note/";

                var purpose = new RequestsOld(shareNewUserNoteApiPoint, new Dictionary<string, string>
                {
                    {"note_id",noteId},
                    {"user_group",user_group},
                    {"action","add" },
                    {"counter","1" },
                }, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Adds one tag or ticker to a note, with field naming which one; as with the share calls,
        /// the reply is not read.
        /// </summary>
        public void UpdateNoteTagTicker(string noteId, string field, string term)
        {
            try
            {
                string updateNoteTagTickerApiPoint = Settings.Default.UserDomain + "/api/update_note_tag_ticker/";

                //Making tickers to be sent in lower case
                if (field == "ticker")
                    term = term.ToLower();

                var purpose = new RequestsOld(updateNoteTagTickerApiPoint, new Dictionary<string, string>
                {
                    {"id",noteId },
                    {"field",field},//ticker or tag
                    {"action","add" },
                    {"term",term },//Entity Token Label or # Hashtags
                    {"counter","1" },
                }, Helper.DecryptedUsid, false);
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Maps ticker keys to display labels; keys are normalized by removing brackets and double
        /// quotes and trimming, so a key like ["abc"] is stored as abc.
        /// </summary>
        public Dictionary<string, string> FetchExcelTickerLabels(List<string> tickerList)
        {
            Dictionary<string, string> tickerTokenLabelDict = new Dictionary<string, string>();

            try
            {
                string url = "fetch_excel_ticker_labels";
                // This call passes a bare endpoint name, an empty key and true as the last
                // argument, unlike the UserDomain URLs used elsewhere.
                var purpose = new RequestsOld(url, new Dictionary<string, string>
            {
                {"tickers",JsonConvert.SerializeObject(tickerList)},
            }, "", true);

                JObject jObject = purpose.GetJObject();

                JObject result = (JObject)jObject["result"];
                if (result != null)
                {
                    foreach (KeyValuePair<string, JToken> pair in result)
                    {
                        var key = pair.Key.Trim().Replace("[", "").Replace("]", "").Trim().Replace("\"", "").Trim().ToString();
                        // The indexer is used instead of Add, so keys that become equal after
                        // normalization keep the last label and do not throw.
                        tickerTokenLabelDict[key.ToString()] = pair.Value.ToString();
                    }
                }
                return tickerTokenLabelDict;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // On failure the dictionary built so far is returned, so callers get partial
                // results rather than an exception.
                return tickerTokenLabelDict;
            }
        }

        /// <summary>
        /// Returns the trimmed custom_type_name of each note type; blank names are skipped, and an
        /// entry that fails to parse is logged without stopping the loop.
        /// </summary>
        public List<string> GetAllNoteTypeForUser()
        {
            List<string> categories = new List<string>();
            try
            {
                string getAllNoteTypeForUserApiPoint = Settings.Default.UserDomain + "/api/get_all_note_type_for_user/";

                var purpose = new RequestsOld(getAllNoteTypeForUserApiPoint, null, Helper.DecryptedUsid, false);
                JObject jObject = purpose.GetJObject();
                JArray result = (JArray)jObject["result"];

                foreach (var data in result)
                {
                    try
                    {
                        string category = data["custom_type_name"].ToString().Trim();
                        if (!string.IsNullOrEmpty(category)) categories.Add(category);
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem("Error in parsing category", ex.Message);
                    }
                }
                return categories;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());                
                return categories;
            }
        }

        /// <summary>
        /// Returns the user's own ticker and company pairs; a single bad entry throws and ends the
        /// loop, and the entries read before it are returned.
        /// </summary>
        public List<UserEntity> FetchUserCompaniesTicker()
        {
            List<UserEntity> userEntities = new List<UserEntity>();
            try
            {
                string fetchUserCompaniesTickerApiPoint = Settings.Default.UserDomain + "/api/fetch_user_companies_ticker/";

                var purpose = new RequestsOld(fetchUserCompaniesTickerApiPoint, null, Helper.DecryptedUsid, false);
                JObject jObject = purpose.GetJObject();
                JArray result = (JArray)jObject["result"];

                foreach (var data in result)
                    userEntities.Add(new UserEntity { Ticker = data["ticker"].ToString(), CompanyName = data["company_name"].ToString().Replace(',', ' ')});

                return userEntities;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return userEntities;
            }
        }

        /// <summary>
        /// Sets the note's kind to the given category; the reply is not read.
        /// </summary>
        public void SetNoteCategory(string noteId, string category)
        {
            try
            {
                string fetchUserApiPoint = Settings.Default.UserDomain + "/api/set_note_kind/";

                var purpose = new RequestsOld(fetchUserApiPoint, new Dictionary<string, string>
                {
                    {"note_id",noteId },
                    {"kind",category },
                    {"counter","1" }
                }, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Returns each workspace name with its isSso flag and ssoUrl; a false status returns an
        /// empty dictionary, and a missing or non-boolean isSso throws, so the workspaces read
        /// before it are returned.
        /// </summary>
        public Dictionary<string, WorkspaceMeta> GetAddinWorkspaces()
        {
            Dictionary<string, WorkspaceMeta> workspaces = new Dictionary<string, WorkspaceMeta>();
            try
            {
                string url = "get_addin_workspaces";
                var purpose = new RequestsOld(url, null, "", true);
                JObject jObject = purpose.GetJObject();
                if (jObject != null)
                {
                    if ((bool)jObject["response"]["status"])
                    {
                        JObject result = (JObject)jObject["result"];
                        foreach (KeyValuePair<string, JToken> pair in result)
                        {
                            string workspace = pair.Key;
                            WorkspaceMeta work = new WorkspaceMeta();
                            work.isSso = (bool)pair.Value["isSso"];
                            work.ssoUrl = (string)pair.Value["ssoUrl"];
                            workspaces.Add(workspace, work);
                        }
                    }
                }
                return workspaces;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return workspaces;
            }
        }

        /// <summary>
        /// Older autocomplete: queries the server for entities matching the text, adds matching
        /// local user entities, and orders ids without ":" before ids with ":".
        /// </summary>
        public List<TickerInfo> GetExcelAutocompleteOld(string textBoxText, bool forExcelFormula = false)
        {
            List<TickerInfo> responseList = new List<TickerInfo>();
            var responseListFull = new List<TickerInfo>();
            try
            {
                autoCompleteCounter++;
                string url = OfficeConstants.apiEndPointDomain + "api/get_excel_autocomplete/";
                // Formula mode asks with pagetype "company" and keeps only results without a
                // "mapped" field; notebook mode keeps all results and marks mapped ones as
                // IsDalretoTicker.
                var pageType = forExcelFormula ? "company" : "notebook";
                var purpose = new RequestsOld(url, new Dictionary<string, string>
                {
                    {"pagetype", pageType },
                    {"suggest", textBoxText },
                    {"counter",autoCompleteCounter.ToString() }
                }, "", false);

                JObject jObject = purpose.GetJObject();

                if (jObject == null) return responseListFull;
                // The reply's counter must match the current autoCompleteCounter; a reply to an
                // older keystroke is ignored, but local user entities are still added below.
                if (autoCompleteCounter == (int)purpose.GetJObject()["counter"])
                {
                    foreach (var data in purpose.GetJObject()["result"])
                    {
                        if (forExcelFormula && data["mapped"] == null)
                        {
                            responseListFull.Add(new TickerInfo
                            {
                                TickerId = data["_id"].ToString(),
                                TokenLabel = data["token_label"].ToString(),
                                Name = data["name"].ToString(),
                                IsDalretoTicker = true
                            });
                        }
                        else if (!forExcelFormula)
                        {
                            responseListFull.Add(new TickerInfo
                            {
                                TickerId = data["_id"].ToString(),
                                TokenLabel = data["token_label"].ToString(),
                                Name = data["name"].ToString(),
                                IsDalretoTicker = data["mapped"] != null
                            });
                        }
                    }
                }

                //add Custom/User Entities to the list.
                if (Helper.UserEntityData != null && Helper.UserEntityData.Any())
                {
                    // The match is a case-insensitive substring test on either ticker or company
                    // name, so "ab" matches a ticker "XAB" as well.
                    foreach (var userEntity in Helper.UserEntityData)
                        if (userEntity.Ticker.ToUpper().Contains(textBoxText.ToUpper()) || userEntity.CompanyName.ToUpper().Contains(textBoxText.ToUpper()))
                        {
                            responseListFull.Add(new TickerInfo
                            {
                                TickerId = userEntity.Ticker.ToString(),
                                TokenLabel = userEntity.Ticker.ToString(),
                                Name = userEntity.CompanyName.ToString(),
                                IsDalretoTicker = true
                            });
                        }
                }

                //reorder the list with user entity tickers at the beginning.
                if (responseListFull != null && responseListFull.Any())
                {
                    // A stable two-pass split: for ["X:1", "Y", "Z:2"] the result is ["Y", "X:1",
                    // "Z:2"], with the original order kept within each group.
                    foreach (var ticker in responseListFull)
                        if (!ticker.TickerId.Contains(":"))
                            responseList.Add(ticker);

                    foreach (var ticker in responseListFull)
                        if (ticker.TickerId.Contains(":"))
                            responseList.Add(ticker);
                }

                return responseList;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // The catch returns responseListFull, which is not yet reordered, rather than the
                // reordered list.
                return responseListFull;
            }

        }

        /// <summary>
        /// Replaces the note's tickers with the given labels, after dropping blank labels and exact
        /// duplicates (Distinct is case-sensitive).
        /// </summary>
        public bool UpdateNoteTags(string noteId,List<string> tokenLabels)
        {
            try
            {
                tokenLabels = tokenLabels.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();

                bool stat = false;
                string url = Settings.Default.UserDomain + "/api/notes/" + noteId + "/";
                var dict = new Dictionary<string, string>
                {
                    {"tickers",JsonConvert.SerializeObject(tokenLabels)},
                };

                var purpose = new RequestsOld(url, dict, Helper.DecryptedUsid, false);
                JObject jObject = purpose.GetJObject();

                // Success is judged only by the reply carrying a non-empty "id"; a missing id
                // throws and yields false.
                stat = !string.IsNullOrEmpty(jObject["id"].ToString());

                return stat;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem("Error in /api/notes/ ", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Creates a hashtag, or a category tag when a category is given, in the given group, and
        /// returns the category details with the id and name of each tag created.
        /// </summary>
        public CategoryTagsResponse CategoryTags(string tag_name, string category, string group)
        {
            try
            {
                string CategoryTagsApiPoint = Settings.Default.UserDomain + "/api/category_tags/";

                Dictionary<string, string> category_tag_details = new Dictionary<string, string>();
                tag_name = CommonHelper.TrimIndividualStrings(tag_name, ",", ' ');
                category_tag_details.Add("category_tag_name", tag_name);
                category_tag_details.Add("category_name", category);

                string tagType;
                // An empty or null category selects "hash_tag", and any other value selects
                // "category_tag".
                if (string.IsNullOrEmpty(category))
                    tagType = "hash_tag";
                else
                    tagType = "category_tag";

                var purpose = new RequestsOld(CategoryTagsApiPoint, new Dictionary<string, string>
                {
                    {"category_tag_details",JsonConvert.SerializeObject(category_tag_details) },
                    {"tag_type",tagType},
                    {"action","add" },
                    {"group",group},
                }, Helper.DecryptedUsid, false);

                JObject jObject = purpose.GetJObject();
                if ((bool)jObject["response"]["status"] && jObject["result"] != null)
                {
                    CategoryTagsResponse response = null;
                    List<KeyValuePair<string, string>> tagsInfo = null;
                    // Null entries are skipped. CategoryId, ParentCategory and Group are
                    // overwritten on each pass, so the last non-null entry supplies them, while
                    // TagsInfo keeps every entry's id and name in order.
                    for (int i = 0; i < jObject["result"].Count(); i++)
                    {
                        if (jObject["result"][i] != null)
                        {
                            if (response == null)
                                response = new CategoryTagsResponse();

                            response.CategoryId = jObject["result"][i]["category_id"].ToString();
                            response.ParentCategory = jObject["result"][i]["parent_category"].ToString();
                            response.Group = jObject["result"][i]["group"].ToString();
                            response.IsSuccess = true;
                            if (tagsInfo == null)
                                tagsInfo = new List<KeyValuePair<string, string>>();

                            tagsInfo.Add(new KeyValuePair<string, string>(jObject["result"][i]["id"].ToString(), jObject["result"][i]["name"].ToString()));
                        }
                    }
                    // If every entry was null, no response was created and a failure is returned.
                    if (response != null)
                    {
                        response.TagsInfo = tagsInfo;
                        return response;
                    }
                    else
                        return new CategoryTagsResponse { IsSuccess = false };
                }
                else
                    return new CategoryTagsResponse { IsSuccess = false };
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new CategoryTagsResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Reads the ticker facet terms from an unfiltered note search, giving each term's key as
        /// TickerId and its uppercased term as TokenLabel.
        /// </summary>
        public List<TickerInfo> GetAllUsedTags()
        {
            List<TickerInfo> allUsedTags = new List<TickerInfo>();
            try
            {
                string url = Settings.Default.UserDomain + "/api/fetch_notes_list_view/";
                var dict = new Dictionary<string, string>
                {
                    {"query","" }, 
                    {"filter","all" },
                    {"start","0" },
                    {"size","15" },
                    {"order","note_updated_date:desc" },
                    {"mode","all" },
                    {"counter","2" }
                };

                var purpose = new RequestsOld(url, dict, Helper.DecryptedUsid, false);
                JObject jObject = purpose.GetJObject();

                var allUsedTagsArr = jObject["result"]["facets"]["tickers"]["terms"];
                foreach (var usedTag in allUsedTagsArr)
                {
                    JObject usedTagJObj = (JObject)usedTag;
                    allUsedTags.Add(new TickerInfo
                    {
                        TickerId = usedTagJObj["key"].ToString(),
                        TokenLabel = usedTagJObj["term"].ToString().ToUpper(),
                    });
                }
                return allUsedTags;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return allUsedTags;
            }
        }

        /// <summary>
        /// Newer autocomplete over search_entities: up to 50 results for formulas or 20 for
        /// notebooks; private companies are never requested for formulas and otherwise follow
        /// OfficeConstants.show_pvt_companies.
        /// </summary>
        public List<TickerInfo> SearchEntities(string textBoxText, bool forExcelFormula = false)
        {
            List<TickerInfo> results = new List<TickerInfo>();
            var responseList = new List<TickerInfo>();
            var pageType = forExcelFormula ? "company" : "notebook";
            var size = forExcelFormula ? "50" : "20";
            try
            {
                autoCompleteCounter++;
                var dictionary = new Dictionary<string, string> {
                    { "pagetype", pageType },
                    { "dalretoentity", "0" },
                    { "suggest", textBoxText },
                    { "allow_pvt_company", forExcelFormula ? "false" : OfficeConstants.show_pvt_companies ? "true" : "false" },
                    { "preserve_user_mapping", "1" },
                    { "start", "0" },
                    { "end", size },
                    { "counter", autoCompleteCounter.ToString() }
                };

                var purpose = new RequestsOld("search_entities", dictionary, "", true);
                JObject jObject = purpose.GetJObject();

                if (jObject == null) return results;

                // Results are grouped under property names in result.data; the groups are
                // flattened in property order into one list before filtering, and only when the
                // echoed counter matches.
                if (autoCompleteCounter == (int)jObject["counter"])
                {
                    List<string> keys = new List<string>();
                    List<JToken> unsortedData = new List<JToken>();
                    foreach (JProperty property in jObject["result"]["data"].Children())
                        keys.Add(property.Name);

                    foreach (var key in keys)
                    {
                        if (jObject["result"]["data"][key] != null)
                        {
                            foreach (JToken res in jObject["result"]["data"][key])
                                unsortedData.Add(res);
                        }
                    }

                    foreach (JToken item in unsortedData)
                    {
                        // The same filter as GetExcelAutocompleteOld: formula mode drops mapped
                        // entities, and notebook mode keeps all of them with IsDalretoTicker set
                        // from "mapped".
                        if (forExcelFormula && item["mapped"] == null)
                        {
                            results.Add(new TickerInfo
                            {
                                TickerId = item["_id"].ToString(),
                                TokenLabel = item["token_label"].ToString(),
                                Name = item["name"].ToString(),
                                IsDalretoTicker = true
                            });
                        }
                        else if (!forExcelFormula)
                        {
                            results.Add(new TickerInfo
                            {
                                TickerId = item["_id"].ToString(),
                                TokenLabel = item["token_label"].ToString(),
                                Name = item["name"].ToString(),
                                IsDalretoTicker = item["mapped"] != null
                            });

                        }
                    }
                }


                //add Custom/User Entities to the list.
                if (Helper.UserEntityData != null && Helper.UserEntityData.Any())
                {
                    foreach (var userEntity in Helper.UserEntityData)
                        if (userEntity.Ticker.ToUpper().Contains(textBoxText.ToUpper()) || userEntity.CompanyName.ToUpper().Contains(textBoxText.ToUpper()))
                        {
                            results.Add(new TickerInfo
                            {
                                TickerId = userEntity.Ticker.ToString(),
                                TokenLabel = userEntity.Ticker.ToString(),
                                Name = userEntity.CompanyName.ToString(),
                                IsDalretoTicker = true
                            });
                        }
                }

                //reorder the list with user entity tickers at the beginning.
                if (results != null && results.Any())
                {
                    // Ids without ":" come first, then ids with ":", with the order inside each
                    // group kept; the catch below returns the unordered list.
                    foreach (var ticker in results)
                        if (!ticker.TickerId.Contains(":"))
                            responseList.Add(ticker);

                    foreach (var ticker in results)
                        if (ticker.TickerId.Contains(":"))
                            responseList.Add(ticker);
                }

                return responseList;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return results;
            }

        }

        /// <summary>
        /// Fetches the notebook settings as JSON with a GET request; it returns null if the request
        /// or parsing fails.
        /// </summary>
        public async Task<JObject> FetchNotebookSettings()
        {
            JObject jObject = null;
            try
            {
                string postURL = Settings.Default.UserDomain + "/api/notebook_settings/";
                Uri uri = new Uri(postURL);
                // Each call replaces the shared Helper.httpClient with a client made for this URI,
                // so later code that uses Helper.httpClient gets the new instance.
                Helper.httpClient = Helper.GetHttpClient(uri);
                string responseContent = await Helper.httpClient.GetStringAsync(uri);
                jObject = Newtonsoft.Json.Linq.JObject.Parse(responseContent);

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
