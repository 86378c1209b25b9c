/*
 * A texture asset that downloads its bytes by AssetId, and uploads itself over HTTP as a new
 * texture item in the task's destination folder. A successful upload attaches the item to that
 * folder.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using OpenMetaverse;

namespace MyInventory.Model.Assets
{
    [JsonConverter(typeof(Serializing.AssetConverter))]
    public class TextureAsset : Asset
    {
        protected TextureAsset()
            : base()
        {
            AssetType = AssetType.Texture;
            CurrentIcon = Element.GetIcon(Element.StockIcons.Texture);
        }

        public TextureAsset(Guid id)
            : this()
        {
            AssetId = id;
        }


        public override string DocType
        {
            get { return "Asset.Texture"; }
        }

        public override Item Download(GridClient client,
            MyInventory.Sources.Grid.ItemAssetDownloadTask task, PermissionMask inheritedPermissions)
        {
            // A null download leaves Data null and sets Size to 0. Download always returns null.
            Data = Utilities.DownloadTexture(client, AssetId);
            if (Data != null) Size = Data.Length; else Size = 0;
            return null;
        }

        public override IEnumerable<MyInventory.Model.Item> Upload(GridClient client,
            ItemAssetUploadTask task, string name)
        {
            string assetName = AssignNameToAsset(name, task.Item);
            // The item's description is reused only when the item has the same asset type as this
            // texture. A texture uploaded on behalf of a wearable gets an empty description.
            string assetDesc = task.Item.AssetType != AssetType ? String.Empty : task.Item.Description;

            Item newItem = Utilities.UploadAssetViaHttp(client, this, InventoryType.Texture, 
                task.Destination, assetName, assetDesc);
            
            // Returns null, not an empty list, when the upload produced no item.
            if (newItem != null)
            {
                task.Destination.AddChild(newItem);                
                return new List<Item> { newItem };
            }
            else return null;
        }
    }
}
