/*
 * A body part wearable: the constructors set its asset type, wearable icon and, in the public one,
 * asset id; its documents are typed "Asset.Bodypart", and GetOmvImplementation builds an
 * OpenMetaverse AssetBodypart from AssetId and Data.
 */
using System;
using MyInventory.Model.Serializing;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Assets;

namespace MyInventory.Model.Assets
{
    [JsonConverter(typeof(AssetConverter))]
    public class BodypartAsset : WearableAsset
    {
        protected BodypartAsset()
        {
            AssetType = OpenMetaverse.AssetType.Bodypart;
            CurrentIcon = Element.GetIcon(Element.StockIcons.Wearable);
        }

        public BodypartAsset(Guid id)
            : this()
        {
            AssetId = id;
        }

        public override string DocType
        {
            get { return "Asset.Bodypart"; }
        }

        protected override AssetWearable GetOmvImplementation()
        {
            return new AssetBodypart(AssetId.ToUUID(), Data);
        }
    }
}
