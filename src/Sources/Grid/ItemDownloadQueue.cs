/*
 * Collects inventory items whose assets still need downloading into a last-in, first-out stack,
 * counting how many were added and taken out. The folder constructor walks the whole folder tree,
 * while the item constructor seeds a single item.
 */
using System.Collections;
using System.Collections.Generic;
using Divan;
using log4net;
using OpenMetaverse;
using MyInventory.Model;
using MyInventory.UI.Infrastructure;

namespace MyInventory.Sources.Grid
{
	public class ItemDownloadQueue
	{
		private Stack<Item> mItemsToRetrieveStack = new Stack<Item>();

		public ItemDownloadQueue (ICouchDatabase couchDb, Folder folder, IDownloadPolicy policy)
		{
			this.CouchDb = couchDb;
			FindItemToRetrieveRecursively (folder, policy);
		}

		public ItemDownloadQueue (ICouchDatabase couchDb, Item item)
		{
			this.CouchDb = couchDb;
			Enter (item);
		}

		public ICouchDatabase CouchDb { get; private set; }

		public int TotalPushed { get; private set; }

		public int TotalPopped { get; private set; }
		
		public int BytesDownloaded { get; set; }

		public int Count { get { return mItemsToRetrieveStack.Count; } }

		/// <summary>
		/// Returns the most recently entered item. On an empty queue Stack.Pop throws, so callers
		/// check Count first.
		/// </summary>
		public Item Leave ()
		{
			Item item = mItemsToRetrieveStack.Pop ();
			TotalPopped++;
			return item;
		}

		public void Enter (Item item)
		{
			mItemsToRetrieveStack.Push(item);
			TotalPushed++;
		}

		public void  FindItemToRetrieveRecursively (Folder folder, IDownloadPolicy policy)
		{
			// Returning before the subfolder loop also skips everything nested under a trash
			// folder.
			if (folder.PreferredType == AssetType.TrashFolder) 
			{
				return;
			}
			
			foreach (Item item in folder.Items) 
			{
				if (item.AssetType == AssetType.Link || item.AssetType == AssetType.LinkFolder) 
				{
					continue;
				}
				
				// Links, items without an asset reference, items whose asset is already loaded and
				// items the policy rejects are never entered.
				if (item.AssetLink != null && item.AssetLink.Asset == null && policy.IsDownloadAllowed(item))
				{
					Enter(item);
				}
			}
			foreach (Folder subfolder in folder.Folders) 
			{
				FindItemToRetrieveRecursively(subfolder, policy);
			}
		}
	}
}
