/*
 * Represents a landmark asset. It keeps the inherited download. Upload sends the asset over UDP
 * into the task's destination, adds the new item there and returns it in a one-element list.
 */
using System;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;
using MyInventory.Sources.Grid;
using OpenMetaverse;
using System.Collections.Generic;
using MyInventory;

namespace MyInventory.Model.Assets
{
	[JsonConverter(typeof(AssetConverter))]
	public class LandmarkAsset : Asset
	{
		protected LandmarkAsset()
		{
			AssetType = OpenMetaverse.AssetType.Landmark;
			CurrentIcon = Element.GetIcon(Element.StockIcons.Landmark);
		}
		
		public LandmarkAsset(Guid id)
			: this()
		{
			AssetId = id;
		}
		
		public override string DocType
		{
			get
			{
				return "Asset.Landmark";
			}
		}
		
		public override IEnumerable<Item> Upload(GridClient client, ItemAssetUploadTask task, string name)
		{
			// The asset itself is what gets uploaded, together with the source item's details.
			var item = Utilities.UploadAssetViaUdp(client, task.Destination, task.Item, this);
			task.Destination.AddChild(item);
			
			return new List<Item> { item };
		}
	}
}
