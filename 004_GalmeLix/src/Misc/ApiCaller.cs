/*
 * Wraps the web API calls the add-in makes for notes, tags, tickers, users, workspaces, file
 * uploads and thesis entities. Most methods build a string dictionary of form fields and pass it
 * to RequestsOld with an endpoint on the configured user domain and Helper.DecryptedUsid. They
 * then read the reply through GetJObject and copy its fields into result models. A few methods
 * instead call Helper.httpClient directly, replacing that shared client each time with
 * Helper.GetHttpClient for the target URI. Most methods log failures through
 * Helper.LogExceptionOnSystem and return an empty list, null, or a response with IsSuccess false,
 * so callers test those values rather than catching exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using OfficeCommon;
using OfficeCommon.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeLix.Models;
using GalmeLix.VM;

namespace GalmeLix.Misc
{
    /// <summary>
    /// Beyond the optional view model, the only state kept between calls is the autocomplete
    /// counter; every method builds its own request object and reads only its own reply.
    /// </summary>
    public class ApiCaller
    {
        /// <summary>
        /// Optional view model supplied by the constructor; CreateNote only tests whether it was
        /// given and never reads from it.
        /// </summary>
        DataToSendVM currentDataContext = null;
        /// <summary>
        /// With no argument the field stays null, and CreateNote then sends an empty Category
        /// unchanged instead of turning it into null.
        /// </summary>
        public ApiCaller(DataToSendVM currentDataContext = null)
        {
            this.currentDataContext = currentDataContext;
        }

        /// <summary>
        /// Reads the reply's result array and collects each trimmed custom_type_name, skipping
        /// empty names; duplicates and server order are kept.
        /// </summary>
        public List<string> GetAllNoteTypeForUser()
        {
            List<string> result = new List<string>();
            try
            {
                RequestsOld requestsOld = new RequestsOld(Properties.Settings.Default.user_domain + "/api/get_all_note_type_for_user/", null, Helper.DecryptedUsid, false);
                
                JObject responseResult = requestsOld.GetJObject();
                // If result is missing, data is null and the foreach throws, so the outer catch
                // logs it and returns the still-empty list.
                JArray data = (JArray)responseResult["result"];
                foreach (var item in data)
                {
                    // Per-item catch: an entry without custom_type_name is logged and skipped
                    // while the remaining entries are still read.
                    try
                    {
                        string noteTypeName = item["custom_type_name"].ToString().Trim();
                        if (!string.IsNullOrEmpty(noteTypeName))
                            result.Add(noteTypeName);
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem("Error in parsing category", ex.Message);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Maps each entry of the result array to a UserEntity holding its ticker and company name,
        /// with every comma in the name turned into a space, e.g. "Acme, Inc" becomes "Acme  Inc".
        /// </summary>
        public List<UserEntity> FetchUserCompaniesTicker()
        {
            List<UserEntity> result = new List<UserEntity>();

            try
            {
                RequestsOld requestsOld = new RequestsOld(Properties.Settings.Default.user_domain + "/api/fetch_user_companies_ticker/", null, Helper.DecryptedUsid, false);
                JObject jo = requestsOld.GetJObject();
                JArray jsonArr = (JArray)jo["result"];

                // There is no per-item catch, so one entry missing ticker or company_name ends the
                // loop, and the catch returns only the entries added before it.
                foreach (var t in jsonArr)
                    result.Add(new UserEntity() { Ticker = t["ticker"].ToString(), CompanyName = t["company_name"].ToString().Replace(',',' ') });

                // Every fetched pair is also written through Helper.LogExceptionOnSystem, with the
                // ticker as the first argument and the company name as the second.
                foreach (var t in result)
                {
                    Helper.LogExceptionOnSystem(t.Ticker, t.CompanyName);
                }
                return result;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Sends note_id, kind and a fixed counter to set_note_kind; no reply is read and nothing
        /// is returned, so a failure shows only in the log.
        /// </summary>
        public void SetNoteCategory(string noteId, string category)
        {
            try
            {
                string url = Properties.Settings.Default.user_domain + "/api/set_note_kind/";
                Dictionary<string, string> parameters = new Dictionary<string, string>
                {
                    { "note_id", noteId },
                    { "kind", category },
                    { "counter", "1" }
                };

                RequestsOld requestsOld = new RequestsOld(url, parameters, Helper.DecryptedUsid, false);

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Uses the base-address form of RequestsOld with the short endpoint name and an empty user
        /// id. Only when response.status is true does each property of result become a
        /// WorkspaceMeta keyed by the property name; otherwise the dictionary stays empty.
        /// </summary>
        public Dictionary<string, WorkspaceMeta> GetAddinWorkspaces()
        {
            var result = new Dictionary<string, WorkspaceMeta>();
            try
            {
                string api_domain = "get_addin_workspaces";
                RequestsOld requestsOld = new RequestsOld(api_domain, null, "", useBase: true);
                JObject responseResult = requestsOld.GetJObject();
                if (responseResult != null)
                {
                    // A missing status makes the bool cast throw, which lands in the catch and
                    // returns the empty dictionary.
                    if ((bool)responseResult["response"]["status"])
                    {
                        var data = (JObject)responseResult["result"];
                        foreach (var item in data)
                        {
                            var key = item.Key;
                            WorkspaceMeta workspaceMeta = new WorkspaceMeta();
                            // isSso is required: casting a missing value to bool throws, and the
                            // catch then returns the workspaces added so far. A missing ssoUrl
                            // simply becomes null through the string cast.
                            workspaceMeta.isSso = (bool)item.Value["isSso"];
                            workspaceMeta.ssoUrl = (string)item.Value["ssoUrl"];
                            // JObject property names are unique, so Add never meets a duplicate
                            // key here.
                            result.Add(key, workspaceMeta);
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Asks the server to add a tag and returns the category and tag ids it reports; any
        /// failure comes back as a response with IsSuccess false instead of an exception.
        /// </summary>
        public CategoryTagsResponse CategoryTags(string tag_name, string category, string group)
        {
            try
            {
                string url = Properties.Settings.Default.user_domain + "/api/category_tags/";
                // These two fields are serialized into one JSON string sent as
                // category_tag_details, e.g. {"category_tag_name":"x","category_name":"y"}.
                Dictionary<string, string> categoryTagsParams = new Dictionary<string, string>();
                // tag_name goes through CommonHelper.TrimIndividualStrings with "," and ' ' before
                // it is sent.
                tag_name = CommonHelper.TrimIndividualStrings(tag_name, ",", ' ');
                categoryTagsParams.Add("category_tag_name", tag_name);
                categoryTagsParams.Add("category_name", category);

                string tagType = "";
                // A null or empty category makes the request a hash_tag; any other value makes it
                // a category_tag.
                if (string.IsNullOrEmpty(category))
                    tagType = "hash_tag";
                else
                    tagType = "category_tag";

                Dictionary<string, string> parameters = new Dictionary<string, string>
                {
                    { "category_tag_details", JsonConvert.SerializeObject(categoryTagsParams) },
                    { "tag_type", tagType },
                    { "action", "add" },
                    { "group", group }
                };
                
                RequestsOld requestsOld = new RequestsOld(url, parameters, Helper.DecryptedUsid, false);

                JObject responseResult = requestsOld.GetJObject();
                // A false status or a missing result skips parsing and returns a failure response.
                if ((bool)responseResult["response"]["status"] && responseResult["result"] != null)
                {
                    CategoryTagsResponse result = null;
                    List<KeyValuePair<string, string>> tagsInfo = null;
                    // Each non-null entry overwrites CategoryId, ParentCategory and Group, so the
                    // last one wins, while every entry's id and name pair is appended to TagsInfo.
                    // For example, two entries give the second entry's CategoryId and two TagsInfo
                    // pairs.
                    for (int i = 0; i < responseResult["result"].Count(); i++)
                    {
                        if (responseResult["result"][i] != null)
                        {

                            if (result == null)
                                result = new CategoryTagsResponse();

                            result.CategoryId = responseResult["result"][i]["category_id"].ToString();
                            result.ParentCategory = responseResult["result"][i]["parent_category"].ToString();
                            result.Group = responseResult["result"][i]["group"].ToString();
                            result.IsSuccess = true;

                            if (tagsInfo == null)
                                tagsInfo = new List<KeyValuePair<string, string>>();
                            tagsInfo.Add(new KeyValuePair<string, string>(responseResult["result"][i]["id"].ToString(), responseResult["result"][i]["name"].ToString()));
                                 
                        }
                    }

                    // An empty result array, or one holding only nulls, leaves result null and is
                    // reported as a failure.
                    if (result != null)
                    {
                        result.TagsInfo = tagsInfo;
                        return result;
                    }
                    else
                        return new CategoryTagsResponse() { IsSuccess = false };
                }
                else
                    return new CategoryTagsResponse() { IsSuccess = false };
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // A missing field in any entry throws on ToString and ends up here as a failure
                // response.
                return new CategoryTagsResponse() { IsSuccess = false };
            }
        }

        /// <summary>
        /// Shared by GetExcelAutocompleteOld and SearchEntities. Each call increments it and sends
        /// the new value as counter, and server suggestions are used only when the reply echoes the
        /// value the field holds at that moment.
        /// </summary>
        int autoCompleteCounter = 0;
        /// <summary>
        /// Builds autocomplete suggestions from the server and from Helper.UserEntityData. Entries
        /// whose TickerId has no colon come first, followed by those with a colon.
        /// </summary>
        public List<TickerInfo> GetExcelAutocompleteOld(string textBoxText, bool forExcelFormula = false)
        {
            var results = new List<TickerInfo>();
            var _autocompleteData = new List<TickerInfo>();
            try
            {

                autoCompleteCounter++;
                // This endpoint is on OfficeConstants.apiEndPointDomain rather than the user
                // domain, and the request carries an empty user id.
                string url = OfficeConstants.apiEndPointDomain + "api/get_excel_autocomplete/";
                string pagetype = forExcelFormula ? "company" : "notebook";

                var param = new Dictionary<string, string> { { "pagetype", pagetype }, 
                        { "suggest", textBoxText }, { "counter", autoCompleteCounter.ToString() }
                        };

                RequestsOld requestsOld = new RequestsOld(url, param, "", false);

                var jsonResult = requestsOld.GetJObject();
                // A null reply returns the empty list at once, without adding the local user
                // entities below.
                if (jsonResult == null)
                    return _autocompleteData;
                // If the echoed counter differs, the server suggestions are skipped, but local
                // matches from UserEntityData are still added.
                if (autoCompleteCounter == (int)requestsOld.GetJObject()["counter"])
                {
                    foreach (var title in requestsOld.GetJObject()["result"])
                    {
                        // In formula mode only entries without mapped are kept, each flagged
                        // IsDalretoTicker; in notebook mode every entry is kept and the flag is
                        // true only when mapped is present.
                        if (forExcelFormula && title["mapped"] == null)
                        {
                            _autocompleteData.Add(new TickerInfo() { TickerId = title["_id"].ToString(), TokenLabel = title["token_label"].ToString(), Name = title["name"].ToString(), IsDalretoTicker = true });
                        }
                        else if (!forExcelFormula)
                        {
                            _autocompleteData.Add(new TickerInfo() { TickerId = title["_id"].ToString(), TokenLabel = title["token_label"].ToString(), Name = title["name"].ToString(), IsDalretoTicker = (title["mapped"] != null) });
                        }
                    }
                }

                    // Only the stored ticker and name are uppercased, so the match succeeds only
                    // for text already in upper case. For example, "AC" matches ticker "acme", but
                    // "ac" matches no letters. Matches are appended even if the server already
                    // returned the same ticker.
                    if (Helper.UserEntityData != null && Helper.UserEntityData.Any())
                    {
                        foreach (var userEntity in Helper.UserEntityData)
                            if (userEntity.Ticker.ToUpper().Contains(textBoxText) || userEntity.CompanyName.ToUpper().Contains(textBoxText))
                            {
                                _autocompleteData.Add(new TickerInfo() { TickerId = userEntity.Ticker.ToString(), TokenLabel = userEntity.Ticker.ToString(), Name = userEntity.CompanyName.ToString(), IsDalretoTicker = true });
                            }
                    }
                

                // Stable two-pass ordering: IDs "a:1", "b", "c:2" come out as "b", "a:1", "c:2".
                if(_autocompleteData !=null && _autocompleteData.Any()) {
                foreach (var item in _autocompleteData)
                    if (!item.TickerId.Contains(":"))
                        results.Add(item);
                foreach (var item in _autocompleteData)
                    if (item.TickerId.Contains(":"))
                        results.Add(item);
                }
                return results;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // The catch returns the unordered list holding whatever was added before the
                // failure.
                return _autocompleteData;
            }
        }

        /// <summary>
        /// IsSuccess requires both status True and active "1". jobject carries the whole reply, and
        /// IsParentNote is true when parent_id is empty.
        /// </summary>
        public GetNoteHtmlResponse GetNoteHtml(string noteId)
        {
            try
            {
                string apiUrl = Properties.Settings.Default.user_domain + "/api/get_note_html/";
                
                var param = new Dictionary<string, string>
                {
                    { "id", noteId },
                    { "first_get", "1" },
                    { "team_hl", "true" },
                    { "title", "" },
                    { "counter", "1" }
                };

                RequestsOld requestsOld = new RequestsOld(apiUrl, param, Helper.DecryptedUsid, false);
                
                var jsonResult = requestsOld.GetJObject();
                var data = jsonResult["result"];
                // status is compared as text: a JSON true prints as "True", while the string
                // "true" would count as failure here.
                if (data["status"].ToString() != "True")
                    return new GetNoteHtmlResponse { IsSuccess = false };

                bool isActive = data["status"].ToString() == "True" && data["active"].ToString() == "1";
                // A missing active or parent_id throws on ToString and returns a failure response
                // through the catch.
                GetNoteHtmlResponse response = new GetNoteHtmlResponse { IsSuccess = isActive, jobject = jsonResult, IsParentNote = string.IsNullOrEmpty(data["parent_id"].ToString()) };
                return response;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new GetNoteHtmlResponse { IsSuccess = false };
            }
        }

        /// <summary>
        /// Replaces the note's tickers with the given labels through notes/{noteId}/ and reports
        /// success when the reply carries a non-empty id. A reply without id throws and returns
        /// false.
        /// </summary>
        public bool UpdateNoteTags(string noteId, List<string> tokenLabels)
        {
            try
            {
                // Drops blank labels and exact duplicates, keeping the first occurrence, e.g.
                // ["AAPL","","AAPL","msft"] becomes ["AAPL","msft"]. A null list throws here and
                // returns false.
                tokenLabels = tokenLabels.FindAll(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
                bool success = false;
                string apiUrl = Properties.Settings.Default.user_domain + "/api/notes/" + noteId + "/";
                var param = new Dictionary<string, string>
                {
                    { "tickers", JsonConvert.SerializeObject(tokenLabels) }
                };

                RequestsOld requestsOld = new RequestsOld(apiUrl, param, Helper.DecryptedUsid, false);
                var response = requestsOld.GetJObject();
                success = !String.IsNullOrEmpty(response["id"].ToString());
                return success;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem("Error in /api/notes/ ", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Adds a term to a note's field; the term is lowercased only when field is exactly
        /// "ticker", and a null term in that case throws and is only logged.
        /// </summary>
        public void UpdateNoteTagTicker(string noteId, string field, string term)
        {
            try
            {
                string apiUrl = Properties.Settings.Default.user_domain + "/api/update_note_tag_ticker/";
                if (field == "ticker")
                    term = term.ToLower();
                var params1 = new Dictionary<string, string>
                {
                    { "id", noteId },
                    { "field", field },
                    { "action", "add" },
                    { "term", term },
                    { "counter", "1" }
                };
                RequestsOld requestsOld = new RequestsOld(apiUrl, params1, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Shares a note with one user through share_new_user_note; the reply is not read.
        /// </summary>
        public void ShareNewUserNote(string noteId, string share_user)
        {
            try
            {
                string apiUrl = Properties.Settings.Default.user_domain + "/api/share_new_user_note/";
                var params1 = new Dictionary<string, string>
                {
                    { "note_id", noteId },
                    { "share_user", share_user },
                    { "action", "add" },
                    { "counter", "1" }
                };
                RequestsOld requestsOld = new RequestsOld(apiUrl, params1, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Uses the same endpoint as ShareNewUserNote but sends user_group in place of share_user.
        /// </summary>
        public void ShareNewUserGroupNote(string noteId, string user_group)
        {
            try
            {
                string apiUrl = Properties.Settings.Default.user_domain + "/api/share_new_user_note/";
                var params1 = new Dictionary<string, string>
                {
                    { "note_id", noteId },
                    { "user_group", user_group },
                    { "action", "add" },
                    { "counter", "1" }
                };
                RequestsOld requestsOld = new RequestsOld(apiUrl, params1, Helper.DecryptedUsid, false);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        /// <summary>
        /// Runs a notes list query with an empty query string, a page of 15 and fixed sort, then
        /// reads only the ticker facet terms. Each key becomes TickerId and the uppercased term
        /// becomes TokenLabel.
        /// </summary>
        public List<TickerInfo> GetAllUsedTags()
        {
            var results = new List<TickerInfo>();
            try
            {
                string apiUrl = Properties.Settings.Default.user_domain + "/api/fetch_notes_list_view/";
                var dictionary = new Dictionary<string, string>
                {
                    { "query", "" },
                    { "filter", "all" },
                    { "start", "0" },
                    { "size", "15" },
                    { "order", "note_updated_date:desc" },
                    { "mode", "all" },
                    { "counter", "2" },
                };

                RequestsOld requestsOld = new RequestsOld(apiUrl, dictionary, Helper.DecryptedUsid, false);
                
                var jsonResult = requestsOld.GetJObject();
                // If any level of result.facets.tickers.terms is missing, the indexing throws and
                // the catch returns the empty list.
                var facetData = jsonResult["result"]["facets"]["tickers"]["terms"];

                foreach (var item in facetData)
                {
                    var facetItem = (JObject)item;
                    results.Add(new TickerInfo() { TickerId = facetItem["key"].ToString(), TokenLabel = facetItem["term"].ToString().ToUpper() });
                }

                // Sorted by TokenLabel using string.CompareTo, which is culture-sensitive.
                results.Sort(delegate(TickerInfo e1, TickerInfo e2) { return e1.TokenLabel.CompareTo(e2.TokenLabel); });

                return results;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return results;
            }
        }
        /// <summary>
        /// Newer form of GetExcelAutocompleteOld that calls the base-address search_entities
        /// endpoint. It reads results grouped under result.data and applies the same filtering,
        /// local matching and colon ordering.
        /// </summary>
        public List<TickerInfo> SearchEntities(string textBoxText, bool forExcelFormula = false)
        {
            var results = new List<TickerInfo>();
            var _autocompleteData = new List<TickerInfo>();
            string pagetype = forExcelFormula ? "company" : "notebook";
            // Formula mode asks for up to 50 results and notebook mode up to 20, through the start
            // and end fields.
            string endResultCount = forExcelFormula ? "50" : "20";
            try
            {
                autoCompleteCounter++;

                var param = new Dictionary<string, string> 
                { 
                    { "pagetype",  pagetype},
                    { "dalretoentity","0"},
                    { "suggest", textBoxText },
                    { "allow_pvt_company", forExcelFormula? "false" : OfficeConstants.show_pvt_companies ? "true" : "false" },
                    { "preserve_user_mapping", "1" },
                    { "start", "0" },
                    { "end", endResultCount },
                    { "counter", autoCompleteCounter.ToString() }
                };

                RequestsOld requestsOld = new RequestsOld("search_entities", param, "", useBase: true);

                var jsonResult = requestsOld.GetJObject();
                // A null reply returns the empty list without the local user entities.
                if (jsonResult == null)
                    return results;
                // A missing counter makes the int cast throw, and the catch then returns the
                // still-empty list.
                if (autoCompleteCounter == (int)jsonResult["counter"])
                {
                    // result.data is an object whose properties each hold an array; names are
                    // gathered first and each array is then flattened into listSense in property
                    // order.
                    List<string> listNames = new List<string>();
                    List<JToken> listSense = new List<JToken>();
                    foreach (var prop in jsonResult["result"]["data"].Children())
                        listNames.Add(((JProperty)prop).Name);

                    foreach (var name in listNames)
                    {
                        if (jsonResult["result"]["data"][name] != null)
                        {
                            foreach (var sense in jsonResult["result"]["data"][name])
                                listSense.Add(sense);
                        }
                    }

                    foreach (var title in listSense)
                    {
                        if (forExcelFormula && title["mapped"] == null)
                        {
                            _autocompleteData.Add(new TickerInfo() { TickerId = title["_id"].ToString(), TokenLabel = title["token_label"].ToString(), Name = title["name"].ToString(), IsDalretoTicker = true });
                        }
                        else if (!forExcelFormula)
                        {
                            _autocompleteData.Add(new TickerInfo() { TickerId = title["_id"].ToString(), TokenLabel = title["token_label"].ToString(), Name = title["name"].ToString(), IsDalretoTicker = (title["mapped"] != null) });
                        }
                    }
                }

                    // Same uppercase-only matching as in GetExcelAutocompleteOld, so the query
                    // must already be in upper case to match letters.
                    if (Helper.UserEntityData != null && Helper.UserEntityData.Any())
                    {
                        foreach (var userEntity in Helper.UserEntityData)
                            if (userEntity.Ticker.ToUpper().Contains(textBoxText) || userEntity.CompanyName.ToUpper().Contains(textBoxText))
                            {
                                _autocompleteData.Add(new TickerInfo() { TickerId = userEntity.Ticker.ToString(), TokenLabel = userEntity.Ticker.ToString(), Name = userEntity.CompanyName.ToString(), IsDalretoTicker = true });
                            }
                    }

                // Stable ordering: entries whose TickerId has no colon first, then those with a
                // colon.
                if (_autocompleteData != null && _autocompleteData.Any())
                {
                    foreach (var item in _autocompleteData)
                        if (!item.TickerId.Contains(":"))
                            results.Add(item);
                    foreach (var item in _autocompleteData)
                        if (item.TickerId.Contains(":"))
                            results.Add(item);
                }
                return results;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // The catch returns the unordered suggestions added before the failure.
                return _autocompleteData;
            }
        }

        /// <summary>
        /// GETs notebook settings asynchronously and parses the body as a JObject; it returns null
        /// on a request or parse failure.
        /// </summary>
        public async Task<JObject> FetchNotebookSettings()
        {
            JObject fetchNotebookSettingsResult = null;
            try
            {
                var postURL = Properties.Settings.Default.user_domain + "/api/notebook_settings/";
                var uri = new Uri(postURL);
                // Replaces the shared Helper.httpClient with a client built for this URI before
                // the call.
                Helper.httpClient = Helper.GetHttpClient(uri);

                string responseContent = await Helper.httpClient.GetStringAsync(uri);
                fetchNotebookSettingsResult = JObject.Parse(responseContent);
                return fetchNotebookSettingsResult;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return fetchNotebookSettingsResult;
            }
        }
        /// <summary>
        /// Posts the same value as created_at and updated_at for the note. There is no try here, so
        /// a failed request, or a reply lacking both id and error.inner_error.id, throws to the
        /// caller.
        /// </summary>
        public void Notes(string noteId, string createdAt)
        {
            string apiUrl = Properties.Settings.Default.user_domain + "/api/notes/" + noteId + "/";
            var postParameters = new Dictionary<string, string>
            {
                { "created_at", createdAt },
                { "updated_at", createdAt }
            };

            RequestsOld requestsOld = new RequestsOld(apiUrl, postParameters, Helper.DecryptedUsid, false);

            JObject jsonResult = requestsOld.GetJObject();
            var notesApiResponse = new NotesApiResponse();
            if (jsonResult != null)
            {
                if (jsonResult.ContainsKey("id"))
                    notesApiResponse.ParentNoteId = jsonResult["id"].ToString();
                else
                    notesApiResponse.ParentNoteId = jsonResult["error"]["inner_error"]["id"].ToString();

                notesApiResponse.IsSuccess = true;
            }
        }
        /// <summary>
        /// Creates an attachment-type note from an uploaded parent file and child file ids, with
        /// tickers, tags and sharing taken from noteToSendInfo. Any failure logs the error, runs
        /// Helper.CheckInternetConnection and returns IsSuccess false.
        /// </summary>
        public NotesApiResponse CreateNote(string parentFileId, List<string> childFileIdList, GalmeLix.VM.NoteToSendInfoBase noteToSendInfo)
        {
            try
            {
                String url = Properties.Settings.Default.user_domain + "/api/notes/";
                string type = "attachment";
                // file is sent as a one-item JSON array, e.g. [{"file_id":"p1"}], and attachments
                // as one such object per child id; a null child list throws into the catch.
                var parentFile = new List<Dictionary<string, string>>() { new Dictionary<string, string>() { { "file_id", parentFileId } } };
                var childFiles = new List<Dictionary<string, string>>();
                foreach (string childFileId in childFileIdList) childFiles.Add(new Dictionary<string, string>() { { "file_id", childFileId } });
                List<string> excludeCompanyList = new List<string>();
                // Tickers is lowercased and split, dropping only an empty last entry. Tickers and
                // ShareSettings must be non-null, or the call fails through the catch.
                excludeCompanyList = noteToSendInfo.Tickers.ToLower().Split(',').ToList();
                // Worked example: "AAPL,MSFT," gives ["aapl","msft"], and an empty Tickers gives
                // [""], which becomes []; an empty entry in the middle, as in "a,,b", stays.
                try { if (excludeCompanyList.Last() == "") excludeCompanyList.RemoveAt(excludeCompanyList.Count - 1); } catch { }
                List<string> excludeTagsList = new List<string>();
                // TagIds may be null or empty, which yields no tags; unlike tickers, tag ids keep
                // their case.
                if (!string.IsNullOrEmpty(noteToSendInfo.TagIds)) excludeTagsList = noteToSendInfo.TagIds.Split(',').ToList();
                try { if (excludeTagsList.Last() == "") excludeTagsList.RemoveAt(excludeTagsList.Count - 1); } catch { }
                List<string> excludeUsersList = new List<string>();
                List<string> excludeUserGroupsList = new List<string>();
                // Every "@" is removed before splitting, so "@ann,@Sales(Group)," gives the user
                // "ann" and the group "Sales".
                string unformattedSharewithList = noteToSendInfo.ShareSettings.Replace("@", "");
                List<string> lstOfSharewith = unformattedSharewithList.Split(',').ToList();
                // Only an empty last entry (the trailing comma) is dropped.
                try { if (lstOfSharewith.Last() == "") lstOfSharewith.RemoveAt(lstOfSharewith.Count - 1); } catch { }
                foreach (var sh in lstOfSharewith)
                {
                    // "(Group)" is seven characters, so Substring removes exactly that suffix.
                    // Entries are not trimmed, so "ann, bob" sends " bob" with its leading space.
                    if (sh.EndsWith("(Group)")) excludeUserGroupsList.Add(sh.Substring(0, sh.Length - 7));
                    else excludeUsersList.Add(sh);
                }
                if(currentDataContext != null)
                {
                    // With a view model present, an empty Category is sent as a null value instead
                    // of an empty string.
                    if (noteToSendInfo.Category == "") noteToSendInfo.Category = null;
                }

                var parameters = new Dictionary<string, string>() {
                    { "ref", noteToSendInfo.MailItemWrapperId },
                    { "type", type },
                    { "title", noteToSendInfo.Title },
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
                // Both an id in the reply and an id under error.inner_error count as success and
                // become ParentNoteId; a reply with neither throws into the catch. A null reply
                // returns the new response with nothing set.
                if (jsonResponse != null)
                {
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
        /// Fetches one page of notes matching the query and optional tag, ticker and type filters.
        /// Each note becomes a SearchedNote with display-ready owners, tags, tickers and dates.
        /// Ticker codes containing ":pvt" are afterwards swapped for labels from
        /// FetchExcelTickerLabels.
        /// </summary>
        public FetchNotesListViewResponse FetchNotesListView(string query, string tag = "", string ticker = "", List<string> noteType = null,  string noteMode = "all", int page_index =  0, int page_size =10)
        {
            try
            {
                string apiUrl = Properties.Settings.Default.user_domain + "/api/fetch_notes_list_view/"; 
                
                string noteTypeString = "";
                // A null or empty type list sends typ as an empty string; otherwise it sends a
                // JSON array such as ["memo"].
                if(noteType != null && noteType.Any())
                    noteTypeString = JsonConvert.SerializeObject(noteType); 

                // A page size of 0 becomes 10, and start is the zero-based offset, e.g. page_index
                // 2 with page_size 10 gives start 20.
                if (page_size ==0)
                    page_size = 10; 
                int start = page_index * page_size;
              
                var dictionary = new Dictionary<string, string>
                {
                    { "query", query },
                    { "filter", "all" },
                    { "start", start.ToString() },
                    { "size", page_size.ToString() },
                    { "typ", noteTypeString},
                    { "order", "note_updated_date:desc" },
                    { "mode", noteMode },
                    { "counter", "2" },
                };

                // The tag name is converted to an id through OutlookRibbon.TagsDetails. If that
                // throws or yields nothing, the tags filter is left out and the query still runs.
                if (!string.IsNullOrEmpty(tag))
                {                    
                    var filterTag = "";
                    try {
                        filterTag = CommonHelper.GetTagIdFromTagDetails(OutlookRibbon.TagsDetails, tag);
                    }
                    catch(Exception ex)
                    {
                        Helper.LogExceptionOnSystem("Hashtag to ID conversion fails." + ex.ToString());
                    }
                    if(!string.IsNullOrEmpty(filterTag))
                        dictionary.Add("tags", JsonConvert.SerializeObject(new List<string>() { filterTag }));
                }
                // The ticker is sent as given, as a one-element JSON array.
                if (!string.IsNullOrEmpty(ticker))
                    dictionary.Add("tickers", JsonConvert.SerializeObject(new List<string>() { ticker }));

                RequestsOld requestsOld = new RequestsOld(apiUrl, dictionary, Helper.DecryptedUsid, false);

                JObject jsonResult = requestsOld.GetJObject();
                // A missing result.notes throws here and returns a failure response through the
                // outer catch.
                JToken notes = jsonResult["result"]["notes"];
                var result = new FetchNotesListViewResponse();
                foreach (var item in notes)
                {
                    // Per-note catch: a note missing a required field is logged and left out,
                    // while the others are still returned.
                    try
                    {
                        var noteInfo = (JObject)item;

                        // Flattens the allowed and allowed_groups JSON arrays into text by
                        // removing newlines, brackets and quotes, joined by ", ". With allowed
                        // ["ann","bob"] and no groups, this gives the two names separated by a
                        // comma; indentation spaces from the JSON formatting remain between them.
                        string owners = noteInfo["allowed"].ToString().Replace(Environment.NewLine, string.Empty).Replace("[", "").Replace("]", "").Replace("\"", "").TrimStart().TrimStart(',') + ", " + noteInfo["allowed_groups"].ToString().Replace(Environment.NewLine, string.Empty).Replace("[", "").Replace("]", "").Replace("\"", "").TrimStart().TrimStart(',');
                        // Removes the trailing ", " left when allowed_groups is empty.
                        owners = owners.TrimEnd().TrimEnd(',');

                        var searchedNote = new SearchedNote()
                        {
                            NoteId = noteInfo["id"].ToString().Replace(Environment.NewLine, string.Empty),
                            ThesisId = noteInfo["thesis_id"].ToString().Replace(Environment.NewLine, string.Empty),
                            NoteTitle = noteInfo["note_title"].ToString().Replace(Environment.NewLine, string.Empty),
                            NoteOwner = owners,
                            NoteType = noteInfo["type"].ToString().Replace(Environment.NewLine, string.Empty),
                            CreatedDate = CommonHelper.ConvertUnixTimeStampToShortDateTime(Math.Round((double)noteInfo["note_creation_date"] / 1000)),
                            LastUpdatedDate = CommonHelper.ConvertUnixTimeStampToShortDateTime(Math.Round((double)noteInfo["timestamp"] / 1000))
                        };

                        // A note is disabled when its user is not the configured username and
                        // collab is "0".
                        searchedNote.IsDisabled = (noteInfo["user"].ToString() != Properties.Settings.Default.username && noteInfo["collab"].ToString() == "0");

                        // Tag ids not found in OutlookRibbon.TagsDetails are dropped. Category
                        // tags show as "#Parent: Name" and plain ones as "#Name", joined by
                        // commas, e.g. "#Sector: Tech,#urgent".
                        var noteTagIds = noteInfo["tag_ids"].ToList();
                        string noteTagList = "";
                        foreach (var tagId in noteTagIds)
                        {
                            var noteTag = OutlookRibbon.TagsDetails.FirstOrDefault(tg => tg.Id == tagId.ToString());
                            if (noteTag != null)
                                noteTagList += "#" + (string.IsNullOrEmpty(noteTag.CategoryId) ? noteTag.Name : noteTag.ParentCategory + ": " + noteTag.Name) + ",";
                        }
                        searchedNote.NoteTags = noteTagList.TrimEnd(',');

                        string noteTickers = "";
                        // Tickers are the uppercased label of each ticker_details value,
                        // comma-joined; if this block throws, NoteTickers is not assigned here and
                        // the note is still added.
                        try
                        {
                            if (noteInfo["ticker_details"] != null && !string.IsNullOrEmpty(noteInfo["ticker_details"].ToString()))
                            {
                                var tickersToken = noteInfo["ticker_details"].Values();
                                foreach (var tickerToken in tickersToken)
                                    noteTickers += tickerToken["label"].ToString().ToUpper() + ",";
                
                            }
                            searchedNote.NoteTickers = noteTickers.TrimEnd(',');
                        }
                        catch (Exception)
                        {
                        }
                        result.SearchedNotes.Add(searchedNote);
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                }
                // Collects every ticker from notes whose ticker text contains ":pvt" and resolves
                // them all in one FetchExcelTickerLabels call.
                var excelLabelList = new List<string>();
                if (result.SearchedNotes != null)
                {
                    foreach (var note in result.SearchedNotes)
                    {
                        if (note.NoteTickers.Contains(":pvt"))
                            excelLabelList.AddRange(note.NoteTickers.Split(',').ToList());
                    }
                }
                try
                {
                    if (excelLabelList.Count > 0)
                    {
                        var fetchExcelTickerLabelResult = FetchExcelTickerLabels(excelLabelList);
                        foreach (var note in result.SearchedNotes)
                        {
                            if (note.NoteTickers.Contains(":pvt"))
                            {
                                foreach (var excelTicker in fetchExcelTickerLabelResult.Keys)
                                {
                                    // Keys are stripped of surrounding spaces and square brackets,
                                    // e.g. " [x:y] " becomes "x:y". Every occurrence of that code
                                    // in the note's ticker text is then replaced by its label.
                                    string tickerCode = excelTicker.TrimStart().TrimEnd().TrimStart('[').TrimEnd(']');
                                    if (note.NoteTickers.Contains(tickerCode))
                                        note.NoteTickers = note.NoteTickers.Replace(tickerCode, fetchExcelTickerLabelResult[excelTicker]);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // IsSuccess is set from response.status after parsing, so notes can be filled even
                // when the status is not True.
                result.IsSuccess = jsonResult["response"]["status"].ToString() == "True";

                return result;
            }
            catch(Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new FetchNotesListViewResponse() { IsSuccess = false };
            }
        }

        /// <summary>
        /// Sends the tickers as a JSON array to the base-address endpoint and maps each returned
        /// key to its label. An empty dictionary is returned when result is missing or the call
        /// fails.
        /// </summary>
        public Dictionary<string, string>  FetchExcelTickerLabels(List<string> tickerList)
        {
            var result = new Dictionary<string, string>();
            try
            {
                string api_domain = "fetch_excel_ticker_labels";
                RequestsOld requestsOld = new RequestsOld(api_domain, new Dictionary<string, string>{{"tickers",  JsonConvert.SerializeObject(tickerList)}}, "", useBase: true);
                JObject responseResult = requestsOld.GetJObject();
                // A missing result casts to null and leaves the dictionary empty; a non-object
                // result throws and the catch returns it empty.
                JObject data = (JObject)responseResult["result"];
                if (data != null)
                {
                    foreach (var item in data)
                    {
                        // Keys are cleaned of brackets, quotes and surrounding spaces, e.g.
                        // "[\"AB:C\"]" becomes "AB:C". Keys that clean to the same text overwrite
                        // each other, so the last one wins.
                        string key = item.Key.Trim().Replace("[", "").Replace("]", "").Trim().Replace("\"", "").Trim().ToString();
                        result[key.ToString()] = item.Value.ToString();
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Clears Helper.noInternet before each attempt. An empty id returns null without a
        /// request, and a failed GET or parse logs the error and runs
        /// Helper.CheckInternetConnection.
        /// </summary>
        public JObject ThesisEntityGet(string thesisId)
        {
            JObject thesisEntityResult = null;
            Helper.noInternet = false;
            try
            {
                if (String.IsNullOrEmpty(thesisId))
                    return null;

                var apiUrl = Properties.Settings.Default.user_domain + "/api/thesis_entity/" + thesisId + "/";
                var uri = new Uri(apiUrl);
                Helper.httpClient = Helper.GetHttpClient(uri);
                Task<string> responseContent = Helper.httpClient.GetStringAsync(uri);
                // .Result blocks the calling thread until the GET finishes; a task failure
                // surfaces here as an AggregateException and is handled by the catch.
                thesisEntityResult = JObject.Parse(responseContent.Result);
                return thesisEntityResult;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                Helper.CheckInternetConnection();
                return thesisEntityResult;
            }
        }
        /// <summary>
        /// Posts one of three thesis actions to thesis_entity, adding the id to the path when one
        /// is given. Any other action string sends nothing and returns null after a connectivity
        /// check.
        /// </summary>
        public JObject ThesisEntityPost(string action, string thesisId = null, string sectionId = null,
            string title = null, string content = null, List<Dictionary<string, string>> attachmentList = null, string forceLock = null)
        {
            JObject thesisEntityResult = null;
            Helper.noInternet = false;
            try
            {
                var apiUrl = Properties.Settings.Default.user_domain + "/api/thesis_entity/";
                if (thesisId != null)
                    apiUrl += thesisId + "/";
                // Adds a note section with the given title and content to the tab given by
                // sectionId, sending both fields as one JSON string.
                if (action == "create_note_section_at_position")
                {
                    try
                    {
                        var noteSectionData = new Dictionary<string, string>
                        {
                            ["title"] = title,
                            ["content"] = content
                        };

                        var params1 = new Dictionary<string, string>
                        {
                            { "tab_id", sectionId },
                            { "action", action },
                            { "note_section_data", JsonConvert.SerializeObject(noteSectionData) },
                            { "counter", "2" }
                        };
                        RequestsOld requestsOld = new RequestsOld(apiUrl, params1, Helper.DecryptedUsid, false);

                        thesisEntityResult = requestsOld.GetJObject();
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.Message);
                        Helper.CheckInternetConnection();
                    }
                }
                else if (action == "add_attachments")
                {
                    // attachmentList is serialized as it stands, so a null list is sent as the
                    // JSON text null.
                    try
                    {
                        var params1 = new Dictionary<string, string>
                        {
                            { "action", action },
                            { "attachment_list", JsonConvert.SerializeObject(attachmentList) },
                            { "counter", "2" }
                        };
                        RequestsOld requestsOld = new RequestsOld(apiUrl, params1, Helper.DecryptedUsid, false);

                        thesisEntityResult = requestsOld.GetJObject();
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.Message);
                        Helper.CheckInternetConnection();
                    }
                }
                else if (action == "lock")
                {
                    try
                    {
                        var params1 = new Dictionary<string, string>
                        {
                            { "action", action },
                            { "counter", "2" }
                        };
                        // force_lock is sent only when a value is given; otherwise the server
                        // receives just the action and counter.
                        if (forceLock != null)
                            params1.Add("force_lock", forceLock);
                        RequestsOld requestsOld = new RequestsOld(apiUrl, params1, Helper.DecryptedUsid, false);
                        
                        thesisEntityResult = requestsOld.GetJObject();
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.Message);
                        Helper.CheckInternetConnection();
                    }
                }

                // A null result, whether from a failed branch or an unknown action, triggers
                // Helper.CheckInternetConnection before null is returned.
                if (thesisEntityResult == null)
                    Helper.CheckInternetConnection();

                return thesisEntityResult;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                Helper.CheckInternetConnection();
                return thesisEntityResult;
            }
        }
        /// <summary>
        /// Publishes a thesis. comment, users, groups and external_emails are added only when
        /// non-empty, and mail is sent as the given string, "true" by default.
        /// </summary>
        public JObject ThesisEntityPublish(string thesisId, string comment = "", string mail = "true", List<string> users = null, List<string> groups = null, List<string> externalEmails = null)
        {
            
            JObject thesisEntityResult = null;
            Helper.noInternet = false;
            try
            {
                var apiUrl = Properties.Settings.Default.user_domain + "/api/thesis_entity/" + thesisId + "/";
                var params1 = new Dictionary<string, string>
                {
                            { "id", thesisId },
                            { "action", "publish" },
                            { "counter", "2" },
                            { "mail", mail.ToString() }
                }; 
              
                if (!string.IsNullOrEmpty(comment))
                    params1["comment"] = comment;

                if (users != null && users.Any())
                    params1["users"] = JsonConvert.SerializeObject(users);
                if (groups != null && groups.Any())
                    params1["groups"] = JsonConvert.SerializeObject(groups);
                 if (externalEmails != null && externalEmails.Any())
                    params1["external_emails"] = JsonConvert.SerializeObject(externalEmails);
                RequestsOld requestsOld = new RequestsOld(apiUrl, params1, Helper.DecryptedUsid, false);

                thesisEntityResult = requestsOld.GetJObject();
                return thesisEntityResult;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.Message);
                Helper.CheckInternetConnection();
                return thesisEntityResult;
            }
        }
        /// <summary>
        /// Uploads a local file as multipart form data to /upload/ with the user id as apikey. It
        /// returns the file id, storage key, name and content type on success, and IsSuccess false
        /// on any failure.
        /// </summary>
        public UploadApiResponse CreateFileID(string filepathToUpload)
        {
            try
            {
                var Listparameters = new Dictionary<string, object>();

                string filename = Path.GetFileName(filepathToUpload);
                string filepath = filepathToUpload;

                // FileShare.ReadWrite allows the file to be opened while another process still has
                // it open for writing.
                FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] binaryData = new byte[fs.Length];
                fs.Read(binaryData, 0, binaryData.Length);
                fs.Close();
                Listparameters.Add("qqfile", filename);
                // The file part is labelled with the fixed content type shown, whatever the file's
                // real type.
                Listparameters.Add("attachments[]", new FileUploader.FileParameter(binaryData, filename, "application/vnd.openxmlformats-officedocument.presentationml.presentation"));
                Listparameters.Add("chat", "false");
                Listparameters.Add("csrf_name", "csrfmiddlewaretoken");
                Listparameters.Add("csrf_xname", "X-CSRFToken");
                Listparameters.Add("apikey", Helper.DecryptedUsid);

                string upload_url = Properties.Settings.Default.user_domain + "/upload/";
                string platform = "Excel";
                FileUploader fileUploader = new FileUploader();
                var webResponse = fileUploader.MultipartFilePost(upload_url, platform, Listparameters);

                // Any status other than 200 OK returns failure without reading the body.
                if (webResponse.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    return new UploadApiResponse() { IsSuccess = false };
                }
                else
                {
                    HttpResponseMessage httpResponse = new HttpResponseMessage(HttpStatusCode.OK);
                    string output = "";
                    using (HttpWebResponse response = webResponse)
                    {
                        using (var stream = new StreamReader(response.GetResponseStream()))
                        {
                            var jsonString = stream.ReadToEnd();
                            httpResponse.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                            output = httpResponse.Content.ReadAsStringAsync().Result;
                        }
                    }

                    JObject jsonResult1 = JObject.Parse(output);
                    var uploadApiResponse = new UploadApiResponse();
                    // success is compared as lowercase text, so both JSON true and the string
                    // "True" are accepted; otherwise a response with nothing set is returned.
                    if (jsonResult1 != null && jsonResult1["success"] != null && jsonResult1["success"].ToString().ToLower() == "true")
                    {
                        uploadApiResponse.FileId = (string)jsonResult1["id"];
                        uploadApiResponse.S3Id = (string)jsonResult1["s3_key"];
                        uploadApiResponse.FileName = (string)jsonResult1["filename"];
                        // A missing data.content_type throws here, and the catch turns the whole
                        // upload result into a failure.
                        uploadApiResponse.ContentType = (string)jsonResult1["data"]["content_type"];
                        uploadApiResponse.IsSuccess = true;
                    }
                    return uploadApiResponse;
                }
            }
            catch(Exception ex) 
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return new UploadApiResponse { IsSuccess = false };
            }
        }
        /// <summary>
        /// Posts the API name to initial_loading and returns the parsed reply, or null on failure.
        /// </summary>
        public JObject InitialLoading(string api_parameter)
        {
            JObject InitialLoadingResult = null;
            try
            {
                string apiUrl = Properties.Settings.Default.user_domain + "/api/initial_loading/";
                try
                {
                    var postParameters = new Dictionary<string, string>
                    {
                        { "apiname", JsonConvert.SerializeObject(api_parameter) },
                        { "counter", "2" }
                    };

                    RequestsOld requestsOld = new RequestsOld(apiUrl, postParameters, Helper.DecryptedUsid, false);
                    
                    InitialLoadingResult = requestsOld.GetJObject();
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return InitialLoadingResult;
        }
        /// <summary>
        /// Returns every non-group entry of the user list as a User, reading the user name at index
        /// 1 and the full name at index 2. It returns null, not an empty list, when no users are
        /// found or the call fails.
        /// </summary>
        public FetchAllUsersResponse FetchAllUsers(string note="1")
        {
            FetchAllUsersResponse result = null;
            try
            {
                var postParameters = new Dictionary<string, string>
                {
                    { "note", note }
                };
                var url = Properties.Settings.Default.user_domain + "/api/fetch_all_users/";
                RequestsOld requestsOld = new RequestsOld(url, postParameters, Helper.DecryptedUsid, false);

                JObject response = requestsOld.GetJObject();
                // A null reply throws here before the null check below is reached; the catch then
                // returns null.
                JToken jsonArr = response["result"];
                if (response != null && jsonArr != null)
                {
                    foreach (var jToken in jsonArr)
                    {
                        // Entries whose first element is "group", in any letter case, are skipped.
                        if (jToken[0].ToString().ToLower() != "group")
                        {
                            User user = new User()
                            {
                                UserName = jToken[1].ToString(),
                                FullName = jToken[2].ToString()
                            };
                            if (result == null)
                                result = new FetchAllUsersResponse { allUsers = new List<User>() };
                            result.allUsers.Add(user);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// GETs notebook data with user_groups appended to the query string unescaped, blocking on
        /// .Result, and returns null on failure.
        /// </summary>
        public JObject NotebookData(string user_groups="true")
        {
            JObject notebookDataResult = null;
            try
            {
                var postURL = Properties.Settings.Default.user_domain + "/api/notebook_data/?user_groups=" + user_groups;
                var uri = new Uri(postURL);
                Helper.httpClient = Helper.GetHttpClient(uri);
                Task<string> responseContent = Helper.httpClient.GetStringAsync(uri);
                notebookDataResult = JObject.Parse(responseContent.Result);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            return notebookDataResult ;
        }
    }
}
