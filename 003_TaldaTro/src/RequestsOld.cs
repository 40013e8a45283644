/*
 * Performs one blocking POST to the API inside the constructor and keeps the outcome on the
 * instance. The caller's parameters are sent either form-encoded or as a JSON object. When a key
 * is available, the api key, user domain and user id are added to them. Transport failures set the
 * isTimeOut, webException or noInternet flags instead of being thrown, and the parsed body is read
 * afterwards through GetJObject. A response that marks the session invalid clears the stored login
 * and refreshes the ribbon.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using TaldaTro.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace TaldaTro
{
    public class RequestsOld
    {
        public string url, baseUrl, view;
        public WebHeaderCollection headers;

        private Newtonsoft.Json.Linq.JObject jObject;

        public Dictionary<string, string> parameters = null;

        public String rawResponse;

        public string apiKey = "";

        public bool isTimeOut = false;
        public bool webException = false;
        public bool noInternet = false;
        public bool invalidSession = false;
        public static bool invalidatedForUpdate = false;


        /// <summary>
        /// All work happens here. If no shared HTTP client can be obtained, the constructor returns
        /// early and leaves parameters, url and jObject unset. With useBase false, v is used as the
        /// complete URL and no query string is added.
        /// </summary>
        public RequestsOld(String v, Dictionary<string, string> parameters = null,string apiKey="", bool useBase = true, bool postJson = false)
        {
            if (parameters == null)
                parameters = new Dictionary<string, string>();
            // This writes into the caller's dictionary rather than a copy, so the caller sees the
            // entry afterwards, and an existing user-agent value is overwritten.
            parameters["user-agent"] = "Excel";
            rawResponse = null;
            jObject = null;
            // The client is created on first use and then reused through Helper by every later
            // instance.
            if (Helper.httpClient == null)
            {
                Helper.httpClient = Helper.GetHttpClient(null);
                if (Helper.httpClient == null)
                    return;
            }
            var client = Helper.httpClient;

            this.parameters = parameters;
            view = v;
            baseUrl = OfficeConstants.apiEndPointDomain + "api/";
            // Example: view "login" with useBase true gives the domain plus "api/login/"; with
            // useBase false the URL is v unchanged.
            url = useBase ? baseUrl + view + "/" : v;

            // Concatenation never yields null, so this is reached only when useBase is false and v
            // is null.
            if (url == null)
            {
                throw new ArgumentNullException("address");
            }

            Dictionary<object, object> jsonDict = null;
            List<KeyValuePair<string, string>> dict = null;
            // Exactly one of jsonDict or dict is created, and every later step branches on
            // postJson the same way.
            if (postJson)
            {
                jsonDict = new Dictionary<object, object>();
            }
            else
            {
                dict = new List<KeyValuePair<string, string>>();
            }

            string res = "";
            // An empty key falls back to the current user's stored key; if that is empty too, no
            // credential entries are added below.
            if (string.IsNullOrEmpty(apiKey))
            {
               
                apiKey = Helper.DecryptedApid;
            }
            
			// Getting Value for dateFormat
			string dateFormat= CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            // Example: version 2.0 and pattern M/d/yyyy give the suffix
            // ?onenote_version=2.0&dateTimeFormat=M/d/yyyy.
            if (useBase)
                url = url + "?onenote_version=" + DalretoData.userDllVersion + "&dateTimeFormat="+dateFormat;
            

            FormUrlEncodedContent content;
            StringContent contentObj;
            HttpResponseMessage response = null;
            if ((parameters != null))
            {
                foreach (var param in parameters)
                {
                    if (!postJson)
                    {
                        dict.Add(param);
                    }
                    else
                    {
                        // Dictionary.Add throws on a duplicate key, so a caller-supplied apikey,
                        // us_domain or usid makes the JSON branch throw out of the constructor.
                        // The form list accepts duplicates.
                        jsonDict.Add(param.Key, param.Value);
                    }
                }
            }
            /*If api key is not being sent as a parameter. Pass the api key of the currently logged-in user.*/
            if (!String.IsNullOrEmpty(apiKey))
            {
                if (!postJson)
                {
                    dict.Add(new KeyValuePair<string, string>("apikey", apiKey));
                    dict.Add(new KeyValuePair<string, string>("us_domain", Settings.Default.user_domain));
                    dict.Add(new KeyValuePair<string, string>("usid", Helper.DecryptedUsid));
                }
                else
                {
                    jsonDict.Add("apikey", apiKey);
                    jsonDict.Add("us_domain", Settings.Default.user_domain);
                    jsonDict.Add("usid", Helper.DecryptedUsid);
                }
            }

            content = null;
            contentObj = null;
            if (!postJson)
            {
                content = new FormUrlEncodedContent(dict);
            }
            else
            {
                contentObj = new StringContent(JsonConvert.SerializeObject(jsonDict));
            }

            response = null;
            var cancellationTokenSource = new CancellationTokenSource();
			
            try {
                // Blocking on .Result makes the constructor wait for the whole round trip, and
                // task failures surface wrapped in AggregateException.
                response = !postJson ? client.PostAsync(url, content).Result : client.PostAsync(url, contentObj).Result;

                res = response.Content.ReadAsStringAsync().Result;
               
		
                // We'll need the exception of 409 conflicts
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // A 409 body is kept for the caller, and both the status check and the
                    // invalid-session handling are skipped.
                    jObject = JObject.Parse(res);
                    return;
                }
                response.EnsureSuccessStatusCode();

            } catch (WebException wexp) {
                // A null response means no reply arrived, which is recorded as noInternet.
                // Otherwise a reply with a failing status was received.
                if (response == null) {
                    noInternet = true;
                } else webException = true;
                string debugStr = Helper.GetDebugString(url, parameters);
                Helper.LogExceptionOnSystem(wexp.ToString());
                return;
            } catch (HttpRequestException hexp) {
                if (response == null) {
                    noInternet = true;
                } else webException = true;
                string debugStr = Helper.GetDebugString(url, parameters);
                Helper.LogExceptionOnSystem(hexp.ToString());
                return;
            } catch (AggregateException aexp) {
                if (response == null) {
                    noInternet = true;
                } else webException = true;
                string debugStr = Helper.GetDebugString(url, parameters);
                Helper.LogExceptionOnSystem(aexp.ToString());
                return;
            } catch(TaskCanceledException texp) {
                // Only a token different from the local source counts as a timeout. A matching
                // token falls through to the parsing step with whatever res holds.
                if (texp.CancellationToken == cancellationTokenSource.Token)
                {
                    // a real cancellation, not triggered by the timeout
                } else {
					string debugStr = Helper.GetDebugString(url, parameters);
                    isTimeOut = true;
                    Helper.LogExceptionOnSystem(texp.ToString());
                    return;
                }
            } catch(Exception ex) {
                if (response == null) {
                    noInternet = true;
                } else webException = true;
				string debugStr = Helper.GetDebugString(url, parameters);
                Helper.LogExceptionOnSystem(ex.ToString());
                return;
            }

            try {
                // A parse failure leaves jObject null. A body without a response object throws
                // after parsing, leaving jObject set, and the catch below only logs.
                jObject = JObject.Parse(res);
                
                string invalid_session = (string)jObject["response"]["invalid_session"];
                string newest_version = (string)jObject["response"]["newest_version"];
                // Only the string "true", in any letter case, invalidates the session; a missing
                // field casts to null and is ignored.
                if (!(invalid_session is null) && invalid_session.ToLower() == "true")
                {
                    invalidSession = true;
                    // Both the persisted key and its decrypted copy are cleared, so later requests
                    // find an empty key and send no credentials.
                    Settings.Default.login_status = false;
                    Settings.Default.apid = "";
                    Helper.DecryptedApid = string.Empty;
                    Settings.Default.Save();
                    InvalidateRibbon();
                    return;
                }
                
            }catch(Exception exception){
                string debugStr = Helper.GetDebugString(url, parameters);
                Helper.LogExceptionOnSystem(exception.ToString());
            }
			
        }

        private static void InvalidateRibbon()
        {
            AddIn.invalidateRibbon(null);
        }

        /// <summary>
        /// Returns null when no client was available, the request failed or the body did not parse.
        /// Otherwise it returns the parsed body, including 409 replies.
        /// </summary>
        public JObject GetJObject()
        {
            return jObject;
        }
    }
}
