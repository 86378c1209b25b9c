// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// The base of the asset codecs: the asset's bytes, decoded into fields and encoded back.
namespace OpenMetaverse.Assets
{
    public abstract class Asset
    {
        public byte[] AssetData;

        private UUID mAssetID;

        protected Asset(UUID assetID, byte[] assetData)
        {
            mAssetID = assetID;
            AssetData = assetData;
        }

        /// <summary>Reads AssetData into the fields; false if it is not in the asset's format.</summary>
        public abstract bool Decode();

        /// <summary>Writes the fields into AssetData.</summary>
        public abstract void Encode();
    }
}
