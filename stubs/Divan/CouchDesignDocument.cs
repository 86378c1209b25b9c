// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Divan
{
    /// <summary>
    /// The design document "_design/&lt;name&gt;": JavaScript map views and an optional validate_doc_update function.
    /// </summary>
    public class CouchDesignDocument
    {
        private readonly CouchDatabase mDatabase;
        private readonly string mName;
        private readonly List<CouchViewDefinition> mViews = new List<CouchViewDefinition>();

        internal CouchDesignDocument(CouchDatabase database, string name)
        {
            mDatabase = database;
            mName = name;
        }

        public string ValidationFunction { private get; set; }

        public CouchViewDefinition AddView(string name, string map)
        {
            var view = new CouchViewDefinition(name, map);
            mViews.Add(view);
            return view;
        }

        /// <summary>
        /// Creates the design document on the server, or replaces the one there (at its current revision).
        /// </summary>
        public void Synch()
        {
            string path = mDatabase.Path + "/_design/" + Uri.EscapeDataString(mName);
            var views = new JObject();
            foreach (CouchViewDefinition view in mViews)
            {
                views[view.Name] = new JObject { { "map", view.Map } };
            }
            var json = new JObject { { "_id", "_design/" + mName }, { "language", "javascript" }, { "views", views } };
            if (ValidationFunction != null)
            {
                json["validate_doc_update"] = ValidationFunction;
            }
            JObject current = mDatabase.Server.Request("GET", path, null);
            if (current != null)
            {
                json["_rev"] = current["_rev"];
            }
            mDatabase.Server.Request("PUT", path, json);
        }
    }
}
