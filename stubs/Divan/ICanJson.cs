// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Divan
{
    /// <summary>
    /// An object that writes its own JSON properties (the caller writes the enclosing object) and reads them back.
    /// </summary>
    public interface ICanJson
    {
        void WriteJson(JsonWriter writer);
        void ReadJson(JObject obj);
    }
}
