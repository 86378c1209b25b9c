/*
 * Designer-built layout for the generic asset dialog. Build creates a frame holding a three-row
 * table of read-only id fields, a frame holding the Permissions control, and an OK button that
 * closes the dialog. The constructor calls Build first, so every control field here is null until
 * Build returns and is then filled from the item.
 */
namespace MyInventory.UI
{
	public partial class DisplayGenericAsset
	{
		private global::Gtk.Frame IdFrame;
		private global::Gtk.Alignment GtkAlignment1;
		private global::Gtk.Table table1;
		private global::Gtk.Entry AssetIdCtl;
		private global::Gtk.Label AssetIdLbl;
		private global::Gtk.Entry ByteStreamCtl;
		private global::Gtk.Label ByteStreamIdLbl;
		private global::Gtk.Entry ItemIdCtl;
		private global::Gtk.Label ItemIdLbl;
		private global::Gtk.Label IdFrameLbl;
		private global::Gtk.Frame PermissionsFrame;
		private global::Gtk.Alignment GtkAlignment2;
		private global::MyInventory.UI.Permissions Permissions;
		private global::Gtk.Label PermissionsFrameLbl;
		private global::Gtk.Button buttonOk;

		/// <summary>
		/// Must run before any control field is touched. It packs every widget into the dialog's
		/// VBox and action area, shows them, and only then connects the OK handler.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			this.Name = "MyInventory.UI.DisplayGenericAsset";
			this.Title = global::Mono.Unix.Catalog.GetString ("Asset text");
			this.WindowPosition = global::Gtk.WindowPosition.CenterOnParent;
			global::Gtk.VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = ((uint)(2));

			this.IdFrame = new global::Gtk.Frame ();
			this.IdFrame.Name = "IdFrame";
			// Alignment scaled to fill all available space (1, 1); its only effect is a 12-pixel
			// left indent for the frame's contents.
			this.GtkAlignment1 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment1.Name = "GtkAlignment1";
			this.GtkAlignment1.LeftPadding = ((uint)(12));
			// Three rows by two columns, not homogeneous. Column 0 holds labels and column 1 holds
			// entries; rows 0 to 2 are item id, asset id and bytestream id.
			this.table1 = new global::Gtk.Table (((uint)(3)), ((uint)(2)), false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = ((uint)(6));
			this.table1.ColumnSpacing = ((uint)(6));

			// Each entry is read-only and frameless but focusable, so its id can be selected and
			// copied while it looks like plain text.
			this.AssetIdCtl = new global::Gtk.Entry ();
			this.AssetIdCtl.CanFocus = true;
			this.AssetIdCtl.Name = "AssetIdCtl";
			this.AssetIdCtl.IsEditable = false;
			this.AssetIdCtl.HasFrame = false;
			this.AssetIdCtl.InvisibleChar = '•';
			this.table1.Add (this.AssetIdCtl);
			// Attach values are cell edges: top 1 to bottom 2 and left 1 to right 2 put this entry
			// in row 1, column 1. YOptions Fill without Expand stops the row from taking extra
			// height.
			global::Gtk.Table.TableChild assetIdCtlChild = ((global::Gtk.Table.TableChild)(this.table1 [this.AssetIdCtl]));
			assetIdCtlChild.TopAttach = ((uint)(1));
			assetIdCtlChild.BottomAttach = ((uint)(2));
			assetIdCtlChild.LeftAttach = ((uint)(1));
			assetIdCtlChild.RightAttach = ((uint)(2));
			assetIdCtlChild.YOptions = global::Gtk.AttachOptions.Fill;

			this.AssetIdLbl = new global::Gtk.Label ();
			this.AssetIdLbl.Name = "AssetIdLbl";
			// Xalign 0 left-aligns the label text inside its cell.
			this.AssetIdLbl.Xalign = 0F;
			this.AssetIdLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Asset id");
			this.table1.Add (this.AssetIdLbl);
			// Left and right edges keep their defaults of 0 and 1, which places the label in
			// column 0. XOptions Fill without Expand keeps the label column at its natural width.
			global::Gtk.Table.TableChild assetIdLblChild = ((global::Gtk.Table.TableChild)(this.table1 [this.AssetIdLbl]));
			assetIdLblChild.TopAttach = ((uint)(1));
			assetIdLblChild.BottomAttach = ((uint)(2));
			assetIdLblChild.XOptions = global::Gtk.AttachOptions.Fill;
			assetIdLblChild.YOptions = global::Gtk.AttachOptions.Fill;

			this.ByteStreamCtl = new global::Gtk.Entry ();
			this.ByteStreamCtl.CanFocus = true;
			this.ByteStreamCtl.Name = "ByteStreamCtl";
			this.ByteStreamCtl.IsEditable = false;
			this.ByteStreamCtl.HasFrame = false;
			this.ByteStreamCtl.InvisibleChar = '•';
			this.table1.Add (this.ByteStreamCtl);
			global::Gtk.Table.TableChild byteStreamCtlChild = ((global::Gtk.Table.TableChild)(this.table1 [this.ByteStreamCtl]));
			// Edges 2 to 3 put the bytestream entry in row 2, column 1.
			byteStreamCtlChild.TopAttach = ((uint)(2));
			byteStreamCtlChild.BottomAttach = ((uint)(3));
			byteStreamCtlChild.LeftAttach = ((uint)(1));
			byteStreamCtlChild.RightAttach = ((uint)(2));
			byteStreamCtlChild.YOptions = global::Gtk.AttachOptions.Fill;

			this.ByteStreamIdLbl = new global::Gtk.Label ();
			this.ByteStreamIdLbl.Name = "ByteStreamIdLbl";
			this.ByteStreamIdLbl.Xalign = 0F;
			this.ByteStreamIdLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Bytestream id");
			this.table1.Add (this.ByteStreamIdLbl);
			global::Gtk.Table.TableChild byteStreamIdLblChild = ((global::Gtk.Table.TableChild)(this.table1 [this.ByteStreamIdLbl]));
			byteStreamIdLblChild.TopAttach = ((uint)(2));
			byteStreamIdLblChild.BottomAttach = ((uint)(3));
			byteStreamIdLblChild.XOptions = global::Gtk.AttachOptions.Fill;
			byteStreamIdLblChild.YOptions = global::Gtk.AttachOptions.Fill;

			this.ItemIdCtl = new global::Gtk.Entry ();
			this.ItemIdCtl.CanFocus = true;
			this.ItemIdCtl.Name = "ItemIdCtl";
			this.ItemIdCtl.IsEditable = false;
			this.ItemIdCtl.HasFrame = false;
			this.ItemIdCtl.InvisibleChar = '•';
			this.table1.Add (this.ItemIdCtl);
			// With no top or bottom edge set, the item id entry stays in row 0.
			global::Gtk.Table.TableChild itemIdCtlChild = ((global::Gtk.Table.TableChild)(this.table1 [this.ItemIdCtl]));
			itemIdCtlChild.LeftAttach = ((uint)(1));
			itemIdCtlChild.RightAttach = ((uint)(2));
			itemIdCtlChild.YOptions = global::Gtk.AttachOptions.Fill;

			this.ItemIdLbl = new global::Gtk.Label ();
			this.ItemIdLbl.Name = "ItemIdLbl";
			this.ItemIdLbl.Xalign = 0F;
			this.ItemIdLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Item id");
			this.table1.Add (this.ItemIdLbl);
			// Every edge keeps its default, so this label sits in row 0, column 0.
			global::Gtk.Table.TableChild itemIdLblChild = ((global::Gtk.Table.TableChild)(this.table1 [this.ItemIdLbl]));
			itemIdLblChild.XOptions = global::Gtk.AttachOptions.Fill;
			itemIdLblChild.YOptions = global::Gtk.AttachOptions.Fill;

			this.GtkAlignment1.Add (this.table1);
			this.IdFrame.Add (this.GtkAlignment1);
			this.IdFrameLbl = new global::Gtk.Label ();
			this.IdFrameLbl.Name = "IdFrameLbl";
			this.IdFrameLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Ids");
			// The frame caption is parsed as Pango markup.
			this.IdFrameLbl.UseMarkup = true;
			this.IdFrame.LabelWidget = this.IdFrameLbl;
			dialogBox.Add (this.IdFrame);
			// Position 0 puts the ids frame first in the VBox. Expand and Fill set to false keep
			// it at its natural height when the dialog is resized.
			global::Gtk.Box.BoxChild idFrameChild = ((global::Gtk.Box.BoxChild)(dialogBox [this.IdFrame]));
			idFrameChild.Position = 0;
			idFrameChild.Expand = false;
			idFrameChild.Fill = false;

			this.PermissionsFrame = new global::Gtk.Frame ();
			this.PermissionsFrame.Name = "PermissionsFrame";
			this.GtkAlignment2 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment2.Name = "GtkAlignment2";
			this.GtkAlignment2.LeftPadding = ((uint)(12));
			this.Permissions = new global::MyInventory.UI.Permissions ();
			// The Permissions control receives button-press events.
			this.Permissions.Events = global::Gdk.EventMask.ButtonPressMask;
			this.Permissions.Name = "Permissions";
			this.GtkAlignment2.Add (this.Permissions);
			this.PermissionsFrame.Add (this.GtkAlignment2);
			this.PermissionsFrameLbl = new global::Gtk.Label ();
			this.PermissionsFrameLbl.Name = "PermissionsFrameLbl";
			this.PermissionsFrameLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Permissions");
			this.PermissionsFrameLbl.UseMarkup = true;
			this.PermissionsFrame.LabelWidget = this.PermissionsFrameLbl;
			dialogBox.Add (this.PermissionsFrame);
			// Second in the VBox and likewise kept at its natural height.
			global::Gtk.Box.BoxChild permissionsFrameChild = ((global::Gtk.Box.BoxChild)(dialogBox [this.PermissionsFrame]));
			permissionsFrameChild.Position = 1;
			permissionsFrameChild.Expand = false;
			permissionsFrameChild.Fill = false;

			global::Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = ((uint)(5));
			// Buttons are packed at the end of the action area with 10 pixels between them.
			actionArea.LayoutStyle = global::Gtk.ButtonBoxStyle.End;
			this.buttonOk = new global::Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			// With UseStock, the label "gtk-ok" selects the stock OK button's icon and translated
			// text.
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			// Registers the button as the dialog's widget for ResponseType.Ok.
			this.AddActionWidget (this.buttonOk, global::Gtk.ResponseType.Ok);
			global::Gtk.ButtonBox.ButtonBoxChild buttonOkChild = ((global::Gtk.ButtonBox.ButtonBoxChild)(actionArea [this.buttonOk]));
			buttonOkChild.Expand = false;
			buttonOkChild.Fill = false;
			// ShowAll on the child makes every nested widget visible before the dialog itself is
			// shown.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// Default size is 447 by 469 pixels.
			this.DefaultWidth = 447;
			this.DefaultHeight = 469;
			this.Show ();
			// Connected after Show; clicking OK runs OnButtonOkClicked, which destroys the dialog.
			this.buttonOk.Clicked += new global::System.EventHandler (this.OnButtonOkClicked);
		}
	}
}
