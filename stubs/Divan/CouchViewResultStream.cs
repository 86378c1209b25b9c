// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Divan
{
    /// <summary>
    /// The rows of a view query with their documents, read through T's ReadJson as they are enumerated.
    /// </summary>
    public class CouchViewResultStream<T> : IEnumerable<CouchRecord<T>>, IDisposable where T : ICanJson, new()
    {
        private readonly JArray mRows;

        internal CouchViewResultStream(JArray rows)
        {
            mRows = rows;
        }

        public IEnumerator<CouchRecord<T>> GetEnumerator()
        {
            foreach (JToken row in mRows)
            {
                T document = new T();
                document.ReadJson((JObject)row["doc"]);
                yield return new CouchRecord<T>(document);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
