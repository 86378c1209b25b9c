// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// A mesh asset: MyInventory only carries its bytes.
namespace OpenMetaverse.Assets
{
    public class AssetMesh : Asset
    {
        public AssetMesh(UUID assetID, byte[] assetData) : base(assetID, assetData)
        {
        }

        public override bool Decode()
        {
            return AssetData != null && AssetData.Length > 0;
        }

        public override void Encode()
        {
        }
    }
}
