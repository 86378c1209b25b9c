/*
 * Uploads a wearable together with the textures it references. It decodes the wearable supplied by
 * the subclass and uploads each texture found among SubAssets, into a Dependencies folder unless
 * the destination is a task folder. It then rewrites the wearable's texture ids to the newly
 * uploaded ids, re-encodes it and uploads the wearable last. The destination push and pop are
 * guarded by the same condition, so the wearable itself lands in the original folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.Assets;
using OpenMetaverse;

namespace MyInventory.Model.Assets
{
    public abstract class WearableAsset : CompoundAsset
    {
        /// <summary>
        /// Subclasses return the wearable object that is decoded, edited and re-encoded here.
        /// </summary>
        protected abstract AssetWearable GetOmvImplementation();

        protected WearableAsset() : base()
        {
        }

        public override IEnumerable<MyInventory.Model.Item> Upload(OpenMetaverse.GridClient client,
            ItemAssetUploadTask task, string name)
        {
            List<Item> subItems = new List<Item>();

            // Switch the upload destination
            if (!task.Destination.IsTaskFolder)
            {
                // Sub-asset uploads inside the loop read task.Destination, so they go into this
                // new folder until the pop below.
                Folder dependencies = Utilities.CreateFolder(client, task.Destination.Id, "Dependencies");
                task.PushNewDestination(dependencies);
            }

            // Uploade dependencies and change references
            AssetWearable wearable = GetOmvImplementation();
            wearable.Decode();

            Dictionary<Guid, Guid> textureMapping = new Dictionary<Guid, Guid>();
            foreach (KeyValuePair<AvatarTextureIndex, UUID> texEntry in wearable.Textures)
            {
                // Only slots whose texture id matches a SubAssets reference are uploaded; other
                // slots keep their original ids.
                AssetReference subAssetRef = SubAssets.FirstOrDefault(
                    (r) => { return r.Reference == texEntry.Value.Guid; });

                if (subAssetRef != null)
                {
                    // For example, item "Red Shirt" and slot UpperShirt give "Red Shirt Under
                    // shirt".
                    string assetName = task.Item.Name + " " + GetFriendlyTextureName(texEntry.Key);

                    if (subAssetRef.Asset != null)
                    {
                        // A null result is treated as no items.
                        IEnumerable<Item> results = subAssetRef.Asset.Upload(client, task, assetName) ?? new List<Item>();
                        // The first returned item's AssetId becomes the new id. If several slots
                        // share one texture, each slot uploads it again but only the first mapping
                        // is kept.
                        if (results.Any() && !textureMapping.ContainsKey(subAssetRef.Reference))
                        {
                            textureMapping.Add(subAssetRef.Reference, results.First().AssetId);
                        }
                        subItems.AddRange(results);
                    }
                }
            }

            if (!task.Destination.IsTaskFolder)
                task.PopDestination();

            // The keys are copied first because assigning into a Dictionary while enumerating it
            // throws.
            List<AvatarTextureIndex> keys = wearable.Textures.Keys.ToList();
            for (int i = 0; i < keys.Count; i++)
            {
                var texKey = keys[i];
                Guid mappedId;
                if (textureMapping.TryGetValue(wearable.Textures[texKey].Guid, out mappedId))
                    wearable.Textures[texKey] = mappedId.ToUUID();
            }
            // Regenerates AssetData from the edited texture table.
            wearable.Encode();

            // The clone carries the re-encoded bytes, so this instance's Data stays as it was.
            Asset assetToUpload = (Asset)Clone();
            assetToUpload.Data = wearable.AssetData;
            Item wearableItem = Utilities.UploadAssetViaUdp(client, task.Destination, task.Item, assetToUpload);
            if (wearableItem != null)
                task.Destination.AddChild(wearableItem);
            // The wearable's item is appended after its textures even when the upload returned
            // null.
            subItems.Add(wearableItem);
            return subItems;
        }

        /// <summary>
        /// Gives a display label for a texture slot. Slots not listed fall back to the enum name.
        /// </summary>
        private static string GetFriendlyTextureName(AvatarTextureIndex idx)
        {
            switch (idx)
            {
                case AvatarTextureIndex.HeadBodypaint: return "Head";
                case AvatarTextureIndex.UpperBodypaint: return "Upper body";
                case AvatarTextureIndex.LowerBodypaint: return "Lower body";
                case AvatarTextureIndex.UpperUndershirt: return "Under shirt (upper)";
                case AvatarTextureIndex.LowerUnderpants: return "Under shirt (lower)";
                case AvatarTextureIndex.UpperShirt: return "Under shirt";
                case AvatarTextureIndex.LowerPants: return "Pants (lower)";
                case AvatarTextureIndex.EyesIris: return "Iris";
                case AvatarTextureIndex.LowerShoes: return "Shoes";
                case AvatarTextureIndex.LowerSocks: return "Socks";
                case AvatarTextureIndex.UpperJacket: return "Jacket (upper)";
                case AvatarTextureIndex.LowerJacket: return "Jacket (lower)";
                case AvatarTextureIndex.UpperGloves: return "Gloves";
                case AvatarTextureIndex.LowerAlpha: return "Alpha (lower body)";
                case AvatarTextureIndex.UpperAlpha: return "Alpha (upper body)";
                case AvatarTextureIndex.HeadAlpha: return "Alpha (head)";
                case AvatarTextureIndex.EyesAlpha: return "Alpha (eyes)";
                case AvatarTextureIndex.HairAlpha: return "Alpha (hair)";
                case AvatarTextureIndex.HeadTattoo: return "Tattoo (head)";
                case AvatarTextureIndex.UpperTattoo: return "Tattoo (upper body)";
                case AvatarTextureIndex.LowerTattoo: return "Tattoo (lower body)";
                default: return idx.ToString();
            }
        }
    }        
}
