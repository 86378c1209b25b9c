// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// A notecard in the Linden text format: "Linden text version 2", the LLEmbeddedItems block (each item an
// "ext char index" and an inv_item block), then "Text length N" and N bytes of UTF-8 text, then "}".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OpenMetaverse.Assets
{
    public class AssetNotecard : Asset
    {
        public List<InventoryItem> EmbeddedItems = new List<InventoryItem>();

        /// <summary>
        /// The body text is private here, so it comes only from Decode, and a notecard built
        /// without Decode encodes with empty text; libopenmetaverse exposes it as the public
        /// BodyText field.
        /// </summary>
        private string mBodyText = string.Empty;

        public AssetNotecard(UUID assetID, byte[] assetData) : base(assetID, assetData)
        {
        }

        public override bool Decode()
        {
            EmbeddedItems = new List<InventoryItem>();
            mBodyText = string.Empty;
            if (AssetData == null || AssetData.Length == 0)
                return false;

            try
            {
                // the structured part is ASCII; the text is counted in bytes
                byte[] marker = Encoding.ASCII.GetBytes("Text length ");
                int textLengthAt = IndexOf(AssetData, marker);
                if (textLengthAt < 0)
                    return false;

                LindenTextReader r = new LindenTextReader(Encoding.UTF8.GetString(AssetData, 0, textLengthAt));
                string header = r.Next();
                if (header == null || !header.StartsWith("Linden text version", StringComparison.Ordinal))
                    return false;
                r.Expect("{");

                string line;
                while ((line = r.Next()) != null)
                {
                    string key, value;
                    LindenTextReader.Split(line, out key, out value);
                    if (key == "LLEmbeddedItems")
                        ReadEmbeddedItems(r);
                }

                int pos = textLengthAt + marker.Length;
                int lineEnd = Array.IndexOf(AssetData, (byte)'\n', pos);
                if (lineEnd < 0)
                    return false;
                int length = int.Parse(Encoding.ASCII.GetString(AssetData, pos, lineEnd - pos).Trim(), CultureInfo.InvariantCulture);
                int start = lineEnd + 1;
                length = Math.Max(0, Math.Min(length, AssetData.Length - start));
                mBodyText = Encoding.UTF8.GetString(AssetData, start, length);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        private void ReadEmbeddedItems(LindenTextReader r)
        {
            r.Expect("{");
            string line;
            while ((line = r.Next()) != null && line != "}")
            {
                if (line != "{")
                    continue; // "count N"

                // one embedded item: "ext char index K", "inv_item 0", "{ ... }"
                while ((line = r.Next()) != null && line != "}")
                {
                    string key, value;
                    LindenTextReader.Split(line, out key, out value);
                    if (key == "inv_item")
                        EmbeddedItems.Add(LindenText.ReadItem(r));
                }
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        public override void Encode()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Linden text version 2\n{\n");
            sb.Append("LLEmbeddedItems version 1\n{\n");
            sb.Append("count ").Append(EmbeddedItems.Count).Append('\n');
            for (int i = 0; i < EmbeddedItems.Count; i++)
            {
                sb.Append("{\n");
                sb.Append("ext char index ").Append(i).Append('\n');
                LindenText.WriteItem(sb, "\t", EmbeddedItems[i]);
                sb.Append("}\n");
            }
            sb.Append("}\n");

            byte[] text = Encoding.UTF8.GetBytes(mBodyText ?? string.Empty);
            sb.Append("Text length ").Append(text.Length).Append('\n');
            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] tail = Encoding.ASCII.GetBytes("}\n");

            AssetData = new byte[head.Length + text.Length + tail.Length];
            Buffer.BlockCopy(head, 0, AssetData, 0, head.Length);
            Buffer.BlockCopy(text, 0, AssetData, head.Length, text.Length);
            Buffer.BlockCopy(tail, 0, AssetData, head.Length + text.Length, tail.Length);
        }
    }
}
