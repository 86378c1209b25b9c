using System.Linq;
using Gtk;
using MyInventory.Model;
using MyInventory.Model.Assets;
using MyInventory.UI;
using Xunit;

namespace MyInventory.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void StartShowsTheSeededSourcesAndMyInventory()
        {
            var couchDb = TestDatabase.Create();
            var window = new MainWindow(couchDb);
            window.Show();

            var sources = Ui.Rows(Ui.Field<TreeView>(window, "SourceList").Model).Cast<ISource>();
            Assert.Equal(new[] { "Casey Marsh@robin", "Robin Hale@robin" }, sources.Select(s => s.Name).OrderBy(n => n));
            var destination = Ui.Rows(Ui.Field<TreeView>(window, "DestinationInventoryTree").Model).Cast<Element>();
            Assert.Equal("My inventory", destination.Single().Name);
            window.Destroy();
        }

        [Fact]
        public void ExpandingAFolderShowsItsItemsAssetsAndCollapsingHidesThem()
        {
            var couchDb = TestDatabase.Create();
            var iar = ArchiveTests.Import(couchDb);
            var window = new MainWindow(couchDb);
            Ui.Call(window, "SourceSelected", iar);
            var tree = Ui.Field<TreeView>(window, "SourceInventoryTree");
            var stuff = iar.Inventory.GetFolder(ArchiveTests.StuffFolderId);
            var box = stuff.Items.Single(i => i.Name == "Sample Box");
            var stuffPath = tree.Model.GetPath(Ui.Find(tree.Model, stuff));

            tree.ExpandToPath(stuffPath);
            Ui.Pump();
            var boxRows = Ui.Rows(tree.Model, Ui.Find(tree.Model, box));
            var boxAsset = Assert.IsType<ObjectAsset>(boxRows.Single());
            Assert.Equal("Sample Box", Ui.Rows(tree.Model, Ui.Find(tree.Model, boxAsset)).Cast<Prim>().Single().Name);

            tree.CollapseRow(stuffPath);
            Ui.Pump();
            Assert.Empty(Ui.Rows(tree.Model, Ui.Find(tree.Model, box)));
            window.Destroy();
        }

        [Fact]
        public void ALinkDroppedIntoMyInventoryIsThereAfterItIsReadAgain()
        {
            var couchDb = TestDatabase.Create();
            var iar = ArchiveTests.Import(couchDb);
            var window = new MainWindow(couchDb);
            var stuff = iar.Inventory.GetFolder(ArchiveTests.StuffFolderId);

            var root = Ui.Field<Inventory>(window, "mDestination").Root;
            typeof(MainWindow).GetField("mDropTarget", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, root);
            Ui.Call(window, "AddLinkToInventory", root, new FolderLink(stuff));
            Ui.Call(window, "OnExit", window, System.EventArgs.Empty);

            var reread = new Inventory(MainWindow.DestinationId); // as stored, not the repository's cached copy
            reread.Initialize(couchDb);
            var link = reread.Root.Nodes.OfType<FolderLink>().Single();
            link.Realize(couchDb);
            Assert.Equal("Stuff", link.Target.Name);
            window.Destroy();
        }

        [Fact]
        public void DoubleClickedTextureAndNotecardOpenTheirDialogs()
        {
            var couchDb = TestDatabase.Create();
            var iar = ArchiveTests.Import(couchDb);
            var window = new MainWindow(couchDb);
            Ui.Call(window, "SourceSelected", iar);
            var tree = Ui.Field<TreeView>(window, "SourceInventoryTree");
            tree.ExpandAll();
            Ui.Pump();

            foreach (var name in new[] { "Checker Texture", "Read Me" })
            {
                var item = iar.Inventory.FindItems(i => i.Name == name).Single();
                tree.Selection.SelectIter(Ui.Find(tree.Model, item));
                Ui.Call(window, "DisplayAsset", tree);
            }

            var toplevels = Window.ListToplevels();
            var texture = toplevels.OfType<DisplayTextureAsset>().Single();
            Assert.Equal(8, Ui.Field<Image>(texture, "Image").Pixbuf.Width);
            var notecard = toplevels.OfType<DisplayTexturalAsset>().Single();
            Assert.Contains("Hello from the sample notecard.", Ui.Field<TextView>(notecard, "Textview").Buffer.Text);
            texture.Destroy();
            notecard.Destroy();
            window.Destroy();
        }
    }
}
