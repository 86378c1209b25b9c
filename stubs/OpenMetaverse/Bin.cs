// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// Little-endian reading and writing for the protocol's byte blocks (internal helper).
using System;
using System.IO;

namespace OpenMetaverse
{
    internal static class Bin
    {
        public static ushort U16(byte[] d, int pos)
        {
            return (ushort)(d[pos] | (d[pos + 1] << 8));
        }

        public static short S16(byte[] d, int pos)
        {
            return (short)U16(d, pos);
        }

        public static uint U32(byte[] d, int pos)
        {
            return (uint)(d[pos] | (d[pos + 1] << 8) | (d[pos + 2] << 16) | (d[pos + 3] << 24));
        }

        public static float F32(byte[] d, int pos)
        {
            byte[] b = { d[pos], d[pos + 1], d[pos + 2], d[pos + 3] };
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(b);
            return BitConverter.ToSingle(b, 0);
        }

        public static Vector3 Vec3(byte[] d, int pos)
        {
            return new Vector3(F32(d, pos), F32(d, pos + 4), F32(d, pos + 8));
        }

        public static void U16(Stream s, ushort v)
        {
            s.WriteByte((byte)v);
            s.WriteByte((byte)(v >> 8));
        }

        public static void U32(Stream s, uint v)
        {
            s.WriteByte((byte)v);
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 24));
        }

        public static void F32(Stream s, float v)
        {
            byte[] b = BitConverter.GetBytes(v);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(b);
            s.Write(b, 0, 4);
        }

        public static void Vec3(Stream s, Vector3 v)
        {
            F32(s, v.X);
            F32(s, v.Y);
            F32(s, v.Z);
        }

        public static void Id(Stream s, UUID id)
        {
            s.Write(id.GetBytes(), 0, 16);
        }

        /// <summary>A float in [0, 1] as a byte.</summary>
        public static byte UnitByte(float v)
        {
            if (v <= 0f)
                return 0;
            if (v >= 1f)
                return 255;
            return (byte)Math.Round(v * 255f);
        }

        /// <summary>The protocol's fixed-point numbers: int_bits.frac_bits, optionally signed.</summary>
        public static float Fixed(uint raw, bool signed, int intBits, int fracBits)
        {
            float v = raw / (float)(1 << fracBits);
            if (signed)
                v -= 1 << intBits;
            return v;
        }

        public static uint ToFixed(float v, bool signed, int intBits, int fracBits)
        {
            int totalBits = intBits + fracBits + (signed ? 1 : 0);
            if (signed)
                v += 1 << intBits;
            double raw = Math.Round((double)v * (1 << fracBits));
            double max = Math.Pow(2, totalBits) - 1;
            if (raw < 0)
                raw = 0;
            if (raw > max)
                raw = max;
            return (uint)raw;
        }
    }
}
