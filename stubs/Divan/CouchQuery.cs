// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Divan
{
    /// <summary>
    /// A query of one view. Keys arrive as JSON text the callers encoded themselves and go to the server as they are.
    /// </summary>
    public class CouchQuery
    {
        private readonly CouchDatabase mDatabase;
        private readonly string mPath;
        private readonly Dictionary<string, string> mOptions = new Dictionary<string, string>();

        internal CouchQuery(CouchDatabase database, string designName, string viewName)
        {
            mDatabase = database;
            mPath = database.Path + "/_design/" + Uri.EscapeDataString(designName) + "/_view/" + Uri.EscapeDataString(viewName);
        }

        public CouchQuery Key(object value)
        {
            mOptions["key"] = value.ToString();
            return this;
        }

        public CouchQuery StartKey(object value)
        {
            mOptions["startkey"] = value.ToString();
            return this;
        }

        public CouchQuery EndKey(object value)
        {
            mOptions["endkey"] = value.ToString();
            return this;
        }

        public CouchGenericViewResult GetResult()
        {
            return GetResult<CouchGenericViewResult>();
        }

        public T GetResult<T>() where T : CouchViewResult, new()
        {
            var result = new T();
            result.Rows = Run(mOptions);
            return result;
        }

        /// <summary>
        /// The rows with their documents (include_docs), one CouchRecord each.
        /// </summary>
        public CouchViewResultStream<T> StreamResult<T>() where T : ICanJson, new()
        {
            var options = new Dictionary<string, string>(mOptions);
            options["include_docs"] = "true";
            return new CouchViewResultStream<T>(Run(options));
        }

        private JArray Run(Dictionary<string, string> options)
        {
            string path = mPath;
            string separator = "?";
            foreach (KeyValuePair<string, string> option in options)
            {
                path += separator + option.Key + "=" + Uri.EscapeDataString(option.Value);
                separator = "&";
            }
            return (JArray)mDatabase.Server.Request("GET", path, null)["rows"];
        }
    }
}
