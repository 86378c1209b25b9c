/*
 * Reads and writes inventories and their nodes (items, folders and links) as CouchDB documents
 * keyed by Guid. A whole inventory is initialized on first load and then held in a static cache.
 * Deleting an inventory drops it from that cache. Node lookups, saves and the contents query go
 * straight to the database.
 */
using System;
using Divan;
using MyInventory.Model;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MyInventory.Repositories
{
	public class Inventory
	{
		public Inventory ()
		{
		}

        /// <summary>
        /// Static, so every repository instance shares the same cache for the life of the process.
        /// </summary>
        static Dictionary <Guid, Model.Inventory> mCache = new Dictionary<Guid, Model.Inventory>();

        public Model.Inventory GetById(ICouchDatabase couchDb, Guid id)
		{
            Model.Inventory retVal = null;
            if (!mCache.ContainsKey(id)) 
            {
                retVal = couchDb.GetDocument<Model.Inventory>(id.ToString());
				if (retVal != null) 
				{
					// Initialize runs only on first load. Later calls return the cached, already
					// initialized object.
					retVal.Initialize (couchDb);
					mCache.Add (id, retVal);
				}
            }
            else 
            {
                retVal = mCache[id];
            }



            return retVal;
		}
		
		public InventoryNode GetNodeById(ICouchDatabase couchDb, Guid id)
		{
			return couchDb.GetArbitraryDocument<InventoryNode>(id.ToString(), () => new InventoryNode());
		}
		
		public void Save(ICouchDatabase couchDb, InventoryNode node)
		{
			couchDb.SaveDocument(node);
		}
		
		public Folder GetFolderById(ICouchDatabase couchDb, Guid id)
		{
			return couchDb.GetDocument<Folder> (id.ToString ());
		}

		public Item GetItemById(ICouchDatabase couchDb, Guid id)
		{
			return couchDb.GetDocument<Item> (id.ToString ());
		}
		
		public void Save(ICouchDatabase couchDb, Model.Inventory inventory)
		{
			couchDb.SaveDocument(inventory);
		}

        public void Delete(ICouchDatabase couchDb, Model.Inventory inventory)
        {
            couchDb.DeleteDocument(inventory);
            mCache.Remove(inventory.Id);
        }

        public void Delete(ICouchDatabase couchDb, InventoryNode node)
        {
            couchDb.DeleteDocument(node);
        }
		
		
		public void Save(ICouchDatabase couchDb, Folder folder)
		{
			couchDb.SaveDocument(folder);
		}
		
		public void Save(ICouchDatabase couchDb, Item item)
		{
			Save(couchDb, item, false);
		}
		
		public void Save(ICouchDatabase couchDb, Item item, bool overwriteExisting)
		{
			// On a revision conflict, overwriteExisting makes the code fetch the stored revision,
			// copy it onto the item and retry the save once. Otherwise the conflict is rethrown
			// after being logged to the console.
			try
			{
				couchDb.SaveDocument(item);
			}
			catch (CouchConflictException)
			{
				System.Console.WriteLine("Conflict 1 " + item.Name);
				if (!overwriteExisting)
					throw;
				((ICouchDocument)item).Rev = couchDb.GetDocument(item.Id.ToString()).Rev;
				couchDb.SaveDocument(item);
			}
		}
		
		public bool HasElement(ICouchDatabase couchDb, Guid id)
		{
			return couchDb.HasDocument(id.ToString());
		}
		
		public IEnumerable<InventoryNode> GetInventoryContents (ICouchDatabase couchDb, Guid inventoryId)
		{
			CouchQuery query = couchDb.Query ("inventory", "elements");
			// View keys are arrays whose first element is the inventory id. By CouchDB collation,
			// the range from ["id"] to ["idZ"] covers ["id", anything], because "id" sorts before
			// "idZ".
			query.StartKey("[\"" + inventoryId.ToString() + "\"]");
			query.EndKey("[\"" + inventoryId.ToString() + "Z\"]");
			var result = query.GetResult();
			// Builds the concrete node type from each row's docType field. An unrecognised docType
			// yields null.
			Func<Newtonsoft.Json.Linq.JObject, InventoryNode> factory = (values) => {
				if (values["docType"].Value<string>() == "Item")
					return new Item();
				else if (values["docType"].Value<string>() == "Folder")
					return new Folder(Folder.FolderType.Plain);
				else if (values["docType"].Value<string>() == "ItemLink")
					return new ItemLink();
				else if (values["docType"].Value<string>() == "FolderLink")
					return new FolderLink();

				return null;
			};
			
			foreach(InventoryNode node in result.ValueDocuments<InventoryNode>(factory))
				yield return node;
		}
	}
}
