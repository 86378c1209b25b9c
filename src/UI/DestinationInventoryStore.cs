/*
 * Tree model behind the destination inventory view, built on InventoryStore. It makes folder names
 * editable in place, adds and removes link and folder rows and expands the parent so new rows are
 * visible, and builds the chain of nodes from a root row down to a given node. Column 0 of each
 * row holds its model object.
 */
using Gtk;
using MyInventory.Model;
using MyInventory.UI;

namespace MyInventory.UI
{
    #region Using Directives

    #endregion

    public class DestinationInventoryStore : InventoryStore
    {
        #region Constructors (1)

        public DestinationInventoryStore(TreeView view)
            : base(view)
        {
        }

        #endregion Constructors

        #region Public Methods (4)

        public override void SetupView()
        {
            base.SetupView();

            // Column 1 is taken to be the name column. Only its first renderer is made editable,
            // and only when that renderer is a text renderer.
            TreeViewColumn nameColumn = View.GetColumn(1);

            if (nameColumn.Cells[0] is CellRendererText)
            {
                var editor = (CellRendererText) nameColumn.Cells[0];
                editor.Editable = true;
                editor.Edited += OnNameCellEdited;
            }
        }


        private void OnNameCellEdited(object o, EditedArgs args)
        {
            // args.Path is the string form of the edited row's tree path, and column 0 of that row
            // holds the Element being renamed.
            TreeIter iter; GetIter(out iter, new TreePath(args.Path));
            var element = (Element) GetValue(iter, 0);
            // editing a link node?!

            if (element is Folder && IsNodeAttachedViaLink(iter))
                return; // do not allow redefinde folder name so because its a link

            // Only folders take the new name, which is written straight onto the model object;
            // edits on other elements are dropped.
            if (element is Folder)
                element.Name = args.NewText;
        }

        public void AddLink(Folder parent, Link link)
        {
            if (link is FolderLink)
                AppendLinkedFolder(parent, link as FolderLink);
            else if (link is ItemLink)
                AppendLinkedItem(parent, link as ItemLink);

            // The parent's row is found by its type and id and expanded one level (false means not
            // recursively). This also happens when the link is neither kind and no row was added.
            TreeIter iter = ElementViewMap[new InventoryStore.ElementKey(parent.GetType(), parent.Id)];
            TreePath path = GetPath(iter);
            View.ExpandRow(path, false);
        }

        public void Remove(Link link)
        {
            // if folder link & flattened -> need to remove childs, too
            if (link is FolderLink)
            {
                FolderLink flink = (FolderLink) link;
                // A flattened link shows its target's nodes directly, so those nodes are removed.
                // Otherwise the link row's children are removed. Either way the link row itself is
                // removed next.
                if (flink.Flattened)
                    RemoveNodes(flink.Target.Nodes);
                else
                    RemoveChildren(flink);
            }
            TreeIter linkIter = GetIter(link);
            Remove(ref linkIter);
        }


        public void Remove(Folder folder)
        {
            TreeIter folderIter = GetIter(folder);
            Remove(ref folderIter);
        }

        public void AddFolder(Folder parent, Folder child)
        {
            AppendFolder(parent, child);
            View.ExpandRow(GetPath(GetIter(parent)), false);
        }

        public System.Collections.Generic.List<InventoryNode> PathToNode(InventoryNode node)
        {
            TreeIter iter = GetIter(node);
            TreeIter parentIter;

            System.Collections.Generic.List<InventoryNode> result;
            // Recurses up through parent rows until it reaches a row with no parent. For root R,
            // folder F and item I, PathToNode(I) returns [R, F, I].
            if (IterParent(out parentIter, iter))
            {
                result = PathToNode((InventoryNode)GetValue(parentIter,0));
            }
            else
            {
                var tmp = new System.Collections.Generic.List<InventoryNode>();
                tmp.Add(node);
                return tmp;
            }

            result.Add(node);
            return result;
        }

        #endregion Public Methods
    }
}
