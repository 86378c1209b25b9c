/*
 * Drives the main window of an inventory tool that lists sources (grid accounts and IAR archives),
 * shows the chosen source's inventory in one tree and a single destination inventory, loaded from
 * a CouchDB database, in another. Users drag folders and items from the source tree onto
 * destination folders, where they become links, and context menus import, flatten, add, remove and
 * export nodes. Selecting a source sets mCurrentSource, which the expand and collapse handlers
 * later use to resolve item asset links. Status, progress and count events from EventPublisher are
 * applied on the GTK main loop, and the destination is persisted when the window closes or Exit is
 * chosen.
 */
using System;
using log4net;
using Gtk;
using System.Linq;
using System.Collections.Generic;
using MyInventory.UI.Infrastructure;
using MyInventory.Model;
using GLib;
using Divan;
using MyInventory.Destinations;
using MyInventory.Sources.Iar;
using System.IO;
using Item = MyInventory.Model.Item;
using Assets = MyInventory.Model.Assets;

namespace MyInventory.UI
{
    public partial class MainWindow : Gtk.Window, IDisposable, ISubscriber
    {
        public readonly ILog Logger = LogManager.GetLogger("MyInventory");
        /// <summary>
        /// Fixed id of the destination inventory document; the constructor looks it up and throws
        /// if it is missing, so the database must contain it before the window opens.
        /// </summary>
        public static Guid DestinationId = new Guid(0xcd339bdb, 0x1468, 0x47f8, 0x86, 0x4c, 0xcd, 0xbf, 0x2f, 0x06, 0xcb, 0x31);

        private SourcesStore mSourceStore;
        private SourceInventoryStore mSourceInventoryStore;
        /// <summary>
        /// Source last picked in the source list, by cursor change or popup; the asset set-up and
        /// tear-down methods search its inventory to resolve item asset links, and they skip that
        /// resolution while it is null.
        /// </summary>
        private ISource mCurrentSource;
        private DestinationInventoryStore mDestinationInventoryStore;
        private Inventory mDestination;
        private ICouchDatabase mCouchDb;
        /// <summary>
        /// One target entry shared by both trees: the source tree offers it as a drag source and
        /// the destination tree accepts it, and the OtherWidget flag keeps a tree from accepting
        /// its own drags.
        /// </summary>
        private TargetEntry[] mDragDropTargets;

        private bool disposed;

        /// <summary>
        /// Starts with an empty delegate, so raising it never needs a null check.
        /// </summary>
        public event System.Action Disposed = delegate { };

        /// <summary>
        /// This is set in the DragDrop event.
        /// </summary>
        private Folder mDropTarget;

        public MainWindow(ICouchDatabase couchDb)
            : base(Gtk.WindowType.Toplevel)
        {
            // Build must run first: it creates the tree views and other widgets that the rest of
            // the constructor attaches stores and drag-and-drop to.
            Build();

            mCouchDb = couchDb;

            mDragDropTargets = new TargetEntry[1];
            mDragDropTargets[0] = new TargetEntry("MyTarget",   // Name
                                    TargetFlags.OtherWidget,    // Target flags
                                    0);   // Info

            // Prepare the source inventory tree view
            mSourceInventoryStore = new SourceInventoryStore(SourceInventoryTree);
            mSourceInventoryStore.SetupView();
            SourceInventoryTree.Model = mSourceInventoryStore;
            // Dragging starts with the left button and is offered only as a move; the dragged
            // element is encoded later in OnSourceInventoryTreeDragDataGet.
            SourceInventoryTree.EnableModelDragSource(Gdk.ModifierType.Button1Mask, mDragDropTargets, Gdk.DragAction.Move);

            // Prepare the destination inventory tree view
            mDestinationInventoryStore = new DestinationInventoryStore(DestinationInventoryTree);
            mDestinationInventoryStore.SetupView();
            DestinationInventoryTree.Model = mDestinationInventoryStore;
            // The destination tree accepts the same target as a move; the drop itself is handled
            // in two steps, by OnDestinationInventoryTreeDragDrop and then
            // OnDestinationInventoryTreeDragDataReceived.
            DestinationInventoryTree.EnableModelDragDest(mDragDropTargets, Gdk.DragAction.Move);
            
            // The destination is fetched before the source list is filled; with no matching
            // document the constructor throws and the window never finishes setting up.
            mDestination = Context.Inventories.GetById(mCouchDb, DestinationId);

            if (mDestination == null)
            {
                throw new ApplicationException("The destination inventory does not exist");
            }

            mDestinationInventoryStore.ShowInventory(mDestination);

            // Prepare the source list view
            mSourceStore = new SourcesStore(SourceList);
            mSourceStore.SetupView();
            SourceList.Model = mSourceStore;

            // Grid accounts come first and IAR sources are appended after them, so the source list
            // shows them in that order.
            List<ISource> sources = MyInventory.Sources.Grid.Repositories.Accounts.GetAll(mCouchDb).ToList<ISource>();
            List<ISource> iars = MyInventory.Sources.Iar.Repositories.Iars.GetAll(mCouchDb).ToList<ISource>();
            sources.AddRange(iars);

            mSourceStore.RefreshAll(sources);

            // Register for status message events
            EventPublisher.Register<StatusMessageEvent>(DisplayStatusMessage);

            // Register for progress report events
            EventPublisher.Register<ReportProgressEvent>(UpdateProgressBar);

            // Register for count report events
            EventPublisher.Register<ReportDownloadCountEvent>(UpdateStatistics);
        }


        /// <summary>
        /// Replaces the source tree's contents with the source's inventory under a watch cursor; a
        /// null source or one without an inventory leaves the tree as it was.
        /// </summary>
        protected void SourceSelected(ISource source)
        {
            if (source != null && source.Inventory != null)
            {
                using (var c = new CursorShape(this, Gdk.CursorType.Watch))
                {
                    mSourceInventoryStore.ShowInventory(source.Inventory);
                }
            }
        }


        /// <summary>
        /// Runs the grid list dialog modally and destroys it once Run returns.
        /// </summary>
        protected void ShowGridEditDialog()
        {
            MyInventory.Sources.Grid.UI.GridListDlg dlg = new MyInventory.Sources.Grid.UI.GridListDlg(mCouchDb);
            dlg.Run();
            dlg.Destroy();
        }


        /// <summary>
        /// Realizes an item's assets from the database and publishes ItemUpdatedEvent so views
        /// showing it refresh. A link item whose AssetLink is set is first swapped for the item its
        /// reference names in the current source's inventory; with no current source, or one
        /// without an inventory, the link item itself is realized.
        /// </summary>
        private void SetupDisplayOfItemAssets(Item item)
        {
            // in case we deal with a link, we have to make sure that we resolve the assetLink
            Item realItem = item;
            if (item.IsLink && item.AssetLink != null && mCurrentSource != null)
            {
                Inventory sinv = mCurrentSource.Inventory;
                if (sinv != null)
                    realItem = sinv.GetItem(item.AssetLink.Reference);
            }

            realItem.RealizeAssets(mCouchDb);
            EventPublisher.Publish(new ItemUpdatedEvent(realItem.Id), this);
        }


        /// <summary>
        /// Realizes only the folder's direct children: items directly and item links through their
        /// target, while subfolders and folder links are skipped, so expanding one level does not
        /// load the whole subtree.
        /// </summary>
        private void SetupDisplayOfItemAssets(Folder folder)
        {
            foreach (var n in folder.Nodes)
            {
                var item = n as Item;
                if (item == null && n is ItemLink)
                    item = (n as ItemLink).Target;

                if (item != null)
                    SetupDisplayOfItemAssets(item);
            }
        }


        /// <summary>
        /// Accepts any node kind, following a FolderLink or ItemLink to its target, and does the
        /// work under a watch cursor; node kinds other than these four are ignored. Calls whose
        /// argument is statically a Folder or Item bind to the private overloads instead and show
        /// no watch cursor.
        /// </summary>
        protected void SetupDisplayOfItemAssets(InventoryNode node)
        {
            using (var c = new CursorShape(this, Gdk.CursorType.Watch))
            {
                if (node is Folder || node is FolderLink)
                {
                    Folder folder = node as Folder;

                    if (folder == null)
                        folder = (node as FolderLink).Target;

                    SetupDisplayOfItemAssets(folder);
                }
                else if (node is Item || node is ItemLink)
                {
                    Item item = node as Item;

                    if (item == null)
                        item = (node as ItemLink).Target;

                    SetupDisplayOfItemAssets(item);
                }
            }
        }


        /// <summary>
        /// Mirror of the item set-up: it resolves a link to the real item in the current source the
        /// same way, derealizes its assets and publishes ItemUpdatedEvent so views drop them.
        /// </summary>
        private void TeardownDisplayOfItemAssets(Item i)
        {
            // in case we deal with a link, we have to make sure that we resolve the assetLink
            Item realItem = i;
            if (i.IsLink && i.AssetLink != null && mCurrentSource != null)
            {
                Inventory sinv = mCurrentSource.Inventory;
                if (sinv != null)
                    realItem = sinv.GetItem(i.AssetLink.Reference);
            }

            realItem.DerealizeAssets();
            EventPublisher.Publish(new ItemUpdatedEvent(realItem.Id), this);
        }


        /// <summary>
        /// As in the set-up overload, only direct items and item-link targets are torn down;
        /// subfolders keep their state.
        /// </summary>
        private void TeardownDisplayOfItemAssets(Folder f)
        {
            foreach (var n in f.Nodes)
            {
                var item = n as Item;
                if (item == null && n is ItemLink)
                    item = (n as ItemLink).Target;

                if (item != null)
                    TeardownDisplayOfItemAssets(item);
            }
        }


        /// <summary>
        /// Dispatches like the set-up overload for InventoryNode, but without a watch cursor.
        /// </summary>
        protected void TeardownDisplayOfItemAssets(InventoryNode node)
        {
            if (node is Folder || node is FolderLink)
            {
                Folder folder = node as Folder;

                if (folder == null)
                    folder = (node as FolderLink).Target;

                TeardownDisplayOfItemAssets(folder);
            }
            else if (node is Item || node is ItemLink)
            {
                Item item = node as Item;

                if (item == null)
                    item = (node as ItemLink).Target;

                TeardownDisplayOfItemAssets(item);
            }


        }


        /// <summary>
        /// Realizes the link from the database, then adds it to the destination model and finally
        /// to the destination store so the tree shows it. The link is placed under mDropTarget, set
        /// by the preceding drop; a null argument throws ArgumentNullException before anything
        /// changes.
        /// </summary>
        private void AddLinkToInventory(Folder parent, Link link)
        {
            if (link == null)
                throw new ArgumentNullException("link");

            if (parent == null)
                throw new ArgumentNullException("parent");

            using (var c = new CursorShape(this, Gdk.CursorType.Watch))
            {
                link.Realize(mCouchDb);
                mDestination.AddLink(link, mDropTarget);
                mDestinationInventoryStore.AddLink(mDropTarget, link);
            }
        }


        /// <summary>
        /// Builds the source tree's context menu: for an inventory node whose owning source, found
        /// by the node's InventoryId, supports partial import, a single Import entry; otherwise,
        /// including for a null element, an empty list, which makes the caller show no menu.
        /// </summary>
        private IEnumerable<MenuItem> GetSourceInventoryContextMenu(Element e)
        {
            List<MenuItem> menuItems = new List<MenuItem>();
            if (e is InventoryNode)
            {
                InventoryNode node = (InventoryNode)e;
                ISource source = mSourceStore.GetSourceWithInventoryId(node.InventoryId);
                if (source != null && source is IPartialImport)
                {
                    MenuItem import = new MenuItem("Import");
                    import.Activated += (sender, args) => {
                        // The node kind is checked when the entry is activated: folders and items
                        // go to the matching Import overload, and any other node does nothing.
                        if (node is Folder)
                        {
                            (source as IPartialImport).Import(node as Folder);
                        }
                        else if (node is Item)
                        {
                            (source as IPartialImport).Import(node as Item);
                        }
                    };
                    menuItems.Add(import);
                }
            }
            
            return menuItems;
        }


        /// <summary>
        /// Collects menu entries by element kind, and one element can match several blocks. Folder
        /// links get Flatten and Remove; folders not reached through a link get Add folder and,
        /// unless they are the root, Remove; item links get Remove; every inventory node also gets
        /// the Export to submenu.
        /// </summary>
        private IEnumerable<MenuItem> GetDestinationInventoryContextMenu(Element e)
        {
            List<MenuItem> menuItems = new List<MenuItem>();

            if (e is FolderLink)
            {
                FolderLink fl = (FolderLink)e;
                CheckMenuItem popupCheckItem = new CheckMenuItem("Flatten");
                popupCheckItem.Active = fl.Flattened;
                popupCheckItem.Activated += (sender, args) =>
                {
                    // Flattening changes how the link's subtree is displayed, so the row is
                    // removed, the flag is set to the check item's new state, and the link is
                    // re-added under its parent to rebuild its rows.
                    this.mDestinationInventoryStore.Remove(fl);
                    fl.Flattened = popupCheckItem.Active;
                    this.mDestinationInventoryStore.AddLink(fl.Parent, fl);
                };
                menuItems.Add(popupCheckItem);

                MenuItem remove = new CheckMenuItem("Remove");
                remove.Activated += (sender, args) => DeleteLink(fl);
                menuItems.Add(remove);
            }
            // Folders shown below a link belong to another inventory, so only folders owned by the
            // destination can be edited here.
            if (e is Folder && !this.mDestinationInventoryStore.IsNodeAttachedViaLink(e))
            {
                Folder folder = (Folder)e;

                MenuItem addFolder = new CheckMenuItem("Add folder");
                addFolder.Activated += (sender, args) =>
                {
                    // The new folder is added to the destination model first and then to the store
                    // under the same parent.
                    Folder newFolder = new Folder();
                    newFolder.Name = "New folder";

                    this.mDestination.AddFolder(newFolder, folder);
                    this.mDestinationInventoryStore.AddFolder(folder, newFolder);
                };
                menuItems.Add(addFolder);

                // The root gets no Remove entry.
                if (folder.Id != this.mDestination.Root.Id)
                {
                    MenuItem remove = new CheckMenuItem("Remove");
                    remove.Activated += (sender, args) => DeleteFolder(folder);
                    menuItems.Add(remove);
                }
            }

            if (e is ItemLink)
            {
                MenuItem remove = new CheckMenuItem("Remove");
                remove.Activated += (sender, args) =>{
                    Console.WriteLine(e.Name);
                    this.DeleteLink(e as ItemLink);
                };
                menuItems.Add(remove);
            }

            if (e is InventoryNode)
            {
                // Prepare the export menu
                MenuItem export = new MenuItem("Export to");

                // Prepare the sub menu
                Menu exportMenu = new Menu();
                export.Submenu = exportMenu;

                // Retrieve all accounts and create the menu items
                var accounts = MyInventory.Sources.Grid.Repositories.Accounts.GetAll(this.mCouchDb);
                // One entry per grid account that has an inventory root, labelled with first name,
                // last name, then @ and the grid nick.
                foreach (var a in accounts)
                {
                    if (a.Inventory != null && a.Inventory.Root != null)
                    {
                        MenuItem dest = new MenuItem(a.FirstName + " " + a.LastName + "@" + a.Grid.Nick);
                        // The account rides on the menu item's Data under "Account", and the
                        // handler reads it back from the sender, so each entry exports to its own
                        // account.
                        dest.Data.Add("Account", a);
                        void handler(object sender, EventArgs args)
                        {
                            MenuItem menuItem = (MenuItem)sender;
                            MyInventory.Sources.Grid.Account account = (MyInventory.Sources.Grid.Account)menuItem.Data["Account"];
                            InventoryNode node = (InventoryNode)e;
                            var upload = new OpenSimDirectUpload();
                            // The upload receives the node together with its chain of ancestor
                            // nodes in the destination tree, as the destination store computes it.
                            upload.Upload(account, mDestinationInventoryStore.PathToNode(node), node);
                        }
                        dest.Activated += handler;
                        exportMenu.Append(dest);
                    }
                }

                // Make sure the submenu items get shown when needed
                export.Selected += (sender, args) => { foreach (MenuItem i in exportMenu.Children) i.Show(); };
                // Submenu entries are shown when Export to is highlighted and hidden again when it
                // loses the highlight, because the caller shows only top-level entries.
                export.Deselected += (sender, args) => { foreach (MenuItem i in exportMenu.Children) i.Hide(); };

                // Add the the export menu to the context menu
                menuItems.Add(export);
            }
            
            return menuItems;
        }



        /// <summary>
        /// Builds an asset upload task for the node and its destination path and hands it to the
        /// account to run.
        /// </summary>
        private void ExportToAccount(MyInventory.Sources.Grid.Account account, InventoryNode source)
        {
            List<InventoryNode> path = this.mDestinationInventoryStore.PathToNode(source);

            ItemAssetUploadTask task = new ItemAssetUploadTask(mCouchDb, source, path, true);

            account.Upload(task);
        }


        /// <summary>
        /// Handles Delete-key removal: links of any kind are removed, folders only when the
        /// destination owns them and they are not its root, and anything else, including a null
        /// selection, is left alone.
        /// </summary>
        private void DeleteElement(Element e)
        {
            if (e is Link)
            {
                DeleteLink(e as Link);
            }
            else if (e is Folder)
            {
                if (!this.mDestinationInventoryStore.IsNodeAttachedViaLink(e) && e.Id != this.mDestination.Root.Id)
                    DeleteFolder(e as Folder);
            }            
        }


        /// <summary>
        /// Removes the row from the store before removing the folder from the destination model,
        /// the same order DeleteLink uses.
        /// </summary>
        private void DeleteFolder(Folder folder)
        {
            this.mDestinationInventoryStore.Remove(folder);
            this.mDestination.RemoveFolder(folder);
        }


        private void DeleteLink(Link link)
        {
            this.mDestinationInventoryStore.Remove(link);
            this.mDestination.RemoveLink(link);
        }


        /// <summary>
        /// Saves the destination before quitting; setting RetVal to true tells GTK the delete event
        /// was handled, so it does not destroy the window itself.
        /// </summary>
        protected void OnDeleteEvent(object sender, DeleteEventArgs a)
        {
            mDestination.Persist();
            Gtk.Application.Quit();
            a.RetVal = true;
        }


        /// <summary>
        /// Same save-then-quit path as closing the window, reached from the Exit menu action.
        /// </summary>
        protected void OnExit(object sender, EventArgs e)
        {
            mDestination.Persist();
            Gtk.Application.Quit();
        }


        protected void OnGridListActionActivated(object sender, EventArgs e)
        {
            ShowGridEditDialog();
        }


        /// <summary>
        /// Returns the ISource in column 0 of the selected row, or null when nothing is selected; o
        /// must be a TreeView, as it is for the source list handlers.
        /// </summary>
        private ISource GetSelectedSource(object o)
        {
            TreeModel model;
            TreeIter iter;
            ISource source = null;

            TreeSelection selection = (o as TreeView).Selection;
            if (selection.GetSelected(out model, out iter))
            {
                source = (ISource)model.GetValue(iter, 0);
            }
            return source;
        }

        /// <summary>
        /// Same lookup as GetSelectedSource but casts column 0 to Element, which is where both
        /// inventory trees keep their element.
        /// </summary>
        private Element GetSelectedInventoryElement(object o)
        {
            TreeModel model;
            TreeIter iter;
            Element element = null;

            TreeSelection selection = (o as TreeView).Selection;
            if (selection.GetSelected(out model, out iter))
            {
                element = (Element)model.GetValue(iter, 0);
            }
            return element;
        }


        /// <summary>
        /// Moving the cursor both records the current source and loads its inventory into the
        /// source tree.
        /// </summary>
        protected void OnSourceListCursorChanged(object sender, EventArgs e)
        {
            mCurrentSource = GetSelectedSource(sender);
            SourceSelected(mCurrentSource);
        }


        /// <summary>
        /// Right click or the menu key on the source list: it updates mCurrentSource, fills the
        /// menu from the source's own entries and pops it up only when there is at least one.
        /// </summary>
        protected void ShowSourcesPopupMenu(object o)
        {
            mCurrentSource = GetSelectedSource(o);
            if (mCurrentSource != null)
            {
                Menu popupMenu = new Menu();
                System.Collections.Generic.IEnumerable<MenuItem> items = mCurrentSource.GetContextMenu();
                if (items != null)
                {
                    foreach (MenuItem mi in items)
                    {
                        popupMenu.Append(mi);
                    }
                }

                if (popupMenu.Children.Count() > 0)
                {
                    foreach (Widget w in popupMenu.Children)
                    {
                        w.Show();
                    }

                    if (popupMenu.Children.Length > 0)
                    {
                        popupMenu.Popup();
                    }
                }
            }
        }

        protected void ShowSourceInventoryTreePopupMenu(object o)
        {
            Element element = GetSelectedInventoryElement(o);
            System.Collections.Generic.IEnumerable<MenuItem> items = GetSourceInventoryContextMenu(element);

            Menu popupMenu = new Menu();
            foreach (MenuItem mi in items)
            {
                popupMenu.Append(mi);
            }

            foreach (Widget w in popupMenu.Children)
            {
                w.Show();
            }

            if (popupMenu.Children.Length > 0)
            {
                popupMenu.Popup();
            }
        }


        [ConnectBefore]
        protected void OnSourceListPopupMenu(object o, PopupMenuArgs args)
        {
            ShowSourcesPopupMenu(o);
        }


        /// <summary>
        /// Runs before the tree view's default handler; only a single right-button press opens the
        /// menu, so double and triple press events are ignored.
        /// </summary>
        [ConnectBefore]
        protected void OnSourceListButtonPressEvent(object o, Gtk.ButtonPressEventArgs args)
        {
            if (args.Event.Button == 3 && args.Event.Type == Gdk.EventType.ButtonPress)
            {
                ShowSourcesPopupMenu(o);
            }
        }


        /// <summary>
        /// Application.Invoke queues the update onto the GTK main loop, so the widget is touched
        /// there whichever thread published the event. Popping context 1 before pushing keeps one
        /// message on the stack, replacing the previous one.
        /// </summary>
        public void DisplayStatusMessage(StatusMessageEvent e)
        {
            Application.Invoke((a, b) =>
            {
               Statusbar.Pop(1);
               Statusbar.Push(1, e.Message);
            });
        }

        /// <summary>
        /// Writes the event value straight into Fraction on the main loop; GTK expects a fraction
        /// between 0 and 1, e.g. 0.25 for a quarter done.
        /// </summary>
        public void UpdateProgressBar(ReportProgressEvent e)
        {
            Application.Invoke((a, b) =>
            {
                Progressbar.Fraction = e.Value;
            });
        }
        
        /// <summary>
        /// Shows the count when it is positive, e.g. 42 becomes "42"; zero or a negative count
        /// clears the label.
        /// </summary>
        public void UpdateStatistics(ReportDownloadCountEvent e)
        {
            Application.Invoke((a, b) =>
            {
                if (e.Count > 0)
                    StatisticsLabel.Text = e.Count.ToString();
                else
                    StatisticsLabel.Text = String.Empty;
            });
        }


        /// <summary>
        /// Opens a texture viewer window for the asset, passing the item, asset and byte stream
        /// ids.
        /// </summary>
        protected void DisplayTextureAsset(Item item, Assets.TextureAsset asset)
        {
            DisplayTextureAsset dta = new DisplayTextureAsset(asset, item.Id, asset.Id, asset.ByteStreamId);
            dta.Show();
        }

        /// <summary>
        /// Opens a text viewer on the asset's raw data.
        /// </summary>
        protected void DisplayTexturalAsset(Item item, Asset asset)
        {
            DisplayTexturalAsset dta = new DisplayTexturalAsset(asset.Data, item, asset);
            dta.Show();
        }

        /// <summary>
        /// Opens the fallback viewer; asset is null when the item has none.
        /// </summary>
        protected void DisplayGenericAsset(Item item, Asset asset)
        {
            DisplayGenericAsset dga = new DisplayGenericAsset(item, asset);
            dga.Show();
        }


        /// <summary>
        /// Walks up from the selected row: each step reads the element at the current path, returns
        /// it if its runtime type is exactly t, and otherwise moves to the parent path. The
        /// selected row is checked first, and subclasses of t do not match. Null is returned once
        /// the path no longer names a row, e.g. after stepping above a top-level row.
        /// </summary>
        private Element FindParentOfType(object o, Type t)
        {
            TreeModel model;
            TreeIter iter;
            Element element = null;

            TreeSelection selection = (o as TreeView).Selection;
            if (selection.GetSelected(out model, out iter))
            {
                TreePath path = model.GetPath(iter);

                TreeIter parentIter;
                while (model.GetIter(out parentIter, path))
                {
                    element = (Element)model.GetValue(parentIter, 0);
                    if (element.GetType() == t)
                    {
                        return element;
                    }
                    else
                    {
                        path.Up();
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Picks an item and asset from the selection: an Item row gives its linked asset, and an
        /// Asset row gives the nearest Item row above it. The first type test that matches chooses
        /// the viewer, so a texture gets the image viewer, the six text-like kinds get the text
        /// viewer and anything else gets the generic one. An item without an asset opens the
        /// generic viewer with null, and with no item nothing opens.
        /// </summary>
        protected void DisplayAsset(object o)
        {
            Item item = null;
            Asset asset = null;
            Element element = GetSelectedInventoryElement(o);


            if (element is Item)
            {
                item = (Item)element;
                asset = item.AssetLink.Asset;
            }
            else if (element is Asset)
            {
                asset = (Asset)element;
                item = (Item)FindParentOfType(o, typeof(Item));
            }

            if (item != null)
            {
                if (asset != null)
                {
                    if (typeof(Assets.TextureAsset).IsAssignableFrom(asset.GetType()))
                        DisplayTextureAsset(item, (asset as Assets.TextureAsset));
                    else if (typeof(Assets.ClothingAsset).IsAssignableFrom(asset.GetType()))
                        DisplayTexturalAsset(item, asset);
                    else if (typeof(Assets.BodypartAsset).IsAssignableFrom(asset.GetType()))
                        DisplayTexturalAsset(item, asset);
                    else if (typeof(Assets.ScriptAsset).IsAssignableFrom(asset.GetType()))
                        DisplayTexturalAsset(item, asset);
                    else if (typeof(Assets.LandmarkAsset).IsAssignableFrom(asset.GetType()))
                        DisplayTexturalAsset(item, asset);
                    else if (typeof(Assets.NotecardAsset).IsAssignableFrom(asset.GetType()))
                        DisplayTexturalAsset(item, asset);
                    else if (typeof(Assets.GestureAsset).IsAssignableFrom(asset.GetType()))
                        DisplayTexturalAsset(item, asset);
                    else
                        DisplayGenericAsset(item, asset);
                }
                else
                {
                    DisplayGenericAsset(item, null);
                }
            }
        }

        /// <summary>
        /// Keyboard activation of a row opens the same viewer as a double click.
        /// </summary>
        protected void OnSourceInventoryTreeSelectCursorRow(object o, SelectCursorRowArgs args)
        {
            DisplayAsset(o);
        }

        /// <summary>
        /// Runs before the tree's default handling: a left double click opens the asset viewer and
        /// a single right press opens the context menu.
        /// </summary>
        [ConnectBefore]
        protected void OnSourceInventoryTreeButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            if (args.Event.Type == Gdk.EventType.TwoButtonPress && args.Event.Button == 1)
            {
                DisplayAsset(o);
            }
            else if (args.Event.Type == Gdk.EventType.ButtonPress && args.Event.Button == 3)
            {
                // we open a popup menu
                ShowSourceInventoryTreePopupMenu(o);
            }
        }

        [ConnectBefore]
        protected void OnSourceInventoryTreePopupMenu(object o, PopupMenuArgs args)
        {
            ShowSourceInventoryTreePopupMenu(o);
        }

        /// <summary>
        /// Disposes the GTK window first, then marks this instance disposed through Dispose(true)
        /// and suppresses finalization.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is set on every call, whether or not it was already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Dispose of managed resources.
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Expanding a folder in the source tree realizes the assets of its direct items; the
        /// argument is statically a Folder, so the private overload runs with no watch cursor.
        /// </summary>
        protected void OnSourceInventoryTreeRowExpanded(object o, RowExpandedArgs args)
        {
            Element e = (Element)SourceInventoryTree.Model.GetValue(args.Iter, 0);
            if (e is Folder)
            {
                SetupDisplayOfItemAssets(e as Folder);
            }
        }

        /// <summary>
        /// Collapsing releases what expanding loaded, one level deep.
        /// </summary>
        protected void OnSourceInventoryTreeRowCollapsed(object o, RowCollapsedArgs args)
        {
            Element e = (Element)SourceInventoryTree.Model.GetValue(args.Iter, 0);
            if (e is Folder)
            {
                TeardownDisplayOfItemAssets(e as Folder);
            }
        }

        /// <summary>
        /// Lets the user pick one or more archive files, filtered by .iar and .tar, by .zip, or by
        /// anything. The dialog is destroyed before processing so it closes first, and cancelling
        /// leaves filenames null so nothing happens. Each file becomes an IAR source that is
        /// initialized against the database, saved, and announced with SourceCreatedEvent.
        /// </summary>
        protected void OnOpenIarActionActivated(object sender, System.EventArgs e)
        {
            FileChooserDialog fc = new FileChooserDialog("Choose the iar file to open", this,
                                                         FileChooserAction.Open,
                                                         "Cancel", ResponseType.Cancel,
                                                         "Open", ResponseType.Accept);

            FileFilter iarFilter = new FileFilter();
            iarFilter.Name = "Iar";
            iarFilter.AddPattern("*.iar");
            iarFilter.AddPattern("*.tar");
            fc.AddFilter(iarFilter);

            FileFilter zipFilter = new FileFilter();
            zipFilter.Name = "Zip";
            zipFilter.AddPattern("*.zip");
            fc.AddFilter(zipFilter);

            FileFilter allFilter = new FileFilter();
            allFilter.Name = "All";
            allFilter.AddPattern("*");
            fc.AddFilter(allFilter);

            fc.SelectMultiple = true;

            string[] filenames = null;
            if (fc.Run() == (int)ResponseType.Accept)
            {
                filenames = fc.GetFilenames();
            }

            fc.Destroy();

            if (filenames != null)
            {
                foreach (string file in filenames)
                {
                    // Zip files the IAR source cannot handle are reported and skipped while the
                    // remaining files are still processed; the extension test is case-sensitive,
                    // so only ".zip" reaches the check.
                    if (System.IO.Path.GetExtension(file) == ".zip" && !IarSource.IsZipfileUseable(file))
                    {
                        ShowMessagebox(System.IO.Path.GetFileName(file) + " is too complex to process, try to manually unzip the file");
                        continue;
                    }

                    IarSource s = new IarSource(file);
                    s.Initialize(mCouchDb);
                    MyInventory.Sources.Iar.Repositories.Iars.Save(this.mCouchDb, s);
                    EventPublisher.Publish(new SourceCreatedEvent(s), this);
                }
            }
        }


        protected void OnSettingsActionActivated(object sender, EventArgs e)
        {
            Settings settings = new Settings();
            settings.Run();
            settings.Destroy();
        }

        /// <summary>
        /// Static so it can be called without a window: the dialog has no parent, is modal and
        /// blocks until OK is pressed.
        /// </summary>
        public static void ShowMessagebox(string msg)
        {
            MessageDialog md = new MessageDialog(null,
                DialogFlags.Modal, MessageType.Error,
                ButtonsType.Ok, msg);
            md.Run();
            md.Destroy();
        }

        /// <summary>
        /// Encodes the dragged element as its runtime type's full name, used as the selection type
        /// atom, plus its Guid as 16 bytes in 8-bit format; the destination tree decodes both in
        /// its data-received handler.
        /// </summary>
        private void OnSourceInventoryTreeDragDataGet(object o, DragDataGetArgs args)
        {
            // Determine the dragged element
            Element element = GetSelectedInventoryElement(o);
            args.SelectionData.Set(
                Gdk.Atom.Intern(element.GetType().ToString(), false),
                8,
                element.Id.ToByteArray());
        }

        [ConnectBefore]
        private void OnDestinationInventoryTreeDragDrop(object o, DragDropArgs args)
        {
            // Cleared on every drop so a folder from an earlier drop is never reused; it stays
            // null when the drop lands on a row that is not a folder.
            mDropTarget = null;

            // Check if we have a valid drop target 
            TreePath path;
            TreeViewDropPosition dropPosition;
            // A drop outside any row is reported as not handled by setting RetVal to false.
            if (DestinationInventoryTree.GetDestRowAtPos(args.X, args.Y, out path, out dropPosition))
            {
                TreeIter iter;
                mDestinationInventoryStore.GetIter(out iter, path);
                Element element = (Element)mDestinationInventoryStore.GetValue(iter, 0);

                if (element is Folder)
                {
                    // If we have a folder, we can be the drop target
                    mDropTarget = (Folder)element;
                }
            }
            else
                args.RetVal = false;
        }


        /// <summary>
        /// Does nothing unless the drop handler chose a folder. The selection type must equal the
        /// exact full name of Folder or Item, as written by the source tree; the Guid is rebuilt
        /// from the 16 data bytes, the element is fetched from the database, wrapped in a new link
        /// and added under the drop folder. A missing element is ignored, and any other type aborts
        /// the drag.
        /// </summary>
        private void OnDestinationInventoryTreeDragDataReceived(object o, DragDataReceivedArgs args)
        {
            // Check if we already have a drop target set
            if (mDropTarget != null)
            {
                Guid id;
                if (args.SelectionData.Type.Name == typeof(Folder).ToString())
                {
                    id = new Guid(args.SelectionData.Data);
                    Folder folder = Context.Inventories.GetFolderById(mCouchDb, id);
                    if (folder != null)
                    {
                        AddLinkToInventory(mDropTarget, new FolderLink(folder));
                    }
                }
                else if (args.SelectionData.Type.Name == typeof(Item).ToString())
                {
                    id = new Guid(args.SelectionData.Data);
                    Item item = Context.Inventories.GetItemById(mCouchDb, id);
                    if (item != null)
                    {
                        AddLinkToInventory(mDropTarget, new ItemLink(item));
                    }
                }
                else
                {
                    Gdk.Drag.Abort(args.Context, 0);
                }
            }
        }



        /// <summary>
        /// Uses the InventoryNode overload, so links in the destination are followed to their
        /// target and a watch cursor shows while assets load.
        /// </summary>
        protected void OnDestinationInventoryTreeRowExpanded(object o, RowExpandedArgs args)
        {
            Element e = (Element)DestinationInventoryTree.Model.GetValue(args.Iter, 0);
            if (e is InventoryNode)
            {
                SetupDisplayOfItemAssets(e as InventoryNode);
            }
        }

        /// <summary>
        /// Tears down the same node kinds the expand handler set up.
        /// </summary>
        protected void OnDestinationInventoryTreeRowCollapsed(object o, RowCollapsedArgs args)
        {
            Element e = (Element)DestinationInventoryTree.Model.GetValue(args.Iter, 0);
            if (e is InventoryNode)
            {
                TeardownDisplayOfItemAssets(e as InventoryNode);
            }
        }

        /// <summary>
        /// Runs before the tree's default handling; a single right press opens the destination
        /// context menu.
        /// </summary>
        [ConnectBefore]
        protected void OnDestinationInventoryTreeButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            if (args.Event.Button == 3 && args.Event.Type == Gdk.EventType.ButtonPress)
            {
                ShowDestinationInventoryTreePopupMenu(o);
            }
        }

        [ConnectBefore]
        protected void OnDestinationInventoryTreePopupMenu(object o, PopupMenuArgs args)
        {
            ShowDestinationInventoryTreePopupMenu(o);
        }

        protected void OnDestinationInventoryTreeSelectCursorRow(object o, SelectCursorRowArgs args)
        {
            DisplayAsset(o);
        }

        /// <summary>
        /// The Delete key removes the selected element under the rules of DeleteElement.
        /// </summary>
        protected void OnDestinationInventoryKeyReleaseEvent(object o, KeyReleaseEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Delete)
            {
                Element element = GetSelectedInventoryElement(o);

                DeleteElement(element);
            }
        }

        /// <summary>
        /// Builds the menu from the selected element's entries, shows each top-level entry and pops
        /// it up only when at least one exists; submenu entries are shown by the export item's own
        /// handlers.
        /// </summary>
        protected void ShowDestinationInventoryTreePopupMenu(object o)
        {
            Element element = GetSelectedInventoryElement(o);

            Menu popupMenu = new Menu();
            IEnumerable<MenuItem> items = GetDestinationInventoryContextMenu(element);

            foreach (MenuItem mi in items)
            {
                popupMenu.Append(mi);
            }

            foreach (MenuItem i in popupMenu.Children)
            {
                i.Show();
            }

            if (popupMenu.Children.Length > 0)
            {
                popupMenu.Popup();
            }
        }
    }
}
