// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

namespace Divan
{
    /// <summary>
    /// One row of a streamed view result: the row's document.
    /// </summary>
    public class CouchRecord<T>
    {
        internal CouchRecord(T document)
        {
            Document = document;
        }

        public T Document { get; private set; }
    }
}
