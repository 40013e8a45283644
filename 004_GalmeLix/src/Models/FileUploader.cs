using System;
using System.Collections.Generic;
using System.Text;
using Exception = System.Exception;
using System.IO;
using System.Net;

namespace GalmeLix.Models
{
    /// <summary>
    /// Builds and sends multipart/form-data POST requests.
    /// </summary>
    class FileUploader
    {
        /// <summary>
        /// Returns null when the request fails; callers must check for it.
        /// </summary>
        public HttpWebResponse MultipartFilePost(string postUrl, string userAgent,
            Dictionary<string, object> postParameters)
        {
            // The boundary is "----------" plus a GUID in N format (32 hex digits), so it is
            // unlikely to appear in the file bytes.
            string formDataBoundary =
                string.Format("----------{0:N}", Guid.NewGuid());

            string contentType =
                "multipart/form-data; boundary=" + formDataBoundary;

            byte[] formData = GetMultipartFormData(postParameters,
                formDataBoundary);

            HttpWebResponse response = PostFile(postUrl,
                userAgent, contentType, formData);

            //From web response we can also get response.StatusCode == HttpStatusCode.OK; etc

            if (response != null)
                return response;
            else return null;
        }

        private HttpWebResponse PostFile(string postUrl, string userAgent,
            string contentType, byte[] fileData)
        {
            // The flag is cleared before each attempt and set again only by
            // CheckInternetConnection after a failure.
            Helper.noInternet = false;
            HttpWebResponse wResponse = null;
            try
            {
                var webRequest = WebRequest.Create(postUrl) as HttpWebRequest;
                Stream inputStream = new MemoryStream();
                inputStream.Read(fileData, 0, fileData.Length);
                StreamReader copyResponseStream = new StreamReader(inputStream);
                webRequest.Method = "POST";
                webRequest.ContentType = contentType;
                webRequest.UserAgent = userAgent;
                // ContentLength must equal the bytes written below, or the request stream throws
                // on write or close.
                webRequest.ContentLength = fileData.LongLength;

                if (Properties.Settings.Default.IsManualProxyMode)
                {
                    // Throws FormatException if ProxyPort is not an integer; the catch below turns
                    // that into a null response.
                    WebProxy myWebProxy = new WebProxy(Properties.Settings.Default.ProxyIP, (int.Parse(
                     Properties.Settings.Default.ProxyPort)))
                    {
                        Credentials = new NetworkCredential(Properties.Settings.Default.ProxyUsername.Trim(),
                     Helper.Decrypt(Properties.Settings.Default.ProxyPassword, Helper.encryptKey))
                    };

                    webRequest.Proxy = myWebProxy;
                }
                else
                {
                    webRequest.Proxy = WebRequest.GetSystemWebProxy();
                    webRequest.Proxy.Credentials = new NetworkCredential(Properties.Settings.Default.ProxyUsername.Trim(),
                     Helper.Decrypt(Properties.Settings.Default.ProxyPassword, Helper.encryptKey));
                }


                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(fileData, 0, fileData.Length);
                    requestStream.Close();
                }
                wResponse = webRequest.GetResponse() as HttpWebResponse;
            }
            catch (Exception exc)
            {
                Helper.LogExceptionOnSystem(exc.ToString());
                // Any failure, including HTTP error status from GetResponse, lands here and yields
                // null.
                Helper.CheckInternetConnection();
            }

            return wResponse;
        }

        private readonly Encoding encoding = Encoding.UTF8;
        private byte[] GetMultipartFormData(Dictionary<string, object> postParameters, string boundary)
        {
            Stream formDataStream = new MemoryStream();

            // Every part after the first opens with CRLF before its boundary (RFC 2046 delimiter).
            bool needsCLRF = false;
            foreach (var param in postParameters)
            {
                if (needsCLRF)
                    formDataStream.Write(encoding.GetBytes("\r\n"), 0, encoding.GetByteCount("\r\n"));
                needsCLRF = true;

                if (param.Value is FileParameter)
                {
                    FileParameter fileToUpload = (FileParameter)param.Value;

                    // Add just the first part of this param, since we will write the file data directly to the Stream
                    string header =
                        string.Format(
                            "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                            boundary,
                            param.Key,
                            fileToUpload.FileName ?? param.Key,
                            fileToUpload.ContentType ?? "application/octet-stream");

                    formDataStream.Write(encoding.GetBytes(header), 0, encoding.GetByteCount(header));

                    // Write the file data directly to the Stream, rather than serializing it to a string.
                    formDataStream.Write(fileToUpload.File, 0, fileToUpload.File.Length);
                }
                else
                {
                    string postData =
                        string.Format(
                            "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}",
                            boundary,
                            param.Key,
                            param.Value);
                    formDataStream.Write(encoding.GetBytes(postData), 0, encoding.GetByteCount(postData));
                }
            }

            // Add the end of the request.  Start with a newline
            string footer = "\r\n--" + boundary + "--\r\n";
            formDataStream.Write(encoding.GetBytes(footer), 0, encoding.GetByteCount(footer));

            // Dump the Stream into a byte[]
            formDataStream.Position = 0;
            byte[] formData = new byte[formDataStream.Length];
            formDataStream.Read(formData, 0, formData.Length);
            formDataStream.Close();

            return formData;
        }

        public class FileParameter
        {
            public FileParameter(byte[] file, string filename) : this(file, filename, null)
            {
            }
            public FileParameter(byte[] file, string filename, string contenttype, string filePath)
            {
                File = file;
                FileName = filename;
                FilePath = filePath;
                ContentType = contenttype;
            }
            public FileParameter(byte[] file, string filename, string contenttype)
            {
                File = file;
                FileName = filename;
                ContentType = contenttype;
            }

            /// <summary>
            /// Gets or sets the file.
            /// </summary>
            /// <value>
            /// The file.
            /// </value>
            public byte[] File { get; set; }

            /// <summary>
            /// Gets or sets the name of the file.
            /// </summary>
            /// <value>
            /// The name of the file.
            /// </value>
            public string FileName { get; set; }
            public string FilePath { get; set; }

            /// <summary>
            /// Gets or sets the content type.
            /// </summary>
            /// <value>
            /// The content type.
            /// </value>
            public string ContentType { get; set; }
        }
    }
}
