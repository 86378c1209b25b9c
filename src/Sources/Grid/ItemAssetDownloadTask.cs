/*
 * Downloads the asset behind one inventory item, plus any child assets or task folders that asset
 * queues, and saves the results through Context.Assets and Context.Inventories. Run pushes the
 * item on a stack and looks the asset up in memory and then in the database. Otherwise it lets the
 * asset download itself with this task passed in. CompleteDownload, which drains both queues, is
 * allowed only while that Download call runs. Each task folder is processed by building an
 * ItemDownloadQueue over it and running a fresh sub-task per item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Divan;
using log4net;
using OpenMetaverse;
using MyInventory.Model;
using MyInventory.UI.Infrastructure;

namespace MyInventory.Sources.Grid
{
	public class ItemAssetDownloadTask
	{
		public readonly ILog Logger = LogManager.GetLogger ("MyInventory.Download");
		private ItemDownloadQueue mQueue;
		/// <summary>
		/// Item peeks at the top of this stack, so Item is valid only between the push and the pop
		/// in Run.
		/// </summary>
		private Stack<Item> mItemDownloadRecursion = new Stack<Item>();
		/// <summary>
		/// Assets already loaded or saved by this task, keyed by asset id, so a repeated id is
		/// served from memory instead of the database or the grid.
		/// </summary>
		private Dictionary<Guid, Asset> mKnownAssets;
		private Queue<Asset> mAssetDownloadQueue = new Queue<Asset>();
		private Queue<Folder> mTaskFolderDownloadQueue = new Queue<Folder>();
		private Dictionary<Asset, Action<Asset>> mAttachAsset;
		private Dictionary<Guid, Action<Folder>> mAttachFolder;
		private GridClient mClient;
		private bool mAllowDownloadCompletion = false;
		private IDownloadPolicy mPolicy;

		public ItemAssetDownloadTask (ItemDownloadQueue queue, Folder workFolder, string platform, IDownloadPolicy policy)
		{
			this.mQueue = queue;
			this.WorkFolder = workFolder;
			this.Platform = platform;
			this.mPolicy = policy;
			
			this.mKnownAssets = new Dictionary<Guid, Asset> ();
			this.mAttachAsset = new Dictionary<Asset, Action<Asset>> ();
			this.mAttachFolder = new Dictionary<Guid, Action<Folder>> ();
		}

		public Folder WorkFolder { get; private set; }

		public string Platform { get; private set; }

		public Item Item
		{
			get { return mItemDownloadRecursion.Peek(); }
		}

		/// <summary>
		/// Checks the in-memory map first, then the database unless the policy overwrites existing
		/// assets, and caches a database hit. A null result means the asset must be downloaded.
		/// </summary>
		private Asset GetPreviouslyDownloadedAsset(Guid assetId)
		{
			Asset asset = null;
			if (mKnownAssets.ContainsKey(assetId))
			{
				asset = mKnownAssets[assetId];
			}
			else if (!mPolicy.OverwriteExistingAssets)
			{
				asset = Context.Assets.GetByAssetId(mQueue.CouchDb, assetId);
				if (asset != null)
				{
					mKnownAssets.Add(assetId, asset);
				}
			}
			return asset;
		}

		private Asset DownloadPrimaryAsset(GridClient client, Guid assetId, AssetType assetType, PermissionMask inheritedPermissions, out Item newItem)
		{
			newItem = null;
			Asset asset = GetPreviouslyDownloadedAsset(assetId);
            if (asset == null)
            {
                Logger.DebugFormat("Downloading '{0}' in folder '{1}' AssetId='{2}'", Item.Name, Item.Parent.Name, Item.AssetLink.Reference);

				asset = Asset.Factory(assetType, assetId);
                if (asset != null)
                {
					this.mClient = client;
					// mClient is stored and completion is opened before Download, so
					// AddTaskFolderToQueue and CompleteDownload have a client and are allowed to
					// run if they are called during it.
					this.mAllowDownloadCompletion = true;
					
					newItem = asset.Download(client, this, inheritedPermissions);
                     
                    // Only assets that ended up with data and a non-empty id are saved and cached.
                    if (asset.Data != null && asset.AssetId != Guid.Empty)
                    {
						Context.Assets.Save(mQueue.CouchDb, asset, mPolicy.OverwriteExistingAssets);
						mKnownAssets.Add(asset.AssetId, asset);
					}
                     
					this.mAllowDownloadCompletion = false;
                }

				if (asset != null)
				{
					// The size counts toward the queue's byte total whether or not the asset was
					// saved.
					mQueue.BytesDownloaded += asset.Size;
				}
			}
            return asset;
		}

		public void Run(GridClient client, Item item, PermissionMask inheritedPermissions, bool persistItemAllowed)
		{
			// do no re-download if the asset has already been loaded
			if (item.AssetLink.Asset != null && !mPolicy.OverwriteExistingAssets)
			{
				return;
			}

			Asset asset = null;
			Guid itemAssetId = item.AssetId;
			try
			{
				mItemDownloadRecursion.Push(item);
				Item newItem;
				asset = DownloadPrimaryAsset(client, item.AssetId, item.AssetType, inheritedPermissions, out newItem);
				
				// exit indicates we are no longer running in download context, the primary download
				// manages the queues
				if (mAssetDownloadQueue.Count > 0 || mTaskFolderDownloadQueue.Count > 0) 
				{
					Logger.WarnFormat ("Primary asset download exited with outstanding operations");
				}
			}
			finally
			{
				// Popping in finally keeps the stack balanced even when the download throws.
				mItemDownloadRecursion.Pop();
			}
			
			// Items reflect the identity of the asset they contain, so point the item at the downloaded asset
			// and save the item to update the document
			if (asset != null && asset.AssetId != itemAssetId)
			{
				item.AssetLink = new AssetReference(asset);
				if (persistItemAllowed)
				{
					Context.Inventories.Save(mQueue.CouchDb, item, mPolicy.OverwriteExistingAssets);
				}
			}
				
			EventPublisher.Publish<ItemUpdatedEvent> (new ItemUpdatedEvent (item.Id), this);
		}

		public void CompleteDownload(PermissionMask inheritedPermissions)
		{
			if (!mAllowDownloadCompletion)
				throw new InvalidOperationException("Complete download called out of context");
			
			// Child assets downloaded here receive this same task, so anything they enqueue is
			// appended to this queue and handled before the loop ends.
			while (mAssetDownloadQueue.Count > 0)
			{
				Asset childAsset = mAssetDownloadQueue.Dequeue();
				if (childAsset != null)
				{
					Asset existingAsset = GetPreviouslyDownloadedAsset(childAsset.AssetId);
					if (existingAsset == null)
					{
						existingAsset = childAsset;
						existingAsset.Download(mClient, this, inheritedPermissions);
						
						Context.Assets.Save(mQueue.CouchDb, existingAsset, mPolicy.OverwriteExistingAssets);
						mKnownAssets.Add(existingAsset.AssetId, existingAsset);
						mQueue.BytesDownloaded += existingAsset.Size;
					}
				
					mAttachAsset[childAsset].Invoke(existingAsset);
				}
			}
			
			while (mTaskFolderDownloadQueue.Count > 0)
			{
				Folder taskFolder = mTaskFolderDownloadQueue.Dequeue();
				if (taskFolder != null)
				{
					// Each task folder gets its own queue of items still needing download. Each
					// item runs in a sub-task that shares that queue, uses the folder's effective
					// permissions and does not persist the item.
					ItemDownloadQueue queue = new ItemDownloadQueue(mQueue.CouchDb, taskFolder, mPolicy);
					while (queue.Count > 0)
					{
						Item itemToRetrieve = queue.Leave();
						if (itemToRetrieve != null)
						{
							ItemAssetDownloadTask subTask = new ItemAssetDownloadTask(queue, this.WorkFolder, this.Platform, mPolicy);
							subTask.Run(mClient, itemToRetrieve, taskFolder.EffectivePermissions, false);
						}
					}
				}

				if (mAttachFolder[taskFolder.Id] != null)
				{
					mAttachFolder[taskFolder.Id].Invoke(taskFolder);
				}
			}
		}

		public void AddAssetToQueue(Asset subAsset, Action<Asset> attachAsset)
		{
			mAssetDownloadQueue.Enqueue(subAsset);
			mAttachAsset[subAsset] = attachAsset;
		}

		public void AddTaskFolderToQueue(Func<GridClient, Folder> downloader, Action<Folder> assignTaskFolder)
		{
			// The folder is fetched immediately with the client stored for the current download.
			// Its callback is keyed by folder Id, so a later folder with the same Id replaces the
			// earlier callback.
			Folder taskFolder = downloader.Invoke (mClient);
			mTaskFolderDownloadQueue.Enqueue(taskFolder);
			mAttachFolder[taskFolder.Id] = assignTaskFolder;
		}
	}
}
