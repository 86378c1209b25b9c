/*
 * Event announcing that the grid document with the given id was updated.
 */
using System;

namespace MyInventory.UI.Infrastructure
{
    public class GridUpdatedEvent : DatabaseRowEvent
    {
        public GridUpdatedEvent(Guid docId)
            : base(docId)
        {
        }
    }
}
