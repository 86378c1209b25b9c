namespace MyInventory.Sources.Iar
{
    /// <summary>
    /// An import run in the background (BeginInvoke/EndInvoke)
    /// </summary>
    public delegate void ImportOperation();
}
