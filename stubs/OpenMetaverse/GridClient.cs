// Stand-in for libopenmetaverse's GridClient: the client side of the grid stand-in (stubs/GridServer), not a viewer
// protocol implementation. Login, inventory and assets go to the stand-in over plain HTTP; the region (objects,
// rezzing, taking, task inventories) lives in this process (Simulator, GridManagers.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace OpenMetaverse
{
    public class GridClient
    {
        /// <summary>Milliseconds to wait for the grid before a request fails</summary>
        internal const int RequestTimeout = 30000;

        public AgentManager Self;
        public AssetManager Assets;
        public InventoryManager Inventory;
        public NetworkManager Network;
        public ObjectManager Objects;

        /// <summary>The grid's address, from the login URL</summary>
        internal Uri GridUri;

        public GridClient()
        {
            Self = new AgentManager();
            Assets = new AssetManager(this);
            Inventory = new InventoryManager(this);
            Network = new NetworkManager(this);
            Objects = new ObjectManager(this);
        }

        /// <summary>A form post (name=value&amp;...) to a service of the grid; the XML answer</summary>
        internal XElement PostForm(string path, IEnumerable<KeyValuePair<string, string>> form, int timeout = RequestTimeout)
        {
            string body = string.Join("&", form.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? string.Empty)));
            return Send("POST", path, "application/x-www-form-urlencoded", body, timeout);
        }

        internal XElement PostXml(string path, XElement document)
        {
            return Send("POST", path, "text/xml", document.ToString(SaveOptions.DisableFormatting), RequestTimeout);
        }

        /// <summary>A GET from the grid; null when the grid does not have it (404)</summary>
        internal XElement Get(string path)
        {
            try
            {
                return Send("GET", path, null, null, RequestTimeout);
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                throw;
            }
        }

        private XElement Send(string method, string path, string contentType, string body, int timeout)
        {
            if (GridUri == null)
                throw new InvalidOperationException("Not logged in to a grid");

            var request = (HttpWebRequest)WebRequest.Create(new Uri(GridUri, path));
            request.Method = method;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType;
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return XDocument.Parse(reader.ReadToEnd()).Root;
        }
    }
}
