// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// Primitive.TextureEntry: the protocol's TextureEntry block. Each field section holds the default value,
// then (face bitfield, value) pairs for the faces that differ, ended by a zero byte:
// texture id (16), colour (4, inverted bytes), repeats U and V (float each), offsets U and V (16-bit,
// /32767), rotation (16-bit, 2 pi / 32768), material (byte), media (byte), glow (byte, /255) and,
// when present, material id (16). The last section has no closing zero byte.
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenMetaverse
{
    public partial class Primitive
    {
        /// <summary>
        /// Reads and writes the TextureEntry block as a default face plus up to 32 per-face
        /// overrides. The constructor walks the field sections in the fixed Sections order, setting
        /// the default face and then each face named by a face bitfield. GetBytes rebuilds the
        /// sections, grouping faces that share the same non-default value under one bitfield. A
        /// face that has not set a field reads it through its DefaultFace chain, so GetField gives
        /// the default's bytes unless that face's Mask bit is set. The material id section is
        /// written only when it was read or some face holds a non-zero id.
        /// </summary>
        public class TextureEntryFace
        {
            internal const int TextureBit = 1 << 0;
            internal const int ColorBit = 1 << 1;
            internal const int RepeatUBit = 1 << 2;
            internal const int RepeatVBit = 1 << 3;
            internal const int OffsetUBit = 1 << 4;
            internal const int OffsetVBit = 1 << 5;
            internal const int RotationBit = 1 << 6;
            internal const int MaterialBit = 1 << 7;
            internal const int MediaBit = 1 << 8;
            internal const int GlowBit = 1 << 9;
            internal const int MaterialIDBit = 1 << 10;

            /// <summary>The face that values not set here come from (null for the default face).</summary>
            internal TextureEntryFace DefaultFace;
            /// <summary>Which fields this face sets itself.</summary>
            internal int Mask;

            private UUID mTextureID;
            private byte[] mColor = new byte[4];
            private float mRepeatU = 1f;
            private float mRepeatV = 1f;
            private short mOffsetU;
            private short mOffsetV;
            private short mRotation;
            private byte mMaterial;
            private byte mMedia;
            private byte mGlow;
            private UUID mMaterialID;

            internal TextureEntryFace(TextureEntryFace defaultFace)
            {
                DefaultFace = defaultFace;
            }

            public UUID TextureID
            {
                get { return Has(TextureBit) ? mTextureID : DefaultFace.TextureID; }
                set
                {
                    mTextureID = value;
                    Mask |= TextureBit;
                }
            }

            private bool Has(int bit)
            {
                return DefaultFace == null || (Mask & bit) != 0;
            }

            private TextureEntryFace Owner(int bit)
            {
                return Has(bit) ? this : DefaultFace.Owner(bit);
            }

            /// <summary>The field's value as it is written in the block.</summary>
            internal byte[] GetField(int bit)
            {
                TextureEntryFace f = Owner(bit);
                MemoryStream s = new MemoryStream();
                switch (bit)
                {
                    case TextureBit: Bin.Id(s, f.mTextureID); break;
                    case ColorBit: s.Write(f.mColor, 0, 4); break;
                    case RepeatUBit: Bin.F32(s, f.mRepeatU); break;
                    case RepeatVBit: Bin.F32(s, f.mRepeatV); break;
                    case OffsetUBit: Bin.U16(s, (ushort)f.mOffsetU); break;
                    case OffsetVBit: Bin.U16(s, (ushort)f.mOffsetV); break;
                    case RotationBit: Bin.U16(s, (ushort)f.mRotation); break;
                    case MaterialBit: s.WriteByte(f.mMaterial); break;
                    case MediaBit: s.WriteByte(f.mMedia); break;
                    case GlowBit: s.WriteByte(f.mGlow); break;
                    case MaterialIDBit: Bin.Id(s, f.mMaterialID); break;
                }
                return s.ToArray();
            }

            /// <summary>Sets the field from its form in the block.</summary>
            internal void SetField(int bit, byte[] d, int pos)
            {
                switch (bit)
                {
                    case TextureBit: mTextureID = new UUID(d, pos); break;
                    case ColorBit: Buffer.BlockCopy(d, pos, mColor, 0, 4); break;
                    case RepeatUBit: mRepeatU = Bin.F32(d, pos); break;
                    case RepeatVBit: mRepeatV = Bin.F32(d, pos); break;
                    case OffsetUBit: mOffsetU = Bin.S16(d, pos); break;
                    case OffsetVBit: mOffsetV = Bin.S16(d, pos); break;
                    case RotationBit: mRotation = Bin.S16(d, pos); break;
                    case MaterialBit: mMaterial = d[pos]; break;
                    case MediaBit: mMedia = d[pos]; break;
                    case GlowBit: mGlow = d[pos]; break;
                    case MaterialIDBit: mMaterialID = new UUID(d, pos); break;
                }
                Mask |= bit;
            }

            internal static int FieldSize(int bit)
            {
                switch (bit)
                {
                    case TextureBit:
                    case MaterialIDBit:
                        return 16;
                    case ColorBit:
                    case RepeatUBit:
                    case RepeatVBit:
                        return 4;
                    case OffsetUBit:
                    case OffsetVBit:
                    case RotationBit:
                        return 2;
                    default:
                        return 1;
                }
            }
        }

        public class TextureEntry
        {
            private const int MaxFaces = 32;
            private static readonly int[] Sections =
            {
                TextureEntryFace.TextureBit, TextureEntryFace.ColorBit, TextureEntryFace.RepeatUBit,
                TextureEntryFace.RepeatVBit, TextureEntryFace.OffsetUBit, TextureEntryFace.OffsetVBit,
                TextureEntryFace.RotationBit, TextureEntryFace.MaterialBit, TextureEntryFace.MediaBit,
                TextureEntryFace.GlowBit, TextureEntryFace.MaterialIDBit
            };

            public TextureEntryFace DefaultTexture;
            public TextureEntryFace[] FaceTextures = new TextureEntryFace[MaxFaces];

            /// <summary>Whether the block carries the material id section (newer blocks do).</summary>
            private bool mHasMaterialIDs;

            internal TextureEntry(UUID defaultTextureID)
            {
                DefaultTexture = new TextureEntryFace(null);
                DefaultTexture.TextureID = defaultTextureID;
            }

            public TextureEntry(byte[] data, int pos, int length)
            {
                DefaultTexture = new TextureEntryFace(null);
                // Null or empty input still leaves a default face here, so GetBytes then writes a
                // full block of default values. Libopenmetaverse instead sets DefaultTexture to
                // null for a block under 16 bytes, and its GetBytes then gives no bytes.
                if (data == null || length <= 0)
                    return;

                int end = Math.Min(data.Length, pos + length);
                foreach (int bit in Sections)
                {
                    int size = TextureEntryFace.FieldSize(bit);
                    if (pos + size > end)
                        break;
                    if (bit == TextureEntryFace.MaterialIDBit)
                        mHasMaterialIDs = true;

                    DefaultTexture.SetField(bit, data, pos);
                    pos += size;

                    while (pos < end && data[pos] != 0)
                    {
                        uint faces = ReadFaceBits(data, ref pos, end);
                        if (pos + size > end)
                            return;
                        for (int face = 0; face < MaxFaces; face++)
                        {
                            if ((faces & (1u << face)) != 0)
                                GetFace(face).SetField(bit, data, pos);
                        }
                        pos += size;
                    }
                    pos++; // the zero byte that ends the section
                }
            }

            internal TextureEntry Copy()
            {
                byte[] data = GetBytes();
                return new TextureEntry(data, 0, data.Length);
            }

            private TextureEntryFace GetFace(int face)
            {
                if (FaceTextures[face] == null)
                    FaceTextures[face] = new TextureEntryFace(DefaultTexture);
                return FaceTextures[face];
            }

            public byte[] GetBytes()
            {
                MemoryStream s = new MemoryStream();
                if (DefaultTexture == null)
                    return s.ToArray();

                bool materialIDs = mHasMaterialIDs || HasNonZeroMaterialID();
                int last = materialIDs ? TextureEntryFace.MaterialIDBit : TextureEntryFace.GlowBit;
                foreach (int bit in Sections)
                {
                    if (bit == TextureEntryFace.MaterialIDBit && !materialIDs)
                        break;

                    byte[] defaultValue = DefaultTexture.GetField(bit);
                    s.Write(defaultValue, 0, defaultValue.Length);

                    // faces whose value differs from the default, grouped by value
                    List<byte[]> values = new List<byte[]>();
                    List<uint> faceBits = new List<uint>();
                    for (int face = 0; face < MaxFaces; face++)
                    {
                        if (FaceTextures[face] == null)
                            continue;
                        byte[] value = FaceTextures[face].GetField(bit);
                        if (SameBytes(value, defaultValue))
                            continue;
                        int index = values.FindIndex(v => SameBytes(v, value));
                        if (index < 0)
                        {
                            values.Add(value);
                            faceBits.Add(0);
                            index = values.Count - 1;
                        }
                        faceBits[index] |= 1u << face;
                    }

                    for (int i = 0; i < values.Count; i++)
                    {
                        WriteFaceBits(s, faceBits[i]);
                        s.Write(values[i], 0, values[i].Length);
                    }
                    if (bit != last)
                        s.WriteByte(0); // the last section ends with the data
                }
                return s.ToArray();
            }

            private bool HasNonZeroMaterialID()
            {
                byte[] zero = UUID.Zero.GetBytes();
                if (!SameBytes(DefaultTexture.GetField(TextureEntryFace.MaterialIDBit), zero))
                    return true;
                foreach (TextureEntryFace face in FaceTextures)
                {
                    if (face != null && !SameBytes(face.GetField(TextureEntryFace.MaterialIDBit), zero))
                        return true;
                }
                return false;
            }

            private static bool SameBytes(byte[] a, byte[] b)
            {
                if (a.Length != b.Length)
                    return false;
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i] != b[i])
                        return false;
                }
                return true;
            }

            /// <summary>A face bitfield: 7 bits a byte, most significant group first, high bit set on all but the last.</summary>
            private static uint ReadFaceBits(byte[] data, ref int pos, int end)
            {
                uint faces = 0;
                byte b;
                do
                {
                    b = data[pos++];
                    faces = (faces << 7) | (uint)(b & 0x7F);
                }
                while ((b & 0x80) != 0 && pos < end);
                return faces;
            }

            private static void WriteFaceBits(Stream s, uint faces)
            {
                List<byte> groups = new List<byte>();
                do
                {
                    groups.Insert(0, (byte)(faces & 0x7F));
                    faces >>= 7;
                }
                while (faces != 0);
                for (int i = 0; i < groups.Count; i++)
                    s.WriteByte((byte)(groups[i] | (i < groups.Count - 1 ? 0x80 : 0)));
            }
        }
    }
}
