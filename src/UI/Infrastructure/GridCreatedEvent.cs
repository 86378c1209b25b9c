/*
 * Event announcing that the grid document with the given id was created.
 */
using System;

namespace MyInventory.UI.Infrastructure
{
    public class GridCreatedEvent : DatabaseRowEvent
    {
        public GridCreatedEvent(Guid docId) : base(docId)
        {
        }
    }
}
