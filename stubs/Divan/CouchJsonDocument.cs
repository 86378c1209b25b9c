// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

namespace Divan
{
    /// <summary>
    /// A document read without a type of its own; the callers only need its revision.
    /// </summary>
    public class CouchJsonDocument
    {
        internal CouchJsonDocument(string rev)
        {
            Rev = rev;
        }

        public string Rev { get; set; }
    }
}
