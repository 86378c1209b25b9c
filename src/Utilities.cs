using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using log4net;
using OpenMetaverse;
using MyInventory.Model;
using MyInventory.Model.Assets;
using MyInventory.Sources.Grid;
using MyInventory.Sources.Iar;

namespace MyInventory
{
    /// <summary>
    /// Grid helpers over GridClient: downloading assets and task inventories, creating folders and items,
    /// rezzing and taking objects.
    /// </summary>
    public static class Utilities
    {
        private static readonly ILog Logger = LogManager.GetLogger("MyInventory.Grid");

        /// <summary>
        /// The url with "http://" in front unless it names its protocol
        /// </summary>
        public static string EnsureHttpProtocol(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            url = url.Trim();
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;
            return "http://" + url;
        }

        /// <summary>
        /// What the owner may do with something inside a container: no more than the container allows
        /// </summary>
        public static PermissionMask CombinedPermissions(PermissionMask inherited, PermissionMask own)
        {
            // A right survives only if both masks grant it, e.g. Copy|Transfer with Copy|Modify
            // gives Copy.
            return inherited & own;
        }

        #region Downloading

        /// <summary>
        /// The id of the asset to download: the one given, else the asset of the item in the agent's
        /// inventory or, with a task id, in that prim of the region
        /// </summary>
        private static UUID AssetToDownload(GridClient client, Guid taskId, Guid itemId, Guid assetId)
        {
            // A given asset id wins; the item is looked up only when it is empty.
            if (assetId != Guid.Empty)
                return assetId.ToUUID();

            InventoryItem item = null;
            if (taskId != Guid.Empty)
            {
                var prims = client.Network.CurrentSim.ObjectsPrimitives;
                Primitive prim;
                // The region's prim dictionary is locked only while it is searched; the slow task
                // inventory request runs after the lock is released.
                lock (prims)
                    prim = prims.Values.FirstOrDefault(p => p.ID.Guid == taskId);
                // A prim not seen in the region, or one whose contents cannot be read, leaves item
                // null and so yields UUID.Zero.
                var contents = prim != null ? client.Inventory.GetTaskInventory(prim.ID, prim.LocalID) : null;
                if (contents != null)
                    item = contents.OfType<InventoryItem>().FirstOrDefault(i => i.UUID.Guid == itemId);
            }
            else
                item = client.Inventory.FetchItem(itemId.ToUUID(), client.Self.AgentID, MainClass.LongTimeout);

            // UUID.Zero means there is nothing to download.
            return item != null ? item.AssetUUID : UUID.Zero;
        }

        private static byte[] DownloadAsset(GridClient client, Guid taskId, Guid itemId, Guid assetId, AssetType assetType, out UUID downloadedId)
        {
            // The out value is set before the try so it is assigned on every path, the
            // WebException one included.
            downloadedId = UUID.Zero;
            try
            {
                downloadedId = AssetToDownload(client, taskId, itemId, assetId);
                if (downloadedId == UUID.Zero)
                {
                    Logger.WarnFormat("The grid knows no {0} asset for the item {1}", assetType, itemId);
                    return null;
                }
                byte[] data = client.Assets.RequestAsset(downloadedId);
                if (data == null)
                    Logger.WarnFormat("The grid has no {0} asset {1}", assetType, downloadedId);
                return data;
            }
            catch (WebException e)
            {
                Logger.WarnFormat("Download of the {0} asset {1} failed: {2}", assetType, assetId, e.Message);
                return null;
            }
        }

        public static byte[] DownloadAsset(GridClient client, Guid taskId, Guid itemId, Guid assetId, AssetType assetType)
        {
            UUID downloadedId;
            return DownloadAsset(client, taskId, itemId, assetId, assetType, out downloadedId);
        }

        public static byte[] DownloadTexture(GridClient client, Guid assetId)
        {
            return DownloadAsset(client, Guid.Empty, Guid.Empty, assetId, AssetType.Texture);
        }

        /// <summary>
        /// Downloads the asset of an item of the agent's inventory (taskId empty) or of a prim's inventory
        /// </summary>
        public static Asset DownloadAssetFromInventory(GridClient client, Guid taskId, Guid itemId, Guid assetId, AssetType assetType)
        {
            UUID downloadedId;
            byte[] data = DownloadAsset(client, taskId, itemId, assetId, assetType, out downloadedId);
            if (data == null)
                return null;

            // The asset is keyed by the id actually downloaded, which may have been resolved from
            // the item. When Factory gives null, null is returned even though data arrived.
            Asset asset = Asset.Factory(assetType, downloadedId.Guid);
            if (asset != null)
            {
                asset.Data = data;
                asset.Size = data.Length;
            }
            return asset;
        }

        /// <summary>
        /// The inventory of a prim in the region, as a task folder
        /// </summary>
        public static Folder DownloadTaskInventory(GridClient client, Primitive prim)
        {
            // A prim whose properties have not arrived gets empty ones, so OwnerMask and FolderID
            // can still be read.
            var properties = prim.Properties ?? new Primitive.ObjectProperties();
            var folder = new Folder(prim.ID.Guid, properties.Permissions.OwnerMask);
            folder.OwnerLocalId = prim.LocalID;
            // With no folder id from the region, the folder keeps the prim's id and its default
            // version.
            if (properties.FolderID != UUID.Zero)
            {
                folder.Id = properties.FolderID.Guid;
                folder.Version = properties.InventorySerial;
            }

            var contents = client.Inventory.GetTaskInventory(prim.ID, prim.LocalID);
            // The caller always gets a folder, empty when the contents could not be read.
            if (contents == null)
            {
                Logger.WarnFormat("The region has no prim {0} to read the contents of", prim.ID);
                return folder;
            }
            foreach (InventoryItem content in contents.OfType<InventoryItem>())
            {
                var item = new Item(folder, content);
                if (item.AssetLink == null)
                    item.AssetId = Guid.Empty;
                folder.AddChild(item);
            }
            return folder;
        }

        #endregion

        #region The agent's inventory

        /// <summary>
        /// Creates a folder in the agent's inventory on the grid
        /// </summary>
        public static Folder CreateFolder(GridClient client, Guid parentId, string name)
        {
            UUID folderId = client.Inventory.CreateFolder(parentId.ToUUID(), name);
            // UUID.Zero means the grid refused; that throws instead of returning null. The new
            // folder is then read from the local Store.
            if (folderId == UUID.Zero)
                throw new GridConnectionException(string.Format("The grid did not create the folder '{0}'", name));
            return new Folder((InventoryFolder)client.Inventory.Store[folderId]);
        }

        /// <summary>
        /// Deletes an item of the agent's inventory for good (not into the trash)
        /// </summary>
        public static void HardDeleteItem(GridClient client, Guid itemId)
        {
            client.Inventory.RemoveItem(itemId.ToUUID());
        }

        /// <summary>
        /// Stores the asset on the grid and makes an item of it in the destination folder, as a viewer's
        /// HTTP upload does
        /// </summary>
        public static Item UploadAssetViaHttp(GridClient client, Asset asset, InventoryType inventoryType, Folder destination, string name, string description)
        {
            Item result = null;
            // Base, next owner and owner get all rights; everyone and group get none.
            var permissions = new Permissions((uint)PermissionMask.All, 0, 0, (uint)PermissionMask.All, (uint)PermissionMask.All);
            var done = new AutoResetEvent(false);
            client.Inventory.RequestCreateItemFromAsset(asset.Data, name, description, asset.AssetType, inventoryType, destination.Id.ToUUID(), permissions,
                (success, status, itemId, assetId) =>
                {
                    if (success)
                        result = new Item(destination, (InventoryItem)client.Inventory.Store[itemId]);
                    else
                        Logger.WarnFormat("Upload of '{0}' failed: {1}", name, status);
                    done.Set();
                });
            // After a timeout null is returned, and a late callback no longer changes what the
            // caller got.
            if (!done.WaitOne(MainClass.LongTimeout))
                Logger.WarnFormat("Timeout uploading '{0}'", name);
            return result;
        }

        /// <summary>
        /// Uploads the asset, then makes an item of the upload in the destination folder with the name,
        /// description and next owner permissions of the given item, as a viewer's UDP upload does
        /// </summary>
        public static Item UploadAssetViaUdp(GridClient client, Folder destination, Item item, Asset asset)
        {
            UUID assetId;
            // The transaction id ties this upload to the item created below, so the upload must be
            // requested first.
            UUID transactionId = client.Assets.RequestUpload(out assetId, asset.AssetType, asset.Data, false);

            Item result = null;
            var done = new AutoResetEvent(false);
            client.Inventory.RequestCreateItem(destination.Id.ToUUID(), item.Name, item.Description, asset.AssetType, transactionId,
                item.InventoryType, item.Permissions.NextOwnerMask, (success, created) =>
                {
                    if (success)
                        result = new Item(destination, created);
                    else
                        Logger.WarnFormat("The grid did not create the item '{0}'", item.Name);
                    done.Set();
                });
            if (!done.WaitOne(MainClass.LongTimeout))
                Logger.WarnFormat("Timeout uploading '{0}'", item.Name);
            return result;
        }

        #endregion

        #region The region

        /// <summary>
        /// Rezzes an object item of the agent's inventory above the agent: its prims, built from the object
        /// asset (SceneObjectGroup XML), with their contents. Returns the root prim, null when it failed.
        /// </summary>
        public static Primitive RezObject(GridClient client, Item item)
        {
            byte[] data = DownloadAsset(client, Guid.Empty, item.Id, item.AssetId, AssetType.Object);
            if (data == null)
                return null;

            List<Prim> parts;
            try
            {
                using (var stream = new MemoryStream(data))
                    parts = IarSource.BuildPrimitivesFromXml(stream);
            }
            catch (XmlException e)
            {
                Logger.WarnFormat("The object asset of '{0}' could not be read: {1}", item.Name, e.Message);
                return null;
            }
            // An asset with no parts rezzes nothing.
            if (parts.Count == 0)
                return null;

            Primitive root = null;
            foreach (Prim part in parts)
            {
                var prim = new Primitive(part.OmvPrimitive);
                if (root == null)
                    prim.Position = client.Self.SimPosition + new Vector3(0f, 0f, 3f);
                // The first part is rezzed with parent 0; every later part is linked under the
                // root's LocalID.
                var rezzed = client.Objects.RezPrim(client.Network.CurrentSim, prim, root == null ? 0 : root.LocalID,
                    part.TaskFolder.Items.Select(i => i.ToOmvItem()));
                if (root == null)
                    root = rezzed;
            }

            // a rezzed object that cannot be copied leaves the inventory
            if (root != null && !item.Permissions.OwnerMask.HasFlag(PermissionMask.Copy))
                client.Inventory.RemoveItem(item.Id.ToUUID());
            return root;
        }

        /// <summary>
        /// The prims linked to the root prim, without the root
        /// </summary>
        public static IEnumerable<Primitive> CollateLinkedPrims(GridClient client, Primitive root)
        {
            var prims = client.Network.CurrentSim.ObjectsPrimitives;
            lock (prims)
                return prims.Values.Where(p => p.ParentID == root.LocalID && root.LocalID != 0).OrderBy(p => p.LocalID).ToList();
        }

        /// <summary>
        /// Fills in the prim's properties (name, owner, permissions ...) from the region
        /// </summary>
        public static void RequestObjectProperties(GridClient client, Primitive prim)
        {
            var prims = client.Network.CurrentSim.ObjectsPrimitives;
            Primitive inRegion;
            lock (prims)
                prims.TryGetValue(prim.LocalID, out inRegion);
            // The id check keeps properties from being taken from a different prim that now holds
            // the same LocalID.
            if (inRegion != null && inRegion.ID == prim.ID)
                prim.Properties = inRegion.Properties;
        }

        /// <summary>
        /// Takes the object (the prim and the prims linked to it) out of the region into a new object asset and
        /// item in the destination folder, or in the trash; the new item's id, Guid.Empty when it failed
        /// </summary>
        public static Guid DeRezObject(GridClient client, Primitive prim, DeRezDestination destination, Guid destinationFolderId, string platform)
        {
            var sim = client.Network.CurrentSim;
            Primitive root;
            lock (sim.ObjectsPrimitives)
                sim.ObjectsPrimitives.TryGetValue(prim.LocalID, out root);
            if (root == null)
            {
                Logger.WarnFormat("The region has no prim {0} to take", prim.LocalID);
                return Guid.Empty;
            }
            // The root comes first: it is written as RootPart with link number 0, and the others
            // as OtherParts numbered 1, 2 and so on.
            var parts = new List<Primitive> { root };
            parts.AddRange(CollateLinkedPrims(client, root));
            // a prim whose properties the region has not sent yet is taken with empty ones
            foreach (var part in parts.Where(p => p.Properties == null))
                part.Properties = new Primitive.ObjectProperties();
            Logger.DebugFormat("Taking '{0}' ({1} prims) from the {2} region into {3}", root.Properties.Name, parts.Count, platform, destination);

            byte[] data;
            // The asset is UTF-8 without a byte order mark or declaration, so its bytes start
            // directly with "<SceneObjectGroup>".
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true };
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("SceneObjectGroup");
                    writer.WriteStartElement("RootPart");
                    new Prim(root, DownloadTaskInventory(client, root), 0).WriteXml(writer);
                    writer.WriteEndElement();
                    writer.WriteStartElement("OtherParts");
                    for (int i = 1; i < parts.Count; i++)
                    {
                        writer.WriteStartElement("Part");
                        new Prim(parts[i], DownloadTaskInventory(client, parts[i]), i).WriteXml(writer);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                // The array is read only after the writer is disposed, so all of its output has
                // been flushed.
                data = stream.ToArray();
            }

            UUID folderId;
            if (destination == DeRezDestination.TrashFolder)
                folderId = client.Inventory.FindFolderForType(AssetType.TrashFolder);
            else
                folderId = destinationFolderId != Guid.Empty ? destinationFolderId.ToUUID() : client.Inventory.Store.RootFolder.UUID;

            UUID newItemId = UUID.Zero;
            var done = new AutoResetEvent(false);
            client.Inventory.RequestCreateItemFromAsset(data, root.Properties.Name, root.Properties.Description, AssetType.Object,
                InventoryType.Object, folderId, root.Properties.Permissions, (success, status, itemId, assetId) =>
                {
                    if (success)
                        newItemId = itemId;
                    else
                        Logger.WarnFormat("Taking '{0}' failed: {1}", root.Properties.Name, status);
                    done.Set();
                });
            if (!done.WaitOne(MainClass.LongTimeout))
                Logger.WarnFormat("Timeout taking '{0}'", root.Properties.Name);
            // The prims are removed only once the item exists; after a failure or timeout the
            // object stays in the region.
            if (newItemId == UUID.Zero)
                return Guid.Empty;

            client.Objects.RemovePrims(sim, parts.Select(p => p.LocalID));
            return newItemId.Guid;
        }

        /// <summary>
        /// Moves (or, when it can be copied, copies) an item out of a prim into a folder of the agent's
        /// inventory; the id of the agent's item, Guid.Empty when it failed
        /// </summary>
        public static Guid MoveItemFromTaskInventoryToAgentFolder(GridClient client, uint objectLocalId, Guid itemId, Guid folderId)
        {
            UUID newItemId = client.Inventory.MoveTaskInventory(objectLocalId, itemId.ToUUID(), folderId.ToUUID(), client.Network.CurrentSim);
            if (newItemId == UUID.Zero)
                Logger.WarnFormat("The item {0} could not be taken from the prim {1}", itemId, objectLocalId);
            // A failed move gives UUID.Zero, which is returned as Guid.Empty.
            return newItemId.Guid;
        }

        #endregion
    }
}
