using System;
using System.Collections.Generic;
using Divan;
using Gtk;
using Pango;
using MyInventory.UI.Infrastructure;
using MyInventory.Sources.Grid.Repositories;

namespace MyInventory.Sources.Grid.UI
{
    /// <summary>
    /// Dialog for listing grids and their accounts
    /// </summary>
    public partial class GridListDlg : Gtk.Dialog
    {
        // List of grids
        class GridList : ISubscriber, IDisposable
        {
            /// <summary>
            /// Raised at most once, by Dispose(). The empty delegate means it can be raised without
            /// a null check.
            /// </summary>
            public event System.Action Disposed = delegate() { };
            Gtk.TreeView mTreeCtl;
            Gtk.ListStore mStore;
            ICouchDatabase mCouchDb;

            bool disposed;

            /// <summary>
            /// Initializes a new instance of the <see cref="GridListDlg.GridList"/> class.
            /// </summary>
            /// <param name='couchDb'>
            /// Couch db connection
            /// </param>
            public GridList(ICouchDatabase couchDb, Gtk.TreeView treeCtl)
            {
                this.mCouchDb = couchDb;
                this.mTreeCtl = treeCtl;

                // Any grid create, update or delete reloads the whole list from the database.
                EventPublisher.Register<GridCreatedEvent>(ShowGrids);
                EventPublisher.Register<GridUpdatedEvent>(ShowGrids);
                EventPublisher.Register<GridDeletedEvent>(ShowGrids);
            }

            /// <summary>
            /// Initializes the tree controll columns and populates the list store.
            /// </summary>
            public void Initialize()
            {
                // Create nick name label
                var nickName = new Gtk.TreeViewColumn();
                nickName.Title = "Nick";
                var nickCellRenderer = new Gtk.CellRendererText();
                nickName.PackStart(nickCellRenderer, true);
                // Create grid name label
                var gridName = new Gtk.TreeViewColumn();
                gridName.Title = "Name";
                var nameCellRenderer = new Gtk.CellRendererText();
                gridName.PackStart(nameCellRenderer, true);
                // Create account count label
                var accountCount = new Gtk.TreeViewColumn();
                accountCount.Title = "Accounts";
                var accountCountCellRenderer = new Gtk.CellRendererText();
                accountCountCellRenderer.Alignment = Pango.Alignment.Right;
                accountCount.PackStart(accountCountCellRenderer, true);

                // List store to pass to tree control
                mStore = new Gtk.ListStore(typeof (Grid));

                // Assign cell render delegates
                gridName.SetCellDataFunc(nameCellRenderer, RenderName);
                nickName.SetCellDataFunc(nickCellRenderer, RenderNick);
                accountCount.SetCellDataFunc(accountCountCellRenderer, RenderAccountCount);

                // Hook store to tree control
                mTreeCtl.Model = mStore;

                // Append columns
                mTreeCtl.AppendColumn(nickName);
                mTreeCtl.AppendColumn(gridName);
                mTreeCtl.AppendColumn(accountCount);
            }

            /// <summary>
            /// Queries the grids from couch db and populates the list store.
            /// </summary>
            public void ShowGrids()
            {
                // Cleared first so a reload never duplicates rows.
                mStore.Clear();

                var query = mCouchDb.Query("grids", "all");

                using (var docs = query.StreamResult<Grid>())
                {
                    foreach (var doc in docs)
                    {
                        // Accounts are loaded for each grid so the Accounts column and DeleteGrid
                        // can see the count.
                        doc.Document.Accounts = new List<Account>(MyInventory.Sources.Grid.Repositories.Accounts.GetByGridId(mCouchDb, doc.Document.Id));
                        // Append values to store
                        mStore.AppendValues(doc.Document);
                    }
                }
            }

            /// <summary>
            /// Alternative show method with database row event parameter, refreshes GUI
            /// </summary>
            /// <param name='e'>
            /// Event
            /// </param>
            public void ShowGrids(DatabaseRowEvent e)
            {
                // Event handler overload; the event data is ignored and everything is reloaded.
                ShowGrids();
            }

            /// <summary>
            /// Raises the nick cell event.
            /// </summary>
            /// <param name='column'>
            /// Column
            /// </param>
            /// <param name='cell'>
            /// Cell
            /// </param>
            /// <param name='model'>
            /// Model
            /// </param>
            /// <param name='iter'>
            /// Iterator
            /// </param>
            void RenderNick(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
            {
                // The store has a single column holding the Grid object, and each renderer formats
                // one of its fields.
                var grid = (Grid) model.GetValue(iter, 0);

                // Show grid nick
                (cell as Gtk.CellRendererText).Text = grid.Nick;
            }

            /// <summary>
            /// Raises the name cell event.
            /// </summary>
            /// <param name='column'>
            /// Column
            /// </param>
            /// <param name='cell'>
            /// Cell
            /// </param>
            /// <param name='model'>
            /// Model
            /// </param>
            /// <param name='iter'>
            /// Iterator
            /// </param>
            void RenderName(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
            {
                var grid = (Grid) model.GetValue(iter, 0);

                // Show grid name
                (cell as Gtk.CellRendererText).Text = grid.Name;
            }

            /// <summary>
            /// Raises the account count cell event.
            /// </summary>
            /// <param name='column'>
            /// Column
            /// </param>
            /// <param name='cell'>
            /// Cell
            /// </param>
            /// <param name='model'>
            /// Model
            /// </param>
            /// <param name='iter'>
            /// Iterator
            /// </param>
            void RenderAccountCount(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
            {
                var grid = (Grid) model.GetValue(iter, 0);

                // Accounts is null until loaded, and that is shown as 0.
                if (grid.Accounts != null)
                {
                    (cell as Gtk.CellRendererText).Text = grid.Accounts.Count.ToString();
                }
                else
                {
                    (cell as Gtk.CellRendererText).Text = "0";
                }
            }

            public virtual void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        Disposed();
                    }
                }
                // Set whether or not disposing is true, so Disposed fires at most once and only
                // through Dispose().
                disposed = true;
            }
        }

        class AccountList : ISubscriber, IDisposable
        {
            public event System.Action Disposed = delegate() { };
            /// <summary>
            /// Maps account DocId to its row. It must mirror mStore: every appended row is recorded
            /// here and both are cleared together.
            /// </summary>
            Dictionary<Guid, TreeIter> mIterDictionary = new Dictionary<Guid, TreeIter>();
            ICouchDatabase mCouchDb;
            bool disposed;
            TreeView mTreeCtl;
            ListStore mStore;

            public AccountList(ICouchDatabase couchDb, TreeView treeCtl)
            {
                mCouchDb = couchDb;
                mTreeCtl = treeCtl;

                // Subscribe to interesting events
                EventPublisher.Register<SourceCreatedEvent>(AccountCreated);
                EventPublisher.Register<SourceUpdatedEvent>(AccountUpdated);
                EventPublisher.Register<SourceDeletedEvent>(AccountDeleted);
            }

            public void Initialize()
            {
                // Create first name label
                var firstName = new Gtk.TreeViewColumn();
                firstName.Title = "First";
                var firstNameCellRenderer = new Gtk.CellRendererText();
                firstName.PackStart(firstNameCellRenderer, true);
                // Create last name label
                var lastName = new Gtk.TreeViewColumn();
                lastName.Title = "Last";
                var lastNameCellRenderer = new Gtk.CellRendererText();
                lastName.PackStart(lastNameCellRenderer, true);
                // Create grid name label
                var gridName = new Gtk.TreeViewColumn();
                gridName.Title = "Grid";
                var gridCellRenderer = new Gtk.CellRendererText();
                gridName.PackStart(gridCellRenderer, true);

                // List store to pass to tree control
                mStore = new Gtk.ListStore(typeof (Account));

                // Assign cell render delegates
                firstName.SetCellDataFunc(firstNameCellRenderer, RenderFirstName);
                lastName.SetCellDataFunc(lastNameCellRenderer, RenderLastName);
                gridName.SetCellDataFunc(gridCellRenderer, RenderGrid);

                // Hook store to tree control
                mTreeCtl.Model = mStore;

                // Append columns
                mTreeCtl.AppendColumn(firstName);
                mTreeCtl.AppendColumn(lastName);
                mTreeCtl.AppendColumn(gridName);
            }

            void RenderFirstName(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
            {
                var account = (Account) model.GetValue(iter, 0);

                (cell as Gtk.CellRendererText).Text = !String.IsNullOrEmpty(account.FirstName) ? account.FirstName: string.Empty;
            }

            void RenderLastName(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
            {
                var account = (Account) model.GetValue(iter, 0);

                (cell as Gtk.CellRendererText).Text = !String.IsNullOrEmpty(account.LastName) ? account.LastName: string.Empty;
            }

            void RenderGrid(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
            {
                // account.Grid must be set; a null Grid throws here.
                var account = (Account) model.GetValue(iter, 0);

                (cell as Gtk.CellRendererText).Text = !String.IsNullOrEmpty(account.Grid.Nick) ? account.Grid.Nick: string.Empty;
            }

            /// <summary>
            /// Queries the accounts from couch db and populates the list store.
            /// </summary>
            public void ShowAccounts(Grid grid)
            {
                mStore.Clear();
                mIterDictionary.Clear();

                if (grid != null)
                {
                    // Add accounts for grid
                    var accounts = MyInventory.Sources.Grid.Repositories.Accounts.GetByGridId(mCouchDb, grid.Id);
                    // This also refreshes the grid's account list that the grid list counts and
                    // DeleteGrid checks.
                    grid.Accounts = new List<Account>(accounts);
                    foreach (var account in accounts)
                    {
                        // Append values to store and store result in dictionary
                        mIterDictionary[account.DocId] = mStore.AppendValues(account);
                    }
                }
            }

            public void AccountUpdated(SourceUpdatedEvent e)
            {
                // Other source types are ignored. The indexer throws KeyNotFoundException when the
                // account is not in the list shown, for example one on another grid.
                if (e.Source is Account)
                {
                    // Replace the account in the store
                    mStore.SetValue(mIterDictionary[e.Source.DocId], 0, e.Source as Account);
                }
            }

            public void AccountCreated(SourceCreatedEvent e)
            {
                // Appended whatever grid is shown. ShowAccountEditDialog rebuilds the list right
                // after the dialog closes.
                if (e.Source is Account)
                {
                    // Add to the tree
                    mIterDictionary[e.Source.DocId] = mStore.AppendValues(e.Source as Account);
                }
            }

            public void AccountDeleted(SourceDeletedEvent e)
            {
                if (e.Source is Account)
                {
                    // The account must be in the list shown; otherwise the indexer throws
                    // KeyNotFoundException.
                    var iter = mIterDictionary[e.Source.DocId];
                    mIterDictionary.Remove(e.Source.DocId);
                    mStore.Remove(ref iter);
                }
            }

            public virtual void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        Disposed();
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Presenter for list of accounts
        /// </summary>
        AccountList mAccountList;

        /// <summary>
        /// Presenter for list of grids
        /// </summary>
        GridList mGridList;

        /// <summary>
        /// Currently selected grid
        /// </summary>
        Grid mSelectedGrid;

        /// <summary>
        /// Couch DB connection
        /// </summary>
        ICouchDatabase mCouchDb;

        /// <summary>
        /// Initializes a new instance of the <see cref="GridListDlg"/> class.
        /// </summary>
        /// <param name='couchDb'>
        /// Couch db connection
        /// </param>
        public GridListDlg(ICouchDatabase couchDb)
        {
            // Build must run first, because it creates GridListCtl, AccountListCtl and
            // NewAccountCtl used below.
            Build();

            mCouchDb = couchDb;

            // Show grids from the database
            mGridList = new GridList(mCouchDb, GridListCtl);
            mGridList.Initialize();
            // Loads the list now; later reloads come from the grid events registered by GridList.
            mGridList.ShowGrids();

            // Show accounts, there probably aren't any, because no grid is selected, see event handler
            mAccountList = new AccountList(mCouchDb, AccountListCtl);
            // Columns only; rows appear when a grid is selected through a cursor change.
            mAccountList.Initialize();

            // Disable new account button
            NewAccountCtl.Sensitive = false;
        }

        #region Private Methods

        /// <summary>
        /// Gets the iter of currently active row from tree control.
        /// </summary>
        /// <returns>
        /// The iter of active row.
        /// </returns>
        /// <param name='o'>
        /// tree control.
        /// </param>
        TreeIter GetIterOfActiveRow(object o)
        {
            TreeModel model;
            TreeIter iter;

            var tree = (o as TreeView);
            var selection = tree.Selection;
            selection.GetSelected(out model, out iter);

            return iter;
        }

        /// <summary>
        /// Gets the selected grid from the grid list.
        /// </summary>
        /// <returns>
        /// The selected grid or null.
        /// </returns>
        /// <param name='o'>
        /// gui control.
        /// </param>
        Grid GetSelectedGrid(object o)
        {
            TreeModel model;
            TreeIter iter;
            Grid grid = null;

            // o must be a TreeView. Without a selected row the result stays null.
            var selection = (o as TreeView).Selection;
            if (selection.GetSelected(out model, out iter))
            {
                grid = (Grid)model.GetValue(iter, 0);
            }

            return grid;
        }

        /// <summary>
        /// Edits the grid details and stores changes if any. If save is selected on the dialog,
        /// it is also reflected in the grid list.
        /// </summary>
        /// <param name='grid'>
        /// Grid to edit.
        /// </param>
        void ShowGridEditDialog(Grid grid)
        {
            // General Dialog
            var gridDialog = new GridEditDialog(mCouchDb, grid);

            // Populate from grid source
            gridDialog.Run();
            // No reload here. The grid list reloads through the event the dialog publishes on OK.
            gridDialog.Destroy();
        }

        /// <summary>
        /// Deletes the grid.
        /// </summary>
        /// <param name='grid'>
        /// Grid to delete.
        /// </param>
        void DeleteGrid(Grid grid)
        {
            if (grid != null)
            {
                // A grid with accounts is never deleted. An Accounts list that is not loaded
                // counts as empty.
                if (grid.Accounts == null ||
                    grid.Accounts.Count == 0)
                {
                    // The grid list reloads through GridDeletedEvent, so the row disappears
                    // without further work here.
                    mCouchDb.DeleteDocument(grid);

                    // Publish the event
                    EventPublisher.Publish(new GridDeletedEvent(grid.DocId), this);
                }
            }
        }

        /// <summary>
        /// Sets the grid selected.
        /// </summary>
        /// <param name='grid'>
        /// Grid that was selected.
        /// </param>
        void GridSelected(Grid grid)
        {
            // The argument only decides whether a grid is set. The accounts shown come from
            // mSelectedGrid, which callers assign before calling.
            if (grid != null)
            {
                // Show the accounts of the grid
                mAccountList.ShowAccounts(this.mSelectedGrid);

                // Enable the account list
                NewAccountCtl.Sensitive = true;
            }
            else
            {
                // Hide the accounts of the grid
                mAccountList.ShowAccounts(null);

                // Disable the account list
                NewAccountCtl.Sensitive = false;
            }            
        }

        /// <summary>
        /// Edits the account.
        /// </summary>
        /// <param name='account'>
        /// Account to edit.
        /// </param>
        void ShowAccountEditDialog(Account account)
        {
            // General Dialog
            var detailsDialog = new AccountManager(mCouchDb, account, this.mSelectedGrid);
            // With a null account the dialog creates one on mSelectedGrid, so a grid must be
            // selected first.
            detailsDialog.Run();
            detailsDialog.Destroy();

            // Keep the grid's accounts and its row in the grid list in step
            mAccountList.ShowAccounts(this.mSelectedGrid);
            // The redraw picks up the Accounts count that ShowAccounts just refreshed.
            GridListCtl.QueueDraw();
        }

        /// <summary>
        /// Deletes the account.
        /// </summary>
        /// <param name='account'>
        /// Account to delete.
        /// </param>
        void DeleteAccount(Account account)
        {
            // Delete from repository
            MyInventory.Sources.Grid.Repositories.Accounts.Delete(mCouchDb, account);

            // Publish delete event
            EventPublisher.Publish(new SourceDeletedEvent(account), this);

            // Keep the grid's accounts and its row in the grid list in step
            mAccountList.ShowAccounts(this.mSelectedGrid);
            // SourceDeletedEvent has already removed the row, and ShowAccounts then rebuilds the
            // whole list.
            GridListCtl.QueueDraw();
        }

        #endregion

        #region Signals

        /// <summary>
        /// Grid list was clicked with a mouse button, a double click edits the grid.
        /// </summary>
        /// <param name='o'>
        /// GTK object for which the event occured.
        /// </param>
        /// <param name='args'>
        /// Event arguments.
        /// </param>
        [GLib.ConnectBefore]
        protected void OnGridListCtlButtonPressEvent(object o, Gtk.ButtonPressEventArgs args)
        {
            // ConnectBefore makes this run before the tree view's own handler. On a double click,
            // the first press has already moved the selection.
            if (args.Event.Type == Gdk.EventType.TwoButtonPress && args.Event.Button == 1)
            {
                // Get grid pointed by cursor
                var grid = GetSelectedGrid(o);

                if (grid != null)
                {
                    ShowGridEditDialog(grid);
                }
            }
        }

        /// <summary>
        /// A grid row was selected e.g, by pressing space. Edits the grid.
        /// </summary>
        /// <param name='o'>
        /// GTK source of the event.
        /// </param>
        /// <param name='args'>
        /// gui controll event arguments.
        /// </param>
        protected void OnGridListCtlSelectCursorRow(object o, SelectCursorRowArgs args)
        {
            // Sets mSelectedGrid without calling GridSelected, so the account list is not reloaded
            // here.
            mSelectedGrid = GetSelectedGrid(o);

            if (mSelectedGrid != null)
            {
                ShowGridEditDialog(mSelectedGrid);
            }
        }

        /// <summary>
        /// Shows the grid edit dialog for a new grid.
        /// </summary>
        /// <param name='sender'>
        /// Sender.
        /// </param>
        /// <param name='e'>
        /// Event data.
        /// </param>
        protected void OnNewGridBtnClicked(object sender, EventArgs e)
        {
            // Note that we pass null as grid, which means that this will be a new grid
            ShowGridEditDialog(null);
        }

        /// <summary>
        /// Callback on grid list keyboard action. Deletes the grid.
        /// </summary>
        /// <param name='o'>
        /// GTK control in which the event occured.
        /// </param>
        /// <param name='args'>
        /// Event arguments.
        /// </param>
        protected void OnGridListCtlKeyReleaseEvent(object o, Gtk.KeyReleaseEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Delete)
            {
                // Get grid pointed by cursor
                var grid = GetSelectedGrid(o);

                // Delete the grid on the pointed row
                DeleteGrid(grid);
            }            
        }

        /// <summary>
        /// Raises the grid list ctl cursor changed event.
        /// </summary>
        /// <param name='sender'>
        /// gui control.
        /// </param>
        /// <param name='e'>
        /// Event data.
        /// </param>
        protected void OnGridListCtlCursorChanged(object sender, EventArgs e)
        {
            var grid = GetSelectedGrid(sender);
            var notify = false;

            // Only a change of grid, compared by DocId, reloads the account list, so clicking the
            // same row again does not query again.
            if (grid == null)
            {
                if (mSelectedGrid != null)
                {
                    mSelectedGrid = null;
                    notify = true;
                }
            }
            else
            {
                if (mSelectedGrid == null)
                {
                    mSelectedGrid = grid;
                    notify = true;
                }
                else if (grid.DocId != mSelectedGrid.DocId)
                {
                    mSelectedGrid = grid;
                    notify = true;
                }
            }

            if (notify)
            {
                GridSelected(mSelectedGrid);
            }
        }

        /// <summary>
        /// Raises the new account ctl clicked event.
        /// </summary>
        /// <param name='sender'>
        /// Sender.
        /// </param>
        /// <param name='e'>
        /// Event data.
        /// </param>
        protected void OnNewAccountCtlClicked(object sender, EventArgs e)
        {
            // New accounts need a grid to belong to.
            if (mSelectedGrid != null)
            {
                // Show edit dialog for new account, note that we pass null to create a new account
                ShowAccountEditDialog(null);
            }
        }

        /// <summary>
        /// Gets the selected account from tree control.
        /// </summary>
        /// <returns>
        /// The selected account or null.
        /// </returns>
        /// <param name='o'>
        /// gui control.
        /// </param>
        Account GetSelectedAccount(object o)
        {
            TreeModel model;
            TreeIter iter;
            Account account = null;

            var selection = (o as TreeView).Selection;
            if (selection.GetSelected(out model, out iter))
            {
                account = (Account)model.GetValue(iter, 0);
            }

            return account;
        }

        /// <summary>
        /// A row was selected e.g, by double clicking or pressing space.
        /// </summary>
        /// <param name='o'>
        /// GTK source of the event.
        /// </param>
        /// <param name='args'>
        /// gui controll event arguments.
        /// </param>
        protected void OnAccountListCtlSelectCursorRow(object o, SelectCursorRowArgs args)
        {
            // Get account pointed by cursor
            var account = GetSelectedAccount(o);

            if (account != null)
            {
                ShowAccountEditDialog(account);
            }
        }

        /// <summary>
        /// ListBox was clicked with a mouse button.
        /// </summary>
        /// <param name='o'>
        /// GTK object for which the event occured.
        /// </param>
        /// <param name='args'>
        /// Event arguments.
        /// </param>
        [GLib.ConnectBefore]
        protected void OnAccountListCtlButtonPressEvent(object o, Gtk.ButtonPressEventArgs args)
        {
            // Same double-click handling as the grid list, but for accounts.
            if (args.Event.Type == Gdk.EventType.TwoButtonPress && args.Event.Button == 1)
            {
                // Get account pointed by cursor
                var account = GetSelectedAccount(o);

                if (account != null)
                {
                    ShowAccountEditDialog(account);
                }
            }
        }

        /// <summary>
        /// Callback on list of accounts on keboard event. Deletes the account..
        /// </summary>
        /// <param name='o'>
        /// GTK object on which the event occured.
        /// </param>
        /// <param name='args'>
        /// Event data.
        /// </param>
        protected void OnAccountListCtlKeyReleaseEvent(object o, Gtk.KeyReleaseEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Delete)
            {
                // Get account pointed by cursor
                var account = GetSelectedAccount(o);

                // Deletion is immediate, with no confirmation.
                if (account != null)
                {
                    // Delete the account on the pointed row
                    DeleteAccount(account);
                }
            }
        }

        /// <summary>
        /// Raises the close event.
        /// </summary>
        /// <param name='sender'>
        /// Sender.
        /// </param>
        /// <param name='e'>
        /// Event data.
        /// </param>
        protected void OnClose(object sender, EventArgs e)
        {
            // Dispose grid and account presenters
            this.mAccountList.Dispose();
            // Each presenter only raises its Disposed event; the event registrations made in their
            // constructors stay in place.
            this.mGridList.Dispose();
        }
        #endregion
    }


}
