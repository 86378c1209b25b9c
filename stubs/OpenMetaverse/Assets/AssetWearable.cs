// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// Clothing and body parts in the LLWearable text format: "LLWearable version 22", the name line, the
// description line, the permissions and sale_info blocks, "type N", "parameters N" with "id value" lines,
// "textures N" with "index uuid" lines (the index an AvatarTextureIndex).
using System;
using System.Collections.Generic;
using System.Text;

namespace OpenMetaverse.Assets
{
    public abstract class AssetWearable : Asset
    {
        public string Name = string.Empty;
        public string Description = string.Empty;
        public WearableType WearableType;
        public UUID Owner;
        public Dictionary<AvatarTextureIndex, UUID> Textures = new Dictionary<AvatarTextureIndex, UUID>();

        private int mVersion = 22;
        /// <summary>
        /// Permissions, creator, last owner, group and sale details are private here and only pass
        /// from Decode to Encode; libopenmetaverse's AssetWearable exposes them as public fields.
        /// </summary>
        private Permissions mPermissions;
        private UUID mCreator;
        private UUID mLastOwner;
        private UUID mGroup;
        private SaleType mSaleType;
        private int mSalePrice;
        /// <summary>
        /// Parameters stay as an id with its raw text, in read order and with duplicates kept, so
        /// Encode writes each value back exactly as read; libopenmetaverse keeps them as a
        /// dictionary of int to float.
        /// </summary>
        private List<KeyValuePair<int, string>> mParams = new List<KeyValuePair<int, string>>();

        protected AssetWearable(UUID assetID, byte[] assetData) : base(assetID, assetData)
        {
        }

        public override bool Decode()
        {
            Textures = new Dictionary<AvatarTextureIndex, UUID>();
            mParams = new List<KeyValuePair<int, string>>();
            if (AssetData == null || AssetData.Length == 0)
                return false;

            try
            {
                LindenTextReader r = new LindenTextReader(Encoding.UTF8.GetString(AssetData));
                string header = r.Next();
                if (header == null || !header.StartsWith("LLWearable version ", StringComparison.Ordinal))
                    return false;
                mVersion = LindenText.ParseInt(header.Substring("LLWearable version ".Length));

                // the name and description lines may be empty
                Name = (r.NextRaw() ?? string.Empty).Trim();
                string line = r.NextRaw();
                if (line != null && !line.Trim().StartsWith("permissions", StringComparison.Ordinal))
                {
                    Description = line.Trim();
                    line = r.Next();
                }
                else
                {
                    Description = string.Empty;
                    line = line == null ? null : line.Trim();
                }

                for (; line != null; line = r.Next())
                {
                    string key, value;
                    LindenTextReader.Split(line, out key, out value);
                    switch (key)
                    {
                        case "permissions":
                            LindenText.ReadPermissions(r, ref mPermissions, ref mCreator, ref Owner, ref mLastOwner, ref mGroup);
                            break;
                        case "sale_info":
                            LindenText.ReadSaleInfo(r, ref mSaleType, ref mSalePrice);
                            break;
                        case "type":
                            WearableType = (WearableType)LindenText.ParseInt(value);
                            break;
                        case "parameters":
                            int paramCount = LindenText.ParseInt(value);
                            for (int i = 0; i < paramCount; i++)
                            {
                                string id, val;
                                LindenTextReader.Split(r.Next() ?? string.Empty, out id, out val);
                                mParams.Add(new KeyValuePair<int, string>(LindenText.ParseInt(id), val.Trim()));
                            }
                            break;
                        case "textures":
                            int textureCount = LindenText.ParseInt(value);
                            for (int i = 0; i < textureCount; i++)
                            {
                                string index, id;
                                LindenTextReader.Split(r.Next() ?? string.Empty, out index, out id);
                                Textures[(AvatarTextureIndex)LindenText.ParseInt(index)] = LindenText.ParseUUID(id.Trim());
                            }
                            break;
                    }
                }
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public override void Encode()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("LLWearable version ").Append(mVersion).Append('\n');
            sb.Append(Name ?? string.Empty).Append('\n');
            sb.Append(Description ?? string.Empty).Append('\n');
            LindenText.WritePermissions(sb, "\t", mPermissions, mCreator, Owner, mLastOwner, mGroup);
            LindenText.WriteSaleInfo(sb, "\t", mSaleType, mSalePrice);
            sb.Append("type ").Append((int)WearableType).Append('\n');
            sb.Append("parameters ").Append(mParams.Count).Append('\n');
            foreach (KeyValuePair<int, string> param in mParams)
                sb.Append(param.Key).Append(' ').Append(param.Value).Append('\n');
            sb.Append("textures ").Append(Textures.Count).Append('\n');
            foreach (KeyValuePair<AvatarTextureIndex, UUID> texture in Textures)
                sb.Append((int)texture.Key).Append(' ').Append(texture.Value).Append('\n');
            AssetData = Encoding.UTF8.GetBytes(sb.ToString());
        }
    }

    public class AssetClothing : AssetWearable
    {
        public AssetClothing(UUID assetID, byte[] assetData) : base(assetID, assetData)
        {
        }
    }

    public class AssetBodypart : AssetWearable
    {
        public AssetBodypart(UUID assetID, byte[] assetData) : base(assetID, assetData)
        {
        }
    }
}
