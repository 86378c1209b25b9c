using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Divan;
using MyInventory.Model;
using MyInventory.Model.Assets;
using MyInventory.Sources.Grid;
using MyInventory.Sources.Grid.Repositories;
using MyInventory.UI;
using MyInventory.UI.Infrastructure;
using OpenMetaverse;
using Xunit;

using Item = MyInventory.Model.Item;

namespace MyInventory.Tests
{
    /// <summary>
    /// Accounts against the grid stand-in (stubs/GridServer) started with the user Robin Hale
    /// </summary>
    public class AccountGridTests : IDisposable
    {
        private const string Password = "secret";
        private readonly Process mGrid;
        private readonly int mPort;

        public AccountGridTests()
        {
            TestDatabase.Init();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            mPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string exe = Path.Combine(Path.GetDirectoryName(typeof(AccountGridTests).Assembly.Location), "GridServer.exe");
            mGrid = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} Robin Hale {2}", exe, mPort, Password))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Standard output is redirected, so it is drained asynchronously by an empty handler;
            // an unread pipe could fill and stall the child.
            mGrid.OutputDataReceived += (s, e) => { };
            mGrid.BeginOutputReadLine();
            // Polls get_grid_info up to 100 times, 100 ms apart, giving the server about ten
            // seconds; the first successful request ends the constructor.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new WebClient().OpenRead(string.Format("http://127.0.0.1:{0}/get_grid_info", mPort)))
                        return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("the grid stand-in did not start");
        }

        public void Dispose()
        {
            if (!mGrid.HasExited)
                mGrid.Kill();
            mGrid.Dispose();
        }

        private static readonly Guid Permissive = new PermissiveDownloadPolicy().Id;

        private Account NewAccount(ICouchDatabase couchDb, string password, Guid policyId, int port = 0)
        {
            // Port 0 means the fixture's grid; any other value builds a grid at that address,
            // which need not have a server behind it.
            string url = "http://localhost:" + (port != 0 ? port : mPort) + "/";
            var grid = new MyInventory.Sources.Grid.Grid
            {
                Name = "Grid stand-in",
                Nick = "standin",
                LoginUrl = url,
                Platform = "OpenSim",
                InventoryServiceUrl = url,
                AssetServiceUrl = url
            };
            Grids.Save(couchDb, grid);
            var account = new Account
            {
                FirstName = "Robin",
                LastName = "Hale",
                Password = Utils.MD5(password),
                IsActive = true,
                Grid = grid,
                GridId = grid.DocId,
                DownloadPolicyId = policyId
            };
            Accounts.Save(couchDb, account);
            account.Initialize(couchDb);
            return account;
        }

        /// <summary>
        /// Links the archive's "Stuff" folder into "My inventory" and exports it with "Export to" of its context menu
        /// </summary>
        private Account ExportStuff(ICouchDatabase couchDb, Guid policyId, out List<Item> archiveItems, bool withLink = false)
        {
            var iar = ArchiveTests.Import(couchDb);
            if (withLink) // a link item beside the item it points to, whose description holds the form's separators
            {
                var readMe = iar.Inventory.FindItems(i => i.Name == "Read Me").Single();
                readMe.Description = "size=L&color=red";
                Context.Inventories.Save(couchDb, readMe);
                // A link's AssetId holds the Id of the item it points to rather than an asset id.
                iar.Inventory.AddItem(new Item { Name = "Read Me link", Description = string.Empty, AssetType = AssetType.Link, InventoryType = readMe.InventoryType, AssetId = readMe.Id }, readMe.Parent);
            }
            // Taken from the archive before export, so later checks can match returned items to
            // originals by name.
            archiveItems = iar.Inventory.FindItems(i => true).ToList();
            var account = NewAccount(couchDb, Password, policyId);
            Assert.True(account.Download()); // the grid's inventory root, which "Export to" needs

            var window = new MainWindow(couchDb);
            var root = Ui.Field<MyInventory.Model.Inventory>(window, "mDestination").Root;
            var link = new FolderLink(iar.Inventory.GetFolder(ArchiveTests.StuffFolderId));
            // The drop target and AddLinkToInventory are private, so both are reached by
            // reflection with the destination root.
            typeof(MainWindow).GetField("mDropTarget", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, root);
            Ui.Call(window, "AddLinkToInventory", root, link);
            using (var status = new StatusRecorder())
            {
                var menu = (IEnumerable<Gtk.MenuItem>)Ui.Call(window, "GetDestinationInventoryContextMenu", link);
                var export = menu.Single(m => ((Gtk.Label)m.Child).Text == "Export to");
                ((Gtk.Menu)export.Submenu).Children.Cast<Gtk.MenuItem>().Single(m => ((Gtk.Label)m.Child).Text == "Robin Hale@standin").Activate();
                // Waits up to 60 s; the last message must then report all 4 items, or 5 when the
                // link was added.
                Assert.True(status.Exported.WaitOne(60000));
                Assert.Contains(withLink ? "Exported 5 of 5 items" : "Exported 4 of 4 items", status.Messages.Last());
            }
            Ui.Close(window);
            return account;
        }

        private static byte[] DataOf(ICouchDatabase couchDb, Guid assetId)
        {
            var asset = new AssetReference(assetId);
            asset.Realize(couchDb);
            // Null when the reference does not realize to an asset in that database.
            return asset.Asset == null ? null : asset.Asset.Data;
        }

        [Fact]
        public void ExportedFolderComesBackWithTheSameAssetsWhenTheAccountIsDownloaded()
        {
            var couchDb = TestDatabase.Create();
            List<Item> archiveItems;
            var account = ExportStuff(couchDb, Permissive, out archiveItems, true);

            // This second download fetches the grid inventory that now holds the exported Stuff
            // folder.
            Assert.True(account.Download());

            var inventory = new MyInventory.Model.Inventory(account.Inventory.Id); // as stored, not the repository's cached copy
            inventory.Initialize(couchDb);
            var stuff = inventory.Root.Folders.Single(f => f.Name == "My inventory").Folders.Single(f => f.Name == "Stuff");
            Assert.Equal(new[] { "Hello Script", "Read Me", "Read Me link", "Red Shirt", "Sample Box" }, stuff.Items.Select(i => i.Name).OrderBy(n => n));
            // The link must point at the new Read Me item, so its target was rewritten to the
            // grid's id.
            Assert.Equal(stuff.Items.Single(i => i.Name == "Read Me").Id, stuff.Items.Single(i => i.IsLink).AssetId);
            foreach (var item in stuff.Items)
            {
                var archived = archiveItems.Single(i => i.Name == item.Name);
                // Exported items get new ids, while description and asset bytes match and the
                // owner becomes the account's avatar; links are skipped for data because their
                // AssetId is an item id.
                Assert.NotEqual(archived.Id, item.Id);
                Assert.Equal(archived.Description, item.Description);
                Assert.Equal(account.AvatarId, item.OwnerId);
                if (!item.IsLink)
                    Assert.Equal(DataOf(couchDb, archived.AssetId), DataOf(couchDb, item.AssetId));
            }
            var box = (ObjectAsset)Context.Assets.GetByAssetId(couchDb, stuff.Items.Single(i => i.Name == "Sample Box").AssetId);
            Assert.Equal("Box Script", box.Primitives.Single().TaskFolder.Items.Single().Name);
        }

        [Fact]
        public void DownloadPolicyDecidesWhichAssetsComeAndImportBringsOnlyItsPart()
        {
            var couchDb = TestDatabase.Create();
            List<Item> archiveItems;
            ExportStuff(couchDb, RestrictedSecondlifePolicy.StaticId, out archiveItems);
            // A second database holds none of the assets, so HasAsset there shows exactly what
            // this account downloaded.
            var other = TestDatabase.Create();
            var downloader = NewAccount(other, Password, RestrictedSecondlifePolicy.StaticId);

            // the avatar created none of the items: the restricted policy downloads none of their assets
            Assert.True(downloader.Download());
            // The root holds one folder holding one folder, the exported Stuff, with four items
            // since no link was added.
            var stuff = downloader.Inventory.Root.Folders.Single().Folders.Single();
            Assert.Equal(4, stuff.Items.Count());
            Assert.All(stuff.Items, i => Assert.False(Context.Assets.HasAsset(other, i.AssetId), i.Name));

            // it owns them all: the permissive Second Life policy downloads them, one item or the folder
            downloader.DownloadPolicyId = PermissiveSecondlifePolicy.StaticId;
            var note = stuff.Items.Single(i => i.Name == "Read Me");
            // One item's download fetches only its asset; Hello Script's stays absent until the
            // whole folder is downloaded.
            Assert.True(downloader.Download(note));
            Assert.True(Context.Assets.HasAsset(other, note.AssetId));
            Assert.False(Context.Assets.HasAsset(other, stuff.Items.Single(i => i.Name == "Hello Script").AssetId));
            Assert.True(downloader.Download(stuff));
            Assert.All(stuff.Items, i => Assert.True(Context.Assets.HasAsset(other, i.AssetId), i.Name));
        }

        [Fact]
        public void AutoConfigureReadsTheGridInfo()
        {
            TestDatabase.Init();
            var dialog = new MyInventory.Sources.Grid.UI.GridEditDialog(TestDatabase.Create(), null);
            Ui.Field<Gtk.Entry>(dialog, "LoginUrlCtl").Text = "localhost:" + mPort;
            Ui.Field<Gtk.Button>(dialog, "AutoConfigureCtl").Click();

            Assert.Equal("local", Ui.Field<Gtk.Entry>(dialog, "NickCtl").Text);
            Assert.Equal("http://localhost:" + mPort + "/", Ui.Field<Gtk.Entry>(dialog, "LoginUrlCtl").Text);
            dialog.Destroy();
        }

        [Fact]
        public void AutoConfigureReportsAnAnswerThatIsNoGridInfo()
        {
            var dialog = new MyInventory.Sources.Grid.UI.GridEditDialog(TestDatabase.Create(), null);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add("http://localhost:" + port + "/");
            server.Start();
            int reported = 0;
            // Neither answer is valid grid info: one is HTML, the other XML cut off inside
            // gridnick.
            foreach (var answer in new[] { "<html><body>No grid here</body></html>", "<gridinfo><gridnick>half" })
            {
                // Each pass queues one asynchronous accept, so the listener answers exactly the
                // one request the click below makes.
                server.BeginGetContext(r =>
                {
                    var response = server.EndGetContext(r).Response;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(answer);
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                }, null);
                // Runs when the GLib main loop next iterates; it answers the first visible message
                // dialog with Ok and counts it, and returning false removes the callback after one
                // run.
                GLib.Idle.Add(() =>
                {
                    var message = Gtk.Window.ListToplevels().OfType<Gtk.MessageDialog>().FirstOrDefault(m => m.Visible);
                    if (message != null)
                    {
                        reported++;
                        message.Respond(Gtk.ResponseType.Ok);
                    }
                    return false;
                });
                Ui.Field<Gtk.Entry>(dialog, "LoginUrlCtl").Text = "localhost:" + port;
                Ui.Field<Gtk.Button>(dialog, "AutoConfigureCtl").Click();
            }
            server.Stop();

            // Two counted dialogs mean each bad answer was reported, and the nick stays empty
            // since neither was accepted.
            Assert.Equal(2, reported);
            Assert.Equal("", Ui.Field<Gtk.Entry>(dialog, "NickCtl").Text);
            dialog.Destroy();
        }

        [Fact]
        public void WrongPasswordOrSilentGridFailsWithAStatusMessage()
        {
            var couchDb = TestDatabase.Create();
            using (var status = new StatusRecorder())
            {
                var account = NewAccount(couchDb, "not the password", Permissive);
                Assert.False(account.Download());
                Assert.Contains(status.Messages, m => m.StartsWith("Login of Robin Hale@standin failed"));
                Assert.Null(account.Inventory);

                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var elsewhere = NewAccount(couchDb, Password, Permissive, closedPort);
                Assert.False(elsewhere.Download());
                // The refused login and the unreachable grid each publish one message containing
                // "failed".
                Assert.Equal(2, status.Messages.Count(m => m.Contains("failed")));
            }
        }

        [Fact]
        public void ContextMenuDownloadsInTheBackground()
        {
            var couchDb = TestDatabase.Create();
            var account = NewAccount(couchDb, Password, Permissive);
            using (var status = new StatusRecorder())
            {
                var download = account.GetContextMenu().Single();
                Assert.Equal("Download", ((Gtk.Label)download.Child).Text);
                // Activate returns before the download ends, so the test waits up to 60 s for the
                // hierarchy event.
                download.Activate();
                Assert.True(status.HierarchyUpdated.WaitOne(60000));
                Assert.Equal("My Inventory", status.UpdatedInventory.Root.Name);
                // The event carries the same Inventory object the account holds.
                Assert.Same(account.Inventory, status.UpdatedInventory);
            }
        }

        /// <summary>
        /// Handlers may run off the test thread, so results reach the test through ManualResetEvent
        /// handles it can wait on.
        /// </summary>
        private class StatusRecorder : ISubscriber, IDisposable
        {
            /// <summary>
            /// Starts with an empty delegate so Dispose can raise it when nothing has subscribed.
            /// </summary>
            public event System.Action Disposed = delegate { };
            public readonly List<string> Messages = new List<string>();
            public readonly ManualResetEvent HierarchyUpdated = new ManualResetEvent(false);
            public readonly ManualResetEvent Exported = new ManualResetEvent(false);
            public MyInventory.Model.Inventory UpdatedInventory;

            public StatusRecorder()
            {
                EventPublisher.Register<StatusMessageEvent>(OnStatus);
                EventPublisher.Register<FolderHierarchyUpdatedEvent>(OnHierarchyUpdated);
            }

            private void OnStatus(StatusMessageEvent e)
            {
                lock (Messages)
                    Messages.Add(e.Message);
                // Either prefix signals Exported, so the wait ends on both kinds of message and
                // the assert on the last message decides the outcome.
                if (e.Message.StartsWith("Exported ") || e.Message.StartsWith("Export to"))
                    Exported.Set();
            }

            private void OnHierarchyUpdated(FolderHierarchyUpdatedEvent e)
            {
                // Stored before Set, so a thread woken by the event finds the inventory already
                // assigned.
                UpdatedInventory = e.Inventory;
                HierarchyUpdated.Set();
            }

            public void Dispose()
            {
                Disposed();
            }
        }
    }
}
