/*
 * Tree model behind the inventory tree view. Each row holds one Element in column 0, and
 * ElementViewMap links an element's type and id to its row, so later updates can find rows without
 * searching. ShowInventory rebuilds everything from the root folder. The Append methods recurse
 * through folders, items, links, assets and prims, and each row is added under the row already
 * mapped for its parent. Remove and Forget keep the map in step with deleted rows. Item update
 * events are marshalled to the GTK main thread and rebuild the asset rows under the changed item.
 */
using System;
using System.Collections.Generic;
using Gtk;
using Item = MyInventory.Model.Item;
using MyInventory.Model;
using MyInventory.Model.Assets;
using MyInventory.UI.Infrastructure;

namespace MyInventory.UI
{
	/// <summary>
	/// Adds a sort order, cell renderers and row bookkeeping to a one-column TreeStore of Element
	/// values.
	/// </summary>
	public class InventoryStore : TreeStore, IDisposable, ISubscriber
	{
		public InventoryStore(TreeView view) : base(typeof(Element))
		{
			View = view;
			ElementViewMap = new Dictionary<ElementKey, TreeIter>();

			// The store subscribes to item updates from the moment it is created; the handler may
			// be called off the GTK thread.
			EventPublisher.Register<ItemUpdatedEvent>(UpdateItem);
		}	
		
		/// <summary>
		/// The Disposed event is used to notify the inventory has gone out of context
		/// </summary>
		public event System.Action Disposed = delegate {};
		
		/// <summary>
		/// The tree view that SetupView fills with columns.
		/// </summary>
		protected TreeView View;
		
		/// The ElementViewMap makes it possible to get to an element in the InventoryView, using just its ID; 
		/// this is needed when inventory elements are deleted (the UI must be updated) and when there is a link 
		/// that becomes invalid (for example when a Folder or an Item is deleted, in which case the link must removed 
		/// from the UI)
		protected Dictionary<ElementKey, TreeIter> ElementViewMap;
		
		/// <summary>
		/// Folders sort before items, and the rows within each group are ordered by type-specific
		/// rules. Returning 0 for two elements of the same type that are neither folders nor items
		/// keeps their relative order to the model.
		/// </summary>
		protected int Sort(TreeModel model, TreeIter a, TreeIter b)
		{
			Element x = (Element)model.GetValue(a, 0);
			Element y = (Element)model.GetValue(b, 0);

			if (x.GetType() == y.GetType())
			{
				if (x is Folder)
				{
					Folder x1 = x as Folder;
					Folder y1 = y as Folder;

					// Applies only when both folders sit directly under the root (their parent has
					// no parent): system folders then come first, otherwise the folders are
					// ordered by name alone.
					if (x1.Parent != null && x1.Parent.Parent == null && y1.Parent != null && y1.Parent.Parent == null)
					{
						if (x1.IsSystemFolder)
						{
							if (!y1.IsSystemFolder)
							{
								return -1;
							}
						}
						else
						{
							if (y1.IsSystemFolder)
							{
								return 1;
							}
						}
					}
					return string.Compare(x1.Name, y1.Name);
				}
				else if (x is Item)
				{
					// Arguments are swapped, so the newer item sorts first: an item created later
					// than another compares as smaller.
					return DateTime.Compare((y as Item).CreationDate, (x as Item).CreationDate);
				}
			}
			else
			{
				// Reached only when the runtime types differ, so for example a Folder and an Item,
				// or two distinct Element subtypes.
				if (x is Folder && y is Item)
				{
					return -1;
				}
				else if (x is Item && y is Folder)
				{
					return 1;
				}
				else
				{
					// Elements of two different non-folder, non-item types fall back to name
					// order.
					return string.Compare(x.Name, y.Name);
				}
			}

			return 0;
		}
		
		/// <summary>
		/// Must be called once after construction to make the store sorted and to add the icon and
		/// name columns to the view.
		/// </summary>
		public virtual void SetupView()
		{
			// Sort is registered under sort id 1 and made active ascending, so the store keeps
			// every level of rows ordered by Sort as rows are added.
			this.SetSortFunc(1, Sort);
			this.SetSortColumnId(1, SortType.Ascending);

			TreeViewColumn column0 = new TreeViewColumn();
			column0.Title = string.Empty;
			CellRendererPixbuf cell0 = new CellRendererPixbuf();
			column0.PackStart(cell0, true);

			TreeViewColumn column1 = new TreeViewColumn();
			column1.Title = "Name";
			CellRendererText cell1 = new CellRendererText();
			column1.PackStart(cell1, true);

			// The icon comes from the element's CurrentIcon each time the cell is drawn.
			column0.SetCellDataFunc(cell0, delegate(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
			    {
					Element element = (Element)model.GetValue(iter, 0);
					(cell as CellRendererPixbuf).Pixbuf = element.CurrentIcon;
				});
			
			column1.SetCellDataFunc(cell1, delegate(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
				{
					Element element = (Element)model.GetValue(iter, 0);
					// Fallback label when no name is found, built from the element's DocType.
					string s = string.Format("(Un-named {0})", element.DocType);
					
					// Links display their target's name rather than their own; a link whose target
					// name is empty keeps the fallback label.
					if (element is FolderLink)
					{
						FolderLink link = (FolderLink)element;
						
						if (!string.IsNullOrEmpty(link.Target.Name))
						{
							s = link.Target.Name;
						}
					}
					else if (element is ItemLink)
					{
						ItemLink link = (ItemLink)element;
						
						if (!string.IsNullOrEmpty(link.Target.Name))
						{
							s = link.Target.Name;
						}
					}
					else if (!string.IsNullOrEmpty(element.Name))
					{
						s = element.Name;
					}
					
					// if the element has a id different from the parent, then it is shared thru a link
					if (IsNodeAttachedViaLink(iter))
					{
						(cell as CellRendererText).Foreground = "blue";
					}
					else
					{
						(cell as CellRendererText).Foreground = "black";
					}
					
					(cell as CellRendererText).Text = s;
				});

			// Icon column first, then the name column.
			View.AppendColumn(column0);
			View.AppendColumn(column1);
		}

		/// <summary>
		/// Throws KeyNotFoundException if the element has no row in the map.
		/// </summary>
		protected TreeIter GetIter(Element e)
		{
			ElementKey key = new ElementKey(e.GetType(), e.Id);

			return ElementViewMap[key];
		}
		
		/// <summary>
		/// Finds the element's mapped row and applies the row-based check; throws
		/// KeyNotFoundException for an unmapped element.
		/// </summary>
		public bool IsNodeAttachedViaLink(Element e)
		{
			ElementKey key = new ElementKey(e.GetType(), e.Id);
			TreeIter iter = ElementViewMap[key];
			
			return IsNodeAttachedViaLink(iter);
		}
		
		/// <summary>
		/// Walks from the row up to the root. The first InventoryNode met below the root, which is
		/// the row itself when it holds one, is compared with the root folder's InventoryId. The
		/// root row itself has no parent, so it always yields false.
		/// </summary>
		public bool IsNodeAttachedViaLink(TreeIter iter)
		{
			TreeIter current = iter;
			TreeIter parent;
			
			// traverse towards the root and find out if we pass an id
			InventoryNode firstNode = null;
			
			while (this.IterParent(out parent, current))
			{
				// Once a node is found it is kept, so later ancestors do not replace it; rows
				// holding non-InventoryNode values leave it null and the search continues upward.
				if (firstNode == null)
				{
					// store the first id we see
					firstNode = base.GetValue(current, 0) as InventoryNode;
				}
				
				current = parent;
			}
			
			// current is now the root node
			Folder root = (Folder)this.GetValue(current, 0);
			
			// check if the id of the first node is different from the root folder's id
			return firstNode != null && root.InventoryId != firstNode.InventoryId;
		}

		/// <summary>
		/// Clearing both the rows and the map keeps them consistent; a null inventory or root
		/// leaves an empty tree.
		/// </summary>
		public void ShowInventory(Inventory inventory)
		{
			this.Clear();
			ElementViewMap.Clear();

			if (inventory != null && inventory.Root != null)
			{
				AddRootFolder(inventory.Root);
			}
		}

		/// <summary>
		/// The root row is added at top level and mapped before its contents, because AppendChild
		/// looks up each parent's row in the map.
		/// </summary>
		protected void AddRootFolder(Folder rootFolder)
		{
			ElementViewMap[new ElementKey(rootFolder.GetType(), rootFolder.Id)] = this.AppendValues(rootFolder);

			AppendFolder(null, rootFolder);
		}

		/// <summary>
		/// A null parent means the folder's row already exists (the root), so only its contents are
		/// added.
		/// </summary>
		protected void AppendFolder(Element parent, Folder child)
		{
			if (parent != null)
			{
				AppendChild(parent, child);
			}

			// The folder is both the tree parent and the source of the contents.
			AppendFolderContents(child, child);
		}

		/// <summary>
		/// parent is the row the new rows go under and contents is the folder whose members are
		/// listed; they differ for flattened folder links, whose target's members go under the
		/// link's own parent.
		/// </summary>
		protected void AppendFolderContents(InventoryNode parent, Folder contents)
		{
			// Display subfolders
			foreach (Folder folder in contents.Folders)
			{
				AppendFolder(parent, folder);
			}

			// Display items
			foreach (Item item in contents.Items)
			{
				AppendItem(parent, item);
			}

			// Display links
			foreach (Link link in contents.Links)
			{
				// Any link that is not a FolderLink is treated as an ItemLink.
				if (link is FolderLink)
				{
					AppendLinkedFolder(parent, link as FolderLink);
				}
				else
				{
					AppendLinkedItem(parent, link as ItemLink);
				}
			}
		}
        
	    /// <summary>
	    /// Asset rows are added under the item only when both the asset link and its asset exist.
	    /// </summary>
	    protected void AppendItem(InventoryNode parent, Item child)
		{
			AppendChild(parent, child);

			if (child.AssetLink != null && child.AssetLink.Asset != null)
			{				
				AppendAsset(child, child.AssetLink.Asset);
			}
		}
        
	    protected void AppendLinkedItem(InventoryNode parent, ItemLink link)
		{
			AppendChild(parent, link);

			// A link with no target, or whose target has no asset link, gets no asset rows; a null
			// asset is ignored inside AppendAsset.
			if (link.Target != null)
			{				
				if (link.Target.AssetLink != null)
				{
					AppendAsset(link, link.Target.AssetLink.Asset);
				}
			}
		}
        
	    /// <summary>
	    /// The link always gets its own row; its target's contents are added only when the target
	    /// exists.
	    /// </summary>
	    protected void AppendLinkedFolder(InventoryNode parent, FolderLink link)
		{
			AppendChild(parent, link);

			if (link.Target != null)
			{
				// A flattened link places the target's members beside the link rather than under
				// it.
				if (link.Flattened)
				{
					AppendFolderContents(parent, link.Target);
				}
				else
				{
					AppendFolderContents(link, link.Target);
				}
			}
		}

		/// <summary>
		/// Dispatches on the asset's runtime type so compound, object and notecard assets get their
		/// sub-rows; any other asset becomes a single row, and null adds nothing.
		/// </summary>
		protected void AppendAsset(InventoryNode parent, Asset child)
		{
			if (child != null)
			{
				if (child is CompoundAsset)
				{
					AppendCompoundAsset(parent, child as CompoundAsset);
				}
				else if (child is ObjectAsset)
				{
					AppendObjectAsset(parent, child as ObjectAsset);
				}
				else if (child is NotecardAsset)
				{
					AppendNotecardAsset(parent, child as NotecardAsset);
				}
				else
				{
					AppendChild(parent, child);
				}
			}
		}

		/// <summary>
		/// Each sub-asset with a loaded asset is added under the compound asset's row; references
		/// without an asset are skipped.
		/// </summary>
		protected void AppendCompoundAsset(Element parent, CompoundAsset child)
		{
			AppendChild(parent, child);

			foreach (AssetReference subasset in child.SubAssets)
			{
				if (subasset.Asset != null)
				{
					AppendAsset(child, subasset.Asset);
				}
			}
		}

		/// <summary>
		/// Every primitive of the object becomes a row under the object asset.
		/// </summary>
		protected void AppendObjectAsset(Element parent, ObjectAsset child)
		{
			AppendChild(parent, child);

			foreach (Prim prim in child.Primitives)
			{
				AppendPrim(child, prim);
			}
		}

		protected void AppendNotecardAsset(Element parent, NotecardAsset child)
		{
			AppendChild(parent, child);

			if (child.TaskFolder != null)
			{
				AppendFolder(child, child.TaskFolder);
			}
		}

		/// <summary>
		/// Adds the prim row, then one row per loaded texture, sculpt and mesh asset, then its task
		/// folder with contents. References that are null or have no asset are skipped.
		/// </summary>
		protected void AppendPrim(ObjectAsset parent, Prim child)
		{
			AppendChild(parent, child);

			if (child.DefaultTexture != null && child.DefaultTexture.Asset != null)
			{
				AppendChild(child, child.DefaultTexture.Asset);
			}

			if (child.Sculpty != null && child.Sculpty.Asset != null)
			{
				AppendChild(child, child.Sculpty.Asset);
			}

			if (child.Mesh != null && child.Mesh.Asset != null)
			{
				AppendChild(child, child.Mesh.Asset);
			}

			if (child.Textures != null)
			{
				foreach (TextureReference texture in child.Textures)
				{
					if (texture.Asset != null)
					{
						AppendChild(child, texture.Asset);
					}
				}
			}

			if (parent.AssetId == new Guid("54f951b9-dbfc-41ee-bab6-c960ece27664"))
			{
				Console.WriteLine("Hit");
			}

			// Task folders are added through AppendFolder, so their full contents appear under the
			// prim.
			if (child.TaskFolder != null)
			{
				AppendFolder(child, child.TaskFolder);
			}
		}

		/// <summary>
		/// This overload appends the child row only, without descending into its sub-elements.
		/// </summary>
		protected void AppendAsset(Asset parent, Asset child)
		{
			AppendChild(parent, child);
		}

		/// <summary>
		/// The parent must already be mapped, otherwise the lookup throws KeyNotFoundException. If
		/// the same element is added twice, the map ends up pointing at the newest row.
		/// </summary>
		protected void AppendChild(Element parent, Element child)
		{
			ElementKey parentKey = new ElementKey(parent.GetType(), parent.Id);

			ElementKey childKey = new ElementKey(child.GetType(), child.Id);
			ElementViewMap[childKey] = this.AppendNode(ElementViewMap[parentKey]);
			this.SetValues(ElementViewMap[childKey], child);
		}

		/// <summary>
		/// Removes all child elements
		/// </summary>
		protected void RemoveChildren(Element parent)
		{
			ElementKey key = new ElementKey(parent.GetType(), parent.Id);

			TreeIter parentIter = ElementViewMap[key];

			if (this.IterHasChild(parentIter))
			{
				// Rows are removed from the last index down, so removing one does not shift the
				// indices still to be visited.
				for (int i = this.IterNChildren(parentIter) - 1; i >= 0; i--)
				{
					TreeIter childIter;

					if (this.IterNthChild(out childIter, parentIter, i))
					{
						// Uses this class's Remove, so the removed rows are also dropped from the
						// map.
						this.Remove(ref childIter);
					}
				}
			}
		}

		/// <summary>
		/// Removes a row, and takes it and the rows below it out of the ElementViewMap
		/// </summary>
		public new bool Remove(ref TreeIter iter)
		{
			// Map entries are forgotten while the row and its subtree still exist, since Forget
			// reads their values.
			Forget(iter);

			return base.Remove(ref iter);
		}

		/// <summary>
		/// Depth-first over the row's subtree: children are forgotten before the row itself.
		/// </summary>
		private void Forget(TreeIter iter)
		{
			TreeIter childIter;

			if (this.IterChildren(out childIter, iter))
			{
				do
				{
					Forget(childIter);
				}
				while (this.IterNext(ref childIter));
			}

			Element element = (Element)this.GetValue(iter, 0);
			ElementKey key = new ElementKey(element.GetType(), element.Id);

			// an element shown in several places keeps the row it was last given
			if (ElementViewMap.ContainsKey(key) && ElementViewMap[key].UserData == iter.UserData)
			{
				ElementViewMap.Remove(key);
			}
		}

		/// <summary>
		/// Nodes should all belong to the same parent
		/// </summary>
		protected void RemoveNodes(IEnumerable<Element> nodes)
		{
			// Each node must be mapped, otherwise the lookup throws; removing a row also forgets
			// its descendants.
			foreach (Element child in nodes)
			{
				ElementKey key = new ElementKey(child.GetType(), child.Id);

				TreeIter iter = ElementViewMap[key];

				this.Remove(ref iter);
			}
		}

		/// <summary>
		/// Map key pairing the runtime type with the id, so elements of different types with the
		/// same id get separate rows; the struct's default equality compares both fields.
		/// </summary>
		protected struct ElementKey
		{
			public Type Type;
			public Guid Id;

			public ElementKey(Type t, Guid i)
			{
				this.Type = t;
				this.Id = i;
			}
		}

		/// <summary>
		/// Application.Invoke runs the update on the GTK main thread, where the tree store may be
		/// changed.
		/// </summary>
		protected virtual void UpdateItem(ItemUpdatedEvent e)
        {
            Application.Invoke(delegate
            {
                UpdateItem(e.DocId);
            });
        }

        /// <summary>
        /// Rebuilds the asset rows under the row mapped for an Item with this id; an id without
        /// such a row is ignored.
        /// </summary>
        protected virtual void UpdateItem(Guid itemId)
        {
            // Only elements whose runtime type is exactly Item match, since the key includes the
            // type.
            ElementKey elementKey = new ElementKey(typeof(Item), itemId);
            
			if (ElementViewMap.ContainsKey(elementKey))
            {
                TreeIter itemIter = ElementViewMap[elementKey];

                Item item = (Item)this.GetValue(itemIter, 0);

                // For a link item, the asset shown comes from the item whose id is
                // AssetLink.Reference; if that item has no row, nothing changes.
                if (item.IsLink)
                {
                    ElementKey linkedElementKey = new ElementKey(typeof(Item), item.AssetLink.Reference);

                    if (ElementViewMap.ContainsKey(linkedElementKey))
                    {
                        Item linkedItem = (Item)this.GetValue(ElementViewMap[linkedElementKey], 0);

                        if (linkedItem.AssetLink.Asset != null)
                        {
                            // Old asset rows are removed before the current asset is appended, so
                            // rows do not accumulate across updates; a null asset just clears
                            // them.
                            RemoveChildren(item);
                            AppendAsset(item, linkedItem.AssetLink.Asset);
                        }
                        else
                        {
                            RemoveChildren(item);
                        }
                    }
                }
                else
                {
                    if (item.AssetLink.Asset != null)
                    {
                        RemoveChildren(item);
                        AppendAsset(item, item.AssetLink.Asset);
                    }
                    else
                    {
                        RemoveChildren(item);
                    }
                }
            }
        }
				
        /// <summary>
        /// Disposes the GTK store first, then raises Disposed and suppresses finalization.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            
			Dispose(true);            
			GC.SuppressFinalize(this);
        }
        
		/// <summary>
		/// Disposed is raised at most once, and only when called with disposing true; the flag is
		/// set either way.
		/// </summary>
		protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
					// Disposed starts with an empty delegate, so invoking it needs no null check.
					this.Disposed();
				}
            }
            
			this.disposed = true;
        }
		private bool disposed;
	}
}
