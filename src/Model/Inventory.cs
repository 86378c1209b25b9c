/*
 * Holds one inventory's nodes in memory, indexed by id, and keeps that index, the folder tree
 * under Root and the database documents in step. Initialize must run first: it stores the CouchDB
 * handle that later calls use, then loads and links every node through Realize. AddFolder,
 * AddItem, AddLink, UpdateItem, RemoveFolder and RemoveLink change the index, the tree and the
 * database in one call, while Persist saves only dirty records. Rebuild re-derives the index from
 * the tree and deletes documents the tree no longer reaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using OpenMetaverse;

using MyInventory.Model;
using MyInventory.Model.Serializing;
using Divan;

namespace MyInventory.Model
{
    public class Inventory : Element
    {
        public Inventory()
        {
            mNodeLookupTable = new Dictionary<Guid, InventoryNode>();
        }

        /// <summary>
        /// A new inventory starts dirty so the first Persist saves its record.
        /// </summary>
        public Inventory(Guid id) : this()
        {
            IsDirty = true;
            Id = id;
        }

        private Divan.ICouchDatabase mCouchDb;

        /// <summary>
        /// Maps node id to node for folders, items and links. The Add methods use Dictionary.Add,
        /// so an id already present throws ArgumentException.
        /// </summary>
        private Dictionary<Guid, InventoryNode> mNodeLookupTable;

        /// <summary>
        /// Makes Realize run at most once per instance.
        /// </summary>
        private bool mIsRealized = false;

        public Folder Root { get; set; }

        public override string DocType
        {
            get
            {
                return "Inventory";
            }
        }

        public void Initialize(ICouchDatabase couchDb)
        {
            // Set before Realize because links are realized with this field rather than with the
            // parameter.
            mCouchDb = couchDb;
            mNodeLookupTable = new Dictionary<Guid, InventoryNode>();
            Realize(couchDb);
        }

        /// <summary>
        /// Saves the inventory record and its dirty nodes; a node that fails does not keep the others
        /// from being saved, and the last failure is thrown once all were tried
        /// </summary>
        public void Persist()
        {
            Exception failure = null;

            try
            {
                if (IsDirty)
                {
                    Context.Inventories.Save(mCouchDb, this);
                }
            }
            catch (Exception e)
            {                
                Console.WriteLine("Hit");
                failure = e;
            }

            // New nodes from the Add methods were saved when added, so they are saved again here
            // only if they changed since. Dictionary order is unspecified, so the save order is
            // too.
            foreach (var node in mNodeLookupTable.Values)
            {
                try
                {                
                    if (node.IsDirty)
                    {
                        Context.Inventories.Save(mCouchDb, node);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Hit:" + node.Name);
                    failure = e;
                }
            }                                

            if (failure != null)
                throw failure;
        }        

        /// <summary>
        /// Root must be set. Documents not reachable from Root are deleted first. Nodes whose
        /// InventoryId changed during the walk are now dirty and are saved by the closing Persist.
        /// </summary>
        public void Rebuild()
        {
            mNodeLookupTable.Clear();
            Rebuild(Root);
            // Clean up records that are not in the node lookup
            DeleteOrphanNodes();
            Persist();
        }

        private void DeleteOrphanNodes()
        {
            var docs = Context.Inventories.GetInventoryContents(mCouchDb, Id);
            foreach (var doc in docs)
            {
                if (!mNodeLookupTable.ContainsKey(doc.Id))
                {
                    Context.Inventories.Delete(mCouchDb, doc);
                }
            }
        }

        /// <summary>
        /// Walks depth first. A node reached twice keeps its first entry and is not reassigned. A
        /// node that is none of Folder, Item or Link is not indexed, so DeleteOrphanNodes removes
        /// its document.
        /// </summary>
        private void Rebuild(Folder folder)
        {
            // First, add the folder
            if (!mNodeLookupTable.ContainsKey(folder.Id))
            {
                mNodeLookupTable.Add(folder.Id, folder);
                folder.InventoryId = Id;
            }

            // Then add all of the sub nodes
            foreach (var node in folder.Nodes)
            {
                if (node is Item ||
                    node is Link)                    
                {
                    if (!mNodeLookupTable.ContainsKey(node.Id))
                    {
                        mNodeLookupTable.Add(node.Id, node);
                        node.InventoryId = Id;
                    }
                }
                else if (node is Folder)
                {
                    Rebuild(node as Folder);
                }
            }
        }

        /// <summary>
        /// Two passes. The first fills the index from every stored document and keeps the first of
        /// any duplicate id. The second attaches each node to its parent and deletes fatherless
        /// items and folders and dead links.
        /// </summary>
        private void Realize(ICouchDatabase couchDb)
        {
            if (mIsRealized) return;

            // Read all nodes from the inventory and add to the lookup table
            var nodes = Context.Inventories.GetInventoryContents(couchDb, Id);
            foreach (var element in nodes)
            {
                if (!mNodeLookupTable.ContainsKey(element.Id))
                {
                    mNodeLookupTable.Add(element.Id, element);
                }
                else
                {
                    Logger.WarnFormat("duplicate node id's {0}, {1} and {2}", element.Id, element.Name, mNodeLookupTable[element.Id].Name);
                }
            }

            var removedNodeIds = new List<Guid>();

            // Now that all the items are in the lookup table, iterate over 
            // them to hook them together.
            foreach (var node in mNodeLookupTable.Values)
            {
                if (node is Folder)
                {
                    var folder = (Folder) node;
                    if (folder.ParentId != Guid.Empty)
                    {
                        if (mNodeLookupTable.ContainsKey(folder.ParentId))
                        {
                            // The cast throws InvalidCastException if ParentId names an item or
                            // link.
                            folder.Parent = (Folder) mNodeLookupTable[folder.ParentId];
                            folder.Parent.AddChild(folder);
                        }
                        else
                        {
                            Logger.WarnFormat("The folder '{0}' appears to be fatherless, it is being deleted", folder.Name);
                            Context.Inventories.Delete(couchDb, folder);
                            removedNodeIds.Add(folder.Id);
                        }
                    }
                    else
                    {
                        // A folder with an empty ParentId becomes Root; if there are several, the
                        // last one enumerated wins.
                        Root = folder;
                    }
                }
                else if (node is Item)
                {
                    var item = (Item) node;
                    if (mNodeLookupTable.ContainsKey(item.ParentId))
                    {
                        item.Parent = (Folder) mNodeLookupTable[item.ParentId];
                        item.Parent.AddChild(item);
                    }
                    else
                    {
                        Logger.WarnFormat("The item '{0}' appears to be fatherless, it is being deleted", item.Name);
                        Context.Inventories.Delete(couchDb, item);
                        removedNodeIds.Add(item.Id);
                    }
                }
                else if (node is Link)
                {
                    var link = (Link) node;
                    if (mNodeLookupTable.ContainsKey(link.ParentId))
                    {
                        // The target is resolved before attaching, so only live links join the
                        // tree.
                        link.Realize(mCouchDb);
                        if (! link.IsDead)
                        {
                            link.Parent = (Folder) mNodeLookupTable[link.ParentId];
                            link.Parent.AddChild(link);
                        }
                        else
                        {
                            Context.Inventories.Delete(couchDb, link);
                            removedNodeIds.Add(link.Id);
                        }
                    }
                }
            }

            // Clean up dead links and fatherless nodes
            foreach (var id in removedNodeIds)
            {
                mNodeLookupTable.Remove(id);
            }

            mIsRealized = true;
        }

        public bool ContainsFolder(Guid folderId)
        {
            return mNodeLookupTable.ContainsKey(folderId) && mNodeLookupTable[folderId] is Folder;
        }

        /// <summary>
        /// Retrieves a folder from the model or null if not found
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public Folder GetFolder(Guid folderId)
        {
            InventoryNode node;            
            mNodeLookupTable.TryGetValue(folderId, out node);
            return node as Folder;
        }

        /// <summary>
        /// A null parent makes the new folder Root and replaces any previous value of that
        /// property. The index entry is added first, so a duplicate id throws before the tree or
        /// the database changes.
        /// </summary>
        public void AddFolder(Folder newFolder, Folder parent)
        {
            mNodeLookupTable.Add(newFolder.Id, newFolder);
            newFolder.InventoryId = this.Id;

            if (parent == null)
            {
                Root = newFolder;
            }
            else
            {
                parent.AddChild(newFolder);
            }

            Context.Inventories.Save(mCouchDb, newFolder);
        }

        /// <summary>
        /// this will remove the folder and all of its contents undoing the 
        /// database calls
        /// </summary>
        /// <param name="folder"></param>
        public void RemoveFolder(Folder folder)
        {
            // first remove the sub folders
            foreach (var node in folder.Nodes.ToList())
            {
                // ToList takes a snapshot because each recursive call detaches a subfolder from
                // this folder's list during the walk. Items and links leave the index and the
                // database but stay in the detached folder's in-memory list.
                if (node is Folder)
                {
                    RemoveFolder(node as Folder);
                }
                else
                {
                    mNodeLookupTable.Remove(node.Id);
                    Context.Inventories.Delete(mCouchDb, node);
                }
            }

            // then remove the folder itself
            mNodeLookupTable.Remove(folder.Id);
            // The root has no Parent, so it is only removed from the index and the database.
            if (folder.Parent != null)
                folder.Parent.RemoveChild(folder);

            Context.Inventories.Delete(mCouchDb, folder);
        }

        public Item GetItem(Guid itemId)
        {
            InventoryNode node;            
            mNodeLookupTable.TryGetValue(itemId, out node);
            return node as Item;
        }

        public bool ContainsItem(Guid id)
        {
            return mNodeLookupTable.ContainsKey(id) && mNodeLookupTable[id] is Item;
        }

        public void AddItem(Item newItem, Folder parent)
        {
            if (parent == null) throw new ArgumentNullException("parent");

            mNodeLookupTable.Add(newItem.Id, newItem);
            newItem.InventoryId = this.Id;

            parent.AddChild(newItem);

            Context.Inventories.Save(mCouchDb, newItem);
        }

        /// <summary>
        /// The indexed instance is detached from its current parent and the given item is attached
        /// to parent, which updates its ParentId. The id must already be indexed, or the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public void UpdateItem(Item item, Folder parent)
        {
            if (parent == null) throw new ArgumentNullException("parent");

            // Now find the current parent and remove it.
            var existingItem = (Item) mNodeLookupTable[item.Id];
            existingItem.Parent.RemoveChild(existingItem);
            parent.AddChild(item);            

            Context.Inventories.Save(mCouchDb, item);
        }

        /// <summary>
        /// Lazy: the predicate runs during enumeration over every indexed item in every folder, and
        /// changing the index meanwhile throws.
        /// </summary>
        public IEnumerable<Item> FindItems(Func<Item, bool> predicate)
        {
            return mNodeLookupTable.Values.OfType<Item>().Where(predicate);
        }


        public void AddLink(Link newLink, Folder parent)
        {
            if (parent == null) throw new ArgumentNullException("parent");

            mNodeLookupTable.Add(newLink.Id, newLink);
            newLink.InventoryId = this.Id;

            parent.AddChild(newLink);

            Context.Inventories.Save(mCouchDb, newLink);
        }

        /// <summary>
        /// link.Parent must be set, or the RemoveChild call throws NullReferenceException.
        /// </summary>
        public void RemoveLink(Link link)
        {
            mNodeLookupTable.Remove(link.Id);
            link.Parent.RemoveChild(link);
            Context.Inventories.Delete(mCouchDb, link);
        }
    }
}
