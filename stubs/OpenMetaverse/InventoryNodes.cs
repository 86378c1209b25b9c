// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// Inventory nodes: InventoryBase, InventoryItem, InventoryFolder.
using System;

namespace OpenMetaverse
{
    /// <summary>
    /// Plain data holders. Each constructor sets only UUID, and every other field keeps its default
    /// until a caller assigns it.
    /// </summary>
    public abstract class InventoryBase
    {
        public UUID UUID;
        public UUID ParentUUID;
        public string Name;
        public UUID OwnerID;

        protected InventoryBase(UUID id)
        {
            UUID = id;
        }
    }

    public class InventoryItem : InventoryBase
    {
        public UUID AssetUUID;
        public Permissions Permissions;
        public AssetType AssetType;
        public InventoryType InventoryType;
        public UUID CreatorID;
        public string Description;
        public UUID GroupID;
        public bool GroupOwned;
        public int SalePrice;
        public SaleType SaleType;
        public uint Flags;
        public DateTime CreationDate;
        public UUID LastOwnerID;
        public UUID TransactionID;

        public InventoryItem(UUID itemID) : base(itemID)
        {
        }
    }

    public class InventoryFolder : InventoryBase
    {
        public AssetType PreferredType;
        public int Version;

        public InventoryFolder(UUID folderID) : base(folderID)
        {
        }
    }
}
