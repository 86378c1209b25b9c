// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

using System;

namespace Divan
{
    public interface ICouchDatabase
    {
        CouchDesignDocument NewDesignDocument(string aName);
        CouchJsonDocument GetDocument(string documentId);
        T GetDocument<T>(string documentId) where T : ICouchDocument, new();
        T GetArbitraryDocument<T>(string documentId, Func<T> ctor);
        bool HasDocument(string documentId);
        ICouchDocument SaveDocument(ICouchDocument document);
        ICouchDocument WriteDocument(ICouchDocument document);
        T SaveArbitraryDocument<T>(T document);
        void DeleteDocument(ICouchDocument document);
        void DeleteDocument(string id, string rev);
        CouchQuery Query(string designName, string viewName);
    }
}
