namespace MyInventory.Model.Assets
{
    /// <summary>
    /// How a compound value (vector, quaternion, colour) is laid out in XML:
    /// Deep as child elements of its own element, Flat as siblings prefixed with its name
    /// </summary>
    public enum CompoundElement
    {
        Deep,
        /// <summary>
        /// With Flat, a vector named Pos is written as PosX, PosY and PosZ.
        /// </summary>
        Flat
    }
}
