/*
 * A script asset that fetches script source from the grid when permissions allow, and otherwise
 * substitutes a minimal default script. Download fills this instance in place and makes sure it
 * ends with an AssetId, generating a local one if needed. Upload is two chained asynchronous
 * steps: create an inventory item, then send the script bytes into it. The calling thread blocks
 * on an event until either step signals or ten seconds pass.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using OpenMetaverse;
using System.Collections.Generic;

namespace MyInventory.Model.Assets
{
    [JsonConverter(typeof(Serializing.AssetConverter))]
    public class ScriptAsset : Asset
    {
        protected ScriptAsset()
            : base()
        {
            AssetType = AssetType.LSLText;
            CurrentIcon = Element.GetIcon(Element.StockIcons.LSL);
        }

        public ScriptAsset(Guid id)
            : this()
        {
            AssetId = id;
        }


        public override string DocType
        {
            get { return "Asset.Script"; }
        }

        public override MyInventory.Model.Item Download(GridClient client,
                                                        MyInventory.Sources.Grid.ItemAssetDownloadTask task,
                                                        PermissionMask inheritedPermissions)
        {
            // Combines the inherited mask with the item's owner mask. The real source is only
            // fetched when Modify survives the combination.
            PermissionMask combinedPermissions = Utilities.CombinedPermissions(inheritedPermissions,
                task.Item.Permissions.OwnerMask);
            if (combinedPermissions.HasFlag(PermissionMask.Modify))
            {
                Asset result = Utilities.DownloadAssetFromInventory(client,
                    task.Item.Parent.TaskId, task.Item.Id, task.Item.AssetId,
                    AssetType.LSLText);

                if (result != null)
                {
                    // Copies the downloaded id, bytes and size onto this instance rather than
                    // returning the downloaded object.
                    AssetId = result.AssetId;
                    Data = result.Data;
                    Size = result.Size;
                }
                else
                    Element.Logger.DebugFormat("Failed to download asset for '{0}'", task.Item.Name);
            }
            else
            {
                Element.Logger.DebugFormat("Permissions on '{0}' prevents a download, a dummy script is supllied", task.Item.Name);
                // Keeps any existing id and only generates one when none is known. IsAssetIdLocal
                // marks the id as generated here.
                if (AssetId == Guid.Empty)
                {
                    AssetId = Guid.NewGuid();
                    IsAssetIdLocal = true;
                }
                Data = System.Text.Encoding.UTF8.GetBytes("state default { }");
                Size = Data.Length;
            }

            // Also covers a failed download when no id was known beforehand.
            if (AssetId == Guid.Empty)
            {
                AssetId = Guid.NewGuid();
                IsAssetIdLocal = true;
            }

            // Callers get results through this instance's fields; the return value is always null.
            return null;
        }

        public override IEnumerable<MyInventory.Model.Item> Upload(GridClient client,
            ItemAssetUploadTask task, string name)
        {
            Item newItem = null;

            // Signalled by whichever callback ends the chain, on success or on failure.
            AutoResetEvent uploadCompleted = new AutoResetEvent(false);
            InventoryManager.ScriptUpdatedCallback scriptUpdate = delegate(bool uploadSuccess, string uploadStatus,
                bool compileSuccess, List<string> compileMessages, UUID itemid, UUID assetid)
                {
                    if (uploadSuccess)
                        newItem = new Item(task.Destination, client.Inventory.Store[itemid] as InventoryItem);
                    uploadCompleted.Set();
                };

            InventoryManager.ItemCreatedCallback itemCreated = delegate(bool success, InventoryItem item)
                {
                    if (success)
                    {
                        // Second step: sends Data into the item just created. scriptUpdate then
                        // signals the event.
                        client.Inventory.RequestUpdateScriptAgentInventory(Data, item.UUID, true, scriptUpdate);
                    }
                    else
                        uploadCompleted.Set();
                };
            client.Inventory.RequestCreateItem(task.Destination.Id.ToUUID(), task.Item.Name, task.Item.Description,
                                               AssetType.LSLText, UUID.Zero, InventoryType.LSL, PermissionMask.All,
                                               itemCreated);
            
            // Waits at most ten seconds. The returned list always has exactly one element, which
            // stays null if the upload failed or timed out.
            if (!uploadCompleted.WaitOne(10000, false))
                Element.Logger.DebugFormat("Timeout uploading script '{0}'", task.Item.Name);      
          
            return new List<Item>() {  newItem };
        }
    }
}
