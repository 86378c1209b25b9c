/*
 * Event carrying a status message string that cannot change after construction.
 */
using System;

namespace MyInventory.UI.Infrastructure
{
    public class StatusMessageEvent
    {
        public StatusMessageEvent(String message)
        {
            Message = message;
        }

        public String Message { get; private set; }
    }
}
