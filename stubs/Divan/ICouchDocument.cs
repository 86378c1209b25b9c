// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

namespace Divan
{
    /// <summary>
    /// A document stored in the database under Id, at revision Rev.
    /// </summary>
    public interface ICouchDocument : ICanJson
    {
        string Id { get; set; }
        string Rev { get; set; }
    }
}
