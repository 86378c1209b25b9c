/*
 * Represents a link to an Item that may live in another inventory. When it is built from a target,
 * it copies the target's id and inventory id and keeps the target object. Otherwise Realize looks
 * the target up from CouchDB, and a failed lookup marks the link dead.
 */
using Divan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyInventory.Model.Serializing;
using OpenMetaverse;

namespace MyInventory.Model
{
    [JsonConverter(typeof(InventoryNodeConverter))]
    public class ItemLink : Link
    {
        public ItemLink()
            : base()
        {
            CurrentIcon = GetIcon(StockIcons.LinkItem);
        }
        public ItemLink(Item target)
            : this()
        {
            TargetId = target.Id;
            TargetInventoryId = target.InventoryId;
            Target = target;
        }
        public override string DocType {get {return "ItemLink";}}
        public Item Target { get; private set;}

        /// <summary>
        /// Loads the target's inventory by TargetInventoryId and searches it for TargetId. When the
        /// item is not found, a warning is logged and IsDead is set.
        /// </summary>
        public override void Realize(ICouchDatabase couchDb)
        {
            Inventory inv = Context.Inventories.GetById(couchDb, TargetInventoryId);
            Target = inv.GetItem(TargetId);
            if (Target == null)
            {
                Logger.WarnFormat("The target of a link seems to have gone missing '{0}'", TargetId);
                IsDead = true;
            }
        }
    }
}
