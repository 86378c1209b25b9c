/*
 * Gives tests access to windows by reflection and through GTK tree models. They can read private
 * fields, call private handlers, list or find rows, run pending GTK events and tear down a main
 * window. Field and Call look members up by name at run time, so a renamed member only fails when
 * a test runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Gtk;

namespace MyInventory.Tests
{
    /// <summary>
    /// Reaches the widgets and handlers of the program's windows, as the GUI designer's code wires them
    /// </summary>
    public static class Ui
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

        public static T Field<T>(object target, string name)
        {
            // Walks the base types itself, because GetField does not return private fields
            // declared in a base class.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, Any);
                if (field != null)
                    return (T)field.GetValue(target);
            }
            throw new KeyNotFoundException(name);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Takes the first method whose parameter count matches and whose parameters accept
            // each argument. A null argument matches any parameter type, and First throws if
            // nothing matches.
            var method = target.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok));
            return method.Invoke(target, args);
        }

        public static List<object> Rows(TreeModel model, TreeIter? parent = null)
        {
            var rows = new List<object>();
            TreeIter iter;
            // With a parent, only its direct children are listed; without one, only top-level
            // rows. Only column 0 is read.
            bool ok = parent.HasValue ? model.IterChildren(out iter, parent.Value) : model.GetIterFirst(out iter);
            while (ok)
            {
                rows.Add(model.GetValue(iter, 0));
                ok = model.IterNext(ref iter);
            }
            return rows;
        }

        public static TreeIter Find(TreeModel model, object value)
        {
            // Stays TreeIter.Zero when no row holds the value. Matching is by reference, not
            // Equals.
            TreeIter found = TreeIter.Zero;
            model.Foreach((m, path, iter) =>
            {
                if (!ReferenceEquals(m.GetValue(iter, 0), value))
                    return false;
                found = iter;
                // Returning true stops Foreach at the first match.
                return true;
            });
            return found;
        }

        /// <summary>
        /// Closes a main window for the next test: its stores stop following the events that later tests publish
        /// </summary>
        public static void Close(MyInventory.UI.MainWindow window)
        {
            window.Hide();
            // Models are detached before the stores are disposed, so no view still points at a
            // disposed store.
            foreach (var view in new[] { "SourceList", "SourceInventoryTree", "DestinationInventoryTree" })
                Field<TreeView>(window, view).Model = null;
            foreach (var store in new[] { "mSourceStore", "mSourceInventoryStore", "mDestinationInventoryStore" })
                Field<System.IDisposable>(window, store).Dispose();
        }

        public static void Pump()
        {
            // Drains queued events without blocking and returns once none are pending.
            while (Application.EventsPending())
                Application.RunIteration();
        }
    }
}
