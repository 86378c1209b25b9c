// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// The five permission masks of an item or object.
namespace OpenMetaverse
{
    /// <summary>
    /// Five masks compared field by field. The hash XORs them, so equal values hash alike, while
    /// different mask sets can share a hash.
    /// </summary>
    public struct Permissions
    {
        public PermissionMask BaseMask;
        public PermissionMask EveryoneMask;
        public PermissionMask GroupMask;
        public PermissionMask NextOwnerMask;
        public PermissionMask OwnerMask;

        public Permissions(uint baseMask, uint everyoneMask, uint groupMask, uint nextOwnerMask, uint ownerMask)
        {
            BaseMask = (PermissionMask)baseMask;
            EveryoneMask = (PermissionMask)everyoneMask;
            GroupMask = (PermissionMask)groupMask;
            NextOwnerMask = (PermissionMask)nextOwnerMask;
            OwnerMask = (PermissionMask)ownerMask;
        }

        public override bool Equals(object obj)
        {
            return obj is Permissions && this == (Permissions)obj;
        }

        public override int GetHashCode()
        {
            return ((uint)BaseMask ^ (uint)EveryoneMask ^ (uint)GroupMask ^ (uint)NextOwnerMask ^ (uint)OwnerMask).GetHashCode();
        }

        public static bool operator ==(Permissions lhs, Permissions rhs)
        {
            return lhs.BaseMask == rhs.BaseMask && lhs.EveryoneMask == rhs.EveryoneMask && lhs.GroupMask == rhs.GroupMask
                && lhs.NextOwnerMask == rhs.NextOwnerMask && lhs.OwnerMask == rhs.OwnerMask;
        }

        public static bool operator !=(Permissions lhs, Permissions rhs)
        {
            return !(lhs == rhs);
        }
    }
}
