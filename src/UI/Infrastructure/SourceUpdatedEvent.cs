/*
 * Event carrying the ISource that was updated; Source stays publicly settable.
 */
namespace MyInventory.UI.Infrastructure
{
    public class SourceUpdatedEvent
    {
        public SourceUpdatedEvent(ISource source)
        {
            Source = source;
        }

        public ISource Source { get; set; }
    }
}
