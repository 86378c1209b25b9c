// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Divan
{
    /// <summary>
    /// A view result read through the rows' values (the views emit the whole document as value).
    /// </summary>
    public class CouchGenericViewResult : CouchViewResult
    {
        public T ValueDocument<T>() where T : ICanJson, new()
        {
            return ValueDocuments<T>().FirstOrDefault();
        }

        public IEnumerable<T> ValueDocuments<T>() where T : ICanJson, new()
        {
            return ValueDocuments<T>(value => new T());
        }

        /// <summary>
        /// The factory picks the class for each row's value; rows it answers null for are left out.
        /// </summary>
        public IEnumerable<T> ValueDocuments<T>(Func<JObject, T> factory) where T : ICanJson
        {
            foreach (JToken row in Rows)
            {
                var value = (JObject)row["value"];
                T document = factory(value);
                if (document != null)
                {
                    document.ReadJson(value);
                    yield return document;
                }
            }
        }

        public IEnumerable<T> ArbitraryValueDocuments<T>(Func<T> ctor)
        {
            // As ICouchDatabase.GetArbitraryDocument: the type's JsonConverter builds the instance.
            foreach (JToken row in Rows)
            {
                yield return row["value"].ToObject<T>();
            }
        }
    }
}
