/*
 * A Json.NET converter for inventory nodes. Writing wraps the node's own WriteJson output in an
 * object. Reading loads the object, picks one of four node classes from its docType string, and
 * lets the new instance fill itself from the same object.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MyInventory.Model.Serializing
{
    public class InventoryNodeConverter : JsonConverter
    {
        public InventoryNodeConverter() : base()
        {
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            InventoryNode item = (InventoryNode)value;

            writer.WriteStartObject();
            item.WriteJson(writer, true);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            InventoryNode result = null;

            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            else
            {
                JObject jObject = JObject.Load(reader);
                // docType must be present; it decides which class is created.
                string docType = jObject["docType"].Value<string>();
                switch(docType)
                {
                    case "Folder": result = new Folder(); break;
                    case "FolderLink": result = new FolderLink(); break;
                    case "Item": result = new Item(); break;
                    case "ItemLink" : result = new ItemLink(); break;
                    // Any other docType throws, so a new node class needs its own case here before
                    // it can be read back.
                    default: throw new ApplicationException("Unknown inventorynode type");
                }

                // The instance is created empty and then reads its fields from the loaded object.
                result.ReadJson(jObject, true);
            }
            return result;
        }

        public override bool CanConvert(Type objectType)
        {
            if (objectType == typeof(InventoryNode))
                return true;
            else
                return false;
        }
    }    
}
