/*
 * Rezzes an inventory item into the world while an ObjectRezer lives and takes it back out on
 * Dispose, which suits a using block. The constructor throws RezException when the rez fails.
 * Dispose chooses its derez path from the owner copy permission captured at construction. Where it
 * can, it updates the cached Item with the resulting inventory id.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using log4net;
using OpenMetaverse;
using MyInventory.Model;

namespace MyInventory.Sources.Grid
{
	public class RezException : ApplicationException {

        public RezException()
        {
        }

        public RezException(string message)
            : base(message)
        {
        }

        public RezException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RezException(SerializationInfo info, StreamingContext ctx)
            : base(info, ctx)
        {
        }
    }

	public class ObjectRezer: IDisposable
	{
        private readonly ILog mLogger = LogManager.GetLogger("MyInventory.Download");
        private GridClient mClient;
        private Item mRezedItem;
        private bool mDerezToTrash = false;
        private string mPlatform;
        private bool disposed = false;

		public ObjectRezer (GridClient client, Item item, string platform)
		{
			this.mClient = client;
            this.mRezedItem = item;
            this.mPlatform = platform;
            if (item.Permissions.OwnerMask.HasFlag(PermissionMask.Copy)) 
            {
                // On Dispose, copyable items are derezzed to the trash and others are taken back
                // into the item's parent folder.
                this.mDerezToTrash = true;
            }
            else 
            {
                this.mDerezToTrash = false;
            }
            
            RezedPrimitive = Utilities.RezObject(client, item);
			// A null primitive means the rez failed. The constructor throws, so callers never
			// receive a rezer without a primitive.
			if (RezedPrimitive == null)
			{
				throw new RezException("Failed to rez object");
			}
		}

        public Primitive RezedPrimitive { get; private set; }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The derez runs only on the first call made through Dispose(). disposed is set
			// afterwards in either case.
			if (!this.disposed && disposing)
			{
				Guid itemId;
				if (mDerezToTrash)
				{
					itemId = Utilities.DeRezObject(mClient, RezedPrimitive, DeRezDestination.TrashFolder, Guid.Empty, mPlatform);
					
					if (itemId != Guid.Empty)
					{
						InventoryItem inventoryItem = mClient.Inventory.FetchItem(new UUID(itemId), mClient.Self.AgentID, MainClass.LongTimeout);
						if (inventoryItem != null)
						{
							// The trashed copy is hard-deleted only when it is itself copyable.
							// Otherwise it is kept and the cached item takes its new id.
							if (inventoryItem.Permissions.OwnerMask.HasFlag(PermissionMask.Copy))
							{
								Utilities.HardDeleteItem(mClient, itemId);
							}
							else
							{
								// we don't know what the actual item id it, but it will be rectified later on in the process
								mRezedItem.Id = itemId;

								mLogger.DebugFormat("Cannot copy - so we do not hard delete: '{0}'", mRezedItem.Name);
							}
						}
						else
						{
							mLogger.DebugFormat("Failed to get the item from the trash folder, cannot delete");
						}
					}
					else
					{
						mLogger.InfoFormat("Derez did not provide an item for the derez'ed object, it will remain in the trash folder");
					}
				}
				else
				{
					mLogger.DebugFormat("Derez to inventory: '{0}'", mRezedItem.Name);

					itemId = Utilities.DeRezObject(mClient, RezedPrimitive, DeRezDestination.AgentInventoryTake, mRezedItem.Parent.Id, mPlatform);
					if (itemId != Guid.Empty) 
					{
						// The new id is looked up in the client's local inventory store, and the
						// cached item is refreshed from that entry.
						InventoryItem inventoryItem = (InventoryItem) mClient.Inventory.Store[itemId.ToUUID()];
						mRezedItem.UpdateFromOmvItem(inventoryItem);
					}  
					else
					{
						mLogger.InfoFormat("Derez did not provide an item for the derez'ed object, there will be a mistmatch between id's in the cache and the grid");
					}
				}
			}
			disposed = true;
		}
	}
}
