// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// The enums, with the numeric values of the Second Life / OpenSim protocol (archives and grids carry these numbers).
using System;

namespace OpenMetaverse
{
    public enum AssetType : sbyte
    {
        Unknown = -1,
        Texture = 0,
        Sound = 1,
        CallingCard = 2,
        Landmark = 3,
        Clothing = 5,
        Object = 6,
        Notecard = 7,
        Folder = 8,
        RootFolder = 9,
        LSLText = 10,
        LSLBytecode = 11,
        TextureTGA = 12,
        Bodypart = 13,
        TrashFolder = 14,
        SnapshotFolder = 15,
        LostAndFoundFolder = 16,
        SoundWAV = 17,
        ImageTGA = 18,
        ImageJPEG = 19,
        Animation = 20,
        Gesture = 21,
        Simstate = 22,
        FavoriteFolder = 23,
        Link = 24,
        LinkFolder = 25,
        CurrentOutfitFolder = 46,
        OutfitFolder = 47,
        MyOutfitsFolder = 48,
        Mesh = 49,
        Inbox = 50
    }

    public enum InventoryType : sbyte
    {
        Unknown = -1,
        Texture = 0,
        Sound = 1,
        CallingCard = 2,
        Landmark = 3,
        Object = 6,
        Notecard = 7,
        Category = 8,
        RootCategory = 9,
        LSL = 10,
        Attachment = 17,
        Wearable = 18,
        Animation = 19,
        Gesture = 20,
        Mesh = 22
    }

    [Flags]
    public enum PermissionMask : uint
    {
        None = 0,
        Transfer = 1 << 13,
        Modify = 1 << 14,
        Copy = 1 << 15,
        Move = 1 << 19,
        Damage = 1 << 20,
        All = Transfer | Modify | Copy | Move
    }

    public enum WearableType : byte
    {
        Shape = 0,
        Skin = 1,
        Hair = 2,
        Eyes = 3,
        Shirt = 4,
        Pants = 5,
        Shoes = 6,
        Socks = 7,
        Jacket = 8,
        Gloves = 9,
        Undershirt = 10,
        Underpants = 11,
        Skirt = 12,
        Alpha = 13,
        Tattoo = 14,
        Physics = 15
    }

    public enum AvatarTextureIndex
    {
        HeadBodypaint = 0,
        UpperShirt = 1,
        LowerPants = 2,
        EyesIris = 3,
        UpperBodypaint = 5,
        LowerBodypaint = 6,
        LowerShoes = 7,
        LowerSocks = 12,
        UpperJacket = 13,
        LowerJacket = 14,
        UpperGloves = 15,
        UpperUndershirt = 16,
        LowerUnderpants = 17,
        LowerAlpha = 21,
        UpperAlpha = 22,
        HeadAlpha = 23,
        EyesAlpha = 24,
        HairAlpha = 25,
        HeadTattoo = 26,
        UpperTattoo = 27,
        LowerTattoo = 28
    }

    /// <summary>
    /// SaleType has no named values here, unlike libopenmetaverse, which names Not, Original, Copy
    /// and Contents. Any byte still casts to it, and ToString gives the number rather than a name.
    /// </summary>
    public enum SaleType : byte
    {
    }

    /// <summary>Object flags; archives write them by name ("Flags" element), so all names are here.</summary>
    [Flags]
    public enum PrimFlags : uint
    {
        None = 0,
        Physics = 0x00000001,
        CreateSelected = 0x00000002,
        ObjectModify = 0x00000004,
        ObjectCopy = 0x00000008,
        ObjectAnyOwner = 0x00000010,
        ObjectYouOwner = 0x00000020,
        Scripted = 0x00000040,
        Touch = 0x00000080,
        ObjectMove = 0x00000100,
        Money = 0x00000200,
        Phantom = 0x00000400,
        InventoryEmpty = 0x00000800,
        JointHinge = 0x00001000,
        JointP2P = 0x00002000,
        JointWheel = 0x00004000,
        JointLP2P = 0x00008000,
        AllowInventoryDrop = 0x00010000,
        ObjectTransfer = 0x00020000,
        ObjectGroupOwned = 0x00040000,
        ObjectYouOfficer = 0x00080000,
        CameraDecoupled = 0x00100000,
        AnimSource = 0x00200000,
        CameraSource = 0x00400000,
        CastShadows = 0x00800000,
        DieAtEdge = 0x01000000,
        ReturnAtEdge = 0x02000000,
        Sandbox = 0x04000000,
        Flying = 0x08000000,
        ObjectOwnerModify = 0x10000000,
        TemporaryOnRez = 0x20000000,
        Temporary = 0x40000000,
        ZlibCompressed = 0x80000000
    }

    /// <summary>
    /// No named values here, unlike libopenmetaverse. Casts still work, and ToString gives the
    /// number.
    /// </summary>
    public enum PCode : byte
    {
    }

    /// <summary>
    /// No named values here, unlike libopenmetaverse. Casts still work, and ToString gives the
    /// number.
    /// </summary>
    public enum Material : byte
    {
    }

    public enum PathCurve : byte
    {
        Line = 0x10,
        Circle = 0x20,
        Circle2 = 0x30,
        Test = 0x40,
        Flexible = 0x80
    }

    public enum ProfileCurve : byte
    {
        Circle = 0x00,
        Square = 0x01,
        IsoTriangle = 0x02,
        EqualTriangle = 0x03,
        RightTriangle = 0x04,
        HalfCircle = 0x05
    }

    /// <summary>The hollow shape: the high nibble of the profile curve byte; archives write it by name.</summary>
    public enum HoleType : byte
    {
        Same = 0x00,
        Circle = 0x10,
        Square = 0x20,
        Triangle = 0x30
    }

    public enum SculptType : byte
    {
        None = 0,
        Sphere = 1,
        Torus = 2,
        Plane = 3,
        Cylinder = 4,
        Mesh = 5,
        Invert = 64,
        Mirror = 128
    }

    /// <summary>
    /// No named values here, unlike libopenmetaverse. Casts still work, and ToString gives the
    /// number.
    /// </summary>
    public enum ClickAction : byte
    {
    }

    /// <summary>
    /// No named values here, unlike libopenmetaverse. Casts still work, and ToString gives the
    /// number.
    /// </summary>
    public enum ObjectCategory : uint
    {
    }

    public enum PrimType
    {
        Unknown = 0,
        Box = 1,
        Cylinder = 2,
        Prism = 3,
        Sphere = 4,
        Torus = 5,
        Tube = 6,
        Ring = 7,
        Sculpt = 8,
        Mesh = 9
    }

    public enum DeRezDestination : byte
    {
        AgentInventoryTake = 4,
        TrashFolder = 6
    }
}

namespace OpenMetaverse.Assets
{
    public enum GestureStepType : byte
    {
        Animation = 0,
        Sound = 1,
        Chat = 2,
        Wait = 3,
        EOF = 4
    }
}
