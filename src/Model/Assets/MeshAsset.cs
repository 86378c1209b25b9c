/*
 * Represents a mesh asset. Download requests the mesh, blocks until the callback reports, and
 * stores bytes and size on success. Upload creates an inventory item from the bytes. It then waits
 * for the ItemReceived event whose id matches the new item before wrapping that item in the
 * destination.
 */
using System;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;
using OpenMetaverse.Assets;
using MyInventory.Sources.Grid;
using OpenMetaverse;
using System.Threading;
using MyInventory.Model;
using MyInventory;
using System.Collections.Generic;

namespace MyInventory.Model.Assets
{
	[JsonConverter(typeof(AssetConverter))]
	public class MeshAsset : Asset, ICloneable
	{
		protected MeshAsset()
		{
			AssetType = OpenMetaverse.AssetType.Mesh;
			CurrentIcon = Element.GetIcon(Element.StockIcons.Mesh);
		}
		
		public MeshAsset(Guid id)
			: this()
		{
			AssetId = id;
		}
		
		public override string DocType
		{
			get
			{
				return "Asset.Mesh";
			}
		}
		
		public override Item Download(GridClient client, ItemAssetDownloadTask task, PermissionMask inheritedPermissions)
		{
			// The callback sets the event on both branches, so the untimed WaitOne below returns
			// once the request answers.
			var meshDownloaded = new AutoResetEvent(false);
			
			client.Assets.RequestMesh(AssetId.ToUUID(), (success, assetMesh) =>
			{
				if (success)
				{
					Data = assetMesh.AssetData;
					Size = assetMesh.AssetData.Length;
					
					meshDownloaded.Set();
				}
				else
				{
					Element.Logger.WarnFormat("Failed to download mesh for: '{0}'", task.Item.Name);
					meshDownloaded.Set();
				}
			});
			
			meshDownloaded.WaitOne();
			
			// All mesh uploads appear to be treated as a single unit, so fake a result here and callers
			// above will treat us as though we downloaded an item.
			return null;
		}
		
		public override IEnumerable<Item> Upload(GridClient client, ItemAssetUploadTask task, string name)
		{
			Item newItem = null;
			// Set by the creation callback and read by the ItemReceived handler; until then it is
			// Guid.Empty, so ordinary received items do not match.
			var newItemId = Guid.Empty;
			
			var itemReceived = new AutoResetEvent(false);
			
			EventHandler<ItemReceivedEventArgs> itemReceivedHandler = (o, e) =>
			{
				if (e.Item.UUID.Guid == newItemId)
				{
					newItem = new Item(task.Destination, e.Item);
					itemReceived.Set();
				}
			};
			
			client.Inventory.ItemReceived += itemReceivedHandler;

			InventoryManager.ItemCreatedFromAssetCallback itemCreatedCallback = (success, status, itemID, assetID) =>
			{
				if (success)
				{
					newItemId = itemID.Guid;
				}
				else
				{
					// On failure the event is set at once, so the wait ends early with newItem
					// still null.
					itemReceived.Set();
				}
			};
				
			// When uploading a mesh, use the asset type for CreateItem
			// https://wiki.secondlife.com/wiki/ItemReceived
			client.Inventory.RequestCreateVariablePriceItemFromAsset(Data, name, Description, AssetType, InventoryType.Mesh, task.Destination.Id.ToUUID(), task.Item.Permissions, itemCreatedCallback);
			
			// Create from asset *sometimes* does not succeed (so far never a success for meshes)
			// https://wiki.secondlife.com/wiki/Inventory_API
			if (!itemReceived.WaitOne(MainClass.LongTimeout, false))
			{
				Element.Logger.Warn("Timeout waiting for upload of mesh");
			}
			
			// The handler is removed on every path, including timeout, so it does not outlive this
			// call.
			client.Inventory.ItemReceived -= itemReceivedHandler;
			
			if (newItem != null)
			{
				task.Destination.AddChild(newItem);
				return new List<Item> { newItem };
			}
			else
			{
				Element.Logger.WarnFormat("Failed to upload mesh for '{0}'", task.Item.Name);
				// On failure this returns null rather than a list holding null.
				return null;
			}
		}
		
		public override object Clone()
		{
			// Shallow copy: Data and other reference fields are shared with the clone.
			return MemberwiseClone();
		}
	}
}
