/*
 * Models a link to a folder, possibly in another inventory. It stores the target's folder id and
 * inventory id, resolves the Folder object through Realize, and adds a Flattened flag to the base
 * link fields in JSON.
 */
using System;

using OpenMetaverse;

using Divan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MyInventory.Model.Serializing;

namespace MyInventory.Model
{
    [JsonConverter(typeof(InventoryNodeConverter))]
    public class FolderLink : Link
    {
        public FolderLink()
        {
            CurrentIcon = Element.GetIcon(Element.StockIcons.LinkFolder);
        }

        public FolderLink(Folder target)  : this()
        {
            TargetId = target.Id;
            TargetInventoryId = target.InventoryId;
            Target = target;
        }

        public override string DocType
        {
            get
            {
                return "FolderLink";
            }
        }

        /// <summary>
        /// Only the ids are serialized; this reference is set by the constructor or rebuilt by
        /// Realize.
        /// </summary>
        public Folder Target { get; private set; }

        private bool mFlattened;
        public bool Flattened
        {
            get { return mFlattened; }
            set
            {
                if (mFlattened != value)
                {
                    IsDirty = true;
                }
                mFlattened = value;
            }
        }

        /// <summary>
        /// Looks up the target's inventory, then the folder inside it. If either is missing, the
        /// link is marked dead, and Inventory.Realize then deletes the link document instead of
        /// attaching it. GetFolder also returns null when the id names a non-folder node.
        /// </summary>
        public override void Realize(ICouchDatabase couchDb)
        {
            var inv = Context.Inventories.GetById(couchDb, TargetInventoryId);
            if (inv != null)
            {
                Target = inv.GetFolder(TargetId);
            }

            if (Target == null ||
                inv == null)
            {
                Console.WriteLine(InventoryId + " " + TargetId);
                Logger.WarnFormat("The target of a link seems to have gone missing '{0}'", TargetId);
                IsDead = true;
            }
        }

        public override void WriteJson(JsonWriter writer, bool isEmbedded)
        {
            base.WriteJson(writer, isEmbedded);
            writer.WritePropertyName("Flattened");
            writer.WriteValue(Flattened);

            IsDirty = false;
        }

        /// <summary>
        /// "Flattened" must be present. IsDirty is reset after the setter runs, because a loaded
        /// link counts as unchanged.
        /// </summary>
        public override void ReadJson(JObject obj, bool isEmbedded)
        {
            base.ReadJson(obj, isEmbedded);
            Flattened = obj["Flattened"].Value<bool>();
            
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
