/*
 * Represents a clothing wearable. Download fetches the raw asset bytes, decodes them to fill in
 * wearable type, name, owner and description, queues every referenced texture as a sub-asset, and
 * then marks the task's download complete. GetOmvImplementation wraps the stored bytes in the
 * OpenMetaverse clothing type.
 */
using System;
using System.Linq;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;
using MyInventory.Sources.Grid;
using OpenMetaverse;
using MyInventory;
using OpenMetaverse.Assets;

namespace MyInventory.Model.Assets
{
	[JsonConverter(typeof(AssetConverter))]
	public class ClothingAsset : WearableAsset
	{
		protected ClothingAsset()
		{
			AssetType = OpenMetaverse.AssetType.Clothing;
			CurrentIcon = Element.GetIcon(Element.StockIcons.Wearable);
		}
		
		public ClothingAsset(Guid id)
			: this()
		{
			AssetId = id;
		}
		
		public override string DocType
		{
			get
			{
				return "Asset.Clothing";
			}
		}
		
		public override Item Download(GridClient client, ItemAssetDownloadTask task, PermissionMask inheritedPermissions)
		{
			// Data stays null when the fetch fails; then nothing is decoded and CompleteDownload
			// is not called.
			Data = Utilities.DownloadAsset(client, task.Item.Parent.TaskId, task.Item.Id, AssetId, AssetType);
			
			if (Data != null)
			{
				Size = Data.Length;
				
				var wearable = new AssetBodypart(AssetId.ToUUID(), Data);
				wearable.Decode();
				
				WearableType = wearable.WearableType;
				Name = wearable.Name;
				OwnerId = wearable.Owner.Guid;
				Description = wearable.Description;
				
				if (wearable.Textures.Count > 0)
				{
					foreach (var asset in wearable.Textures.Values.Select(x => Factory(OpenMetaverse.AssetType.Texture, x.Guid)).Where(x => x != null))
					{
						// Each texture goes to the task's queue with AddSubAsset as its callback,
						// which records it in SubAssets by asset id.
						task.AddAssetToQueue(asset, sa => AddSubAsset(sa));
					}
				}
				
				task.CompleteDownload(inheritedPermissions);
			}
			
			return null;
		}
		
		protected override AssetWearable GetOmvImplementation()
		{
			return new AssetClothing(AssetId.ToUUID(), Data);
		}
	}
}
