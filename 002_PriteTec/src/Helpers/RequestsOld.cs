/*
 * Sends one synchronous POST to the API from the constructor and leaves the outcome on the
 * instance: status flags describe transport failures, and GetJObject returns the parsed JSON body.
 * The shared Helper.httpClient is created on first use, and credentials from Helper and the
 * settings are appended to the caller's parameters. The body is sent either form-encoded or as a
 * JSON object. A response whose invalid_session is true clears the stored login and raises the
 * static SessionInvalidated event, so callers check the flags and the returned object after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeCommon;

namespace PriteTec.Helpers
{
    public class RequestsOld
    {
        public string url;
        public string baseUrl;
        public string view;
        public Dictionary<string, string> parameters = null;
        public WebHeaderCollection headers;
        public string apiKey = "";
        /// <summary>
        /// These flags are set by the constructor's failure paths; more than one can be set, e.g. a
        /// timeout inside an AggregateException sets both isTimeOut and noInternet.
        /// </summary>
        public bool isTimeOut = false;
        public bool webException = false;
        public bool noInternet = false;
        public bool invalidSession = false;
        private JObject jObject;
        public string rawResponse;
        public static bool invalidatedForUpdate = false;
        /// <summary>
        /// Static, so a handler attached once hears about an invalid session detected by any
        /// instance.
        /// </summary>
        public static event Action SessionInvalidated;
        
        public RequestsOld(string v, Dictionary<string, string> parameters = null, string apiKey = "", bool useBase = true, bool postJson = false)
        {
            if (parameters == null)
                parameters = new Dictionary<string, string>();

            // When a dictionary is passed, this entry is written into the caller's own object, not
            // a copy.
            parameters["user-agent"] = "Excel";            
           
            rawResponse = null;
            jObject = null;

            if (Helper.httpClient == null)
            { 
                Helper.httpClient = Helper.GetHttpClient();
                if (Helper.httpClient == null)
                {
                    // Without a client the constructor returns early, leaving every flag false and
                    // GetJObject returning null.
                    return;
                }
            }

            HttpClient client = Helper.httpClient;

            this.parameters = parameters;
            this.view = v;
            this.baseUrl = OfficeConstants.apiEndPointDomain + "api/";
            // With useBase false, v is used as the full URL and no query string is appended.
            this.url = useBase ? baseUrl + view + "/" : v;

            if (url == null)
            {
                throw new ArgumentNullException("address");
            }

            Dictionary<object, object> postParams = null;
            List<KeyValuePair<string, string>> dataNormal = null;
            if (postJson)
            {
                postParams = new Dictionary<object, object>();
            }
            else
            {
                dataNormal = new List<KeyValuePair<string, string>>();
            }

            string shortresponse = "";
            // An empty key falls back to the stored decrypted key; if that is empty too, no
            // apikey, us_domain or usid fields are sent.
            if(string.IsNullOrEmpty(apiKey))
            { 
                apiKey = Helper.DecryptedApid;
            }

            string dateTimeFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            if (useBase)
                url = url + "?uploader_version=" + DalretoData.userDllVersion + "&dateTimeFormat=" + dateTimeFormat;

            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> v1 in parameters)
                {
                    if (!postJson)
                    {
                        dataNormal.Add(v1);
                    }
                    else
                    {
                        postParams.Add(v1.Key, v1.Value);
                    }                   
                }
            }
     
            if(!string.IsNullOrEmpty(apiKey))
            { 
                if (!postJson)
                {
                    dataNormal.Add(new KeyValuePair<string, string>("apikey", apiKey));
                    dataNormal.Add(new KeyValuePair<string, string>("us_domain", Properties.Settings.Default.UserDomain));
                    dataNormal.Add(new KeyValuePair<string, string>("usid", Helper.DecryptedUsid));
                }
                else
                {
                    // Dictionary.Add throws if the caller's parameters already hold one of these
                    // keys; this happens before the try block, so the ArgumentException leaves the
                    // constructor.
                    postParams.Add("apikey", apiKey);
                    postParams.Add("us_domain", Properties.Settings.Default.UserDomain);
                    postParams.Add("usid", Helper.DecryptedUsid);
                }
            }

            FormUrlEncodedContent content = null;
            StringContent sContent = null;
            if (!postJson)
                content = new FormUrlEncodedContent(dataNormal);
            else
                sContent = new StringContent(JsonConvert.SerializeObject(postParams));

            HttpResponseMessage response = null;
            CancellationTokenSource tokenSource = new CancellationTokenSource();

            try
            {
                // Blocking on Result wraps most send failures in AggregateException. The body is
                // read before the status check, so for a 500 reply EnsureSuccessStatusCode throws
                // HttpRequestException with response set, and webException becomes true.
                response = !postJson ? client.PostAsync(url, content).Result : client.PostAsync(url, sContent).Result;
                shortresponse = response.Content.ReadAsStringAsync().Result;
                response.EnsureSuccessStatusCode();
            }
            catch (WebException ex)
            {                
                if (response == null)
                {
                    noInternet = true;
                }
                else
                    webException = true;

                string debug = Helper.GetDebugString(url, parameters);
                
                Helper.LogExceptionOnSystem(ex.ToString());
                return;
            }
            catch(HttpRequestException ex)
            {
                if (response == null)
                {
                    noInternet = true;
                }
                else
                    webException = true;

                string debug = Helper.GetDebugString(url, parameters);

                Helper.LogExceptionOnSystem(ex.ToString());
                return;

            }
            catch (AggregateException ex)
            {
                // A timeout surfaces here as an inner TaskCanceledException; since response is
                // still null, noInternet is set alongside isTimeOut.
                if (ex.InnerException is TaskCanceledException)
                    isTimeOut = true;
                if (response == null)
                {
                    noInternet = true;
                }
                else
                    webException = true;

                string debug = Helper.GetDebugString(url, parameters);

                Helper.LogExceptionOnSystem(ex.ToString());
                return;

            }
            catch (TaskCanceledException ex)
            {
                // tokenSource is not passed to the request; when the tokens match, nothing is
                // recorded and execution falls through to the session check with an empty body.
                if (ex.CancellationToken == tokenSource.Token)
                {
                    //a real cancellation, triggered by the caller
                }
                else
                {                 

                    string debug = Helper.GetDebugString(url, parameters);

                    isTimeOut = true;
                    Helper.LogExceptionOnSystem(ex.ToString());
                    return;
                }
            }
            catch (Exception ex)
            {
                if (response == null)
                {
                    noInternet = true;
                }
                else
                    webException = true;

                string debug = Helper.GetDebugString(url, parameters);
                Helper.LogExceptionOnSystem(ex.ToString());
                return;
            }

            #region Checking for session status

            try
            {
                // jObject is assigned before the fields are read, so a body lacking a response
                // object stays available through GetJObject after the resulting exception is
                // logged. A body that is not JSON leaves it null.
                jObject = JObject.Parse(shortresponse);

                String invalidSessionValue = (String)jObject["response"]["invalid_session"];
                String newestVersion = (String)jObject["response"]["newest_version"];
                // Only the string "true", in any letter case, ends the session: the stored login
                // status and decrypted ids are cleared and saved before subscribers are notified.
                if (invalidSessionValue != null && invalidSessionValue.ToLower() == "true")
                {
                    this.invalidSession = true;
                    Properties.Settings.Default.LoginStatus = false;
                    Helper.DecryptedApid = string.Empty;
                    Helper.DecryptedUsid = string.Empty;
                    Properties.Settings.Default.Save();
                    SessionInvalidated?.Invoke();

                    return;
                }
            }
            catch (Exception ex)
            {
                string debug = Helper.GetDebugString(url, parameters);
                Helper.LogExceptionOnSystem(ex.ToString());
            }

            #endregion

        }

        public JObject GetJObject()
        {
            return jObject;
        }
    }

    static class TaskExtension
    {
        /// <summary>
        /// The task is neither awaited nor observed, and its faults are not handled here.
        /// </summary>
        public static void Forget(this Task task)
        {
            // All we're doing here is assuring the compiler that we know
            // this isn't awaited.
        }
    }
}
