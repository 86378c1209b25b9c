using System;
using System.Collections.Generic;

namespace MyInventory.Sources.Iar
{
    /// <summary>
    /// Assets present on every grid, which an archive need not carry
    /// </summary>
    public static class KnownAssetIds
    {
        private static readonly HashSet<Guid> mKnown = new HashSet<Guid>
        {
            new Guid("89556747-24cb-43ed-920b-47caed15465f"), // default (plywood) texture
            new Guid("5748decc-f629-461c-9a36-a35a221fe21f"), // blank texture
            new Guid("8dcd4a48-2d37-4909-9f78-f7a9eb4ef903"), // transparent texture
            new Guid("8b5fec65-8d8d-9dc5-cda8-8fdf2716e361"), // media texture
        };

        /// <summary>
        /// True only for the ids in the set above. Every other asset an item refers to has to come
        /// from the archive itself.
        /// </summary>
        public static bool IsKnown(Guid assetId)
        {
            return mKnown.Contains(assetId);
        }
    }
}
