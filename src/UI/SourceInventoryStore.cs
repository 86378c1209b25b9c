using Gtk;
using MyInventory.UI.Infrastructure;

namespace MyInventory.UI
{
    /// <summary>
    /// The source inventory tree; shows an inventory again when its folders change (after an import)
    /// </summary>
    public class SourceInventoryStore : InventoryStore
    {
        public SourceInventoryStore(TreeView view)
            : base(view)
        {
            EventPublisher.Register<FolderHierarchyUpdatedEvent>(FolderHierarchyUpdated);
        }

        public void FolderHierarchyUpdated(FolderHierarchyUpdatedEvent e)
        {
            // Application.Invoke hands the redraw to the GTK main loop, the only thread that may
            // touch the tree.
            Application.Invoke((s, a) => ShowInventory(e.Inventory));
        }
    }
}
