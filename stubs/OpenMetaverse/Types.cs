// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// The value types: UUID, Vector3, Quaternion, Color4.
using System;

namespace OpenMetaverse
{
    public struct UUID : IEquatable<UUID>
    {
        public Guid Guid;

        public static readonly UUID Zero = new UUID(Guid.Empty);

        public UUID(Guid val)
        {
            Guid = val;
        }

        public UUID(string val)
        {
            Guid = string.IsNullOrEmpty(val) ? Guid.Empty : new Guid(val.Trim());
        }

        /// <summary>
        /// In this stub this constructor, ToBytes and GetBytes are internal, so code outside this
        /// assembly cannot call them; in libopenmetaverse all three are public.
        /// </summary>
        internal UUID(byte[] data, int pos)
        {
            // network byte order, as the protocol sends it
            byte[] g = new byte[16];
            g[0] = data[pos + 3]; g[1] = data[pos + 2]; g[2] = data[pos + 1]; g[3] = data[pos];
            g[4] = data[pos + 5]; g[5] = data[pos + 4];
            g[6] = data[pos + 7]; g[7] = data[pos + 6];
            Buffer.BlockCopy(data, pos + 8, g, 8, 8);
            Guid = new Guid(g);
        }

        internal void ToBytes(byte[] dest, int pos)
        {
            byte[] g = Guid.ToByteArray();
            dest[pos] = g[3]; dest[pos + 1] = g[2]; dest[pos + 2] = g[1]; dest[pos + 3] = g[0];
            dest[pos + 4] = g[5]; dest[pos + 5] = g[4];
            dest[pos + 6] = g[7]; dest[pos + 7] = g[6];
            Buffer.BlockCopy(g, 8, dest, pos + 8, 8);
        }

        internal byte[] GetBytes()
        {
            byte[] b = new byte[16];
            ToBytes(b, 0);
            return b;
        }

        public static bool TryParse(string val, out UUID result)
        {
            Guid g;
            if (val != null && Guid.TryParse(val.Trim(), out g))
            {
                result = new UUID(g);
                return true;
            }
            result = Zero;
            return false;
        }

        public bool Equals(UUID other)
        {
            return Guid == other.Guid;
        }

        public override bool Equals(object obj)
        {
            return obj is UUID && Equals((UUID)obj);
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }

        public override string ToString()
        {
            return Guid.ToString("D");
        }

        public static bool operator ==(UUID lhs, UUID rhs)
        {
            return lhs.Guid == rhs.Guid;
        }

        public static bool operator !=(UUID lhs, UUID rhs)
        {
            return lhs.Guid != rhs.Guid;
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 value1, Vector3 value2)
        {
            return new Vector3(value1.X + value2.X, value1.Y + value2.Y, value1.Z + value2.Z);
        }
    }

    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public static readonly Quaternion Identity = new Quaternion { W = 1f };
    }

    public struct Color4
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public static readonly Color4 Black = new Color4 { A = 1f };
    }
}
