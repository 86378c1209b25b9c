/*
 * Event announcing that the item document with the given id was updated.
 */
using System;

namespace MyInventory.UI.Infrastructure
{
    public class ItemUpdatedEvent : DatabaseRowEvent
    {
        public ItemUpdatedEvent(Guid docId) : base(docId)
        {
        }
    }
}
