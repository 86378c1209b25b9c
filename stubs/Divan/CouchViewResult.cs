// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using Newtonsoft.Json.Linq;

namespace Divan
{
    /// <summary>
    /// The rows a view query answered.
    /// </summary>
    public class CouchViewResult
    {
        internal JArray Rows { get; set; }
    }
}
