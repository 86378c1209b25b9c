// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// Primitive.TextureAnimation (the 16-byte texture animation block) and Primitive.ParticleSystem
// (the particle system block: the 86-byte legacy form, or the sized form with glow and blend).
using System;
using System.IO;

namespace OpenMetaverse
{
    public partial class Primitive
    {
        /// <summary>
        /// Parses and rebuilds two prim data blocks. TextureAnimation reads a 16-byte block.
        /// ParticleSystem reads either an exact 86-byte legacy block, or a length-prefixed system
        /// block followed by a length-prefixed particle block whose glow and blend byte pairs
        /// follow only when their flag bits are set. Each GetBytes writes the same layout back,
        /// switching to the sized form whenever glow or blend flags are set. Input of any other
        /// length is copied by Copy from pos to the end and returned unchanged by GetBytes, while
        /// null input gives no bytes.
        /// </summary>
        private static byte[] Copy(byte[] data, int pos)
        {
            byte[] copy = new byte[data.Length - pos];
            Buffer.BlockCopy(data, pos, copy, 0, copy.Length);
            return copy;
        }

        /// <summary>Mode byte, face (signed byte), size X, size Y, then start, length and rate as floats.</summary>
        public struct TextureAnimation
        {
            private bool mPresent;
            private byte[] mUnread;
            private byte mFlags;
            private sbyte mFace;
            private byte mSizeX;
            private byte mSizeY;
            private float mStart;
            private float mLength;
            private float mRate;

            public TextureAnimation(byte[] data, int pos)
            {
                this = new TextureAnimation();
                if (data == null || data.Length <= pos)
                    return;
                if (data.Length - pos < 16)
                {
                    mUnread = Copy(data, pos);
                    return;
                }
                mPresent = true;
                mFlags = data[pos];
                mFace = (sbyte)data[pos + 1];
                mSizeX = data[pos + 2];
                mSizeY = data[pos + 3];
                mStart = Bin.F32(data, pos + 4);
                mLength = Bin.F32(data, pos + 8);
                mRate = Bin.F32(data, pos + 12);
            }

            /// <summary>The block, or no bytes when the prim has no texture animation.</summary>
            public byte[] GetBytes()
            {
                MemoryStream s = new MemoryStream();
                if (!mPresent)
                    return mUnread != null ? (byte[])mUnread.Clone() : s.ToArray();
                s.WriteByte(mFlags);
                s.WriteByte((byte)mFace);
                s.WriteByte(mSizeX);
                s.WriteByte(mSizeY);
                Bin.F32(s, mStart);
                Bin.F32(s, mLength);
                Bin.F32(s, mRate);
                return s.ToArray();
            }
        }

        public struct ParticleSystem
        {
            private const int SystemBlockSize = 68;
            private const int LegacyPartBlockSize = 18;
            private const int LegacyBlockSize = SystemBlockSize + LegacyPartBlockSize;
            private const uint PartDataGlow = 0x10000;
            private const uint PartDataBlend = 0x20000;

            private bool mPresent;
            private bool mSized;
            private byte[] mUnread;

            // system block
            private uint mCRC;
            private uint mFlags;
            private byte mPattern;
            private float mMaxAge;
            private float mStartAge;
            private float mInnerAngle;
            private float mOuterAngle;
            private float mBurstRate;
            private float mBurstRadius;
            private float mBurstSpeedMin;
            private float mBurstSpeedMax;
            private byte mBurstPartCount;
            private Vector3 mAngularVelocity;
            private Vector3 mPartAcceleration;
            private UUID mTexture;
            private UUID mTarget;

            // particle block
            private uint mPartDataFlags;
            private float mPartMaxAge;
            private uint mPartStartColor;
            private uint mPartEndColor;
            private byte mPartStartScaleX;
            private byte mPartStartScaleY;
            private byte mPartEndScaleX;
            private byte mPartEndScaleY;
            private byte mPartStartGlow;
            private byte mPartEndGlow;
            private byte mBlendFuncSource;
            private byte mBlendFuncDest;

            public ParticleSystem(byte[] data, int pos)
            {
                this = new ParticleSystem();
                if (data == null)
                    return;
                int length = data.Length - pos;
                if (length == LegacyBlockSize)
                {
                    ReadSystem(data, pos);
                    ReadPart(data, pos + SystemBlockSize, LegacyPartBlockSize);
                    mPresent = true;
                }
                else if (length >= 4 + SystemBlockSize + 4 + LegacyPartBlockSize
                    && (int)Bin.U32(data, pos) == SystemBlockSize)
                {
                    pos += 4;
                    ReadSystem(data, pos);
                    pos += SystemBlockSize;
                    int partSize = (int)Bin.U32(data, pos);
                    pos += 4;
                    ReadPart(data, pos, Math.Min(partSize, data.Length - pos));
                    mSized = true;
                    mPresent = true;
                }
                else if (length > 0)
                {
                    // not a layout known here: kept as it is
                    mUnread = Copy(data, pos);
                }
            }

            private void ReadSystem(byte[] d, int pos)
            {
                mCRC = Bin.U32(d, pos);
                mFlags = Bin.U32(d, pos + 4);
                mPattern = d[pos + 8];
                mMaxAge = Bin.Fixed(Bin.U16(d, pos + 9), false, 8, 8);
                mStartAge = Bin.Fixed(Bin.U16(d, pos + 11), false, 8, 8);
                mInnerAngle = Bin.Fixed(d[pos + 13], false, 3, 5);
                mOuterAngle = Bin.Fixed(d[pos + 14], false, 3, 5);
                mBurstRate = Bin.Fixed(Bin.U16(d, pos + 15), false, 8, 8);
                mBurstRadius = Bin.Fixed(Bin.U16(d, pos + 17), false, 8, 8);
                mBurstSpeedMin = Bin.Fixed(Bin.U16(d, pos + 19), false, 8, 8);
                mBurstSpeedMax = Bin.Fixed(Bin.U16(d, pos + 21), false, 8, 8);
                mBurstPartCount = d[pos + 23];
                mAngularVelocity = SignedVector(d, pos + 24);
                mPartAcceleration = SignedVector(d, pos + 30);
                mTexture = new UUID(d, pos + 36);
                mTarget = new UUID(d, pos + 52);
            }

            private void ReadPart(byte[] d, int pos, int size)
            {
                mPartDataFlags = Bin.U32(d, pos);
                mPartMaxAge = Bin.Fixed(Bin.U16(d, pos + 4), false, 8, 8);
                mPartStartColor = Bin.U32(d, pos + 6);
                mPartEndColor = Bin.U32(d, pos + 10);
                mPartStartScaleX = d[pos + 14];
                mPartStartScaleY = d[pos + 15];
                mPartEndScaleX = d[pos + 16];
                mPartEndScaleY = d[pos + 17];
                int next = pos + LegacyPartBlockSize;
                size -= LegacyPartBlockSize;
                if ((mPartDataFlags & PartDataGlow) != 0 && size >= 2)
                {
                    mPartStartGlow = d[next];
                    mPartEndGlow = d[next + 1];
                    next += 2;
                    size -= 2;
                }
                if ((mPartDataFlags & PartDataBlend) != 0 && size >= 2)
                {
                    mBlendFuncSource = d[next];
                    mBlendFuncDest = d[next + 1];
                }
            }

            private static Vector3 SignedVector(byte[] d, int pos)
            {
                return new Vector3(
                    Bin.Fixed(Bin.U16(d, pos), true, 8, 7),
                    Bin.Fixed(Bin.U16(d, pos + 2), true, 8, 7),
                    Bin.Fixed(Bin.U16(d, pos + 4), true, 8, 7));
            }

            private static void SignedVector(Stream s, Vector3 v)
            {
                Bin.U16(s, (ushort)Bin.ToFixed(v.X, true, 8, 7));
                Bin.U16(s, (ushort)Bin.ToFixed(v.Y, true, 8, 7));
                Bin.U16(s, (ushort)Bin.ToFixed(v.Z, true, 8, 7));
            }

            /// <summary>The block, or no bytes when the prim has no particle system.</summary>
            public byte[] GetBytes()
            {
                MemoryStream s = new MemoryStream();
                if (!mPresent)
                    return mUnread != null ? (byte[])mUnread.Clone() : s.ToArray();

                bool extra = (mPartDataFlags & (PartDataGlow | PartDataBlend)) != 0;
                bool sized = mSized || extra;
                if (sized)
                    Bin.U32(s, SystemBlockSize);

                Bin.U32(s, mCRC);
                Bin.U32(s, mFlags);
                s.WriteByte(mPattern);
                Bin.U16(s, (ushort)Bin.ToFixed(mMaxAge, false, 8, 8));
                Bin.U16(s, (ushort)Bin.ToFixed(mStartAge, false, 8, 8));
                s.WriteByte((byte)Bin.ToFixed(mInnerAngle, false, 3, 5));
                s.WriteByte((byte)Bin.ToFixed(mOuterAngle, false, 3, 5));
                Bin.U16(s, (ushort)Bin.ToFixed(mBurstRate, false, 8, 8));
                Bin.U16(s, (ushort)Bin.ToFixed(mBurstRadius, false, 8, 8));
                Bin.U16(s, (ushort)Bin.ToFixed(mBurstSpeedMin, false, 8, 8));
                Bin.U16(s, (ushort)Bin.ToFixed(mBurstSpeedMax, false, 8, 8));
                s.WriteByte(mBurstPartCount);
                SignedVector(s, mAngularVelocity);
                SignedVector(s, mPartAcceleration);
                Bin.Id(s, mTexture);
                Bin.Id(s, mTarget);

                if (sized)
                {
                    int partSize = LegacyPartBlockSize;
                    if ((mPartDataFlags & PartDataGlow) != 0)
                        partSize += 2;
                    if ((mPartDataFlags & PartDataBlend) != 0)
                        partSize += 2;
                    Bin.U32(s, (uint)partSize);
                }

                Bin.U32(s, mPartDataFlags);
                Bin.U16(s, (ushort)Bin.ToFixed(mPartMaxAge, false, 8, 8));
                Bin.U32(s, mPartStartColor);
                Bin.U32(s, mPartEndColor);
                s.WriteByte(mPartStartScaleX);
                s.WriteByte(mPartStartScaleY);
                s.WriteByte(mPartEndScaleX);
                s.WriteByte(mPartEndScaleY);
                if (sized && (mPartDataFlags & PartDataGlow) != 0)
                {
                    s.WriteByte(mPartStartGlow);
                    s.WriteByte(mPartEndGlow);
                }
                if (sized && (mPartDataFlags & PartDataBlend) != 0)
                {
                    s.WriteByte(mBlendFuncSource);
                    s.WriteByte(mBlendFuncDest);
                }
                return s.ToArray();
            }
        }
    }
}
