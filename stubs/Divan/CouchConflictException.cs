// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using System;

namespace Divan
{
    /// <summary>
    /// The server answered 409: the document's revision is not the current one.
    /// </summary>
    public class CouchConflictException : Exception
    {
        public CouchConflictException(string message)
            : base(message)
        {
        }
    }
}
