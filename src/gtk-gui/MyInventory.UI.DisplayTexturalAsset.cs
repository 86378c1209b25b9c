/*
 * Designer-built layout for the text asset dialog. From top to bottom it stacks an ids frame
 * holding an IdOverview control, a permissions frame, and a scrolling read-only TextView, with an
 * OK button below. The constructor calls Build before it fills the controls and the text buffer.
 */
namespace MyInventory.UI
{
	public partial class DisplayTexturalAsset
	{
		private global::Gtk.Frame IdFrame;
		private global::Gtk.Alignment GtkAlignment1;
		private global::MyInventory.UI.IdOverview IdOverviewCtl;
		private global::Gtk.Label IdFrameLbl;
		private global::Gtk.Frame PermissionsFrame;
		private global::Gtk.Alignment GtkAlignment2;
		private global::MyInventory.UI.Permissions PermissionsCtl;
		private global::Gtk.Label PermissionsFrameLbl;
		private global::Gtk.ScrolledWindow GtkScrolledWindow;
		private global::Gtk.TextView Textview;
		private global::Gtk.Button buttonOk;

		/// <summary>
		/// Must run before the constructor touches IdOverviewCtl, PermissionsCtl or Textview. The
		/// OK handler is attached only after the dialog is shown.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			this.Name = "MyInventory.UI.DisplayTexturalAsset";
			this.Title = global::Mono.Unix.Catalog.GetString ("Asset text");
			this.WindowPosition = global::Gtk.WindowPosition.CenterOnParent;
			global::Gtk.VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = ((uint)(2));

			this.IdFrame = new global::Gtk.Frame ();
			this.IdFrame.Name = "IdFrame";
			// Fills the available space and only adds a 12-pixel left indent.
			this.GtkAlignment1 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment1.Name = "GtkAlignment1";
			this.GtkAlignment1.LeftPadding = ((uint)(12));
			// Receives button-press events; the constructor sets its Item after Build returns.
			this.IdOverviewCtl = new global::MyInventory.UI.IdOverview ();
			this.IdOverviewCtl.Events = global::Gdk.EventMask.ButtonPressMask;
			this.IdOverviewCtl.Name = "IdOverviewCtl";
			this.GtkAlignment1.Add (this.IdOverviewCtl);
			this.IdFrame.Add (this.GtkAlignment1);
			this.IdFrameLbl = new global::Gtk.Label ();
			this.IdFrameLbl.Name = "IdFrameLbl";
			this.IdFrameLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Ids");
			this.IdFrameLbl.UseMarkup = true;
			this.IdFrame.LabelWidget = this.IdFrameLbl;
			dialogBox.Add (this.IdFrame);
			// First in the VBox and, with Expand and Fill set to false, kept at its natural
			// height.
			global::Gtk.Box.BoxChild idFrameChild = ((global::Gtk.Box.BoxChild)(dialogBox [this.IdFrame]));
			idFrameChild.Position = 0;
			idFrameChild.Expand = false;
			idFrameChild.Fill = false;

			this.PermissionsFrame = new global::Gtk.Frame ();
			this.PermissionsFrame.Name = "PermissionsFrame";
			this.GtkAlignment2 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment2.Name = "GtkAlignment2";
			this.GtkAlignment2.LeftPadding = ((uint)(12));
			this.PermissionsCtl = new global::MyInventory.UI.Permissions ();
			this.PermissionsCtl.Events = global::Gdk.EventMask.ButtonPressMask;
			this.PermissionsCtl.Name = "PermissionsCtl";
			this.GtkAlignment2.Add (this.PermissionsCtl);
			this.PermissionsFrame.Add (this.GtkAlignment2);
			this.PermissionsFrameLbl = new global::Gtk.Label ();
			this.PermissionsFrameLbl.Name = "PermissionsFrameLbl";
			this.PermissionsFrameLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Permissions");
			this.PermissionsFrameLbl.UseMarkup = true;
			this.PermissionsFrame.LabelWidget = this.PermissionsFrameLbl;
			dialogBox.Add (this.PermissionsFrame);
			// Second in the VBox and also kept at its natural height.
			global::Gtk.Box.BoxChild permissionsFrameChild = ((global::Gtk.Box.BoxChild)(dialogBox [this.PermissionsFrame]));
			permissionsFrameChild.Position = 1;
			permissionsFrameChild.Expand = false;
			permissionsFrameChild.Fill = false;

			this.GtkScrolledWindow = new global::Gtk.ScrolledWindow ();
			this.GtkScrolledWindow.Name = "GtkScrolledWindow";
			this.GtkScrolledWindow.ShadowType = global::Gtk.ShadowType.In;
			// Not editable but focusable, so the text can be selected and copied; the scrolled
			// window around it scrolls long text.
			this.Textview = new global::Gtk.TextView ();
			this.Textview.CanFocus = true;
			this.Textview.Name = "Textview";
			this.Textview.Editable = false;
			this.GtkScrolledWindow.Add (this.Textview);
			dialogBox.Add (this.GtkScrolledWindow);
			// Only the position is set, so this child keeps Add's defaults of Expand and Fill true
			// and takes all extra height as the dialog grows.
			global::Gtk.Box.BoxChild scrolledWindowChild = ((global::Gtk.Box.BoxChild)(dialogBox [this.GtkScrolledWindow]));
			scrolledWindowChild.Position = 2;

			global::Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = ((uint)(5));
			// Buttons pack at the end with 10-pixel spacing; the stock gtk-ok button answers with
			// ResponseType.Ok.
			actionArea.LayoutStyle = global::Gtk.ButtonBoxStyle.End;
			this.buttonOk = new global::Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			this.AddActionWidget (this.buttonOk, global::Gtk.ResponseType.Ok);
			global::Gtk.ButtonBox.ButtonBoxChild buttonOkChild = ((global::Gtk.ButtonBox.ButtonBoxChild)(actionArea [this.buttonOk]));
			buttonOkChild.Expand = false;
			buttonOkChild.Fill = false;
			// Makes all nested widgets visible before the dialog is shown.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// Default size is 400 by 510 pixels, taller than the generic asset dialog to leave
			// room for the text view.
			this.DefaultWidth = 400;
			this.DefaultHeight = 510;
			this.Show ();
			this.buttonOk.Clicked += new global::System.EventHandler (this.OnButtonOkClicked);
		}
	}
}
