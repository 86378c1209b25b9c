/*
 * Holds a texture asset's id and, once Realize runs, the loaded asset with its bytes copied in
 * from the byte-stream store. Setting a non-null Asset keeps Reference in step with its AssetId.
 * The Guid constructor leaves Asset null until Realize.
 */
using System;
using MyInventory.Model.Assets;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;
using System.Drawing;
using Divan;
using MyInventory.Repositories;
using MyInventory.Sources.Grid.Repositories;
using log4net;

namespace MyInventory.Model
{
	[JsonConverter(typeof(TextureReferenceConverter))]
	public class TextureReference : ICloneable
	{
		private TextureAsset mAsset;

		public TextureReference (TextureAsset asset)
		{
			Asset = asset;
			Reference = asset.AssetId;
		}

		public TextureReference (Guid reference)
		{
			Reference = reference;
		}

		public Guid Reference { get; set; }

		public TextureAsset Asset {
			get {
				return mAsset;
			}
			set {
				mAsset = value;
				if (value != null) 
					Reference = value.AssetId;
			}
		}
		
		public void Realize (ICouchDatabase couchDb)
		{
            // Realize replaces any current asset. If the lookup returns null, Asset becomes null
            // and Reference is kept, because the setter only copies ids from non-null values.
            Asset = (TextureAsset) Context.Assets.GetByAssetId(couchDb, Reference);
			if(Asset != null && !String.IsNullOrEmpty(Asset.ByteStreamId))
			{			
                var b = Context.ByteStreams.GetById(couchDb, Asset.ByteStreamId);
				if(b != null) 
				{
					Asset.Data = b.Data;
                    Asset.Size = b.Data.Length;
				}
				Asset.Realize(couchDb);
			}
		}
		
		public object Clone ()
		{
			// MemberwiseClone copies Reference and the asset field, then a non-null asset is
			// swapped for the result of its own Clone.
			var retVal = (TextureReference)(MemberwiseClone ());
			if(Asset != null)
				retVal.Asset = (TextureAsset) Asset.Clone();
			return retVal;
		}
	}
}
