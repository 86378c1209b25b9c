// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Divan
{
    /// <summary>
    /// One database on the server. Typed documents go through their own ICanJson; arbitrary ones through
    /// Newtonsoft's serializer, so that their JsonConverter attributes (AssetConverter, ...) pick the class.
    /// </summary>
    internal class CouchDatabase : ICouchDatabase
    {
        internal CouchDatabase(CouchServer server, string path)
        {
            Server = server;
            Path = path;
        }

        internal CouchServer Server { get; private set; }

        /// <summary>
        /// The database's escaped name, the start of every document path.
        /// </summary>
        internal string Path { get; private set; }

        public CouchDesignDocument NewDesignDocument(string aName)
        {
            return new CouchDesignDocument(this, aName);
        }

        public CouchJsonDocument GetDocument(string documentId)
        {
            JObject obj = Get(documentId);
            return obj == null ? null : new CouchJsonDocument((string)obj["_rev"]);
        }

        public T GetDocument<T>(string documentId) where T : ICouchDocument, new()
        {
            JObject obj = Get(documentId);
            if (obj == null)
            {
                return default(T);
            }
            T document = new T();
            document.ReadJson(obj);
            document.Id = (string)obj["_id"];
            document.Rev = (string)obj["_rev"];
            return document;
        }

        public T GetArbitraryDocument<T>(string documentId, Func<T> ctor)
        {
            // The callers' types carry a JsonConverter that builds the right subclass; ctor is not needed.
            JObject obj = Get(documentId);
            return obj == null ? default(T) : obj.ToObject<T>();
        }

        public bool HasDocument(string documentId)
        {
            return Server.Request("HEAD", DocumentPath(documentId), null) != null;
        }

        public ICouchDocument SaveDocument(ICouchDocument document)
        {
            Store(document, ToJson(document));
            return document;
        }

        public ICouchDocument WriteDocument(ICouchDocument document)
        {
            return SaveDocument(document);
        }

        public T SaveArbitraryDocument<T>(T document)
        {
            Store(document as ICouchDocument, CouchServer.Parse(new StringReader(JsonConvert.SerializeObject(document))));
            return document;
        }

        public void DeleteDocument(ICouchDocument document)
        {
            DeleteDocument(document.Id, document.Rev);
        }

        public void DeleteDocument(string id, string rev)
        {
            Server.Request("DELETE", DocumentPath(id) + "?rev=" + rev, null);
        }

        public CouchQuery Query(string designName, string viewName)
        {
            return new CouchQuery(this, designName, viewName);
        }

        /// <summary>
        /// The document's properties as its own WriteJson writes them, inside one JSON object.
        /// </summary>
        private static JObject ToJson(ICanJson document)
        {
            var text = new StringWriter();
            using (var writer = new JsonTextWriter(text))
            {
                writer.WriteStartObject();
                document.WriteJson(writer);
                writer.WriteEndObject();
            }
            return CouchServer.Parse(new StringReader(text.ToString()));
        }

        private JObject Get(string documentId)
        {
            return Server.Request("GET", DocumentPath(documentId), null);
        }

        /// <summary>
        /// PUTs the JSON (which carries _id and, for an update, _rev as the document wrote them; a new id when it
        /// has none) and gives the document the new revision.
        /// </summary>
        private void Store(ICouchDocument document, JObject json)
        {
            string id = (string)json["_id"];
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                json["_id"] = id;
                if (document != null)
                {
                    document.Id = id;
                }
            }
            JObject answer = Server.Request("PUT", DocumentPath(id), json);
            if (document != null)
            {
                document.Rev = (string)answer["rev"];
            }
        }

        private string DocumentPath(string id)
        {
            return Path + "/" + Uri.EscapeDataString(id);
        }
    }
}
