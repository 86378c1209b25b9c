using MyInventory.Model;

namespace MyInventory.UI
{
    /// <summary>
    /// A source that can import a part of its inventory on demand
    /// </summary>
    public interface IPartialImport
    {
        /// <summary>
        /// Brings in one folder, or one item, without importing everything.
        /// </summary>
        void Import(Folder folder);

        void Import(Item item);
    }
}
