/*
 * Stores a grid login and downloads that avatar's inventory into the local database. The object is
 * a CouchDB document: WriteJson and ReadJson map its fields, and Initialize has to follow reading
 * to resolve the Grid from GridId and load the inventory. Each download or upload runs inside
 * WhileLoggedIn, which logs in, records a changed avatar id, runs the work and logs out
 * afterwards; the menu and IPartialImport entries run it on the thread pool through
 * RunInBackground. A download first mirrors folders and items with FetchFolder, then fetches
 * assets from a queue as the download policy allows.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Divan;
using Gtk;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenMetaverse;
using MyInventory.Model;
using MyInventory.UI;
using MyInventory.UI.Infrastructure;
using MyInventory.Sources.Grid.Repositories;
using MyInventory.Sources.Iar;

using Item = MyInventory.Model.Item;

namespace MyInventory.Sources.Grid
{
    /// <summary>
    /// An avatar's account on a grid: a source whose inventory is downloaded from the grid.
    /// </summary>
    public class Account : ISource, IPartialImport, ICouchDocument, ICanJson
    {
        public static readonly ILog Logger = LogManager.GetLogger("MyInventory.Download");

        private static readonly Gdk.Pixbuf AccountIcon = Element.GetIcon(Element.StockIcons.CallingCard);

        private ICouchDatabase mCouchDb;
        /// <summary>
        /// Id of this account's inventory document; a new account gets a fresh one, and ReadJson
        /// restores the saved one.
        /// </summary>
        private Guid mInventoryId;
        private MyInventory.Model.Inventory mInventory;

        public Account()
        {
            DocId = Guid.NewGuid();
            mInventoryId = Guid.NewGuid();
        }

        /// <summary>
        /// CouchDB sees the id as a string; setting a string that is not a Guid throws
        /// FormatException.
        /// </summary>
        string ICouchDocument.Id
        {
            get { return DocId.ToString(); }
            set { DocId = new Guid(value); }
        }

        /// <summary>
        /// Null until the document has a revision; WriteJson leaves _rev out then.
        /// </summary>
        string ICouchDocument.Rev { get; set; }

        public Guid DocId { get; private set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// The password as it is sent to the grid (MD5 hashed, see AccountManager)
        /// </summary>
        public string Password { get; set; }

        public bool IsActive { get; set; }

        public Grid Grid { get; set; }

        public Guid GridId { get; set; }

        public Guid DownloadPolicyId { get; set; }

        /// <summary>
        /// The avatar's id on its grid, known after the first login
        /// </summary>
        public Guid AvatarId { get; set; }

        /// <summary>
        /// For example "First Last@nick", or just "First Last" while no grid is resolved.
        /// </summary>
        public string Name
        {
            get { return FirstName + " " + LastName + (Grid != null ? "@" + Grid.Nick : string.Empty); }
        }

        public Gdk.Pixbuf Icon
        {
            get { return AccountIcon; }
        }

        public MyInventory.Model.Inventory Inventory
        {
            get { return mInventory; }
        }

        /// <summary>
        /// The database the account was read from
        /// </summary>
        public ICouchDatabase CouchDb
        {
            get { return mCouchDb; }
        }

        /// <summary>
        /// Called after ReadJson; with an empty GridId, Grid stays null and every grid operation
        /// stops in WhileLoggedIn. The inventory is null when none is stored, and EnsureInventory
        /// creates it on the first download.
        /// </summary>
        public void Initialize(ICouchDatabase couchDb)
        {
            mCouchDb = couchDb;
            if (GridId != Guid.Empty)
                Grid = Grids.GetByDocId(couchDb, GridId);
            mInventory = Context.Inventories.GetById(couchDb, mInventoryId);
        }

        /// <summary>
        /// Writes properties only, with no object start or end, so the caller wraps them in the
        /// JSON object.
        /// </summary>
        public virtual void WriteJson(JsonWriter writer)
        {
            writer.WritePropertyName("_id");
            writer.WriteValue(DocId);

            if (((ICouchDocument)this).Rev != null)
            {
                writer.WritePropertyName("_rev");
                writer.WriteValue(((ICouchDocument)this).Rev);
            }

            writer.WritePropertyName("docType");
            writer.WriteValue("Account");

            writer.WritePropertyName("FirstName");
            writer.WriteValue(FirstName);

            writer.WritePropertyName("LastName");
            writer.WriteValue(LastName);

            writer.WritePropertyName("Password");
            writer.WriteValue(Password);

            writer.WritePropertyName("IsActive");
            writer.WriteValue(IsActive);

            writer.WritePropertyName("GridId");
            writer.WriteValue(GridId);

            // the accounts/all view keys on the grid's nick
            writer.WritePropertyName("GridNick");
            writer.WriteValue(Grid != null ? Grid.Nick : null);

            writer.WritePropertyName("DownloadPolicyId");
            writer.WriteValue(DownloadPolicyId);

            writer.WritePropertyName("AvatarId");
            writer.WriteValue(AvatarId);

            writer.WritePropertyName("InventoryId");
            writer.WriteValue(mInventoryId);
        }

        /// <summary>
        /// GridNick is not read back; Grid comes from GridId in Initialize. The Guid fields are
        /// parsed from their string form.
        /// </summary>
        public virtual void ReadJson(JObject obj)
        {
            DocId = new Guid(obj["_id"].Value<string>());
            ((ICouchDocument)this).Rev = obj["_rev"].Value<string>();
            FirstName = obj["FirstName"].Value<string>();
            LastName = obj["LastName"].Value<string>();
            Password = obj["Password"].Value<string>();
            IsActive = obj["IsActive"].Value<bool>();
            GridId = new Guid(obj["GridId"].Value<string>());
            DownloadPolicyId = new Guid(obj["DownloadPolicyId"].Value<string>());
            AvatarId = new Guid(obj["AvatarId"].Value<string>());
            mInventoryId = new Guid(obj["InventoryId"].Value<string>());
        }

        #region Grid work

        public IEnumerable<MenuItem> GetContextMenu()
        {
            var download = new MenuItem("Download");
            // The menu runs the full download; its true or false result is dropped, and failures
            // are already reported as status by WhileLoggedIn.
            download.Activated += (sender, e) => RunInBackground(() => Download());
            return new List<MenuItem> { download };
        }

        /// <summary>
        /// Downloads the folder's part of the inventory (IPartialImport), in the background
        /// </summary>
        public void Import(Folder folder)
        {
            RunInBackground(() => Download(folder));
        }

        /// <summary>
        /// Downloads the item and its asset (IPartialImport), in the background
        /// </summary>
        public void Import(Item item)
        {
            RunInBackground(() => Download(item));
        }

        /// <summary>
        /// BeginInvoke runs the operation on the thread pool; EndInvoke in the callback rethrows
        /// what it threw, so errors WhileLoggedIn lets through end here as a log line and status,
        /// and progress is reset in every case.
        /// </summary>
        private void RunInBackground(ImportOperation operation)
        {
            operation.BeginInvoke(r =>
            {
                try
                {
                    operation.EndInvoke(r);
                }
                catch (Exception exc)
                {
                    Logger.Error(string.Format("Download of the inventory of {0} terminated with an error", Name), exc);
                    Status(string.Format("Download of the inventory of {0} failed: {1}", Name, exc.Message));
                }
                finally
                {
                    EventPublisher.Publish(new ReportProgressEvent(0, 1), this);
                }
            }, null);
        }

        /// <summary>
        /// Downloads the account's inventory from its grid: the folders and items, then the assets that the
        /// download policy allows. False when the login failed or the grid stopped answering.
        /// </summary>
        public bool Download()
        {
            return WhileLoggedIn(client =>
            {
                // The inventory is saved after the folder walk and before the assets, so the
                // folder and item tree is kept even if the asset step stops.
                var inventory = EnsureInventory();
                var gridRoot = client.Inventory.Store.RootFolder;
                if (inventory.Root != null && inventory.Root.Id != gridRoot.UUID.Guid)
                {
                    // the grid holds another inventory than the one downloaded before
                    inventory.RemoveFolder(inventory.Root);
                    inventory.Root = null;
                }
                if (inventory.Root == null)
                    inventory.AddFolder(new Folder(gridRoot), null);
                FetchFolder(client, inventory, inventory.Root);
                Context.Inventories.Save(mCouchDb, inventory);

                // The queue is built from the whole root together with the policy.
                DownloadAssets(client, policy => new ItemDownloadQueue(mCouchDb, inventory.Root, policy));
            });
        }

        /// <summary>
        /// Downloads one folder of the account's inventory again, with its assets
        /// </summary>
        public bool Download(Folder folder)
        {
            return WhileLoggedIn(client =>
            {
                FetchFolder(client, EnsureInventory(), folder);
                // Only this folder is walked and queued; FetchFolder asks the grid for its id, so
                // it has to be a folder of this account's inventory.
                DownloadAssets(client, policy => new ItemDownloadQueue(mCouchDb, folder, policy));
            });
        }

        /// <summary>
        /// Downloads one item of the account's inventory again, with its asset
        /// </summary>
        public bool Download(Item item)
        {
            return WhileLoggedIn(client =>
            {
                // A null answer, such as for an item gone from the grid, becomes a
                // GridConnectionException, which WhileLoggedIn turns into false.
                var gridItem = client.Inventory.FetchItem(new UUID(item.Id), client.Self.AgentID, MainClass.LongTimeout);
                if (gridItem == null)
                    throw new GridConnectionException(string.Format("the grid no longer has the item '{0}'", item.Name));
                UpdateItem(item, gridItem);
                Context.Inventories.Save(mCouchDb, item);
                // The queue holds only this item and is built without the policy.
                DownloadAssets(client, policy => new ItemDownloadQueue(mCouchDb, item));
            });
        }

        /// <summary>
        /// Logs in and uploads what the task holds to the account's inventory on the grid
        /// </summary>
        public void Upload(ItemAssetUploadTask task)
        {
            // The result is ignored; after a failed login or grid error, only the status shows it,
            // and the final status is sent only when the task returns.
            WhileLoggedIn(client =>
            {
                Status(string.Format("Uploading to {0}", Name));
                // the task puts the contents of uploaded prims in the inventory before moving them into the prims
                task.ScratchpadFolder = new Folder(client.Inventory.Store.RootFolder);
                task.Upload(client);
                Status(string.Format("Uploaded to {0}", Name));
            });
        }

        private void Status(string message)
        {
            EventPublisher.Publish(new StatusMessageEvent(message), this);
        }

        /// <summary>
        /// Logs in with the stored password and runs the work; a failed login or a grid that stops answering
        /// ends in a status message and a log line
        /// </summary>
        private bool WhileLoggedIn(Action<GridClient> work)
        {
            // Steps in order: grid check, login, avatar id, work, logout. Exceptions other than
            // WebException and GridConnectionException pass on after the logout, up to
            // RunInBackground.
            if (Grid == null)
            {
                Logger.WarnFormat("The account {0} has no grid", Name);
                Status(string.Format("The account {0} has no grid", Name));
                return false;
            }

            Status(string.Format("Logging in {0}", Name));
            var client = new GridClient();
            if (!client.Network.Login(FirstName, LastName, Password, Utilities.EnsureHttpProtocol(Grid.LoginUrl)))
            {
                Logger.WarnFormat("Login of {0} at {1} failed: {2}", Name, Grid.LoginUrl, client.Network.LoginMessage);
                Status(string.Format("Login of {0} failed: {1}", Name, client.Network.LoginMessage));
                return false;
            }

            try
            {
                // Saved only when it changed, for example on the first login while it is still
                // empty; OpenSimDirectUpload uses a stored id to skip its own login.
                if (AvatarId != client.Self.AgentID.Guid)
                {
                    AvatarId = client.Self.AgentID.Guid;
                    Accounts.Save(mCouchDb, this);
                }
                work(client);
                return true;
            }
            catch (Exception e) when (e is WebException || e is GridConnectionException)
            {
                Logger.Error(string.Format("{0}: the grid {1} stopped answering", Name, Grid.Nick), e);
                Status(string.Format("{0}: the grid stopped answering ({1})", Name, e.Message));
                return false;
            }
            finally
            {
                client.Network.Logout();
            }
        }

        /// <summary>
        /// Loads the inventory lazily and creates an empty one named after the account when none is
        /// stored; the new one is initialized but not saved here.
        /// </summary>
        private MyInventory.Model.Inventory EnsureInventory()
        {
            if (mInventory == null)
                mInventory = Context.Inventories.GetById(mCouchDb, mInventoryId);
            if (mInventory == null)
            {
                mInventory = new MyInventory.Model.Inventory(mInventoryId);
                mInventory.Name = Name;
                mInventory.Initialize(mCouchDb);
            }
            return mInventory;
        }

        /// <summary>
        /// Brings the folder's subfolders and items in the database up to what the grid has
        /// </summary>
        private void FetchFolder(GridClient client, MyInventory.Model.Inventory inventory, Folder folder)
        {
            Status(string.Format("Reading the folder '{0}' of {1}", folder.Name, Name));
            // Asks for the folder's subfolders and items; a null answer throws, so a missing
            // folder is not taken for an empty one. The walk is depth first: each subfolder is
            // fetched completely before the next node.
            foreach (InventoryBase node in client.Inventory.FolderContents(new UUID(folder.Id), client.Self.AgentID, true, true)
                ?? throw new GridConnectionException(string.Format("the grid did not send the contents of the folder '{0}'", folder.Name)))
            {
                if (node is InventoryFolder)
                {
                    var subfolder = inventory.GetFolder(node.UUID.Guid);
                    if (subfolder == null)
                    {
                        subfolder = new Folder((InventoryFolder)node);
                        inventory.AddFolder(subfolder, folder);
                    }
                    else
                    {
                        subfolder.UpdateFromOmv((InventoryFolder)node);
                        // A folder moved on the grid is moved under its new parent here too, then
                        // saved.
                        if (subfolder.Parent != folder)
                        {
                            subfolder.Parent.RemoveChild(subfolder);
                            folder.AddChild(subfolder);
                        }
                        Context.Inventories.Save(mCouchDb, subfolder);
                    }
                    FetchFolder(client, inventory, subfolder);
                }
                else if (node is InventoryItem)
                {
                    var item = inventory.GetItem(node.UUID.Guid);
                    if (item == null)
                    {
                        item = new Item(folder, (InventoryItem)node);
                        if (item.AssetLink == null)
                            item.AssetId = Guid.Empty;
                        inventory.AddItem(item, folder);
                    }
                    else
                    {
                        UpdateItem(item, (InventoryItem)node);
                        inventory.UpdateItem(item, folder);
                    }
                }
            }
        }

        /// <summary>
        /// Example: a stored asset id A and a grid asset id B give a new AssetReference to B; with
        /// equal ids an existing link is kept.
        /// </summary>
        private static void UpdateItem(Item item, InventoryItem gridItem)
        {
            // an item whose asset changed on the grid needs the new asset
            if (item.AssetLink == null || item.AssetId != gridItem.AssetUUID.Guid)
                item.AssetLink = new AssetReference(gridItem.AssetUUID.Guid);
            item.UpdateFromOmvItem(gridItem);
        }

        /// <summary>
        /// Downloads the assets of the items that the queue holds, as the account's download policy allows
        /// </summary>
        private void DownloadAssets(GridClient client, Func<IDownloadPolicy, ItemDownloadQueue> makeQueue)
        {
            // Without a known policy only the folder and item tree is kept, and the UI is told
            // that the hierarchy changed.
            var policy = DownloadPolicies.GetInstance(DownloadPolicyId, this);
            if (policy == null)
            {
                Logger.WarnFormat("The account {0} has no known download policy ({1}), no assets are downloaded", Name, DownloadPolicyId);
                Status(string.Format("{0} has no download policy: only the folders and items were downloaded", Name));
                EventPublisher.Publish(new FolderHierarchyUpdatedEvent(mInventory), this);
                return;
            }

            var queue = makeQueue(policy);
            int downloaded = 0;
            // The queue is passed to each task and Count is checked every round, so progress is
            // reported as popped out of pushed.
            while (queue.Count > 0)
            {
                Item item = queue.Leave();
                Status(string.Format("Downloading '{0}' of {1}", item.Name, Name));
                EventPublisher.Publish(new ReportProgressEvent(queue.TotalPopped, queue.TotalPushed), this);
                try
                {
                    new ItemAssetDownloadTask(queue, mInventory.Root, Grid.Platform, policy).Run(client, item, PermissionMask.All, true);
                    downloaded++;
                }
                catch (Exception e) when (!(e is WebException))
                {
                    // Other failures are logged and the loop moves on; a WebException leaves the
                    // loop and ends the whole download in WhileLoggedIn.
                    Logger.Error(string.Format("Download of the asset of '{0}' failed", item.Name), e);
                }
                EventPublisher.Publish(new ReportDownloadCountEvent(downloaded), this);
            }

            // Example: 10 items taken from the queue with 2 failures gives "Downloaded 8 of 10
            // items".
            string result = string.Format("Downloaded {0} of {1} items of {2}", downloaded, queue.TotalPopped, Name);
            Logger.Info(result);
            Status(result);
            EventPublisher.Publish(new FolderHierarchyUpdatedEvent(mInventory), this);
        }

        #endregion
    }
}
