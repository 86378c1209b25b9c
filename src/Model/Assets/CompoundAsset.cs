/*
 * Base for assets that hold references to other assets. Subclasses record children through
 * AddSubAsset, Realize passes the database to each reference, and the JSON methods write and read
 * the list as a SubAssets property after the base fields.
 */
using System.Collections.Generic;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Divan;

namespace MyInventory.Model.Assets
{
	[JsonConverter(typeof(AssetConverter))]
	public abstract class CompoundAsset : Asset
	{
		public CompoundAsset()
			: base()
		{
			SubAssets = new List<AssetReference>();
		}
		
		public virtual List<AssetReference> SubAssets
		{
			get;
			set;
		}
		
		/// <summary>
		/// Keeps one reference per asset id. A matching entry has its Asset replaced in place;
		/// otherwise a new reference is appended. Adding id A twice leaves one entry.
		/// </summary>
		protected void AddSubAsset(Asset sub)
		{
			bool found = false;

			for (int i = 0; i < SubAssets.Count; i++)
			{
				if (SubAssets[i].Reference == sub.AssetId)
				{
					//	Update, leaving original order
					SubAssets[i].Asset = sub;
					found = true;
					break;
				}
			}
			
			if (!found)
			{
				SubAssets.Add(new AssetReference(sub));
			}
		}
		
		public override void Realize(ICouchDatabase couchDb)
		{
			foreach (var subAsset in SubAssets)
			{
				subAsset.Realize(couchDb);
			}
		}
		
		public override void WriteJson(JsonWriter writer)
		{
			base.WriteJson(writer);
			
			var serializer = new JsonSerializer();
			writer.WritePropertyName("SubAssets");
			serializer.Serialize(writer, SubAssets);
		}
		
		public override void ReadJson(JObject obj)
		{
			base.ReadJson(obj);
			
			var serializer = new JsonSerializer();
			
			// The object must contain SubAssets; if it is missing, obj["SubAssets"] is null and
			// CreateReader throws.
			using (var stream = obj["SubAssets"].CreateReader())
			{
				SubAssets = (List<AssetReference>)serializer.Deserialize(stream, typeof(List<AssetReference>));
			}
		}
	}
}
