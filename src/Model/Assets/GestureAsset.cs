/*
 * Handles gesture assets that point to animations and sounds. Download fetches and decodes the
 * gesture, then queues started animations and all sounds as sub-assets. Upload first uploads those
 * sub-assets and maps their old ids to the new ones. It then rewrites the steps with the new ids
 * and uploads the re-encoded copy. The static mShouldUseUDP is shared by every instance: after one
 * capability failure, all later gesture uploads go straight over UDP.
 */
using System;
using System.Collections.Generic;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Assets;
using System.Linq;
using MyInventory;
using System.Threading;
using MyInventory.Sources.Grid;

namespace MyInventory.Model.Assets
{
	[JsonConverter(typeof(AssetConverter))]
	public class GestureAsset : CompoundAsset
	{
		/// <summary>
		/// Starts false and is only ever set to true here, so the switch to UDP is never undone.
		/// </summary>
		private static bool mShouldUseUDP;
		
		protected GestureAsset()
			: base()
		{
			AssetType = OpenMetaverse.AssetType.Gesture;
			CurrentIcon = Element.GetIcon(Element.StockIcons.Gesture);
		}
		
		public GestureAsset(Guid id)
			: this()
		{
			AssetId = id;
		}
		
		public override string DocType
		{
			get
			{
				return "Asset.Gesture";
			}
		}
		
		public override Item Download(GridClient client, ItemAssetDownloadTask task, PermissionMask inheritedPermissions)
		{
			// AssetId, Data and Size all come from the fetch result, so AssetId becomes whatever
			// id the fetch reports.
			var update = Utilities.DownloadAssetFromInventory(client, task.Item.Parent.TaskId, task.Item.Id, AssetId, AssetType);
			
			if (update != null)
			{
				AssetId = update.AssetId;
				Data = update.Data;
				Size = update.Size;
				
				var gesture = new AssetGesture(AssetId.ToUUID(), Data);
				gesture.Decode();
				
				foreach (var sequenceItem in gesture.Sequence)
				{
					var sequenceType = sequenceItem.GestureStepType;
					
					switch (sequenceType)
					{
					case GestureStepType.Animation:
						var step = (GestureStepAnimation)sequenceItem;
						
						if (step.AnimationStart)
						{
							var animationAsset = Factory(OpenMetaverse.AssetType.Animation, step.ID.Guid);
							
							if (animationAsset != null)
							{
								animationAsset.Name = step.Name;
								task.AddAssetToQueue(animationAsset, sa => AddSubAsset(sa));
							}
						}
						
						break;
						
					case GestureStepType.Sound:
						var soundStep = (GestureStepSound)sequenceItem;
						var soundAsset = Factory(OpenMetaverse.AssetType.Sound, soundStep.ID.Guid);
						
						if (soundAsset != null)
						{
							soundAsset.Name = soundStep.Name;
							task.AddAssetToQueue(soundAsset, sa => AddSubAsset(sa));
						}
						break;
					}
				}
				
				task.CompleteDownload(inheritedPermissions);
			}
			else
			{
				Element.Logger.DebugFormat("Failed to download asset for '{0}'", task.Item.Name);
			}
			
			return null;
		}
		
		public override IEnumerable<Item> Upload(GridClient client, ItemAssetUploadTask task, string name)
		{
			// Outside a task folder, dependencies go into a new Dependencies subfolder pushed as
			// the destination. It is popped after the loop, so the gesture lands in the original
			// destination.
			if (!task.Destination.IsTaskFolder)
			{
				var folder = Utilities.CreateFolder(client, task.Destination.Id, "Dependencies");
				task.PushNewDestination(folder);
			}
			
			// Upload all dependent assets
			var mapping = new Dictionary<Guid, Guid>();
			
			foreach (var subAssetReference in SubAssets)
			{
				// References with an empty Guid are skipped. A null Upload result becomes an empty
				// list, so item is null and nothing is mapped.
				if (subAssetReference.Reference != Guid.Empty)
				{
					var subAssetName = AssignNameToAsset(subAssetReference.Asset.Name, task.Item);
					var item = (subAssetReference.Asset.Upload(client, task, subAssetName) ?? new List<Item>()).FirstOrDefault();
					
					if (item != null && !mapping.ContainsKey(subAssetReference.Asset.AssetId))
					{
						mapping.Add(subAssetReference.Asset.AssetId, item.AssetId);
					}
				}
			}
			
			if (!task.Destination.IsTaskFolder)
			{
				task.PopDestination();
			}
			
			var assetGesture = new AssetGesture(AssetId.ToUUID(), Data);
			assetGesture.Decode();
			
			foreach (var step in assetGesture.Sequence)
			{
				var stepType = step.GestureStepType;
				
				switch (stepType)
				{
				case GestureStepType.Animation:
					var animationStep = (GestureStepAnimation)step;
					if (mapping.ContainsKey(animationStep.ID.Guid))
						animationStep.ID = mapping[animationStep.ID.Guid].ToUUID();
					break;
				case GestureStepType.Sound:
					var soundStep = (GestureStepSound)step;
					if (mapping.ContainsKey(soundStep.ID.Guid))
						soundStep.ID = mapping[soundStep.ID.Guid].ToUUID();
					break;
				}
			}
			
			assetGesture.Encode();
			
			// The re-encoded bytes go on a clone, so this instance keeps its original Data.
			var assetToUpload = (GestureAsset)Clone();
			assetToUpload.Data = assetGesture.AssetData;
			
			var assignedName = AssignNameToAsset(name, task.Item);
			
			if (!mShouldUseUDP)
			{
				InventoryItem createdItem = null;
				try
				{
					Item newItem = null;
				
					var assetUploaded = new AutoResetEvent(false);
					
					// Two waits share one AutoResetEvent. First an empty item is created, then the
					// gesture bytes are uploaded into it. Each successful WaitOne resets the
					// event, so it can signal the second step.
					client.Inventory.RequestCreateItem(task.Destination.Id.ToUUID(), assignedName, task.Item.Description, AssetType, UUID.Zero, task.Item.InventoryType, task.Item.Permissions.NextOwnerMask, (created, item) =>
					{
						createdItem = item;
						assetUploaded.Set();
					});
					
					if (!assetUploaded.WaitOne(MainClass.LongTimeout, false) || createdItem == null)
					{
						Element.Logger.WarnFormat("Failed to upload gesture '{0}'", task.Item.Name);
						// newItem is still null here, so a failed creation yields a list holding
						// one null.
						return new List<Item> { newItem };
					}
					
					client.Inventory.RequestUploadGestureAsset(assetToUpload.Data, createdItem.UUID, (success, status, itemID, assetID) =>
					{
						if (success)
						{
							var inventoryItem = (InventoryItem)client.Inventory.Store[itemID];
							newItem = new Item(task.Destination, inventoryItem);
						}
						
						assetUploaded.Set();
					});
					
					if (!assetUploaded.WaitOne(MainClass.LongTimeout, false))
					{
						Element.Logger.WarnFormat("Failed to upload gesture '{0}'", task.Item.Name);
					}
					
					return new List<Item> { newItem };
				}
				catch (Exception ex)
				{
					// Only this exact message triggers the fallback. Any created empty item is
					// hard-deleted, the UDP flag is set, and the upload is retried over UDP. Other
					// exceptions propagate.
					if (ex.Message == "UpdateGestureAgentInventory capability is not currently available")
					{
						if (createdItem != null)
							Utilities.HardDeleteItem(client, createdItem.UUID.Guid);
						mShouldUseUDP = true;
						return UploadViaUdp(client, task, assetToUpload, assignedName);
					}
					else
					{
						throw;
					}
				}
			}
			else
			{
				return UploadViaUdp(client, task, assetToUpload, assignedName);
			}
		}
		
		private IEnumerable<Item> UploadViaUdp(GridClient client, ItemAssetUploadTask task, Asset assetToUpload, string name)
		{
			// The item is added to the destination only when the UDP upload returns one; the
			// returned list can still hold null.
			var item = Utilities.UploadAssetViaUdp(client, task.Destination, task.Item, assetToUpload);
			if (item != null)
				task.Destination.AddChild(item);
			
			return new List<Item> { item };
		}
	}
}
