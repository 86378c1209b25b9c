/*
 * Holds a mesh asset id and optionally the loaded MeshAsset. It is created either realized, from
 * an asset, or unrealized, from an id. Realize loads the asset by id, then its byte stream when
 * the asset names one, copies the stream's data and size into the asset, and lets the asset
 * realize itself. Clone deep-copies any loaded asset.
 */
using System;
using OpenMetaverse;
using log4net;
using Divan;
using MyInventory.Model.Assets;
using Newtonsoft.Json;
using MyInventory.Model.Serializing;
using MyInventory.Model;

namespace MyInventory.Model
{
    [JsonConverter(typeof(MeshReferenceConverter))]
    public class MeshReference : ICloneable
    {
        private MeshAsset mAsset;

        /// <summary>
        /// Constructor for realized assets.
        /// </summary>
        /// <param name="asset"></param>
        public MeshReference(MeshAsset asset)
        {
            Asset = asset;
            // The asset must be non-null, because its AssetId is read directly.
            Reference = asset.AssetId;
        }

        /// <summary>
        /// Constructor - will be created in an unrealized state.
        /// </summary>
        /// <param name="reference"></param>
        public MeshReference(Guid reference)
        {
            Reference = reference;
        }

        public Guid Reference { get; set; }
        public MeshAsset Asset
        {
            get { return mAsset; }
            set
            {
                // Assigning null keeps Reference, so the reference can be realized again later. A
                // non-null asset overwrites Reference with its own AssetId.
                mAsset = value;
                if (value != null)
                    Reference = value.AssetId;
            }
        }

        public void Realize(ICouchDatabase couchDb)
        {
            // The cast throws InvalidCastException if the stored asset is not a MeshAsset. A null
            // result leaves Reference unchanged and skips the rest.
            Asset = (MeshAsset)Context.Assets.GetByAssetId(couchDb, Reference);
            if (Asset != null && !string.IsNullOrEmpty(Asset.ByteStreamId))
            {
                ByteStream bs = Context.ByteStreams.GetById(couchDb, Asset.ByteStreamId);
                // If the byte stream is missing, Data and Size are left as they were, but the
                // asset is still realized.
                if (bs != null)
                {
                    Asset.Data = bs.Data;
                    Asset.Size = bs.Data.Length;
                }

                Asset.Realize(couchDb);
            }
        }
        public Object Clone()
        {
            // The shallow copy shares Reference by value. The asset is then cloned so that the two
            // references never share a MeshAsset.
            MeshReference ret = (MeshReference)MemberwiseClone();
            if (Asset != null)
                ret.Asset = (MeshAsset)Asset.Clone();
            return ret;
        }
    }
}
