/*
 * Holds one request's URL, parameters and outcome data: status, timeout, web-error and
 * invalid-session flags, the response body and its parsed JSON. The type itself sends nothing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using OfficeCommon;

namespace JalleDex
{
    public class Request
    {
        public string url;
        public Dictionary<string, string> parameters;
        public int StatusCode { get; set; }
        public Boolean TimeOut { get; set; } = false;
        public Boolean WebException { get; set; } = false;
        public Boolean noInternet = false;
        public List<KeyValuePair<string, string>> postData { get; set; }

        public string Content { get; set; }

        public JObject Json { get; set; }

        public Boolean InvalidSession { get; set; } = false;

        /// <summary>
        /// Keeps the given URL and parameters and resets the flags and Json to their starting
        /// values. StatusCode, Content and postData keep their defaults until something else sets
        /// them.
        /// </summary>
        public Request(string url, Dictionary<string, string> parameters)
        {
            try
            {
                this.url = url;
                this.parameters = parameters;
                WebException = false;
                TimeOut = false;
                Json = null;
                InvalidSession = false;
            }
            catch(Exception ex)
            {

            }
          
        }
    }
}
