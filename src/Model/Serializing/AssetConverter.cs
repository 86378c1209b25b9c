/*
 * A Json.NET converter for assets. Writing wraps the asset's own WriteJson output in a JSON
 * object. Reading loads the object, picks the concrete asset class from its integer AssetType and
 * its _id through Asset.Factory, and then lets that instance read the remaining fields.
 */
using System;
using System.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyInventory.Model.Assets;
using OpenMetaverse;

namespace MyInventory.Model.Serializing
{
    public class AssetConverter : JsonConverter
    {
        public AssetConverter() : base()
        {
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Asset asset = (Asset)value; 

            writer.WriteStartObject();
            asset.WriteJson(writer);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Asset asset = null;

            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            else
            {
                JObject jObject = JObject.Load(reader);
                // Both AssetType and _id must be present, and _id must be text that new Guid
                // accepts, or it throws.
                asset = Asset.Factory((AssetType)jObject["AssetType"].Value<int>(), 
                    new Guid(jObject["_id"].Value<string>()));
                asset.ReadJson(jObject);
            }
            return asset;
        }

        /// <summary>
        /// Matches only the exact Asset type. The asset subclasses here get this converter through
        /// their JsonConverter attribute instead.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            if (objectType == typeof(Asset))
                return true;
            else
                return false;
        }
    }
}
