/*
 * Builds the main window's widget tree and connects its signals. Menu actions are created in one
 * action group, and a UIManager turns an XML description into the menu bar. Below it, a horizontal
 * pane holds the source list on the left and a vertical pane on the right, with the source
 * inventory tree above the destination tree, and a status bar with a count label and a progress
 * bar sits at the bottom. The window is shown before its signals are attached to the handlers in
 * the other part of the class, whose constructor calls Build first.
 */
namespace MyInventory.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Owns the action group and builds the menu bar from the XML string; its accelerator group
        /// is added to the window below.
        /// </summary>
        private global::Gtk.UIManager UIManager;
        private global::Gtk.Action FileAction;
        private global::Gtk.Action ExitAction;
        private global::Gtk.Action ToolsAction;
        private global::Gtk.Action GridListAction;
        private global::Gtk.Action OpenIarAction;
        private global::Gtk.Action SettingsAction;
        private global::Gtk.VBox MainWidgetContainer;
        private global::Gtk.MenuBar MainMenu;
        private global::Gtk.HPaned hpaned2;
        private global::Gtk.ScrolledWindow GtkScrolledWindow2;
        private global::Gtk.TreeView SourceList;
        private global::Gtk.VPaned vpaned1;
        private global::Gtk.ScrolledWindow GtkScrolledWindow;
        private global::Gtk.TreeView SourceInventoryTree;
        private global::Gtk.ScrolledWindow GtkScrolledWindow1;
        private global::Gtk.TreeView DestinationInventoryTree;
        private global::Gtk.Statusbar Statusbar;
        private global::Gtk.Label StatisticsLabel;
        private global::Gtk.ProgressBar Progressbar;

        protected virtual void Build()
        {
            global::Stetic.Gui.Initialize(this);

            // Actions
            this.UIManager = new global::Gtk.UIManager();
            global::Gtk.ActionGroup defaultGroup = new global::Gtk.ActionGroup("Default");
            // Each action gets a translatable label through Mono.Unix.Catalog and no tooltip or
            // stock icon, and is added with no accelerator; the action names must match those used
            // in the menu XML.
            this.FileAction = new global::Gtk.Action("FileAction", global::Mono.Unix.Catalog.GetString("File"), null, null);
            this.FileAction.ShortLabel = global::Mono.Unix.Catalog.GetString("File");
            defaultGroup.Add(this.FileAction, null);
            this.ExitAction = new global::Gtk.Action("ExitAction", global::Mono.Unix.Catalog.GetString("Exit"), null, null);
            this.ExitAction.ShortLabel = global::Mono.Unix.Catalog.GetString("Exit");
            defaultGroup.Add(this.ExitAction, null);
            this.ToolsAction = new global::Gtk.Action("ToolsAction", global::Mono.Unix.Catalog.GetString("Tools"), null, null);
            this.ToolsAction.ShortLabel = global::Mono.Unix.Catalog.GetString("Tools");
            defaultGroup.Add(this.ToolsAction, null);
            this.GridListAction = new global::Gtk.Action("GridListAction", global::Mono.Unix.Catalog.GetString("Grid list..."), null, null);
            this.GridListAction.ShortLabel = global::Mono.Unix.Catalog.GetString("Grid list...");
            defaultGroup.Add(this.GridListAction, null);
            this.OpenIarAction = new global::Gtk.Action("OpenIarAction", global::Mono.Unix.Catalog.GetString("Open iar..."), null, null);
            this.OpenIarAction.ShortLabel = global::Mono.Unix.Catalog.GetString("Open iar...");
            defaultGroup.Add(this.OpenIarAction, null);
            this.SettingsAction = new global::Gtk.Action("SettingsAction", global::Mono.Unix.Catalog.GetString("Settings..."), null, null);
            this.SettingsAction.ShortLabel = global::Mono.Unix.Catalog.GetString("Settings...");
            defaultGroup.Add(this.SettingsAction, null);
            // Inserting the group at position 0 makes its actions available to the UI description
            // parsed below.
            this.UIManager.InsertActionGroup(defaultGroup, 0);
            this.AddAccelGroup(this.UIManager.AccelGroup);

            // Window
            this.Name = "MyInventory.UI.MainWindow";
            this.Title = global::Mono.Unix.Catalog.GetString("My inventory");
            // The window icon comes from an embedded resource named by the string, so that
            // resource must be present in the assembly.
            this.Icon = global::Gdk.Pixbuf.LoadFromResource("MyInventory.Icons.Suitcase.png");
            this.WindowPosition = global::Gtk.WindowPosition.CenterOnParent;

            // Main container
            this.MainWidgetContainer = new global::Gtk.VBox();
            this.MainWidgetContainer.Name = "MainWidgetContainer";

            // Menu bar
            this.UIManager.AddUiFromString("<ui><menubar name='MainMenu'><menu name='FileAction' action='FileAction'><menuitem name='OpenIarAction' action='OpenIarAction'/><menuitem name='ExitAction' action='ExitAction'/></menu><menu name='ToolsAction' action='ToolsAction'><menuitem name='GridListAction' action='GridListAction'/><menuitem name='SettingsAction' action='SettingsAction'/></menu></menubar></ui>");
            this.MainMenu = ((global::Gtk.MenuBar)(this.UIManager.GetWidget("/MainMenu")));
            this.MainMenu.Name = "MainMenu";
            this.MainWidgetContainer.Add(this.MainMenu);
            global::Gtk.Box.BoxChild mainMenuChild = ((global::Gtk.Box.BoxChild)(this.MainWidgetContainer[this.MainMenu]));
            // Top slot of the column, neither expanding nor filling, so the menu bar keeps its
            // natural height when the window grows.
            mainMenuChild.Position = 0;
            mainMenuChild.Expand = false;
            mainMenuChild.Fill = false;

            // Horizontal pane
            this.hpaned2 = new global::Gtk.HPaned();
            this.hpaned2.CanFocus = true;
            this.hpaned2.Name = "hpaned2";
            // The divider starts 289 pixels from the left edge.
            this.hpaned2.Position = 289;

            // Source list
            this.GtkScrolledWindow2 = new global::Gtk.ScrolledWindow();
            this.GtkScrolledWindow2.Name = "GtkScrolledWindow2";
            this.GtkScrolledWindow2.ShadowType = global::Gtk.ShadowType.In;
            // A plain tree view; its store and columns are attached by the constructor after Build
            // returns.
            this.SourceList = new global::Gtk.TreeView();
            this.SourceList.CanFocus = true;
            this.SourceList.Name = "SourceList";
            this.GtkScrolledWindow2.Add(this.SourceList);
            this.hpaned2.Add(this.GtkScrolledWindow2);
            global::Gtk.Paned.PanedChild sourceListChild = ((global::Gtk.Paned.PanedChild)(this.hpaned2[this.GtkScrolledWindow2]));
            // Resize false keeps the source list's width when the window is resized, so extra
            // width goes to the right-hand pane.
            sourceListChild.Resize = false;

            // Vertical pane
            this.vpaned1 = new global::Gtk.VPaned();
            this.vpaned1.CanFocus = true;
            this.vpaned1.Name = "vpaned1";
            // The divider starts 203 pixels from the top of the right pane.
            this.vpaned1.Position = 203;

            // Source inventory tree
            this.GtkScrolledWindow = new global::Gtk.ScrolledWindow();
            this.GtkScrolledWindow.Name = "GtkScrolledWindow";
            this.GtkScrolledWindow.ShadowType = global::Gtk.ShadowType.In;
            this.SourceInventoryTree = new global::Gtk.TreeView();
            this.SourceInventoryTree.CanFocus = true;
            this.SourceInventoryTree.Name = "SourceInventoryTree";
            // Type-ahead search and column headers are switched off for both inventory trees.
            this.SourceInventoryTree.EnableSearch = false;
            this.SourceInventoryTree.HeadersVisible = false;
            this.GtkScrolledWindow.Add(this.SourceInventoryTree);
            this.vpaned1.Add(this.GtkScrolledWindow);
            global::Gtk.Paned.PanedChild sourceInventoryChild = ((global::Gtk.Paned.PanedChild)(this.vpaned1[this.GtkScrolledWindow]));
            // As with the source list, the upper tree keeps its height on resize and the
            // destination tree takes the change.
            sourceInventoryChild.Resize = false;

            // Destination inventory tree
            this.GtkScrolledWindow1 = new global::Gtk.ScrolledWindow();
            this.GtkScrolledWindow1.Name = "GtkScrolledWindow1";
            this.GtkScrolledWindow1.ShadowType = global::Gtk.ShadowType.In;
            this.DestinationInventoryTree = new global::Gtk.TreeView();
            this.DestinationInventoryTree.CanFocus = true;
            this.DestinationInventoryTree.Name = "DestinationInventoryTree";
            this.DestinationInventoryTree.EnableSearch = false;
            this.DestinationInventoryTree.HeadersVisible = false;
            this.GtkScrolledWindow1.Add(this.DestinationInventoryTree);
            this.vpaned1.Add(this.GtkScrolledWindow1);
            this.hpaned2.Add(this.vpaned1);
            this.MainWidgetContainer.Add(this.hpaned2);
            global::Gtk.Box.BoxChild panedChild = ((global::Gtk.Box.BoxChild)(this.MainWidgetContainer[this.hpaned2]));
            // Middle slot with default packing, so the panes take the vertical space the menu bar
            // and status bar leave.
            panedChild.Position = 1;

            // Status bar
            this.Statusbar = new global::Gtk.Statusbar();
            this.Statusbar.Name = "Statusbar";
            this.Statusbar.Spacing = 6;
            this.StatisticsLabel = new global::Gtk.Label();
            this.StatisticsLabel.Name = "StatisticsLabel";
            this.Statusbar.Add(this.StatisticsLabel);
            global::Gtk.Box.BoxChild statisticsChild = ((global::Gtk.Box.BoxChild)(this.Statusbar[this.StatisticsLabel]));
            // The count label and progress bar are packed at positions 1 and 2 of the status bar;
            // the label keeps its natural size.
            statisticsChild.Position = 1;
            statisticsChild.Expand = false;
            statisticsChild.Fill = false;
            this.Progressbar = new global::Gtk.ProgressBar();
            this.Progressbar.Name = "Progressbar";
            this.Statusbar.Add(this.Progressbar);
            global::Gtk.Box.BoxChild progressChild = ((global::Gtk.Box.BoxChild)(this.Statusbar[this.Progressbar]));
            progressChild.Position = 2;
            this.MainWidgetContainer.Add(this.Statusbar);
            global::Gtk.Box.BoxChild statusbarChild = ((global::Gtk.Box.BoxChild)(this.MainWidgetContainer[this.Statusbar]));
            // Bottom slot, keeping its natural height like the menu bar.
            statusbarChild.Position = 2;
            statusbarChild.Expand = false;
            statusbarChild.Fill = false;

            this.Add(this.MainWidgetContainer);
            // Shows every child widget before the window itself is shown.
            if ((this.Child != null))
            {
                this.Child.ShowAll();
            }
            // The default size of 817 by 486 pixels is set just before the window is first shown.
            this.DefaultWidth = 817;
            this.DefaultHeight = 486;
            this.Show();

            // Signals
            this.DeleteEvent += new global::Gtk.DeleteEventHandler(this.OnDeleteEvent);
            this.ExitAction.Activated += new global::System.EventHandler(this.OnExit);
            this.GridListAction.Activated += new global::System.EventHandler(this.OnGridListActionActivated);
            this.OpenIarAction.Activated += new global::System.EventHandler(this.OnOpenIarActionActivated);
            this.SettingsAction.Activated += new global::System.EventHandler(this.OnSettingsActionActivated);
            this.SourceList.PopupMenu += new global::Gtk.PopupMenuHandler(this.OnSourceListPopupMenu);
            this.SourceList.ButtonPressEvent += new global::Gtk.ButtonPressEventHandler(this.OnSourceListButtonPressEvent);
            // Cursor changes on the source list are what load a source's inventory into the source
            // tree.
            this.SourceList.CursorChanged += new global::System.EventHandler(this.OnSourceListCursorChanged);
            // Source tree signals cover drag data, asset loading on expand and collapse, the
            // context menu, double clicks and keyboard row activation.
            this.SourceInventoryTree.DragDataGet += new global::Gtk.DragDataGetHandler(this.OnSourceInventoryTreeDragDataGet);
            this.SourceInventoryTree.RowCollapsed += new global::Gtk.RowCollapsedHandler(this.OnSourceInventoryTreeRowCollapsed);
            this.SourceInventoryTree.RowExpanded += new global::Gtk.RowExpandedHandler(this.OnSourceInventoryTreeRowExpanded);
            this.SourceInventoryTree.PopupMenu += new global::Gtk.PopupMenuHandler(this.OnSourceInventoryTreePopupMenu);
            this.SourceInventoryTree.ButtonPressEvent += new global::Gtk.ButtonPressEventHandler(this.OnSourceInventoryTreeButtonPressEvent);
            this.SourceInventoryTree.SelectCursorRow += new global::Gtk.SelectCursorRowHandler(this.OnSourceInventoryTreeSelectCursorRow);
            this.DestinationInventoryTree.RowCollapsed += new global::Gtk.RowCollapsedHandler(this.OnDestinationInventoryTreeRowCollapsed);
            this.DestinationInventoryTree.RowExpanded += new global::Gtk.RowExpandedHandler(this.OnDestinationInventoryTreeRowExpanded);
            this.DestinationInventoryTree.PopupMenu += new global::Gtk.PopupMenuHandler(this.OnDestinationInventoryTreePopupMenu);
            this.DestinationInventoryTree.ButtonPressEvent += new global::Gtk.ButtonPressEventHandler(this.OnDestinationInventoryTreeButtonPressEvent);
            this.DestinationInventoryTree.SelectCursorRow += new global::Gtk.SelectCursorRowHandler(this.OnDestinationInventoryTreeSelectCursorRow);
            // Both drop handlers are attached: DragDrop picks the target folder, and
            // DragDataReceived then adds the link under it.
            this.DestinationInventoryTree.DragDataReceived += new global::Gtk.DragDataReceivedHandler(this.OnDestinationInventoryTreeDragDataReceived);
            this.DestinationInventoryTree.DragDrop += new global::Gtk.DragDropHandler(this.OnDestinationInventoryTreeDragDrop);
            this.DestinationInventoryTree.KeyReleaseEvent += new global::Gtk.KeyReleaseEventHandler(this.OnDestinationInventoryKeyReleaseEvent);
        }
    }
}
