/*
 * Stores a mesh reference in JSON as the bare id held in its Reference, and turns such a string
 * back into a MeshReference.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyInventory.Model.Assets;

namespace MyInventory.Model.Serializing
{
    class MeshReferenceConverter : JsonConverter
    {

        public MeshReferenceConverter() : base()
        {
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            MeshReference reference = (MeshReference)value;

            // Written as a scalar with no object wrapper, matching ReadJson, which takes
            // reader.Value as a string.
            writer.WriteValue(reference.Reference);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string value = (string)reader.Value;
            Guid id;

            // Only hyphenated "D"-form ids are accepted. Null, empty or other forms read as null
            // rather than throwing.
            if (!String.IsNullOrEmpty(value) && Guid.TryParseExact(value, "D", out id))
            {
                return new MeshReference(id);
            }
            else return null;
        }

        public override bool CanConvert(Type objectType)
        {
            if (objectType == typeof(MeshReference))
                return true;
            else
                return false;
        }
    }
}
