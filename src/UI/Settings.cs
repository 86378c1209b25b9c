/*
 * Shows a modal dialog with two labelled text fields, the database name and the icons folder,
 * above Cancel and Ok buttons. Build creates all the widgets, and the constructor then fills the
 * fields from the stored settings, using the same defaults that the Ok handler compares against.
 * Only the Ok button has a handler here: it writes back the fields whose text differs from the
 * stored value, and the dialog's response is left to whoever runs it.
 */
using System;
using Gtk;

namespace MyInventory.UI
{
    /// <summary>
    /// Tools > Settings: edits the user settings the program reads and saves them to the user's MyInventory.ini
    /// </summary>
    public class Settings : Gtk.Dialog
    {
        private Gtk.Table InputFields;
        private Gtk.Entry DatabaseNameCtl;
        private Gtk.Entry IconsCtl;
        private Gtk.Button buttonCancel;
        private Gtk.Button buttonOk;

        public Settings()
        {
            // Build has to come first, because it creates the entries that the next two lines
            // fill.
            Build();
            DatabaseNameCtl.Text = Context.GetSetting("Database", "Name", "myinventory");
            IconsCtl.Text = Context.GetSetting("Paths", "Icons", "./Icons");
        }

        protected void OnButtonOkClicked(object sender, EventArgs e)
        {
            // Compares against the stored value with the same default, so an untouched field is
            // not written. For example, with no Name stored and the field still reading
            // "myinventory", nothing is saved.
            if (DatabaseNameCtl.Text != Context.GetSetting("Database", "Name", "myinventory"))
                Context.SetSetting("Database", "Name", DatabaseNameCtl.Text);
            if (IconsCtl.Text != Context.GetSetting("Paths", "Icons", "./Icons"))
                Context.SetSetting("Paths", "Icons", IconsCtl.Text);
        }

        /// <summary>
        /// Each entry goes in column 1 of its row and stretches horizontally, next to the label
        /// that CreateLabel puts in column 0 of the same row.
        /// </summary>
        private Gtk.Entry CreateEntry(string name, uint row)
        {
            var entry = new Gtk.Entry();
            entry.CanFocus = true;
            entry.Name = name;
            entry.IsEditable = true;
            InputFields.Attach(entry, 1, 2, row, row + 1, Gtk.AttachOptions.Expand | Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
            return entry;
        }

        private void CreateLabel(string name, string text, uint row)
        {
            var label = new Gtk.Label();
            label.Name = name;
            label.LabelProp = Mono.Unix.Catalog.GetString(text);
            InputFields.Attach(label, 0, 1, row, row + 1, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
        }

        /// <summary>
        /// With UseStock set, the stock id given as Label produces the stock caption and icon.
        /// AddActionWidget makes a click end the dialog's Run with the given response.
        /// </summary>
        private Gtk.Button CreateActionButton(string name, string stockId, Gtk.ResponseType response)
        {
            var button = new Gtk.Button();
            button.CanDefault = true;
            button.CanFocus = true;
            button.Name = name;
            button.UseStock = true;
            button.UseUnderline = true;
            button.Label = stockId;
            this.AddActionWidget(button, response);
            return button;
        }

        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            this.Name = "MyInventory.UI.Settings";
            this.Title = Mono.Unix.Catalog.GetString("Settings");
            this.WindowPosition = Gtk.WindowPosition.CenterOnParent;
            this.Modal = true;

            var vbox = this.VBox;
            vbox.Name = "Settings_VBox";
            vbox.BorderWidth = 2;

            // Two rows and two columns, one row for each label and entry pair created below at
            // rows 0 and 1.
            InputFields = new Gtk.Table(2, 2, false);
            InputFields.Name = "InputFields";
            InputFields.RowSpacing = 6;
            InputFields.ColumnSpacing = 6;

            CreateLabel("DatabaseNameLbl", "Database name", 0);
            DatabaseNameCtl = CreateEntry("DatabaseNameCtl", 0);
            CreateLabel("IconsLbl", "Icons folder", 1);
            IconsCtl = CreateEntry("IconsCtl", 1);

            vbox.PackStart(InputFields, false, false, 0);

            var actionArea = this.ActionArea;
            actionArea.Name = "Settings_ActionArea";
            actionArea.Spacing = 10;
            actionArea.BorderWidth = 5;
            actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;

            buttonCancel = CreateActionButton("buttonCancel", "gtk-cancel", Gtk.ResponseType.Cancel);
            buttonOk = CreateActionButton("buttonOk", "gtk-ok", Gtk.ResponseType.Ok);

            // Shows all the contents while the Hide below keeps the window itself hidden until the
            // caller shows or runs it.
            if (this.Child != null)
                this.Child.ShowAll();
            this.DefaultWidth = 400;
            this.DefaultHeight = 150;
            this.Hide();
            // The handler only saves the settings and does not close the dialog itself.
            buttonOk.Clicked += new EventHandler(OnButtonOkClicked);
        }
    }
}
