namespace MyInventory.Sources.Iar
{
    /// <summary>
    /// The top level folder of an inventory archive that an entry belongs to
    /// </summary>
    public enum FolderType
    {
        /// <summary>
        /// None marks an entry outside every known top-level folder.
        /// </summary>
        None = 0,
        Asset,
        Object,
        Inventory,
        Terrain,
        Setting
    }
}
