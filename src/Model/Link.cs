/*
 * Abstract base for inventory nodes that point at another node by the node's id plus the id of the
 * inventory holding it. The setters mark the node dirty only when a value changes. JSON output
 * adds TargetId and TargetInventoryId after the base fields. Reading them back clears IsDirty,
 * because the values match what was stored. Subclasses implement Realize to resolve the target.
 */
using System;
using OpenMetaverse;
using log4net;
using Divan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MyInventory.Model
{
    public abstract class Link : InventoryNode
    {
        private Guid mTargetId;
        private Guid mTargetInventoryId;
        /// <summary>
        /// Pairs a grid id with a node id as one value.
        /// </summary>
        private struct MappingKey
        {
            public Guid GridId;
            public Guid NodeId;

            public MappingKey(Guid gridId, Guid nodeId)
            {
                GridId = gridId;
                NodeId = nodeId;
            }
        }

        protected Link()
        { }

        public Guid TargetId 
        {
            get { return mTargetId; }
            set 
            {
                if (mTargetId != value)
                    IsDirty = true;
                mTargetId = value; 
            }
        }
        public Guid TargetInventoryId
        {
            get { return mTargetInventoryId; }
            set 
            {
                if (mTargetInventoryId != value)
                    IsDirty = true;
                mTargetInventoryId = value; 
            }
        }

        /// <summary>
        /// Only this class and its subclasses can set this. ItemLink sets it when its target cannot
        /// be found.
        /// </summary>
        public bool IsDead { get; protected set; }

        public override void WriteJson(JsonWriter writer, bool isEmbedded)
        {
            base.WriteJson(writer, isEmbedded);

            writer.WritePropertyName("TargetId");
            writer.WriteValue(TargetId);
            writer.WritePropertyName("TargetInventoryId");
            writer.WriteValue(TargetInventoryId);
        }

        public override void ReadJson(JObject obj, bool isEmbedded)
        {
            base.ReadJson(obj, isEmbedded);

            // Both ids are read as strings and parsed into Guids, so a missing or malformed value
            // throws.
            TargetId = new Guid(obj["TargetId"].Value<string>());
            TargetInventoryId = new Guid(obj["TargetInventoryId"].Value<string>());

            IsDirty = false;
        }

        public override void  WriteJson(JsonWriter writer)
        {
            WriteJson(writer, false);
        }

        public override void ReadJson(JObject obj)
        {
            ReadJson(obj, false);
        }

        public abstract void Realize(ICouchDatabase couchDb);
    }
}
