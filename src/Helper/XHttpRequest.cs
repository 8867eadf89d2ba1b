/*
 * Sends a JSON body by HTTP POST and returns the response text decoded as UTF-8. No exception
 * escapes: an error status still yields its response body, while a failure with no response, or
 * any other exception, gives "".
 */
using System.Collections;
using System.IO;
using System.Net;
using System.Text;

namespace DorlaLio.Helper
{
    /// <summary>
    /// HTTP请求
    /// </summary>
    public class XHttpRequest
    {
        public static string Post(string url, string json)
        {
            return Post(url, json, new Hashtable());
        }

        /// <summary>
        /// POST JSON，返回应答内容；没有应答时返回""
        /// </summary>
        public static string Post(string url, string json, Hashtable headers)
        {
            try
            {
                // Sets the process-wide protocol to TLS 1.2 on every call, which also affects
                // later requests elsewhere in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                // The 15000 ms limit applies both to getting the request stream and to getting the
                // response.
                request.Timeout = 15000;
                foreach (DictionaryEntry header in headers)
                {
                    request.Headers[header.Key.ToString()] = header.Value.ToString();
                }
                byte[] body = Encoding.UTF8.GetBytes(json);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException ex)
            {
                // For example, a 401 or 500 answer throws a WebException with Response set, and
                // its body is returned just like a success.
                return ex.Response == null ? "" : Read(ex.Response);
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        private static string Read(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
