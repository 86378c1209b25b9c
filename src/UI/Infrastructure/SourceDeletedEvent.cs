/*
 * Event carrying the ISource that was deleted; Source stays publicly settable.
 */
namespace MyInventory.UI.Infrastructure
{
    public class SourceDeletedEvent
    {
        public SourceDeletedEvent (ISource source)
        {
            Source = source;
        }

        public ISource Source { get; set; }
    }
}
