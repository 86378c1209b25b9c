using System.Linq;
using Divan;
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
            var grid = new Grid { Name = "Test grid", Nick = "test", LoginUrl = "http://localhost:9100", Platform = "OpenSim" };
            Grids.Save(couchDb, grid);

            var read = Grids.GetByNick(couchDb, "test");
            Assert.Equal(grid.DocId, read.DocId);
            Assert.Equal("http://localhost:9100", read.LoginUrl);

            Grids.Delete(couchDb, read);
            Assert.Null(Grids.GetByDocId(couchDb, grid.DocId));
            Assert.Null(Grids.GetByNick(couchDb, "test"));
        }

        [Fact]
        public void ConflictingSaveRaises()
        {
            var couchDb = TestDatabase.Create();
            var first = Grids.GetByNick(couchDb, "local");
            var second = Grids.GetByNick(couchDb, "local");
            first.Name = "first";
            Grids.Save(couchDb, first);
            second.Name = "second";
            Assert.Throws<CouchConflictException>(() => Grids.Save(couchDb, second));
        }
    }
}
