using System;

namespace MyInventory.UI.Infrastructure
{
    /// <summary>
    /// Implemented by everything that registers with the EventPublisher; Disposed unregisters it
    /// </summary>
    public interface ISubscriber
    {
        /// <summary>
        /// Raise this when the subscriber ends. Every registration made through EventPublisher is
        /// then removed.
        /// </summary>
        event Action Disposed;
    }
}
