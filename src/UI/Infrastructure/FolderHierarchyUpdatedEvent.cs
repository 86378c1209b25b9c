/*
 * Event carrying the Inventory whose folder hierarchy was updated; its property can be reassigned
 * after construction.
 */
namespace MyInventory.UI.Infrastructure
{
    public class FolderHierarchyUpdatedEvent
    {
        public FolderHierarchyUpdatedEvent (MyInventory.Model.Inventory i)
        {
            Inventory = i;
        }

        public MyInventory.Model.Inventory Inventory { get; set; }
    }
}
