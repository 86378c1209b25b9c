/*
 * A one-column list store holding ISource objects, with a view that draws each source's icon and
 * name. The constructor subscribes to the source created, updated and deleted events. Each handler
 * queues its change on the GTK main loop, where it appends a row, replaces the row with the same
 * DocId, or removes that row. RefreshAll rebuilds the list from scratch. Dispose raises Disposed
 * after the base disposal, which is what unregisters the store from the publisher.
 */
using System;
using System.Collections.Generic;
using Gtk;
using MyInventory.UI.Infrastructure;

namespace MyInventory.UI
{
    /// <summary>
    /// The source list: each source's icon and name, following the source events
    /// </summary>
    public class SourcesStore : ListStore, IDisposable, ISubscriber
    {
        private TreeView mView;

        /// <summary>
        /// Starting with an empty delegate lets Dispose raise the event even when nobody has
        /// subscribed.
        /// </summary>
        public event System.Action Disposed = delegate {};

        public SourcesStore(TreeView view) : base(typeof(ISource))
        {
            mView = view;

            EventPublisher.Register<SourceCreatedEvent>(SourceCreated);
            EventPublisher.Register<SourceUpdatedEvent>(SourceUpdated);
            EventPublisher.Register<SourceDeletedEvent>(SourceDeleted);
        }

        public void SourceCreated(SourceCreatedEvent e)
        {
            // Events may arrive on other threads, so the change to the store is deferred to the
            // GTK main loop through Application.Invoke.
            Application.Invoke((s, a) => AppendValues(e.Source));
        }

        public void SourceUpdated(SourceUpdatedEvent e)
        {
            Application.Invoke((s, a) => Replace(e.Source, true));
        }

        public void SourceDeleted(SourceDeletedEvent e)
        {
            Application.Invoke((s, a) => Replace(e.Source, false));
        }

        public void SetupView()
        {
            TreeViewColumn column = new TreeViewColumn();
            column.Title = "Sources";
            CellRendererPixbuf iconCell = new CellRendererPixbuf();
            CellRendererText nameCell = new CellRendererText();
            column.PackStart(iconCell, false);
            column.PackStart(nameCell, true);
            // The icon and name are read from the source object each time a row is drawn, so one
            // stored column serves both cells.
            column.SetCellDataFunc(iconCell, (TreeViewColumn c, CellRenderer cell, TreeModel model, TreeIter iter) =>
                (cell as CellRendererPixbuf).Pixbuf = ((ISource)model.GetValue(iter, 0)).Icon);
            column.SetCellDataFunc(nameCell, (TreeViewColumn c, CellRenderer cell, TreeModel model, TreeIter iter) =>
                (cell as CellRendererText).Text = ((ISource)model.GetValue(iter, 0)).Name);
            mView.AppendColumn(column);
        }

        public void RefreshAll(List<ISource> sources)
        {
            Clear();
            foreach (ISource source in sources)
            {
                AppendValues(source);
            }
        }

        public ISource GetSourceWithInventoryId(Guid inventoryId)
        {
            // A linear scan that skips sources without an inventory and returns the first match,
            // or null when none matches.
            foreach (object[] row in this)
            {
                ISource source = (ISource)row[0];
                if (source.Inventory != null && source.Inventory.Id == inventoryId)
                    return source;
            }
            return null;
        }

        /// <summary>
        /// Replaces the row of the source with the same id by the given one, or removes it
        /// </summary>
        private void Replace(ISource source, bool keep)
        {
            TreeIter iter;
            if (GetIterFirst(out iter))
            {
                do
                {
                    // Rows are matched by DocId rather than by reference, so an update carrying a
                    // new object still replaces the old row. Only the first match is handled, and
                    // if no row matches, nothing changes.
                    if (((ISource)GetValue(iter, 0)).DocId == source.DocId)
                    {
                        if (keep)
                            SetValue(iter, 0, source);
                        else
                            Remove(ref iter);
                        return;
                    }
                } while (IterNext(ref iter));
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            Disposed();
        }
    }
}
