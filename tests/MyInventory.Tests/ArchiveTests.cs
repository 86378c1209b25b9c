/*
 * Tests that import a sample inventory archive into a fresh test database and check what ends up
 * stored there. Import builds an IarSource over the sample file, hands it the database through
 * Initialize and then runs Import. The other test classes reuse Import and the fixed ids declared
 * here. The tests read results back through the Context repositories, decode stored asset bytes
 * with OpenMetaverse, and write a prim to XML and read it back. The last test checks which zip
 * files the source accepts.
 */
using System;
using System.Linq;
using MyInventory.Model;
using MyInventory.Model.Assets;
using MyInventory.Sources.Iar;
using OpenMetaverse;
using Xunit;

namespace MyInventory.Tests
{
    public class ArchiveTests
    {
        /// <summary>
        /// Fixed ids that the sample archive must contain. Tests look up stored assets and folders
        /// by these values, so they have to match sample.iar.
        /// </summary>
        public static readonly Guid TextureAssetId = new Guid("a5e70000-0000-4000-8000-000000000001");
        public static readonly Guid NotecardAssetId = new Guid("a5e70000-0000-4000-8000-000000000002");
        public static readonly Guid ClothingAssetId = new Guid("a5e70000-0000-4000-8000-000000000004");
        public static readonly Guid ObjectAssetId = new Guid("a5e70000-0000-4000-8000-000000000005");
        public static readonly Guid StuffFolderId = new Guid("f01d0000-0000-4000-8000-000000000002");

        /// <summary>
        /// Import takes no database argument, so Initialize has to be called first to give the
        /// source the database it will write into.
        /// </summary>
        public static IarSource Import(Divan.ICouchDatabase couchDb)
        {
            var iar = new IarSource(TestDatabase.DataPath("sample.iar"));
            iar.Initialize(couchDb);
            iar.Import();
            return iar;
        }

        [Fact]
        public void ImportGivesTheArchivesFoldersItemsAndAssets()
        {
            var couchDb = TestDatabase.Create();
            var iar = Import(couchDb);

            // The inventory is read back through the repository by the id the import assigned, so
            // the test checks stored data and not the source's in-memory copy.
            var inventory = Context.Inventories.GetById(couchDb, iar.Inventory.Id);
            Assert.Equal("My Inventory", inventory.Root.Name);
            // Names are sorted before comparing, so the assertion does not depend on the order in
            // which folders are stored.
            Assert.Equal(new[] { "Stuff", "Textures" }, inventory.Root.Folders.Select(f => f.Name).OrderBy(n => n));

            var stuff = inventory.GetFolder(StuffFolderId);
            Assert.Equal(new[] { "Hello Script", "Read Me", "Red Shirt", "Sample Box" }, stuff.Items.Select(i => i.Name).OrderBy(n => n));
            var notecard = stuff.Items.Single(i => i.Name == "Read Me");
            Assert.Equal(AssetType.Notecard, notecard.AssetType);
            Assert.Equal(NotecardAssetId, notecard.AssetId);
            // The notecard's next-owner mask must carry Copy but not Modify.
            Assert.False(notecard.Permissions.NextOwnerMask.HasFlag(PermissionMask.Modify));
            Assert.True(notecard.Permissions.NextOwnerMask.HasFlag(PermissionMask.Copy));

            // The predicate i => true selects every item. The item's name is passed as the failure
            // message, so a missing asset names the item that refers to it.
            foreach (var item in inventory.FindItems(i => true))
            {
                Assert.True(Context.Assets.HasAsset(couchDb, item.AssetId), item.Name);
            }
        }

        [Fact]
        public void AssetsDecodeToTheValuesPutInThem()
        {
            var couchDb = TestDatabase.Create();
            Import(couchDb);

            // The reference holds only the asset id until Realize loads it from the database. Only
            // after that is Asset.Data available to decode.
            var stored = new AssetReference(NotecardAssetId);
            stored.Realize(couchDb);
            var notecard = new OpenMetaverse.Assets.AssetNotecard(new UUID(NotecardAssetId), stored.Asset.Data);
            // OpenMetaverse's own notecard parser is used, so the stored bytes must be in the
            // format that library reads. The one embedded item must point at the texture asset.
            Assert.True(notecard.Decode());
            Assert.Equal(TextureAssetId, notecard.EmbeddedItems.Single().AssetUUID.Guid);

            // The casts require the repository to return the asset subclass that matches the
            // stored type: ClothingAsset here and ObjectAsset below.
            var clothing = (ClothingAsset)Context.Assets.GetByAssetId(couchDb, ClothingAssetId);
            Assert.Equal(WearableType.Shirt, clothing.WearableType);
            Assert.Equal(TextureAssetId, clothing.SubAssets.Single().Reference);

            var box = (ObjectAsset)Context.Assets.GetByAssetId(couchDb, ObjectAssetId);
            var prim = box.Primitives.Single();
            Assert.Equal("Sample Box", prim.Name);
            Assert.Equal(TextureAssetId, prim.DefaultTexture.Reference);
            Assert.Equal("Box Script", prim.TaskFolder.Items.Single().Name);
            var omv = prim.OmvPrimitive;
            // The float checks use xUnit's precision overload, which compares values rounded to 3
            // decimal places.
            Assert.Equal(new Vector3(0.5f, 1f, 2f), omv.Scale);
            Assert.Equal(0.5f, omv.PrimData.ProfileHollow, 3);
            Assert.Equal(5f, omv.Light.Radius, 3);
        }

        [Fact]
        public void TextureDecodesToItsPixels()
        {
            var couchDb = TestDatabase.Create();
            Import(couchDb);
            var texture = new AssetReference(TextureAssetId);
            texture.Realize(couchDb);

            OpenMetaverse.Imaging.ManagedImage managed;
            System.Drawing.Image image;
            // OpenJPEG decodes the stored JPEG2000 bytes into a System.Drawing image. Assert.True
            // fails the test if decoding returns false.
            Assert.True(OpenMetaverse.Imaging.OpenJPEG.DecodeToImage(texture.Asset.Data, out managed, out image));
            var bitmap = (System.Drawing.Bitmap)image;
            // The expected 8x8 pattern is red = 36*x and green = 36*y, with blue 255 where x+y is
            // odd and 0 otherwise. For example, (7,0) gives (252,0,255) and (2,2) gives (72,72,0).
            // The largest channel value is 36*7 = 252, which stays within a byte.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    Assert.Equal(System.Drawing.Color.FromArgb(36 * x, 36 * y, (x + y) % 2 == 1 ? 255 : 0).ToArgb(), bitmap.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void PrimWrittenBackReadsBackEqual()
        {
            var couchDb = TestDatabase.Create();
            Import(couchDb);
            var prim = ((ObjectAsset)Context.Assets.GetByAssetId(couchDb, ObjectAssetId)).Primitives.Single();

            // ToXml returns bytes, which are wrapped in a MemoryStream for the XmlReader that
            // ReadFromXml parses.
            var again = Prim.ReadFromXml(System.Xml.XmlReader.Create(new System.IO.MemoryStream(prim.ToXml())));

            // Equal XML means everything serialized came back unchanged. Taper and rotation are
            // also compared on the decoded OpenMetaverse objects.
            Assert.Equal(prim.ToXml(), again.ToXml());
            Assert.Equal(prim.OmvPrimitive.PrimData.PathTaperX, again.OmvPrimitive.PrimData.PathTaperX, 3);
            Assert.Equal(prim.OmvPrimitive.Rotation, again.OmvPrimitive.Rotation);
        }

        [Fact]
        public void ZipHoldingTwoArchivesIsRefused()
        {
            // IsZipfileUseable takes only a path. A zip holding two archives is refused and one
            // holding a single archive is accepted.
            Assert.False(IarSource.IsZipfileUseable(TestDatabase.DataPath("two.zip")));
            Assert.True(IarSource.IsZipfileUseable(TestDatabase.DataPath("one.zip")));
        }
    }
}
