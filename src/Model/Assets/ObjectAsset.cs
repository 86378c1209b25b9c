/*
 * Stores an in-world linked object as an ordered list of Prim records, with the root prim first.
 * Download rezzes an inventory item, collects its linked prims and records them. If the item had
 * been moved out of an object's task inventory, Download then restores or deletes that moved item.
 * Upload first uploads each distinct dependency asset the prims refer to and remaps their asset
 * ids. It then rezzes the root and children above the agent, links them, restores the root
 * rotation and takes the result back into inventory. JSON handling stores the prim list next to
 * the base asset fields, and Clone copies the prims so Upload can change positions without
 * touching the stored asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

using log4net;
using Mono.Unix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenMetaverse;
using OpenMetaverse.Assets;
using Divan;

using MyInventory.Sources.Grid;
using MyInventory.Model;

namespace MyInventory.Model.Assets
{
    [JsonConverter(typeof(Serializing.AssetConverter))]
    public class ObjectAsset : Asset, ICloneable
    {
        #region Constructors

        protected ObjectAsset()
        {
            AssetType = AssetType.Object;
            CurrentIcon = Element.GetIcon(Element.StockIcons.Object);
            Primitives = new List<Prim>();
            Data = new byte[0];
            Size = 0;
        }

        public ObjectAsset(Guid id)
            : this()
        {
            AssetId = id;
        }

        #endregion

        #region Json handling

        public override string DocType
        {
            get { return "Asset.Object"; }
        }

        public virtual List<Prim> Primitives { get; set; }

        /// <summary>
        /// Sums the prim sizes on each read, so prims of 100, 200 and 50 give 350, and an empty
        /// list gives 0.
        /// </summary>
        public override int Size
        {
            get {
                int result = 0;
                foreach(var p in Primitives)
                    result += p.Size;
                return result;
            }
        }

        #endregion

        /// <summary>
        /// Passes the database to each prim in turn; the object itself has nothing else to realize.
        /// </summary>
        public override void Realize(ICouchDatabase couchDb)
        {
            foreach (var primitive in Primitives)
                primitive.Realize(couchDb);
        }

        /// <summary>
        /// Backs up the object asset of an inventory item by rezzing it and recording its linked prims.
        /// </summary>
        /// <param name="client">Client with which to perform the backup.</param>
        /// <param name="task">Backup task that controls the containment folder name etc.</param>
        /// <returns>The amended item.</returns>
        public override Item Download(GridClient client, ItemAssetDownloadTask task,
            PermissionMask inheritedPermissions)
        {
            // Works on a clone so the task's own item is left as it was; the two Ids are compared
            // at the end to decide what is returned.
            var modifiedItem = task.Item.Clone();
            var removeWhenDone = false;

            try {
                // An item in an object's task inventory is moved into the work folder and rezzed
                // from there, but only when the owner has copy permission. Otherwise the method
                // returns null, and the finally block does nothing because removeWhenDone is still
                // false.
                if(task.Item.Parent.Type == Folder.FolderType.Task) {
                    var perms = task.Item.Permissions;
                    if(perms.OwnerMask.HasFlag(PermissionMask.Copy)) {
                        modifiedItem.Id = Utilities.MoveItemFromTaskInventoryToAgentFolder(client,
                            task.Item.Parent.OwnerLocalId, task.Item.Id, task.WorkFolder.Id);
                        modifiedItem.Parent = task.WorkFolder;
                        removeWhenDone = true;
                    } else {
                        Element.Logger.InfoFormat("Asset for task inventory item '{0}' is ignored, backing up would permanently alter the object",
                            task.Item.Name);
                        return null;
                    }
                }

                using(var rezer = new ObjectRezer(client, modifiedItem, task.Platform)) {

                    // Have to ensure all properties are populated.
                    var linkedSet = Utilities.CollateLinkedPrims(client, rezer.RezedPrimitive);
                    // The root and each linked prim get their properties requested only when they
                    // are missing, so every Prim built below has them.
                    if (rezer.RezedPrimitive.Properties == null)
                        Utilities.RequestObjectProperties(client, rezer.RezedPrimitive);
                    foreach (var p in linkedSet)
                        if (p.Properties == null)
                            Utilities.RequestObjectProperties(client, p);

                    // Now we have the set of prims, convert to our structure.
                    var i=0;
                    // The counter numbers the root 0 and the linked prims 1..n in linkedSet order;
                    // Upload treats the first entry as the root.
                    Primitives.Add(new Prim(task, rezer.RezedPrimitive, i++));
                    foreach (var p in linkedSet)
                        Primitives.Add(new Prim(task, p, i++));

                    task.CompleteDownload(Utilities.CombinedPermissions(inheritedPermissions,
                        task.Item.Permissions.OwnerMask));
                }

                // An item with an empty asset id gets a freshly generated one, flagged as local.
                AssetId = modifiedItem.AssetId;
                if(AssetId == Guid.Empty) {
                    AssetId = Guid.NewGuid();
                    IsAssetIdLocal = true;
                }
            } catch (RezException) {
                // A failed rez is logged and swallowed, so Primitives may stay empty and the
                // return logic below still runs.
                Element.Logger.DebugFormat("Failed to rez {0} {1}", task.Item.Name, task.Item.Id);
            } finally {
                // If we had to move the task inventory to a work folder, ensure the modified version is
                // restored to the task...
                if(removeWhenDone) {
                    // When the moved item lacks copy permission it is written back into the
                    // object's task inventory; when it has copy permission, the moved copy is
                    // hard-deleted from the agent's inventory.
                    var perms = modifiedItem.Permissions;
                    if(!perms.OwnerMask.HasFlag(PermissionMask.Copy)) {
                        client.Inventory.UpdateTaskInventory(task.Item.Parent.OwnerLocalId, modifiedItem.ToOmvItem());
                    } else {
                        // ...delete the modified item if it has copy permission (meaning that we have a copy
                        // of its asset)
                        Utilities.HardDeleteItem(client, modifiedItem.Id);
                    }
                }
            }

            // The amended item is returned only when it was not moved from task inventory and its
            // Id differs from the original; in every other case the result is null.
            if(!removeWhenDone && task.Item.Id != modifiedItem.Id)
            {
                return modifiedItem;
            }

            return null;
        }

        public override IEnumerable<Item> Upload(GridClient client, ItemAssetUploadTask task, string name)
        {
            // For a non-task destination, dependencies go into a new "Dependencies" subfolder. It
            // is popped again before the take, so the object itself lands in the original folder.
            if(!task.Destination.IsTaskFolder) {
                var folder = Utilities.CreateFolder(client, task.Destination.Id, "Dependencies");
                task.PushNewDestination(folder);
            }

            // Removes duplicate dependencies by AssetId, keeping the first one seen and skipping
            // nulls.
            var dependencies = new Dictionary<Guid, Asset>();
            foreach(var primitive in Primitives)
                foreach(var dep in primitive.GetDependencies())
                    if(dep != null && !dependencies.ContainsKey(dep.AssetId))
                        dependencies.Add(dep.AssetId, dep);

            var uploadedMap = new Dictionary<Guid, Guid>();
            // Unnamed non-mesh dependencies are numbered k/N, where N counts only non-mesh assets;
            // an unnamed mesh reuses the current number. For example, texture, mesh and texture on
            // item "Chair" become "Chair 1/2", "Chair 1/2" and "Chair 2/2".
            var totalCount = dependencies.Values.Count(a => a.GetType() != typeof(MeshAsset));
            var count = 0;
            foreach(var dep in dependencies.Values) {
                name = dep.Name;
                if (string.IsNullOrEmpty(name))
                    name = string.Format("{0} {1}/{2}", task.Item.Name, dep.GetType() != typeof(MeshAsset) ? ++count : count, totalCount);
                var items = dep.Upload(client, task, name);
                // A dependency whose upload yields nothing is left out of the map, so prims keep
                // its old id.
                if(items == null)
                    continue;

                var item = items.First();
                // Maps each old asset id to its uploaded id. Mesh inventory items are hard-deleted
                // straight away, leaving only this mapping.
                uploadedMap.Add(dep.AssetId, item.AssetId);
                if (dep.GetType() == typeof(MeshAsset)) {
                    Utilities.HardDeleteItem(client, item.Id);
                }
            }

            // The clone gets a new id and a cleared revision, and its prims are changed below
            // without affecting this asset.
            var objectAsset = (ObjectAsset)Clone();
            objectAsset.AssetId = Guid.NewGuid();
            objectAsset._rev = null;
            var linkSet = new LinkSet();
            var isRoot = true;
            // Rez point is 3 metres above the agent.
            var pos = client.Self.SimPosition + new Vector3(0f, 0f, 3f);
            var rootRotation = Quaternion.Identity;
            foreach (var prim in objectAsset.Primitives)
            {
                if(isRoot)
                {
                    // The root is rezzed unrotated at the rez point, and its stored rotation is
                    // applied after linking. Child positions are added to the rez point, so they
                    // are treated as offsets from it.
                    rootRotation = prim.OmvPrimitive.Rotation;
                    prim.OmvPrimitive.Rotation = Quaternion.Identity;
                    prim.OmvPrimitive.Position = pos;
                    prim.RemapAssetIds(uploadedMap);
                    linkSet.Root = prim.Upload(client, task);
                    client.Objects.SetName(client.Network.CurrentSim, linkSet.Root.LocalID, task.Item.Name);
                    if (!string.IsNullOrEmpty(task.Item.Description))
                        client.Objects.SetDescription(client.Network.CurrentSim, linkSet.Root.LocalID, task.Item.Description);
                }
                else
                {
                    prim.OmvPrimitive.Position += pos;
                    prim.RemapAssetIds(uploadedMap);
                    linkSet.Children.Add(prim.Upload(client, task));
                }
                isRoot = false;
            }

            // The root's local id comes first in the list passed to LinkPrims.
            var ids = linkSet.GetLocalIdSet();
            client.Objects.LinkPrims(client.Network.CurrentSim, ids.ToList());
            Thread.Sleep(5000); // Needs to a) happen after link and b) give some time for the OS sim to catch up...
            client.Objects.SetRotation(client.Network.CurrentSim, linkSet.Root.LocalID, rootRotation);
            // Drop destination folder immediately in case directory deleted
            if(!task.Destination.IsTaskFolder)
                task.PopDestination();
            // Takes the linked object into the destination folder. Guid.Empty means the take
            // failed and null is returned; otherwise the new inventory item from the client's
            // store is wrapped and added to the destination.
            var takenItemId = Utilities.DeRezObject(client, linkSet.Root, DeRezDestination.AgentInventoryTake, task.Destination.Id, "OpenSim");
            if(takenItemId != Guid.Empty) {
                var newItem = (InventoryItem) client.Inventory.Store[takenItemId.ToUUID()];
                var item = new Item(task.Destination, newItem);
                task.Destination.AddChild(item);
                return new List<Item>{ item };
            }
            return null;
        }

        /// <summary>
        /// Holds the rezzed root and children. Root must be set before GetLocalIdSet is enumerated,
        /// because the root id is yielded first.
        /// </summary>
        private class LinkSet {
            public Primitive Root;
            public List<Primitive> Children = new List<Primitive>();

            public IEnumerable<uint> GetLocalIdSet()
            {
                yield return Root.LocalID;
                foreach (var link in Children)
                    yield return link.LocalID;
                yield break;
            }
        }

        public override void WriteJson(JsonWriter writer)
        {
            // Write base Asset fields
            base.WriteJson(writer);

            var serializer = new JsonSerializer();

            // Primitives is written after the base fields, under the key ReadJson expects.
            writer.WritePropertyName("Primitives");
            serializer.Serialize(writer, Primitives);
        }

        public override void ReadJson(JObject obj)
        {
            base.ReadJson(obj);

            var serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // ReadJson requires a "Primitives" key; null values inside it are ignored.
            var reader = obj["Primitives"].CreateReader();
            Primitives = (List<Prim>)serializer.Deserialize(reader, typeof(List<Prim>));
        }

        public override object Clone()
        {
            // MemberwiseClone is shallow, so the prim list is rebuilt from cloned prims, while
            // other reference fields stay shared with the original.
            var result = (ObjectAsset)MemberwiseClone();
            result.Primitives = new List<Prim>();
            foreach(var p in Primitives)
                result.Primitives.Add((Prim)p.Clone());
            return result;
        }
    }
}
