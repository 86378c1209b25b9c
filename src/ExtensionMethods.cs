/*
 * Extension helpers that turn a Guid into a hex string or an OpenMetaverse UUID, and split a
 * string once at the first occurrence of a character.
 */
using System;
using System.Text;
using PortableInventory;
using OpenMetaverse;

namespace MyInventory
{
    static class ExtensionMethods
    {
        // This is a 32-character raw version, like "846C0E7CD24EC5129AFEB2417B51F7F3"
        public static string RawHexValue(this Guid g)
        {
            byte[] values = g.ToByteArray();
            StringBuilder sb = new StringBuilder();
            foreach (byte v in values) {
                // X2 gives two uppercase hex digits per byte, so the 16 bytes yield 32 characters,
                // in ToByteArray byte order.
                sb.Append(v.ToString("X2"));
            }
            return sb.ToString();
        }

        // This is a simple conversion to OpenMetaverse's UUID type
        public static UUID ToUUID(this Guid g)
        {
            return new UUID(g);
        }

        public static string[] SplitAtFirst(this string s, char c)
        {
            // Returns null when c is absent; otherwise the two parts without the separator, e.g.
            // "a=b=c" split at '=' gives "a" and "b=c".
            string[] ss = null;
            if (s.IndexOf(c) != -1)
            {
                ss = new string[2];
                int x = s.IndexOf(c);
                ss[0] = s.Substring(0, x);
                ss[1] = s.Substring(x + 1);
            }
            return ss;
        }

    }
}
