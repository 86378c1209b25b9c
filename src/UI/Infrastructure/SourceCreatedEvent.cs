/*
 * Event carrying the ISource that was created; Source stays publicly settable.
 */
namespace MyInventory.UI.Infrastructure
{
    public class SourceCreatedEvent
    {
        public SourceCreatedEvent(ISource source)
        {
            Source = source;
        }

        public ISource Source { get; set; }
    }
}
