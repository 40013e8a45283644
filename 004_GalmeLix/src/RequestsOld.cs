using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using GalmeLix.Properties;

namespace GalmeLix
{
    /// <summary>
    /// Sends one blocking POST from the constructor. Afterwards the flags say how it failed, and
    /// GetJObject returns the parsed reply or null.
    /// </summary>
    public class RequestsOld
    {
        public Dictionary<string, string> parameters = null;
        public string url;
        public string baseUrl;
        public string view;
        public string apiKey = "";
        public bool isTimeOut = false;
        public bool webException = false;
        public bool noInternet = false;
        public bool invalidSession = false;
        public System.Net.WebHeaderCollection headers;
        Newtonsoft.Json.Linq.JObject jObject;
        public string rawResponse;
        public static bool invalidatedForUpdate = false;

        public RequestsOld(string v, Dictionary<string, string> parameters = null, string apiKey = "", bool useBase = true, bool postJson = false)
        {
            if (parameters == null)
                parameters = new Dictionary<string, string>();
            // The caller's dictionary is changed in place, and any user-agent entry it already had
            // is overwritten.
            parameters["user-agent"] = "Excel";
            rawResponse = null;
            jObject = null;

            // The shared client is created on first use. If creation fails, the constructor
            // returns with no flag set and GetJObject null.
            if (Helper.httpClient == null)
            {
                Helper.httpClient = Helper.GetHttpClient();
                if (Helper.httpClient == null)
                    return;
                
            }
            HttpClient httpClient = Helper.httpClient;
            
            this.parameters = parameters;
            this.view = v;

            baseUrl = OfficeConstants.apiEndPointDomain + "api/";
            // With useBase false, v must be a full address, and no version or date query is
            // appended.
            this.url = (useBase == true) ? (baseUrl + this.view + "/") : v;

            if (this.url == null)
            {
                throw new ArgumentNullException("address");
            }

            Dictionary<object, object> parametersObject = null;
            List<KeyValuePair<string, string>> parameterList = null;

            if (postJson)
            {
                parametersObject = new Dictionary<object, object>();
            }
            else
            {
                parameterList = new List<KeyValuePair<string, string>>();
            }

            string responseString = "";
            // An empty key falls back to the stored one. If that is empty too, apikey, us_domain
            // and usid are not sent.
            if (string.IsNullOrEmpty(apiKey))
            {
                apiKey = Helper.DecryptedApid;
            }

            // The user's short date pattern, e.g. M/d/yyyy under en-US.
            string dateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

            if (useBase)
                this.url = this.url + "?outlook_version=" + DalretoData.userDllVersion + "&dateTimeFormat=" + dateFormat;

            HttpResponseMessage response = null;
            if (parameters != null)
            {
                foreach (var kvs in parameters)
                {
                    if (postJson == false)
                    {
                        parameterList.Add(kvs);
                    }
                    else
                    {
                        parametersObject.Add(kvs.Key, kvs.Value);
                    }
                }
            }

            if (!string.IsNullOrEmpty(apiKey))
            {
                if (postJson == false)
                {
                    parameterList.Add(new KeyValuePair<string, string>("apikey", apiKey));
                    parameterList.Add(new KeyValuePair<string, string>("us_domain", Settings.Default.user_domain));
                    parameterList.Add(new KeyValuePair<string, string>("usid", Helper.DecryptedUsid));
                }
                else
                {
                    // In JSON mode, a caller-supplied apikey, us_domain or usid key makes Add
                    // throw; the form list would send both copies.
                    parametersObject.Add("apikey", apiKey);
                    parametersObject.Add("us_domain", Settings.Default.user_domain);
                    parametersObject.Add("usid", Helper.DecryptedUsid);
                }
            }

            FormUrlEncodedContent content = null;
            StringContent jsonContent = null;
            if (postJson == false)
            {
                content = new FormUrlEncodedContent(parameterList);
            }
            else
            {
                jsonContent = new StringContent(JsonConvert.SerializeObject(parametersObject));
            }

            var cts = new CancellationTokenSource();

            try
            {
                // .Result blocks until the reply arrives and wraps task failures in
                // AggregateException.
                response = (postJson == false) ? httpClient.PostAsync(this.url, content).Result : httpClient.PostAsync(this.url, jsonContent).Result;
                // The body is read before EnsureSuccessStatusCode throws on a non-2xx status. The
                // response is then non-null, so webException is set rather than noInternet.
                responseString = response.Content.ReadAsStringAsync().Result;
                // A 409 (a note with this ref exists) is kept as the result: CreateNote reads the
                // existing note's id from it.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    jObject = JObject.Parse(responseString);
                    return;
                }
                response.EnsureSuccessStatusCode();
            }
            catch (System.Net.WebException e)
            {
                // A null response means no reply was received.
                if (response == null)
                {
                    this.noInternet = true;
                }
                else
                    this.webException = true;
                string debugString = Helper.GetDebugString(this.url, this.parameters);
                Helper.LogExceptionOnSystem(e.ToString());

                return;
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                if (response == null)
                {
                    this.noInternet = true;
                }
                else
                    this.webException = true;
                string debugString = Helper.GetDebugString(this.url, this.parameters);
                Helper.LogExceptionOnSystem(e.ToString());
                return;
            }
            catch (System.AggregateException e)
            {
                if (response == null)
                {
                    this.noInternet = true;
                }
                else
                    this.webException = true;
                string debugString = Helper.GetDebugString(this.url, this.parameters);
                Helper.LogExceptionOnSystem(e.ToString());
                return;
            }
            catch (System.Threading.Tasks.TaskCanceledException e)
            {
                if (e.CancellationToken == cts.Token)
                {
                }
                else
                {
                    string debugString = Helper.GetDebugString(this.url, this.parameters);
                    this.isTimeOut = true;
                    
                    Helper.LogExceptionOnSystem(e.ToString());
                    return;
                }
            }
            catch (System.Exception e)
            {
                if (response == null)
                {
                    this.noInternet = true;
                }
                else
                    this.webException = true;
                Helper.GetDebugString(this.url, this.parameters);
                Helper.LogExceptionOnSystem(e.ToString());
                return;
            }

            try
            {
                // A non-JSON body throws here and is logged with jObject left null. A reply
                // without a response object throws on the lookup below, but jObject keeps the
                // parsed reply.
                jObject = JObject.Parse(responseString);

                string invalidSessionString = (string)jObject["response"]["invalid_session"];
                string serverVersoin = (string)jObject["response"]["newest_version"];

                // Matched case-insensitively. Clears the stored key and login status, saves them,
                // and redraws the ribbon.
                if (invalidSessionString != null && invalidSessionString.ToLower() == "true")
                {
                    this.invalidSession = true;
                    Settings.Default.login_status = false;
                    Settings.Default.apid = "";
                    Helper.DecryptedApid = String.Empty;
                    Settings.Default.Save();
                    InvalidateRibbon();
                    return;
                }
            }
            catch (Exception e)
            {
                string debugString = Helper.GetDebugString(this.url, this.parameters);
                Helper.LogExceptionOnSystem(e.ToString(), debugString);
            }
        }

        private static void InvalidateRibbon()
        {
            OutlookRibbon.invalidateRibbon(null);
        }

        /// <summary>
        /// Null when sending failed, no client could be created, or the body was not JSON.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject GetJObject()
        {
            return jObject;
        }
    }
}
