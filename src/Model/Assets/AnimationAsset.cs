/*
 * An animation asset: both constructors set its asset type and stock icon, the public one also its
 * asset id, and its documents carry the type "Asset.Animation".
 */
using System;
using Newtonsoft.Json;

namespace MyInventory.Model.Assets
{
    [JsonConverter(typeof(Serializing.AssetConverter))]
    public class AnimationAsset : Asset
    {
        protected AnimationAsset()
            : base()
        {
            AssetType = OpenMetaverse.AssetType.Animation;
            CurrentIcon = Element.GetIcon(Element.StockIcons.Animation);
        }

        public AnimationAsset(Guid id)
            : this()
        {
            AssetId = id;
        }

        public override string DocType
        {
            get { return "Asset.Animation"; }
        }
    }
}
