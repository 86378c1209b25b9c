/*
 * Progress event that stores curValue/maxValue as a fraction, so 25 of 100 gives 0.25.
 */
using System;

namespace MyInventory.UI.Infrastructure
{
    public class ReportProgressEvent
    {
        public ReportProgressEvent(Int32 curValue, Int32 maxValue)
        {
            Value = (1.0f / maxValue) * (curValue);
        }

        public float Value { get; private set; }
    }
}
