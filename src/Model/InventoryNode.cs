/*
 * Base node of the inventory tree. It holds the ids of the owning inventory and of the parent
 * folder, tracks their changes through IsDirty, and keeps an in-memory Parent reference. Its JSON
 * methods add the two ids to Element's fields, and the overloads without isEmbedded forward with
 * false.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MyInventory.Model.Serializing;
using Gdk;

namespace MyInventory.Model
{
    [JsonConverter(typeof(InventoryNodeConverter))]
    public class InventoryNode : Element
    {
        public InventoryNode()
        {
        }
    
        public override string DocType
        {
            get
            {
                return "InventoryNode";
            }
        }

        private Guid mInventoryId;
        public virtual Guid InventoryId
        {
            get {

                return mInventoryId; 
            }

            set
            {
                if (mInventoryId != value)
                {
                    IsDirty = true;
                }
                mInventoryId = value; 
            }
        }

        private Guid mParentId;
        public virtual Guid ParentId
        {
            get { return mParentId; }
            set
            {
                if (mParentId != value)
                {
                    IsDirty = true;
                }
                mParentId = value;
            }
        }

        private Folder mParent;
        /// <summary>
        /// Not tracked and not serialized. Setting it does not change ParentId, so callers keep the
        /// two in step, as Folder.AddChild does.
        /// </summary>
        public virtual Folder Parent
        {
            get { return mParent; }
            set
            {
                mParent = value;
            }
        }

        public virtual void WriteJson(JsonWriter writer, bool isEmbedded)
        {
            base.WriteJson(writer);
            writer.WritePropertyName("InventoryId");
            writer.WriteValue(InventoryId);
            writer.WritePropertyName("ParentId");
            writer.WriteValue(ParentId);
        }

        /// <summary>
        /// Both ids must be present as Guid strings. IsDirty is reset because the setters mark the
        /// node dirty while it loads; subclasses reset it again after reading their own fields.
        /// </summary>
        public virtual void ReadJson(JObject obj, bool isEmbedded)
        {
            base.ReadJson(obj);
            InventoryId = new Guid(obj["InventoryId"].Value<string>());
            ParentId = new Guid(obj["ParentId"].Value<string>());
            IsDirty = false;
        }

        public override void WriteJson(JsonWriter writer)
        {
            WriteJson(writer, false);
        }

        public override void ReadJson(JObject obj)
        {
            ReadJson(obj, false);
        }

    }
}
