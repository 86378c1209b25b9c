/*
 * Copies inventory items and whole folder trees to a grid by uploading the asset behind each item.
 * The constructors seed a Context with a destination plus either queued items or pending
 * source/destination folder pairs. Upload then drains the context on top of the stack. It takes
 * one folder pair at a time, makes its destination folder, queues that folder's items and
 * subfolders, and uploads every queued item before taking the next pair. Contexts are stacked, and
 * the Item, Action and Destination properties always read the top one, so a context must exist
 * before Upload runs; Upload pops it when done.
 */
using System;
using System.Web;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using OpenMetaverse;
using MyInventory.Model;
using Divan;
using log4net;
using InventoryNode = MyInventory.Model.InventoryNode;

namespace MyInventory
{
	public class ItemAssetUploadTask
	{
		private ICouchDatabase mCouchDb;
		/// <summary>
		/// Base destination for contexts made by the parameterless CreateContext; it stays null
		/// until ScratchpadFolder is set.
		/// </summary>
		private Folder mScratchpadFolder = null;
		public readonly ILog Logger = LogManager.GetLogger("MyInventory.Upload");
		
		/// <summary>
		/// Only the top context is ever processed by Upload or read by the properties; contexts
		/// beneath it wait until it is popped.
		/// </summary>
		private Stack<Context> mContexts = new Stack<Context>();
		
		/// <summary>
		/// The destination here is a path of inventory nodes, turned into real folders only when
		/// Upload runs. Items and item links are queued directly. Folders and folder links become a
		/// pending pair with a null parent, which SetupContextForFolderPair maps to
		/// RealDestination, so a folder's contents land in the destination itself rather than in a
		/// new subfolder named after it.
		/// </summary>
		public ItemAssetUploadTask(ICouchDatabase couchDb, InventoryNode source, List<InventoryNode> destination, bool isRecursive)
		{
			mCouchDb = couchDb;
			
			//Uploading a single Item to an ItemPath
			Context ctx= CreateContext(destination);
			if (source is Item)
			{
				AddItemToContext(ctx, source as Item, null);
			}
			else if (source is ItemLink)
			{
				ItemLink link = (ItemLink)source;
				// An item link uploads the item it points at, not the link itself.
				AddItemToContext(ctx, link.Target, null);
			}
			else if (source is Folder)
			{
				ctx.IsRecursive = isRecursive;
				ctx.PendingFolders.Enqueue(new Context.FolderPair(null, source as Folder));
			}
			else if (source is FolderLink)
			{
				ctx.IsRecursive = isRecursive;
				FolderLink link = (FolderLink)source;
				if (!link.Flattened)
				{
					ctx.PendingFolders.Enqueue(new Context.FolderPair(null, link.Target));
				}
				else
				{
					// the target's contents go straight into the destination, its subfolders below it
					ctx.PendingFolders.Enqueue(new Context.FolderPair(null, link.Target));
				}
			}
		}
		
		/// <summary>
		/// Here the pair carries parentDstFolder as its parent, so processing makes a subfolder
		/// named after srcFolder under it instead of filling parentDstFolder directly.
		/// </summary>
		public ItemAssetUploadTask(ICouchDatabase couchDb, Folder srcFolder, Folder parentDstFolder, bool isRecursive)
		{
			mCouchDb = couchDb;
			//Uploading a folder
			Context ctx = CreateContext(parentDstFolder);
			ctx.IsRecursive = isRecursive;
			ctx.PendingFolders.Enqueue(new Context.FolderPair(parentDstFolder, srcFolder));
		}

		#region Properties
		private System.Action<IEnumerable<Item>> Action
		{
			get { return CurrentContext.Action; }
		}

		public Item Item
		{
			get { return CurrentContext.Item; }
		}

		public Folder Destination
		{
			get { return CurrentContext.Destination; }
		}
	
		public Folder ScratchpadFolder
		{
			set { mScratchpadFolder = value; }
		}
	
		public bool HasContext
		{
			get { return mContexts.Count > 0; }
		}
		
		private Context CurrentContext
		{
			// Null when the stack is empty; members that dereference it then throw
			// NullReferenceException.
			get { return mContexts.Count > 0 ? mContexts.Peek() : null; }
		}
		#endregion
		
		#region Upload
		/// <summary>
		/// Asks Utilities.CreateFolder for a folder under the parent's id, named after the source
		/// folder; the result receives that source's contents.
		/// </summary>
		private Folder SetupDestination(GridClient client, Folder parent, Folder child)
		{
			return Utilities.CreateFolder(client, parent.Id, child.Name);
		}
	
		/// <summary>
		/// With no context yet, the folder becomes the base destination of a new context instead of
		/// being dropped.
		/// </summary>
		public void PushNewDestination(Folder newDestination)
		{
			if (CurrentContext != null)
			{
				CurrentContext.Destinations.Push(newDestination);
			}
			else
			{
				CreateContext(newDestination);
			}
		}
		
		/// <summary>
		/// Needs a context on the stack; with none, CurrentContext is null and this throws.
		/// </summary>
		public void PopDestination()
		{
			CurrentContext.Destinations.Pop();
		}		
		
		/// <summary>
		/// Handles one pending pair, breadth first. The destination pushed here stays on top while
		/// Upload drains the items this call queues, and Upload pops it afterwards. Subfolders and
		/// non-flattened folder links are enqueued with this destination as parent, so each gets
		/// its own subfolder later. In non-recursive contexts they are skipped, while this folder's
		/// items and item links are still queued.
		/// </summary>
		private void SetupContextForFolderPair(GridClient client)
		{
			Context.FolderPair pair = CurrentContext.PendingFolders.Dequeue();
			Folder destination;
			// Pending Destination
			if (pair.ParentToDestination == null)
			{
				// A null parent marks a top-level pair of a path-based context, whose contents go
				// into the folder built by BuildRealDestination.
				destination = CurrentContext.RealDestination;
			}
			else
			{
				destination = SetupDestination(client, pair.ParentToDestination, pair.Source);
			}
			CurrentContext.Destinations.Push(destination);
			
			foreach (Item item in pair.Source.Items)
			{
				//Queue new uploads to the current context for existing destinations
				AddItemToContext(CurrentContext, item, null);
			}
			foreach (Folder folder in pair.Source.Folders)
			{
				//Queue new folders up for processing
				if (CurrentContext.IsRecursive)
				{
					CurrentContext.PendingFolders.Enqueue(new Context.FolderPair(destination, folder));
				}
			}
			foreach (Link link in pair.Source.Links)
			{
				if (link is ItemLink)
				{
					AddItemToContext(CurrentContext, ((ItemLink)link).Target, null);
				}
				else if (link is FolderLink && CurrentContext.IsRecursive)
				{
					FolderLink folderLink = (FolderLink)link;
					if (!folderLink.Flattened)
					{
						CurrentContext.PendingFolders.Enqueue(new Context.FolderPair(destination, folderLink.Target));
					}
					else
					{
						// A flattened link adds no folder level: the target's subfolders are
						// queued under this destination, and its items join this folder's items.
						foreach (Folder folder in folderLink.Target.Folders)
						{
							CurrentContext.PendingFolders.Enqueue(new Context.FolderPair(destination, folder));
						}
						foreach (Item item in folderLink.Target.Items)
						{
							AddItemToContext(CurrentContext, item, null);
						}
					}
				}
			}
		}

		/// <summary>
		/// Loops until both the pending folders and the item queue are empty. A new folder pair is
		/// taken only when the item queue is empty, so every item of one folder uploads under its
		/// destination before the next folder is set up. Each item is dequeued only after its
		/// upload and callback. Items whose asset link is missing or cannot be realized are dropped
		/// with neither.
		/// </summary>
		public void Upload(GridClient client)
		{	
			// Only a path-based context starts with no destination; building its folder chain here
			// pushes the base destination.
			if (CurrentContext.Destinations.Count == 0 && CurrentContext.DestinationPath != null)
			{
				CurrentContext.BuildRealDestination(client);
			}
			while(CurrentContext.PendingFolders.Count > 0 || CurrentContext.ActionItemQueue.Count > 0)
			{
				if (CurrentContext.ActionItemQueue.Count == 0)
				{
					SetupContextForFolderPair(client);
				}
				while (CurrentContext.ActionItemQueue.Count > 0)
				{
//					Precondition: AssetLink needs to be real
					if (Item.AssetLink != null && Item.AssetLink.Asset == null)
					{
						Item.AssetLink.Realize(mCouchDb);
					}
					
					if (Item.AssetLink != null && Item.AssetLink.Asset != null)
					{
						Logger.DebugFormat("Uploading '{0}'", Item.Name);
						// Null results and null entries are skipped below, but the callback still
						// receives the sequence exactly as returned.
						IEnumerable<Item> items = Item.AssetLink.Asset.Upload(client, this, null);
						if (items != null)
						{
							foreach (Item item in items)
							{
								if (item != null)
								{
									// Each returned item gets a clone of the uploaded asset with
									// Id set to that item's AssetId, wrapped in a new
									// AssetReference.
									Asset asset = (Asset)Item.AssetLink.Asset.Clone();
									asset.Id = item.AssetId;
									item.AssetLink = new AssetReference(asset);
								}
							}
						}
						if (Action != null)
						{
							Action(items);
						}
					}
					CurrentContext.ActionItemQueue.Dequeue();
				}
				// Pops the destination used for the drained items: the one pushed by
				// SetupContextForFolderPair or, on a first pass over directly queued items, the
				// context's base destination.
				CurrentContext.Destinations.Pop();
			}
			// Removing the finished context exposes any context beneath it.
			mContexts.Pop();
		}
		#endregion
		
		#region Methods
		/// <summary>
		/// If ScratchpadFolder was never set, the pushed base destination is null.
		/// </summary>
		public Context CreateContext()
		{
			Context ctx = new Context(mScratchpadFolder);
			mContexts.Push(ctx);
			return ctx;
		}
	
		public Context CreateContext(List<InventoryNode> destination)
		{
			Context ctx = new Context(destination);
			mContexts.Push(ctx);
			return ctx;
		}

		public Context CreateContext(Folder destination)
		{
			Context ctx = new Context(destination);
			mContexts.Push(ctx);
			return ctx;
		}
		
		public void AddItemToCurrentContext(Item item, System.Action<IEnumerable<Item>> action)
		{
			AddItemToContext(CurrentContext, item, action);
		}
		
		/// <summary>
		/// Upload calls a non-null action with the items returned for this item.
		/// </summary>
		public void AddItemToContext(Context ctx, Item item, System.Action<IEnumerable<Item>> action)
		{
			ctx.ActionItemQueue.Enqueue(new Context.ActionItem(item, action));
		}
		#endregion Methods
		
		/// <summary>
		/// State of one upload: the item queue, the destination stack and the pending folder pairs,
		/// plus the recursion flag and, for path-based uploads, the node path and the folder built
		/// from it.
		/// </summary>
		public class Context
		{
			public class ActionItem
			{
				public Item Item;
				public System.Action<IEnumerable<Item>> Action;
				
				public ActionItem(Item item, System.Action<IEnumerable<Item>> action)
				{
					Item = item;
					Action = action;
				}
			}
			public class FolderPair
			{
				/// <summary>
				/// Null sends the pair's contents to RealDestination; otherwise a subfolder named
				/// after Source is made under this folder.
				/// </summary>
				public Folder ParentToDestination;
				public Folder Source;
				
				public FolderPair(Folder parent, Folder source)
				{
					ParentToDestination = parent;
					Source = source;
				}
			}
			
			public bool IsRecursive = false;
			
			public Queue<ActionItem> ActionItemQueue = new Queue<ActionItem>();
			public Stack<Folder> Destinations = new Stack<Folder>();
			public Queue<FolderPair> PendingFolders = new Queue<FolderPair>();
			
			/// <summary>
			/// Leaves Destinations empty; Upload detects that and calls BuildRealDestination.
			/// </summary>
			public Context(List<InventoryNode> destinationPath)
			{
				DestinationPath = destinationPath;
			}
			
			/// <summary>
			/// Pushes the folder as the base destination, even when it is null.
			/// </summary>
			public Context(Folder destination)
			{
				Destinations.Push(destination);
			}
			
			public Context(Item item, Folder destination) : this(destination)
			{
				ActionItemQueue.Enqueue(new ActionItem(item, null));
			}	
			
			#region Properties
			public Item Item
			{
				// Item and Action read the head of the queue; Queue.Peek throws
				// InvalidOperationException when it is empty.
				get { return ActionItemQueue.Peek().Item; }
			}
			
			public System.Action<IEnumerable<Item>> Action
			{
				get { return ActionItemQueue.Peek().Action; }
			}
			
			public Folder Destination
			{
				get { return Destinations.Peek();}
			}
			#endregion 
			
			#region Destination path logic
			public List<InventoryNode> DestinationPath { get; private set; }
			
			public Folder RealDestination { get; private set; }
			
			/// <summary>
			/// Walks DestinationPath from the grid inventory root. For each Folder node, or each
			/// non-flattened FolderLink (named after its target), it asks Utilities.CreateFolder
			/// for a folder under the previous one. Flattened links and other nodes add no level.
			/// Example: [Folder A, flattened link, Folder B] gives A under the root and B under A,
			/// and B becomes RealDestination. If no node yields a folder, null is stored and
			/// pushed.
			/// </summary>
			public void BuildRealDestination(GridClient client)
			{
				InventoryFolder rootFolder = client.Inventory.Store.RootFolder;
				Guid parentId = rootFolder.UUID.Guid;
				Folder newFolder = null;
				foreach (InventoryNode nextNode in DestinationPath)
				{
					// The folder made in the previous iteration becomes the parent for this node.
					if (newFolder != null)
					{
						parentId = newFolder.Id;
					}
					if (nextNode is Folder)
					{
						newFolder = Utilities.CreateFolder(client, parentId, nextNode.Name);
					}
					else if (nextNode is FolderLink && !(nextNode as FolderLink).Flattened)
					{
						newFolder = Utilities.CreateFolder(client, parentId, (nextNode as FolderLink).Target.Name);
					}
				}
				RealDestination = newFolder;
				Destinations.Push(newFolder);
			}
			#endregion
		}
	}
}
