// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// A prim: its shape (ConstructionData), properties, extra parameters (flexible, light, sculpt) and the
// protocol's quantised shape values. TextureEntry, TextureAnimation and ParticleSystem are in their own files.
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenMetaverse
{
    public partial class Primitive
    {
        public struct ConstructionData
        {
            public byte profileCurve;
            public PathCurve PathCurve;
            public float PathEnd;
            public float PathRadiusOffset;
            public float PathSkew;
            public float PathScaleX;
            public float PathScaleY;
            public float PathShearX;
            public float PathShearY;
            public float PathTaperX;
            public float PathTaperY;
            public float PathBegin;
            public float PathTwist;
            public float PathTwistBegin;
            public float PathRevolutions;
            public float ProfileBegin;
            public float ProfileEnd;
            public float ProfileHollow;
            public Material Material;
            public byte State;
            public PCode PCode;

            /// <summary>The profile shape: the low nibble of profileCurve.</summary>
            public ProfileCurve ProfileCurve
            {
                get { return (ProfileCurve)(profileCurve & 0x0F); }
                set { profileCurve = (byte)((profileCurve & 0xF0) | ((byte)value & 0x0F)); }
            }

            /// <summary>The hollow shape: the high nibble of profileCurve.</summary>
            public HoleType ProfileHole
            {
                get { return (HoleType)(profileCurve & 0xF0); }
                set { profileCurve = (byte)((profileCurve & 0x0F) | ((byte)value & 0xF0)); }
            }
        }

        public class ObjectProperties
        {
            public UUID CreatorID;
            public UUID OwnerID;
            public UUID GroupID;
            public UUID LastOwnerID;
            public UUID FolderID;
            public DateTime CreationDate;
            public Permissions Permissions;
            public int OwnershipCost;
            public SaleType SaleType;
            public int SalePrice;
            public ObjectCategory Category;
            public short InventorySerial;
            public string Name = string.Empty;
            public string Description = string.Empty;
            public string TouchName = string.Empty;
            public string SitName = string.Empty;

            internal ObjectProperties Copy()
            {
                return (ObjectProperties)MemberwiseClone();
            }
        }

        /// <summary>Flexible extra parameter (type 0x10, 16 bytes).</summary>
        public class FlexibleData
        {
            public int Softness;
            public float Tension;
            public float Drag;
            public float Gravity;
            public float Wind;
            public Vector3 Force;

            public FlexibleData()
            {
            }

            internal FlexibleData(byte[] data, int pos, int length)
            {
                if (length < 4)
                    return;
                byte tension = data[pos];
                byte drag = data[pos + 1];
                Softness = ((tension >> 6) & 2) | ((drag >> 7) & 1);
                Tension = (tension & 0x7F) / 10f;
                Drag = (drag & 0x7F) / 10f;
                Gravity = data[pos + 2] / 10f - 10f;
                Wind = data[pos + 3] / 10f;
                if (length >= 16)
                    Force = Bin.Vec3(data, pos + 4);
            }

            internal byte[] GetBytes()
            {
                MemoryStream s = new MemoryStream();
                s.WriteByte((byte)(ToTenths(Tension, 0x7F) | ((Softness & 2) << 6)));
                s.WriteByte((byte)(ToTenths(Drag, 0x7F) | ((Softness & 1) << 7)));
                s.WriteByte(ToTenths(Gravity + 10f, 0xFF));
                s.WriteByte(ToTenths(Wind, 0xFF));
                Bin.Vec3(s, Force);
                return s.ToArray();
            }

            private static byte ToTenths(float v, int max)
            {
                int b = (int)(v * 10.01f);
                return (byte)Math.Max(0, Math.Min(max, b));
            }
        }

        /// <summary>Light extra parameter (type 0x20, 16 bytes: colour with the intensity as alpha, radius, cutoff, falloff).</summary>
        public class LightData
        {
            public Color4 Color;
            public float Intensity;
            public float Radius;
            public float Cutoff;
            public float Falloff;

            public LightData()
            {
            }

            internal LightData(byte[] data, int pos, int length)
            {
                if (length < 16)
                    return;
                Color.R = data[pos] / 255f;
                Color.G = data[pos + 1] / 255f;
                Color.B = data[pos + 2] / 255f;
                Color.A = 1f;
                Intensity = data[pos + 3] / 255f;
                Radius = Bin.F32(data, pos + 4);
                Cutoff = Bin.F32(data, pos + 8);
                Falloff = Bin.F32(data, pos + 12);
            }

            internal byte[] GetBytes()
            {
                MemoryStream s = new MemoryStream();
                s.WriteByte(Bin.UnitByte(Color.R));
                s.WriteByte(Bin.UnitByte(Color.G));
                s.WriteByte(Bin.UnitByte(Color.B));
                s.WriteByte(Bin.UnitByte(Intensity));
                Bin.F32(s, Radius);
                Bin.F32(s, Cutoff);
                Bin.F32(s, Falloff);
                return s.ToArray();
            }
        }

        /// <summary>Sculpt extra parameter (type 0x30, 17 bytes: texture or mesh id, type byte with its flags).</summary>
        public class SculptData
        {
            public UUID SculptTexture;
            private byte mType;

            public SculptType Type
            {
                get { return (SculptType)mType; }
                set { mType = (byte)value; }
            }

            public SculptData()
            {
            }

            public SculptData(byte[] data, int pos)
            {
                if (data == null || data.Length - pos < 17)
                    return;
                SculptTexture = new UUID(data, pos);
                mType = data[pos + 16];
            }

            public byte[] GetBytes()
            {
                byte[] data = new byte[17];
                SculptTexture.ToBytes(data, 0);
                data[16] = mType;
                return data;
            }
        }

        private const ushort FlexibleParam = 0x10;
        private const ushort LightParam = 0x20;
        private const ushort SculptParam = 0x30;

        public UUID ID;
        public uint LocalID;
        public uint ParentID;
        public ulong RegionHandle;
        public PrimFlags Flags;
        public ConstructionData PrimData;
        public ObjectProperties Properties;
        public TextureEntry Textures = new TextureEntry(UUID.Zero);
        public FlexibleData Flexible;
        public LightData Light;
        public SculptData Sculpt;
        public TextureAnimation TextureAnim;
        public ParticleSystem ParticleSys;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        public Vector3 Acceleration;
        public string Text = string.Empty;
        public Color4 TextColor;
        public ClickAction ClickAction;

        /// <summary>Extra parameters of types this stand-in does not read, kept to be written back.</summary>
        private List<KeyValuePair<ushort, byte[]>> mOtherParams = new List<KeyValuePair<ushort, byte[]>>();

        public Primitive()
        {
        }

        public Primitive(Primitive prim)
        {
            ID = prim.ID;
            LocalID = prim.LocalID;
            ParentID = prim.ParentID;
            RegionHandle = prim.RegionHandle;
            Flags = prim.Flags;
            PrimData = prim.PrimData;
            Properties = prim.Properties == null ? null : prim.Properties.Copy();
            Textures = prim.Textures == null ? null : prim.Textures.Copy();
            if (prim.Flexible != null)
                Flexible = new FlexibleData(prim.Flexible.GetBytes(), 0, 16);
            if (prim.Light != null)
            {
                Light = new LightData();
                Light.Color = prim.Light.Color;
                Light.Intensity = prim.Light.Intensity;
                Light.Radius = prim.Light.Radius;
                Light.Cutoff = prim.Light.Cutoff;
                Light.Falloff = prim.Light.Falloff;
            }
            if (prim.Sculpt != null)
                Sculpt = new SculptData(prim.Sculpt.GetBytes(), 0);
            TextureAnim = prim.TextureAnim;
            ParticleSys = prim.ParticleSys;
            Position = prim.Position;
            Rotation = prim.Rotation;
            Scale = prim.Scale;
            Velocity = prim.Velocity;
            AngularVelocity = prim.AngularVelocity;
            Acceleration = prim.Acceleration;
            Text = prim.Text;
            TextColor = prim.TextColor;
            ClickAction = prim.ClickAction;
            mOtherParams = new List<KeyValuePair<ushort, byte[]>>(prim.mOtherParams);
        }

        /// <summary>The kind of prim, from the sculpt parameter or the profile and path curves.</summary>
        public PrimType Type
        {
            // Only the low three bits of the sculpt type, PathCurve and ProfileCurve decide here.
            // A circle path with a circle profile always gives Torus, a half circle gives Sphere
            // only on a Circle path, and a Circle2 path always gives Unknown. libopenmetaverse
            // also looks at PathScaleY to tell a sphere from a torus, and it accepts Circle2 for a
            // sphere.
            get
            {
                if (Sculpt != null && Sculpt.SculptTexture != UUID.Zero && ((byte)Sculpt.Type & 0x07) != (byte)SculptType.None)
                    return ((byte)Sculpt.Type & 0x07) == (byte)SculptType.Mesh ? PrimType.Mesh : PrimType.Sculpt;

                bool linear = PrimData.PathCurve == PathCurve.Line || PrimData.PathCurve == PathCurve.Flexible;
                bool circular = PrimData.PathCurve == PathCurve.Circle;
                switch (PrimData.ProfileCurve)
                {
                    case ProfileCurve.Square:
                        return linear ? PrimType.Box : circular ? PrimType.Tube : PrimType.Unknown;
                    case ProfileCurve.Circle:
                        return linear ? PrimType.Cylinder : circular ? PrimType.Torus : PrimType.Unknown;
                    case ProfileCurve.HalfCircle:
                        return circular ? PrimType.Sphere : PrimType.Unknown;
                    case ProfileCurve.IsoTriangle:
                    case ProfileCurve.EqualTriangle:
                    case ProfileCurve.RightTriangle:
                        return linear ? PrimType.Prism : circular ? PrimType.Ring : PrimType.Unknown;
                    default:
                        return PrimType.Unknown;
                }
            }
        }

        /// <summary>
        /// Reads the extra parameters block (count byte, then per parameter a 16-bit type, a 32-bit size and
        /// the data) and sets Flexible, Light and Sculpt from it. Returns the number of bytes read.
        /// </summary>
        public int SetExtraParamsFromBytes(byte[] data, int pos)
        {
            Flexible = null;
            Light = null;
            Sculpt = null;
            mOtherParams.Clear();

            if (data == null || data.Length <= pos)
                return 0;

            int start = pos;
            int count = data[pos++];
            for (int i = 0; i < count && pos + 6 <= data.Length; i++)
            {
                ushort type = Bin.U16(data, pos);
                int size = (int)Bin.U32(data, pos + 2);
                pos += 6;
                if (size < 0 || pos + size > data.Length)
                    break;

                switch (type)
                {
                    case FlexibleParam:
                        Flexible = new FlexibleData(data, pos, size);
                        break;
                    case LightParam:
                        Light = new LightData(data, pos, size);
                        break;
                    case SculptParam:
                        Sculpt = new SculptData(data, pos);
                        break;
                    default:
                        byte[] other = new byte[size];
                        Buffer.BlockCopy(data, pos, other, 0, size);
                        mOtherParams.Add(new KeyValuePair<ushort, byte[]>(type, other));
                        break;
                }
                pos += size;
            }
            return pos - start;
        }

        /// <summary>Writes Flexible, Light and Sculpt (and any other parameters read) as the extra parameters block.</summary>
        public byte[] GetExtraParamsBytes()
        {
            List<KeyValuePair<ushort, byte[]>> blocks = new List<KeyValuePair<ushort, byte[]>>();
            if (Flexible != null)
                blocks.Add(new KeyValuePair<ushort, byte[]>(FlexibleParam, Flexible.GetBytes()));
            if (Light != null)
                blocks.Add(new KeyValuePair<ushort, byte[]>(LightParam, Light.GetBytes()));
            if (Sculpt != null)
                blocks.Add(new KeyValuePair<ushort, byte[]>(SculptParam, Sculpt.GetBytes()));
            blocks.AddRange(mOtherParams);

            MemoryStream s = new MemoryStream();
            s.WriteByte((byte)blocks.Count);
            foreach (KeyValuePair<ushort, byte[]> block in blocks)
            {
                Bin.U16(s, block.Key);
                Bin.U32(s, (uint)block.Value.Length);
                s.Write(block.Value, 0, block.Value.Length);
            }
            return s.ToArray();
        }

        // The protocol's quantisation of the shape values.

        public static float UnpackBeginCut(ushort beginCut)
        {
            return beginCut * 0.00002f;
        }

        public static float UnpackEndCut(ushort endCut)
        {
            return (50000 - endCut) * 0.00002f;
        }

        public static float UnpackPathScale(byte pathScale)
        {
            return (200 - pathScale) * 0.01f;
        }

        public static float UnpackPathShear(sbyte pathShear)
        {
            return pathShear * 0.01f;
        }

        public static float UnpackPathTwist(sbyte pathTwist)
        {
            return pathTwist * 0.01f;
        }

        public static float UnpackPathTaper(sbyte pathTaper)
        {
            return pathTaper * 0.01f;
        }

        public static float UnpackPathRevolutions(byte pathRevolutions)
        {
            return pathRevolutions * 0.015f + 1f;
        }

        public static float UnpackProfileHollow(ushort profileHollow)
        {
            return profileHollow * 0.00002f;
        }

        public static ushort PackBeginCut(float beginCut)
        {
            return (ushort)Math.Round(beginCut / 0.00002f);
        }

        public static ushort PackEndCut(float endCut)
        {
            return (ushort)(50000 - Math.Round(endCut / 0.00002f));
        }

        public static byte PackPathScale(float pathScale)
        {
            return (byte)(200 - Math.Round(pathScale / 0.01f));
        }

        public static sbyte PackPathShear(float pathShear)
        {
            return (sbyte)Math.Round(pathShear / 0.01f);
        }

        public static sbyte PackPathTwist(float pathTwist)
        {
            return (sbyte)Math.Round(pathTwist / 0.01f);
        }

        public static sbyte PackPathTaper(float pathTaper)
        {
            return (sbyte)Math.Round(pathTaper / 0.01f);
        }

        public static byte PackPathRevolutions(float pathRevolutions)
        {
            return (byte)Math.Round((pathRevolutions - 1f) / 0.015f);
        }

        public static ushort PackProfileHollow(float profileHollow)
        {
            return (ushort)Math.Round(profileHollow / 0.00002f);
        }

        public override bool Equals(object obj)
        {
            Primitive other = obj as Primitive;
            return other != null && other.ID == ID;
        }

        public override int GetHashCode()
        {
            // Hashes the ID alone, matching Equals, so a prim keeps its hash when it moves or
            // changes. libopenmetaverse's Primitive mixes many other fields into its hash.
            return ID.GetHashCode();
        }

        /// <summary>Two prims are equal when both are null, or they have the same ID.</summary>
        public static bool operator ==(Primitive lhs, Primitive rhs)
        {
            if (ReferenceEquals(lhs, rhs))
                return true;
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null))
                return false;
            return lhs.ID == rhs.ID;
        }

        public static bool operator !=(Primitive lhs, Primitive rhs)
        {
            return !(lhs == rhs);
        }
    }
}
