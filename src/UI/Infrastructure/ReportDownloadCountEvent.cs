/*
 * Event carrying a download count, fixed at construction because the setter is private.
 */
using System;

namespace MyInventory.UI.Infrastructure
{
    public class ReportDownloadCountEvent
    {
        public ReportDownloadCountEvent(Int32 count)
        {
            Count = count;
        }

        public Int32 Count { get; private set; }
    }
}
