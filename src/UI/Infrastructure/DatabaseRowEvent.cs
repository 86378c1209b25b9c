/*
 * Base event carrying the Guid of a stored document; subclasses only name the kind of change.
 */
using System;

namespace MyInventory.UI.Infrastructure
{
    public class DatabaseRowEvent
    {
        public DatabaseRowEvent (Guid docId)
        {
            DocId = docId;
        }

        public Guid DocId { get; protected set; }
    }
}
