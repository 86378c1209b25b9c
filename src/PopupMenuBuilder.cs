/*
 * Builds a Gtk context menu step by step and pops it up for the current event.
 */
using System;
using Gtk;

namespace PortableInventory
{
    public class PopupMenuBuilder
    {
        protected Menu menu;
        
        public PopupMenuBuilder()
        {
            this.menu = new Menu();
        }
        
        public void Append(string text, EventHandler handler, bool sensitivity)
        {
        }
        
        public void AppendSeperator()
        {
            SeparatorMenuItem seperator = new SeparatorMenuItem();
            menu.Append(seperator);            
        }

        /// <summary>
        /// Lets callers add a separator only when condition is true.
        /// </summary>
        public void AppendSeperatorIf(bool condition)
        {
            if (condition) {
                SeparatorMenuItem seperator = new SeparatorMenuItem();
                menu.Append(seperator);            
            }
        }
        
        public int Count {
            // Counts every child widget, separators included.
            get { return menu.Children.Length; }
        }
        
        public Menu Menu {
            get { return menu; }
        }
        
        public void Run()
        {
            // Button 3 is the right mouse button; ShowAll after Popup makes the appended items
            // visible.
            menu.Popup(null, null, null, 3, Gtk.Global.CurrentEventTime);
            menu.ShowAll();
        }
    }
}
