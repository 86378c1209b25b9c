/*
 * Storage tests against the test database through the repositories: seeding on start, save, read
 * and delete, revision conflicts, a persist that fails for only one node, dropping orphaned nodes
 * on read, and filling an empty byte stream. NewInventory and AddItem build a minimal inventory
 * with a fresh id and a root folder that has a null parent, then add items with fresh asset ids.
 * Most tests use an unseeded database, so only the documents they create are present.
 */
using System;
using System.Linq;
using Divan;
using MyInventory.Model;
using MyInventory.Sources.Grid;
using MyInventory.Sources.Grid.Repositories;
using MyInventory.UI;
using Xunit;

namespace MyInventory.Tests
{
    public class StorageTests
    {
        [Fact]
        public void StartSeedsAnEmptyDatabaseOnce()
        {
            var couchDb = TestDatabase.Create(seeded: false);
            // Startup runs twice on the same database. The exact lists asserted below fail if the
            // second run adds duplicates.
            for (int start = 0; start < 2; start++)
            {
                MainClass.SetupDatabaseViews(couchDb);
                new Context().PopulateCacheWithDefaults(couchDb);
            }

            Assert.Equal(new[] { "aditi", "local", "osgrid", "robin" }, Grids.GetAll(couchDb).Select(g => g.Nick).OrderBy(n => n));
            var accounts = Accounts.GetAll(couchDb);
            Assert.Equal(new[] { "Casey Marsh@robin", "Robin Hale@robin" }, accounts.Select(a => a.Name).OrderBy(n => n));
            var destination = Context.Inventories.GetById(couchDb, MainWindow.DestinationId);
            Assert.Equal("My inventory", destination.Root.Name);
        }

        [Fact]
        public void DocumentRoundTripsThroughRepositories()
        {
            var couchDb = TestDatabase.Create(seeded: false);
            // On an unseeded database this grid is the only one, so the lookup by nick has a
            // single possible match.
            var grid = new Grid { Name = "Test grid", Nick = "test", LoginUrl = "http://localhost:9100", Platform = "OpenSim" };
            Grids.Save(couchDb, grid);

            var read = Grids.GetByNick(couchDb, "test");
            Assert.Equal(grid.DocId, read.DocId);
            Assert.Equal("http://localhost:9100", read.LoginUrl);

            // After the delete, neither the lookup by document id nor the lookup by nick may find
            // the grid.
            Grids.Delete(couchDb, read);
            Assert.Null(Grids.GetByDocId(couchDb, grid.DocId));
            Assert.Null(Grids.GetByNick(couchDb, "test"));
        }

        [Fact]
        public void ConflictingSaveRaises()
        {
            var couchDb = TestDatabase.Create();
            // Both copies start at the same revision. Saving the first moves the stored revision
            // on, so saving the second, now stale, copy must throw CouchConflictException.
            var first = Grids.GetByNick(couchDb, "local");
            var second = Grids.GetByNick(couchDb, "local");
            first.Name = "first";
            Grids.Save(couchDb, first);
            second.Name = "second";
            Assert.Throws<CouchConflictException>(() => Grids.Save(couchDb, second));

            // an item saved over a newer revision is refused, unless it may overwrite it
            var inventory = NewInventory(couchDb);
            var item = AddItem(inventory, inventory.Root, "note");
            var stale = Context.Inventories.GetItemById(couchDb, item.Id);
            item.Name = "first";
            Context.Inventories.Save(couchDb, item);
            stale.Name = "second";
            Assert.Throws<CouchConflictException>(() => Context.Inventories.Save(couchDb, stale));
            // Passing true lets the stale copy overwrite the newer revision, so the stored name
            // becomes "second".
            Context.Inventories.Save(couchDb, stale, true);
            Assert.Equal("second", Context.Inventories.GetItemById(couchDb, item.Id).Name);
        }

        private static Inventory NewInventory(ICouchDatabase couchDb)
        {
            var inventory = new Inventory(Guid.NewGuid());
            inventory.Initialize(couchDb);
            // A null parent makes this folder the inventory's root.
            inventory.AddFolder(new Folder(Folder.FolderType.Plain) { Name = "root" }, null);
            return inventory;
        }

        private static Item AddItem(Inventory inventory, Folder parent, string name)
        {
            // The new item's asset id is fresh, and no asset is stored under it.
            var item = new Item { Name = name, AssetId = Guid.NewGuid() };
            inventory.AddItem(item, parent);
            return item;
        }

        [Fact]
        public void PersistSavesTheOtherNodesWhenOneFailsAndReportsIt()
        {
            var couchDb = TestDatabase.Create(seeded: false);
            var inventory = NewInventory(couchDb);
            var first = AddItem(inventory, inventory.Root, "first");
            var second = AddItem(inventory, inventory.Root, "second");
            // A separate copy of the first item is saved, so the inventory's own copy of that item
            // is now stale.
            var elsewhere = Context.Inventories.GetItemById(couchDb, first.Id);
            elsewhere.Name = "changed elsewhere";
            Context.Inventories.Save(couchDb, elsewhere);

            first.Name = "first renamed";
            second.Name = "second renamed";
            // Persist throws for the stale first item, but the second item must still have been
            // saved.
            Assert.Throws<CouchConflictException>(() => inventory.Persist());
            Assert.Equal("second renamed", Context.Inventories.GetItemById(couchDb, second.Id).Name);
        }

        [Fact]
        public void NodesWhoseParentRecordIsGoneAreDroppedWhenTheInventoryIsRead()
        {
            var couchDb = TestDatabase.Create(seeded: false);
            var inventory = NewInventory(couchDb);
            var folder = new Folder(Folder.FolderType.Plain) { Name = "gone" };
            inventory.AddFolder(folder, inventory.Root);
            inventory.AddFolder(new Folder(Folder.FolderType.Plain) { Name = "inner" }, folder);
            AddItem(inventory, folder, "orphan");
            // Only the folder's own document is deleted. Its inner folder and item still name it
            // as parent, so on rereading both are dropped, leaving an empty root and no items
            // anywhere.
            couchDb.DeleteDocument(folder);

            var reread = new Inventory(inventory.Id);
            reread.Initialize(couchDb);
            Assert.Equal("root", reread.Root.Name);
            Assert.Empty(reread.Root.Nodes);
            Assert.Empty(reread.FindItems(i => true));
        }

        [Fact]
        public void AssetSavedOverAnEmptyByteStreamFillsIt()
        {
            var couchDb = TestDatabase.Create(seeded: false);
            var data = new byte[] { 1, 2, 3 };
            // The ByteStream document's id is the SHA1 of its data. An empty stream is stored
            // first under the hash of the real data, and saving the asset must fill that stream
            // with the three bytes.
            string hash = MyInventory.Model.ByteStream.GetSHA1(data);
            couchDb.SaveDocument(new MyInventory.Model.ByteStream(new byte[0], hash));

            Context.Assets.Save(couchDb, new MyInventory.Model.Assets.NotecardAsset(Guid.NewGuid()) { Data = data });
            Assert.Equal(data, couchDb.GetDocument<MyInventory.Model.ByteStream>(hash).Data);
        }
    }
}
