/*
 * Describes a calling-card asset: the protected constructor fixes the asset type and icon, and the
 * public one chains to it and then sets the asset id.
 */
using System;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;

namespace MyInventory.Model.Assets
{
	[JsonConverter(typeof(AssetConverter))]
	public class CallingCardAsset : CompoundAsset
	{
		protected CallingCardAsset()
			: base()
		{
			AssetType = OpenMetaverse.AssetType.CallingCard;
			CurrentIcon = Element.GetIcon(Element.StockIcons.CallingCard);
		}
		
		public CallingCardAsset(Guid id)
			: this()
		{
			AssetId = id;
		}
		
		#region implemented abstract members of Asset
		public override string DocType
		{
			get
			{
				// Document type tag for calling-card assets.
				return "Asset.Callingcard";
			}
		}
		#endregion
	}
}
