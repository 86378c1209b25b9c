// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Divan
{
    /// <summary>
    /// A CouchDB-compatible server at http://host:port, spoken to over HTTP with JSON bodies.
    /// </summary>
    public class CouchServer
    {
        private readonly string mBaseUrl;

        public CouchServer(string host, int port)
        {
            mBaseUrl = "http://" + host + ":" + port + "/";
        }

        public bool HasDatabase(string name)
        {
            return Request("GET", Uri.EscapeDataString(name), null) != null;
        }

        public void CreateDatabase(string name)
        {
            Request("PUT", Uri.EscapeDataString(name), null);
        }

        public ICouchDatabase GetDatabase(string name)
        {
            return new CouchDatabase(this, Uri.EscapeDataString(name));
        }

        /// <summary>
        /// Sends one request (path relative to the server, already escaped) and returns the answer's JSON;
        /// null when the server answers 404; CouchConflictException when it answers 409.
        /// </summary>
        internal JObject Request(string method, string path, JObject body)
        {
            var request = (HttpWebRequest)WebRequest.Create(mBaseUrl + path);
            request.Method = method;
            request.Accept = "application/json";
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return method == "HEAD" ? new JObject() : Parse(new StreamReader(response.GetResponseStream(), Encoding.UTF8));
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                    string text = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                    string message = method + " " + path + ": " + (int)response.StatusCode + " " + text;
                    if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        throw new CouchConflictException(message);
                    }
                    throw new WebException(message, e, e.Status, null);
                }
            }
        }

        /// <summary>
        /// Parses a JSON object; strings stay strings (no date guessing), so ReadJson gets back what WriteJson wrote.
        /// </summary>
        internal static JObject Parse(TextReader text)
        {
            using (var reader = new JsonTextReader(text))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }
    }
}
