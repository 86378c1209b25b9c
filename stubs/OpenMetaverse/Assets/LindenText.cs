// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// Reading and writing the pieces of the Linden text formats shared by notecards and wearables:
// the permissions block, the sale info block, the inventory item block, and the type names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OpenMetaverse.Assets
{
    /// <summary>A line-by-line reader: each line is a key, optionally followed by whitespace and a value.</summary>
    internal class LindenTextReader
    {
        private readonly string[] mLines;
        private int mPos;

        public LindenTextReader(string text)
        {
            mLines = text.Replace("\r\n", "\n").Split('\n');
        }

        public bool AtEnd
        {
            get { return mPos >= mLines.Length; }
        }

        public string NextRaw()
        {
            return AtEnd ? null : mLines[mPos++];
        }

        /// <summary>The next line that is not blank, trimmed, without moving on; null at the end.</summary>
        public string Peek()
        {
            int pos = mPos;
            string line = Next();
            mPos = pos;
            return line;
        }

        /// <summary>The next line that is not blank, trimmed; null at the end.</summary>
        public string Next()
        {
            while (!AtEnd)
            {
                string line = mLines[mPos++].Trim();
                if (line.Length > 0)
                    return line;
            }
            return null;
        }

        public static void Split(string line, out string key, out string value)
        {
            int i = 0;
            while (i < line.Length && !char.IsWhiteSpace(line[i]))
                i++;
            key = line.Substring(0, i);
            value = line.Substring(i).TrimStart(' ', '\t');
        }

        public void Expect(string token)
        {
            string line = Next();
            if (line != token)
                throw new FormatException(string.Format("Expected '{0}', read '{1}'", token, line));
        }

        /// <summary>Skips a "{ ... }" block whose opening line comes next.</summary>
        public void SkipBlock()
        {
            Expect("{");
            int depth = 1;
            while (depth > 0)
            {
                string line = Next();
                if (line == null)
                    throw new FormatException("Unterminated block");
                if (line == "{")
                    depth++;
                else if (line == "}")
                    depth--;
            }
        }
    }

    internal static class LindenText
    {
        private static readonly Dictionary<int, string> AssetTypeNames = new Dictionary<int, string>
        {
            { 0, "texture" }, { 1, "sound" }, { 2, "callcard" }, { 3, "landmark" }, { 4, "script" },
            { 5, "clothing" }, { 6, "object" }, { 7, "notecard" }, { 8, "category" }, { 9, "root" },
            { 10, "lsltext" }, { 11, "lslbyte" }, { 12, "txtr_tga" }, { 13, "bodypart" }, { 14, "trash" },
            { 15, "snapshot" }, { 16, "lstndfnd" }, { 17, "snd_wav" }, { 18, "img_tga" }, { 19, "jpeg" },
            { 20, "animatn" }, { 21, "gesture" }, { 22, "simstate" }, { 23, "favorite" }, { 24, "link" },
            { 25, "link_f" }, { 46, "current" }, { 47, "outfit" }, { 48, "my_otfts" }, { 49, "mesh" },
            { 50, "inbox" }
        };

        private static readonly Dictionary<int, string> InventoryTypeNames = new Dictionary<int, string>
        {
            { 0, "texture" }, { 1, "sound" }, { 2, "callcard" }, { 3, "landmark" }, { 6, "object" },
            { 7, "notecard" }, { 8, "category" }, { 9, "root" }, { 10, "script" }, { 15, "snapshot" },
            { 17, "attach" }, { 18, "wearable" }, { 19, "animation" }, { 20, "gesture" }, { 22, "mesh" }
        };

        private static readonly string[] SaleTypeNames = { "not", "orig", "copy", "cntn" };

        /// <summary>The key that turns a shadow_id into an asset id (byte-wise XOR).</summary>
        private static readonly UUID ShadowKey = new UUID("3c115e51-04f4-523c-9fa6-98aff1034730");

        public static AssetType ParseAssetType(string name)
        {
            foreach (KeyValuePair<int, string> pair in AssetTypeNames)
            {
                if (pair.Value == name)
                    return (AssetType)pair.Key;
            }
            return AssetType.Unknown;
        }

        public static string AssetTypeName(AssetType type)
        {
            string name;
            return AssetTypeNames.TryGetValue((int)type, out name) ? name : "invalid";
        }

        public static InventoryType ParseInventoryType(string name)
        {
            foreach (KeyValuePair<int, string> pair in InventoryTypeNames)
            {
                if (pair.Value == name)
                    return (InventoryType)pair.Key;
            }
            return InventoryType.Unknown;
        }

        public static string InventoryTypeName(InventoryType type)
        {
            string name;
            return InventoryTypeNames.TryGetValue((int)type, out name) ? name : "invalid";
        }

        public static SaleType ParseSaleType(string name)
        {
            int i = Array.IndexOf(SaleTypeNames, name);
            return (SaleType)(i < 0 ? 0 : i);
        }

        public static string SaleTypeName(SaleType type)
        {
            int i = (int)type;
            return i < SaleTypeNames.Length ? SaleTypeNames[i] : SaleTypeNames[0];
        }

        public static uint ParseHex(string value)
        {
            uint v;
            return uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        public static UUID ParseUUID(string value)
        {
            UUID id;
            UUID.TryParse(value, out id);
            return id;
        }

        public static int ParseInt(string value)
        {
            int v;
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
            return v;
        }

        public static string ParseString(string value)
        {
            int bar = value.LastIndexOf('|');
            return bar >= 0 ? value.Substring(0, bar) : value;
        }

        public static UUID Unshadow(UUID shadow)
        {
            byte[] a = shadow.Guid.ToByteArray();
            byte[] k = ShadowKey.Guid.ToByteArray();
            for (int i = 0; i < 16; i++)
                a[i] ^= k[i];
            return new UUID(new Guid(a));
        }

        /// <summary>Reads "{ base_mask ... group_id }" after a "permissions 0" line.</summary>
        public static void ReadPermissions(LindenTextReader r, ref Permissions perms, ref UUID creator, ref UUID owner,
            ref UUID lastOwner, ref UUID group)
        {
            r.Expect("{");
            string line;
            while ((line = r.Next()) != null && line != "}")
            {
                string key, value;
                LindenTextReader.Split(line, out key, out value);
                switch (key)
                {
                    case "base_mask": perms.BaseMask = (PermissionMask)ParseHex(value); break;
                    case "owner_mask": perms.OwnerMask = (PermissionMask)ParseHex(value); break;
                    case "group_mask": perms.GroupMask = (PermissionMask)ParseHex(value); break;
                    case "everyone_mask": perms.EveryoneMask = (PermissionMask)ParseHex(value); break;
                    case "next_owner_mask": perms.NextOwnerMask = (PermissionMask)ParseHex(value); break;
                    case "creator_id": creator = ParseUUID(value); break;
                    case "owner_id": owner = ParseUUID(value); break;
                    case "last_owner_id": lastOwner = ParseUUID(value); break;
                    case "group_id": group = ParseUUID(value); break;
                }
            }
        }

        /// <summary>Reads "{ sale_type ... sale_price ... }" after a "sale_info 0" line.</summary>
        public static void ReadSaleInfo(LindenTextReader r, ref SaleType saleType, ref int salePrice)
        {
            r.Expect("{");
            string line;
            while ((line = r.Next()) != null && line != "}")
            {
                string key, value;
                LindenTextReader.Split(line, out key, out value);
                if (key == "sale_type")
                    saleType = ParseSaleType(value);
                else if (key == "sale_price")
                    salePrice = ParseInt(value);
            }
        }

        /// <summary>Reads "{ item_id ... }" after an "inv_item 0" line.</summary>
        public static InventoryItem ReadItem(LindenTextReader r)
        {
            InventoryItem item = new InventoryItem(UUID.Zero);
            item.Name = string.Empty;
            item.Description = string.Empty;
            r.Expect("{");
            string line;
            while ((line = r.Next()) != null && line != "}")
            {
                string key, value;
                LindenTextReader.Split(line, out key, out value);
                switch (key)
                {
                    case "item_id": item.UUID = ParseUUID(value); break;
                    case "parent_id": item.ParentUUID = ParseUUID(value); break;
                    case "permissions":
                        ReadPermissions(r, ref item.Permissions, ref item.CreatorID, ref item.OwnerID,
                            ref item.LastOwnerID, ref item.GroupID);
                        break;
                    case "sale_info": ReadSaleInfo(r, ref item.SaleType, ref item.SalePrice); break;
                    case "asset_id": item.AssetUUID = ParseUUID(value); break;
                    case "shadow_id": item.AssetUUID = Unshadow(ParseUUID(value)); break;
                    case "type": item.AssetType = ParseAssetType(value); break;
                    case "inv_type": item.InventoryType = ParseInventoryType(value); break;
                    case "flags": item.Flags = ParseHex(value); break;
                    case "name": item.Name = ParseString(value); break;
                    case "desc": item.Description = ParseString(value); break;
                    case "creation_date": item.CreationDate = Utils.UnixTimeToDateTime(ParseInt(value)); break;
                    default:
                        // an unknown nested block ("key 0" followed by "{ ... }")
                        if (r.Peek() == "{")
                            r.SkipBlock();
                        break;
                }
            }
            return item;
        }

        public static void WritePermissions(StringBuilder sb, string indent, Permissions perms, UUID creator, UUID owner,
            UUID lastOwner, UUID group)
        {
            sb.Append(indent).Append("permissions 0\n");
            sb.Append(indent).Append("{\n");
            string i2 = indent + "\t";
            sb.Append(i2).Append("base_mask\t").Append(((uint)perms.BaseMask).ToString("x8")).Append('\n');
            sb.Append(i2).Append("owner_mask\t").Append(((uint)perms.OwnerMask).ToString("x8")).Append('\n');
            sb.Append(i2).Append("group_mask\t").Append(((uint)perms.GroupMask).ToString("x8")).Append('\n');
            sb.Append(i2).Append("everyone_mask\t").Append(((uint)perms.EveryoneMask).ToString("x8")).Append('\n');
            sb.Append(i2).Append("next_owner_mask\t").Append(((uint)perms.NextOwnerMask).ToString("x8")).Append('\n');
            sb.Append(i2).Append("creator_id\t").Append(creator).Append('\n');
            sb.Append(i2).Append("owner_id\t").Append(owner).Append('\n');
            sb.Append(i2).Append("last_owner_id\t").Append(lastOwner).Append('\n');
            sb.Append(i2).Append("group_id\t").Append(group).Append('\n');
            sb.Append(indent).Append("}\n");
        }

        public static void WriteSaleInfo(StringBuilder sb, string indent, SaleType saleType, int salePrice)
        {
            sb.Append(indent).Append("sale_info\t0\n");
            sb.Append(indent).Append("{\n");
            sb.Append(indent).Append("\tsale_type\t").Append(SaleTypeName(saleType)).Append('\n');
            sb.Append(indent).Append("\tsale_price\t").Append(salePrice.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(indent).Append("}\n");
        }

        public static void WriteItem(StringBuilder sb, string indent, InventoryItem item)
        {
            string i2 = indent + "\t";
            sb.Append(indent).Append("inv_item\t0\n");
            sb.Append(indent).Append("{\n");
            sb.Append(i2).Append("item_id\t").Append(item.UUID).Append('\n');
            sb.Append(i2).Append("parent_id\t").Append(item.ParentUUID).Append('\n');
            WritePermissions(sb, indent, item.Permissions, item.CreatorID, item.OwnerID, item.LastOwnerID, item.GroupID);
            sb.Append(i2).Append("asset_id\t").Append(item.AssetUUID).Append('\n');
            sb.Append(i2).Append("type\t").Append(AssetTypeName(item.AssetType)).Append('\n');
            sb.Append(i2).Append("inv_type\t").Append(InventoryTypeName(item.InventoryType)).Append('\n');
            sb.Append(i2).Append("flags\t").Append(item.Flags.ToString("x8")).Append('\n');
            WriteSaleInfo(sb, indent, item.SaleType, item.SalePrice);
            sb.Append(i2).Append("name\t").Append(item.Name ?? string.Empty).Append("|\n");
            sb.Append(i2).Append("desc\t").Append(item.Description ?? string.Empty).Append("|\n");
            sb.Append(i2).Append("creation_date\t").Append(Utils.DateTimeToUnixTime(item.CreationDate)).Append('\n');
            sb.Append(indent).Append("}\n");
        }
    }
}
