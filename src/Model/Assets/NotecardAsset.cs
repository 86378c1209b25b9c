/*
 * Represents a notecard that can embed inventory items. Download runs only when the combined
 * permissions allow copying. It decodes the notecard, puts each embedded item into TaskFolder and
 * queues that folder. Upload creates an empty notecard item, then uploads the bytes into it from
 * the creation callback. TaskFolder is written to and read from JSON, and Realize points each
 * item's Parent at it.
 */
using System;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Assets;
using System.Threading;
using MyInventory;
using MyInventory.Sources.Grid;
using Divan;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MyInventory.Model.Assets
{
	[JsonConverter(typeof(AssetConverter))]
	public class NotecardAsset : Asset
	{
		protected NotecardAsset()
		{
			// Every notecard starts with an empty notecard folder, so Realize and Download can use
			// TaskFolder directly. ReadJson replaces it only when the JSON has one.
			TaskFolder = new Folder(Folder.FolderType.Notecard);
			AssetType = OpenMetaverse.AssetType.Notecard;
			CurrentIcon = Element.GetIcon(Element.StockIcons.Notecard);
		}
		
		public NotecardAsset(Guid id)
			: this()
		{
			AssetId = id;
		}
		
		public override string DocType
		{
			get
			{
				return "Asset.Notecard";
			}
		}
		
		public virtual Folder TaskFolder
		{
			get;
			set;
		}
		
		public override void Realize(ICouchDatabase couchDb)
		{
			base.Realize(couchDb);

			foreach (var item in TaskFolder.Items)
			{
				// Parent is set before RealizeAssets so loaded items refer back to this folder.
				item.Parent = TaskFolder;
				item.RealizeAssets(couchDb);
			}
		}
		
		public override Item Download(GridClient client, ItemAssetDownloadTask task, PermissionMask inheritedPermissions)
		{
			// Inherited permissions are combined with the item's owner mask. Without Copy in the
			// result, the download is skipped and only logged.
			var permissions = Utilities.CombinedPermissions(inheritedPermissions, task.Item.Permissions.OwnerMask);

			if (permissions.HasFlag(PermissionMask.Copy))
			{
				// Uses the item's own asset id and type, not this asset's fields; the result then
				// overwrites AssetId.
				var update = Utilities.DownloadAssetFromInventory(client, task.Item.Parent.TaskId, task.Item.Id, task.Item.AssetId, task.Item.AssetType);
				
				if (update != null)
				{
					AssetId = update.AssetId;
					Data = update.Data;
					Size = update.Size;
					
					var notecard = new AssetNotecard(AssetId.ToUUID(), Data);
					notecard.Decode();
					
					foreach (var embeddedItem in notecard.EmbeddedItems)
					{
						TaskFolder.AddChild(new Item(TaskFolder, embeddedItem));
					}
					
					task.AddTaskFolderToQueue(c => TaskFolder, null);
					task.CompleteDownload(inheritedPermissions);
				}
				else
				{
					Element.Logger.DebugFormat("Failed to download asset for '{0}'", task.Item.Name);
				}
			}
			else
			{
				Element.Logger.DebugFormat("Permissions on '{0}' prevents a download of the notecard", task.Item.Name);
			}

			return null;
		}
		
		public override IEnumerable<Item> Upload(GridClient client, ItemAssetUploadTask task, string name)
		{
			Item newItem = null;
			var uploadCompleted = new AutoResetEvent(false);
			
			InventoryManager.InventoryUploadedAssetCallback uploadCallback = (success, status, itemID, assetID) =>
			{
				if (success)
				{
					newItem = new Item(task.Destination, client.Inventory.Store[itemID] as InventoryItem);
				}
				
				uploadCompleted.Set();
			};
			
			// The notecard bytes are uploaded into the item only after its creation succeeds; a
			// failed creation sets the event, so the wait ends.
			InventoryManager.ItemCreatedCallback itemCreationCallback = (success, item) =>
			{
				if (success)
				{
					client.Inventory.RequestUploadNotecardAsset(Data, item.UUID, uploadCallback);
				}
				else
				{
					uploadCompleted.Set();
				}
			};

			client.Inventory.RequestCreateItem(task.Destination.Id.ToUUID(), AssignNameToAsset(name, task.Item), task.Item.Description, AssetType, UUID.Zero, task.Item.InventoryType, PermissionMask.All, itemCreationCallback);
			
			// Ten seconds covers both steps together; on timeout or failure the list holds a null
			// item.
			if (!uploadCompleted.WaitOne(10000, false))
			{
				Element.Logger.DebugFormat("Timeout uploading notecard '{0}'", task.Item.Name);
			}
			
			return new List<Item> { newItem };
		}
		
		public override void WriteJson(JsonWriter writer)
		{
			base.WriteJson(writer);
			
			writer.WritePropertyName("TaskFolder");
			var serializer = new JsonSerializer();
			serializer.Serialize(writer, TaskFolder);
		}
		
		public override void ReadJson(JObject obj)
		{
			base.ReadJson(obj);
			
			if (obj["TaskFolder"] != null)
			{
				// Null JSON values are ignored rather than assigned to the folder's members.
				var serializer = new JsonSerializer
				{
					NullValueHandling = NullValueHandling.Ignore
				};
				
				using (var stream = obj["TaskFolder"].CreateReader())
				{
					TaskFolder = (Folder)serializer.Deserialize(stream, typeof(Folder));
				}
			}
		}
	}
}
