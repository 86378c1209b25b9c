using System;
using MyInventory.Model;

namespace MyInventory.Sources.Grid
{
    /// <summary>
    /// Decides which items of an account's inventory have their assets downloaded
    /// </summary>
    public interface IDownloadPolicy
    {
        Guid Id { get; }

        string Name { get; }

        Account Account { get; set; }

        /// <summary>
        /// When true, stored assets are ignored, so assets are downloaded again and saved over the
        /// stored copies.
        /// </summary>
        bool OverwriteExistingAssets { get; }

        bool IsDownloadAllowed(Item item);
    }
}
