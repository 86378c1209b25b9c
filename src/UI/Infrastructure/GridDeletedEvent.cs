/*
 * Event announcing that the grid document with the given id was deleted.
 */
using System;

namespace MyInventory.UI.Infrastructure
{
    public class GridDeletedEvent : DatabaseRowEvent
    {
        public GridDeletedEvent(Guid docId) : base(docId)
        {
        }
    }
}
