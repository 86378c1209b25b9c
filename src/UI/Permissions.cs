/*
 * Shows, read-only, the creator, owner and group of an item, plus the five permission masks of an
 * OpenMetaverse Permissions value as a grid of check boxes. The constructor runs Build once, and
 * Build creates every widget. It lays out a three-row table of labelled text entries over a
 * six-by-six grid, where row 0 and column 0 hold headings. AddCheck and AttachCell put each check
 * box at its own cell, so field CheckRC sits at row R, column C. The write-only properties then
 * push values into those widgets, and PermissionFlags sets all twenty-five boxes at once.
 */
using System;

using Gtk;
using OpenMetaverse;

namespace MyInventory.UI
{
    [System.ComponentModel.ToolboxItem(true)]
    public class Permissions : Gtk.Bin
    {
        private Gtk.VBox vbox2;
        private Gtk.Table table2;
        private Gtk.Entry CreatorCtl;
        private Gtk.Label CreatorLbl;
        private Gtk.Entry GroupCtl;
        private Gtk.Label GroupLbl;
        private Gtk.Entry OwnerCtl;
        private Gtk.Label OwnerLbl;
        private Gtk.Table table3;
        /// <summary>
        /// First digit is the grid row, which is the mask: 1 Base, 2 Everyone, 3 Group, 4 Next
        /// owner, 5 Owner. Second digit is the column, which is the bit: 1 Transfer, 2 Modify, 3
        /// Copy, 4 Move, 5 Damage.
        /// </summary>
        private Gtk.CheckButton Check11;
        private Gtk.CheckButton Check12;
        private Gtk.CheckButton Check13;
        private Gtk.CheckButton Check14;
        private Gtk.CheckButton Check15;
        private Gtk.CheckButton Check21;
        private Gtk.CheckButton Check22;
        private Gtk.CheckButton Check23;
        private Gtk.CheckButton Check24;
        private Gtk.CheckButton Check25;
        private Gtk.CheckButton Check31;
        private Gtk.CheckButton Check32;
        private Gtk.CheckButton Check33;
        private Gtk.CheckButton Check34;
        private Gtk.CheckButton Check35;
        private Gtk.CheckButton Check41;
        private Gtk.CheckButton Check42;
        private Gtk.CheckButton Check43;
        private Gtk.CheckButton Check44;
        private Gtk.CheckButton Check45;
        private Gtk.CheckButton Check51;
        private Gtk.CheckButton Check52;
        private Gtk.CheckButton Check53;
        private Gtk.CheckButton Check54;
        private Gtk.CheckButton Check55;
        private Gtk.Label PermissionsBaseLbl;
        private Gtk.Label PermissionsCopyLbl;
        private Gtk.Label PermissionsDamageLbl;
        private Gtk.Label PermissionsEveryoneLbl;
        private Gtk.Label PermissionsGroupLbl;
        private Gtk.Label PermissionsModifyLbl;
        private Gtk.Label PermissionsMoveLbl;
        private Gtk.Label PermissionsNextOwnerLbl;
        private Gtk.Label PermissionsOwnerLbl;
        private Gtk.Label PermissionsTransferLbl;

        public Permissions()
        {
            this.Build();
        }

        public string CreatorData
        {
            // Always overwrites the entry, and a null value becomes an empty string.
            set { CreatorCtl.Text = value ?? String.Empty; }
        }

        public string CreatorId
        {
            // Fills the entry only while it is empty, so call order matters. If CreatorData has
            // already put in a non-empty value, a later CreatorId is ignored. If CreatorId runs
            // first, a later CreatorData still replaces it.
            set
            {
                if (String.IsNullOrEmpty(CreatorCtl.Text))
                {
                    CreatorCtl.Text = value ?? String.Empty;
                }
            }
        }

        public Guid GroupId
        {
            // Guid.ToString with no format gives the hyphenated 32-hex-digit form.
            set { GroupCtl.Text = value.ToString(); }
        }

        public Guid OwnerId
        {
            set { OwnerCtl.Text = value.ToString(); }
        }

        public OpenMetaverse.Permissions PermissionFlags
        {
            // The getter is absent, so callers can only push a value in; each assignment redraws
            // every box from the new masks.
            set { ShowPermissions(value); }
        }

        /// <summary>
        /// Each row reads one mask and each column tests one PermissionMask flag. HasFlag is true
        /// only when every bit of the flag is set in the mask. For example, a BaseMask holding
        /// Modify and Copy but not Transfer clears Check11 and ticks Check12 and Check13.
        /// </summary>
        private void ShowPermissions(OpenMetaverse.Permissions flags)
        {
            Check11.Active = flags.BaseMask.HasFlag(PermissionMask.Transfer);
            Check12.Active = flags.BaseMask.HasFlag(PermissionMask.Modify);
            Check13.Active = flags.BaseMask.HasFlag(PermissionMask.Copy);
            Check14.Active = flags.BaseMask.HasFlag(PermissionMask.Move);
            Check15.Active = flags.BaseMask.HasFlag(PermissionMask.Damage);
            Check21.Active = flags.EveryoneMask.HasFlag(PermissionMask.Transfer);
            Check22.Active = flags.EveryoneMask.HasFlag(PermissionMask.Modify);
            Check23.Active = flags.EveryoneMask.HasFlag(PermissionMask.Copy);
            Check24.Active = flags.EveryoneMask.HasFlag(PermissionMask.Move);
            Check25.Active = flags.EveryoneMask.HasFlag(PermissionMask.Damage);
            Check31.Active = flags.GroupMask.HasFlag(PermissionMask.Transfer);
            Check32.Active = flags.GroupMask.HasFlag(PermissionMask.Modify);
            Check33.Active = flags.GroupMask.HasFlag(PermissionMask.Copy);
            Check34.Active = flags.GroupMask.HasFlag(PermissionMask.Move);
            Check35.Active = flags.GroupMask.HasFlag(PermissionMask.Damage);
            Check41.Active = flags.NextOwnerMask.HasFlag(PermissionMask.Transfer);
            Check42.Active = flags.NextOwnerMask.HasFlag(PermissionMask.Modify);
            Check43.Active = flags.NextOwnerMask.HasFlag(PermissionMask.Copy);
            Check44.Active = flags.NextOwnerMask.HasFlag(PermissionMask.Move);
            Check45.Active = flags.NextOwnerMask.HasFlag(PermissionMask.Damage);
            Check51.Active = flags.OwnerMask.HasFlag(PermissionMask.Transfer);
            Check52.Active = flags.OwnerMask.HasFlag(PermissionMask.Modify);
            Check53.Active = flags.OwnerMask.HasFlag(PermissionMask.Copy);
            Check54.Active = flags.OwnerMask.HasFlag(PermissionMask.Move);
            Check55.Active = flags.OwnerMask.HasFlag(PermissionMask.Damage);
        }

        protected virtual void Build()
        {
            // The Stetic setup runs before any child widget is created or added to this Bin.
            Stetic.Gui.Initialize(this);
            Stetic.BinContainer.Attach(this);
            this.Name = "MyInventory.UI.Permissions";

            vbox2 = new Gtk.VBox();
            vbox2.Name = "vbox2";
            vbox2.Spacing = 6;

            table2 = new Gtk.Table(3, 2, false);
            table2.Name = "table2";
            table2.RowSpacing = 6;
            table2.ColumnSpacing = 6;

            // Layout comes from the Attach coordinates, not creation order: Creator is row 0,
            // Owner row 1 and Group row 2. Entries expand and fill across column 1, while labels
            // in column 0 only fill.
            CreatorCtl = CreateReadOnlyEntry("CreatorCtl");
            table2.Attach(CreatorCtl, 1, 2, 0, 1, Gtk.AttachOptions.Expand | Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
            CreatorLbl = CreateLabel("CreatorLbl", "Creator", true);
            table2.Attach(CreatorLbl, 0, 1, 0, 1, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
            GroupCtl = CreateReadOnlyEntry("GroupCtl");
            table2.Attach(GroupCtl, 1, 2, 2, 3, Gtk.AttachOptions.Expand | Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
            GroupLbl = CreateLabel("GroupLbl", "Group", true);
            table2.Attach(GroupLbl, 0, 1, 2, 3, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
            OwnerCtl = CreateReadOnlyEntry("OwnerCtl");
            table2.Attach(OwnerCtl, 1, 2, 1, 2, Gtk.AttachOptions.Expand | Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
            OwnerLbl = CreateLabel("OwnerLbl", "Owner", true);
            table2.Attach(OwnerLbl, 0, 1, 1, 2, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
            vbox2.PackStart(table2, false, false, 0);

            // Rows 1–5 of column 0 name the masks and columns 1–5 of row 0 name the permission
            // bits. Cell (0,0) stays empty.
            table3 = new Gtk.Table(6, 6, false);
            table3.Name = "table3";
            table3.RowSpacing = 6;
            table3.ColumnSpacing = 6;

            // Row and column arguments must match the digits of the field name, because
            // ShowPermissions relies on that mapping.
            Check11 = AddCheck(1, 1);
            Check12 = AddCheck(1, 2);
            Check13 = AddCheck(1, 3);
            Check14 = AddCheck(1, 4);
            Check15 = AddCheck(1, 5);
            Check21 = AddCheck(2, 1);
            Check22 = AddCheck(2, 2);
            Check23 = AddCheck(2, 3);
            Check24 = AddCheck(2, 4);
            Check25 = AddCheck(2, 5);
            Check31 = AddCheck(3, 1);
            Check32 = AddCheck(3, 2);
            Check33 = AddCheck(3, 3);
            Check34 = AddCheck(3, 4);
            Check35 = AddCheck(3, 5);
            Check41 = AddCheck(4, 1);
            Check42 = AddCheck(4, 2);
            Check43 = AddCheck(4, 3);
            Check44 = AddCheck(4, 4);
            Check45 = AddCheck(4, 5);
            Check51 = AddCheck(5, 1);
            Check52 = AddCheck(5, 2);
            Check53 = AddCheck(5, 3);
            Check54 = AddCheck(5, 4);
            Check55 = AddCheck(5, 5);

            // Row headings are left-aligned; column headings keep GTK's default centred alignment.
            PermissionsBaseLbl = CreateLabel("PermissionsBaseLbl", "Base", true);
            AttachCell(PermissionsBaseLbl, 1, 0);
            PermissionsCopyLbl = CreateLabel("PermissionsCopyLbl", "Copy", false);
            AttachCell(PermissionsCopyLbl, 0, 3);
            PermissionsDamageLbl = CreateLabel("PermissionsDamageLbl", "Damage", false);
            AttachCell(PermissionsDamageLbl, 0, 5);
            PermissionsEveryoneLbl = CreateLabel("PermissionsEveryoneLbl", "Everyone", true);
            AttachCell(PermissionsEveryoneLbl, 2, 0);
            PermissionsGroupLbl = CreateLabel("PermissionsGroupLbl", "Group", true);
            AttachCell(PermissionsGroupLbl, 3, 0);
            PermissionsModifyLbl = CreateLabel("PermissionsModifyLbl", "Modify", false);
            AttachCell(PermissionsModifyLbl, 0, 2);
            PermissionsMoveLbl = CreateLabel("PermissionsMoveLbl", "Move", false);
            AttachCell(PermissionsMoveLbl, 0, 4);
            PermissionsNextOwnerLbl = CreateLabel("PermissionsNextOwnerLbl", "Next owner", true);
            AttachCell(PermissionsNextOwnerLbl, 4, 0);
            PermissionsOwnerLbl = CreateLabel("PermissionsOwnerLbl", "Owner", true);
            AttachCell(PermissionsOwnerLbl, 5, 0);
            PermissionsTransferLbl = CreateLabel("PermissionsTransferLbl", "Transfer", false);
            AttachCell(PermissionsTransferLbl, 0, 1);
            vbox2.PackStart(table3, false, false, 0);

            this.Add(vbox2);
            // ShowAll on the child makes every descendant visible. Hide then keeps this widget
            // itself hidden until its container or caller shows it.
            if (this.Child != null)
            {
                this.Child.ShowAll();
            }
            this.Hide();
        }

        /// <summary>
        /// Focusable but not editable, so the user can select the text without changing it.
        /// </summary>
        private static Gtk.Entry CreateReadOnlyEntry(string name)
        {
            var entry = new Gtk.Entry();
            entry.CanFocus = true;
            entry.Name = name;
            entry.IsEditable = false;
            entry.HasFrame = false;
            entry.InvisibleChar = '•';
            return entry;
        }

        private static Gtk.Label CreateLabel(string name, string text, bool alignLeft)
        {
            var label = new Gtk.Label();
            label.Name = name;
            if (alignLeft)
            {
                label.Xalign = 0f;
            }
            // Looks the text up in the gettext catalog and falls back to the text itself when no
            // translation exists.
            label.LabelProp = Mono.Unix.Catalog.GetString(text);
            return label;
        }

        /// <summary>
        /// Creates one empty-label check box, names it, and places it in table3 at the given cell.
        /// </summary>
        private Gtk.CheckButton AddCheck(uint row, uint column)
        {
            var check = new Gtk.CheckButton();
            check.CanFocus = true;
            // Concatenating the two uints gives names like "Check24" for row 2, column 4. This
            // stays unambiguous only for single-digit indices, and every call here uses 1–5.
            check.Name = "Check" + row + column;
            check.Label = string.Empty;
            check.DrawIndicator = true;
            check.UseUnderline = true;
            AttachCell(check, row, column);
            return check;
        }

        private void AttachCell(Gtk.Widget widget, uint row, uint column)
        {
            // Gtk.Table.Attach takes left, right, top and bottom edges, so column comes before row
            // here. Each widget spans exactly one cell and fills it without expanding.
            table3.Attach(widget, column, column + 1, row, row + 1, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);
        }
    }
}
