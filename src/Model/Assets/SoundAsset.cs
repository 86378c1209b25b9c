/*
 * A sound asset that only sets its asset type, icon and DocType. It overrides nothing else, so
 * transfers follow the Asset base behaviour.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MyInventory.Model.Assets
{
    [JsonConverter(typeof(Serializing.AssetConverter))]
    public class SoundAsset : Asset
    {
        protected SoundAsset()
            : base()
        {
            AssetType = OpenMetaverse.AssetType.Sound;
            CurrentIcon = Element.GetIcon(Element.StockIcons.Sound);
        }

        public SoundAsset(Guid id)
            : this()
        {
            AssetId = id;
        }


        public override string DocType
        {
            get { return "Asset.Sound"; }
        }
    }
}
