using System;
using System.Collections.Generic;
using Gtk;

namespace MyInventory
{
    /// <summary>
    /// A source of inventory shown in the source list: a grid account or an inventory archive
    /// </summary>
    public interface ISource
    {
        Guid DocId { get; }

        string Name { get; }

        Gdk.Pixbuf Icon { get; }

        MyInventory.Model.Inventory Inventory { get; }

        IEnumerable<MenuItem> GetContextMenu();
    }
}
