/*
 * Tests that build the main window on a fresh database and drive its private handlers by name
 * through Ui.Call, reading private fields through Ui.Field or reflection. Most tests first import
 * the sample archive with ArchiveTests.Import and look items up by its ids and names. Ui.Pump runs
 * pending GTK events, so row expansion, loading and removal have taken effect before a check.
 * Persistence is checked by calling OnExit and then building a new Inventory from the database.
 */
using System.Linq;
using Gtk;
using MyInventory.Model;
using MyInventory.Model.Assets;
using MyInventory.UI;
using Xunit;

namespace MyInventory.Tests
{
    /// <summary>
    /// The windows are closed, not destroyed: a main window stays subscribed to the status events that later tests publish
    /// </summary>
    public class MainWindowTests
    {
        [Fact]
        public void StartShowsTheSeededSourcesAndMyInventory()
        {
            var couchDb = TestDatabase.Create();
            var window = new MainWindow(couchDb);
            window.Show();

            // The source list must show the two seeded accounts, and the destination tree must
            // show a single root row.
            var sources = Ui.Rows(Ui.Field<TreeView>(window, "SourceList").Model).Cast<ISource>();
            Assert.Equal(new[] { "Casey Marsh@robin", "Robin Hale@robin" }, sources.Select(s => s.Name).OrderBy(n => n));
            var destination = Ui.Rows(Ui.Field<TreeView>(window, "DestinationInventoryTree").Model).Cast<Element>();
            Assert.Equal("My inventory", destination.Single().Name);
            Ui.Close(window);
        }

        [Fact]
        public void ExpandingAFolderShowsItsItemsAssetsAndCollapsingHidesThem()
        {
            var couchDb = TestDatabase.Create();
            var iar = ArchiveTests.Import(couchDb);
            var window = new MainWindow(couchDb);
            // Selecting the archive source fills SourceInventoryTree with its folders and items.
            Ui.Call(window, "SourceSelected", iar);
            var tree = Ui.Field<TreeView>(window, "SourceInventoryTree");
            var stuff = iar.Inventory.GetFolder(ArchiveTests.StuffFolderId);
            var box = stuff.Items.Single(i => i.Name == "Sample Box");
            var stuffPath = tree.Model.GetPath(Ui.Find(tree.Model, stuff));

            // Expanding down to the "Stuff" row and pumping lets the window add that folder's rows
            // before asset display is set up.
            tree.ExpandToPath(stuffPath);
            Ui.Pump();
            Ui.Call(window, "SetupDisplayOfItemAssets", new ItemLink(box)); // as a link to it shown in "My inventory" does
            Ui.Pump();
            // The box item's row must then have exactly one child, its ObjectAsset, and that
            // asset's row must have one Prim child.
            var boxRows = Ui.Rows(tree.Model, Ui.Find(tree.Model, box));
            var boxAsset = Assert.IsType<ObjectAsset>(boxRows.Single());
            Assert.Equal("Sample Box", Ui.Rows(tree.Model, Ui.Find(tree.Model, boxAsset)).Cast<Prim>().Single().Name);

            // After collapsing "Stuff" and pumping, the box row must have no children left.
            tree.CollapseRow(stuffPath);
            Ui.Pump();
            Assert.Empty(Ui.Rows(tree.Model, Ui.Find(tree.Model, box)));
            Ui.Close(window);
        }

        [Fact]
        public void ALinkDroppedIntoMyInventoryIsThereAfterItIsReadAgain()
        {
            var couchDb = TestDatabase.Create();
            var iar = ArchiveTests.Import(couchDb);
            var window = new MainWindow(couchDb);
            var stuff = iar.Inventory.GetFolder(ArchiveTests.StuffFolderId);

            var root = Ui.Field<Inventory>(window, "mDestination").Root;
            // mDropTarget is set by reflection to the same folder that is passed to
            // AddLinkToInventory, as a drop onto that folder would leave it.
            typeof(MainWindow).GetField("mDropTarget", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, root);
            Ui.Call(window, "AddLinkToInventory", root, new FolderLink(stuff));
            // OnExit is called with a sender and empty event args, as the exit event would call
            // it, so that the destination inventory is saved before it is read again.
            Ui.Call(window, "OnExit", window, System.EventArgs.Empty);

            var reread = new Inventory(MainWindow.DestinationId); // as stored, not the repository's cached copy
            reread.Initialize(couchDb);
            var link = reread.Root.Nodes.OfType<FolderLink>().Single();
            // The stored link holds only its target's reference until Realize loads the target
            // from the database.
            link.Realize(couchDb);
            Assert.Equal("Stuff", link.Target.Name);
            Ui.Close(window);
        }

        [Fact]
        public void ContextMenuAddsFoldersAndRemovesLinks()
        {
            var couchDb = TestDatabase.Create();
            var iar = ArchiveTests.Import(couchDb);
            var window = new MainWindow(couchDb);
            var root = Ui.Field<Inventory>(window, "mDestination").Root;
            // entry builds the destination context menu for an element and picks the menu item by
            // its label text. The menu is built anew on every call, so each Activate acts on a
            // fresh menu.
            System.Func<Element, string, MenuItem> entry = (e, label) =>
                ((System.Collections.Generic.IEnumerable<MenuItem>)Ui.Call(window, "GetDestinationInventoryContextMenu", e)).Single(m => ((Label)m.Child).Text == label);

            entry(root, "Add folder").Activate();
            // Root had no folders before, so Single finds the folder just added.
            var added = root.Folders.Single();
            typeof(MainWindow).GetField("mDropTarget", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, added);
            var kept = new ItemLink(iar.Inventory.FindItems(i => i.Name == "Read Me").Single());
            var removed = new FolderLink(iar.Inventory.GetFolder(ArchiveTests.StuffFolderId));
            Ui.Call(window, "AddLinkToInventory", added, kept);
            Ui.Call(window, "AddLinkToInventory", added, removed);
            // Removing the folder link must leave only the item link under the new folder.
            entry(removed, "Remove").Activate();
            Ui.Call(window, "SourceSelected", iar);
            Ui.Field<TreeView>(window, "SourceInventoryTree").ExpandAll(); // updates the items the removed link showed
            Ui.Pump();
            entry(root, "Add folder").Activate();
            // A second folder is added and then removed by taking the last one. The first folder
            // must remain, as the same instance.
            entry(root.Folders.Last(), "Remove").Activate();
            Assert.Same(added, root.Folders.Single());
            Ui.Call(window, "OnExit", window, System.EventArgs.Empty);

            var reread = new Inventory(MainWindow.DestinationId);
            reread.Initialize(couchDb);
            var folder = reread.Root.Folders.Single();
            Assert.Equal("New folder", folder.Name);
            // After rereading, the saved folder keeps its default name and holds only the kept
            // item link, matched by id.
            Assert.Equal(kept.Id, folder.Nodes.Single().Id);
            Ui.Close(window);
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
                // DisplayAsset is called with the tree for each selected item, as a double click
                // would. This opens one texture dialog and one notecard dialog.
                Ui.Call(window, "DisplayAsset", tree);
            }

            var toplevels = Window.ListToplevels();
            var texture = toplevels.OfType<DisplayTextureAsset>().Single();
            // The texture dialog's image is 8 pixels wide, like the 8x8 sample texture.
            Assert.Equal(8, Ui.Field<Image>(texture, "Image").Pixbuf.Width);
            var notecard = toplevels.OfType<DisplayTexturalAsset>().Single();
            Assert.Contains("Hello from the sample notecard.", Ui.Field<TextView>(notecard, "Textview").Buffer.Text);
            // Both dialogs are destroyed so that later lookups among the toplevel windows do not
            // find them.
            texture.Destroy();
            notecard.Destroy();
            Ui.Close(window);
        }
    }
}
