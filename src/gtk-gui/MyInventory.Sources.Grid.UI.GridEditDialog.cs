/*
 * Builds the dialog's widget tree: a nine-row, three-column table of left-aligned labels and
 * entries inside the dialog's VBox, an auto-configure button beside the login entry, and Cancel
 * and OK buttons in the action area. The constructor in the other partial declaration calls Build
 * before touching any field declared here. Four url rows are made insensitive and are hidden after
 * ShowAll. The OK button's Clicked event is wired to OnButtonOkClicked last.
 */
using System;
using Gtk;

namespace MyInventory.Sources.Grid.UI
{
	public partial class GridEditDialog : Gtk.Dialog
	{
		/// <summary>
		/// Holds every label and entry. Rows run from 0 at the top to 8 at the bottom, with column
		/// 0 for labels, column 1 for entries and column 2 for the auto-configure button.
		/// </summary>
		private global::Gtk.Table table1;
		private global::Gtk.Label AssetServiceLbl;
		/// <summary>
		/// Read and written by ValuesToDlg and DlgToValues; auto-configure never sets it.
		/// </summary>
		private global::Gtk.Entry AssetServiceUrlCtl;
		/// <summary>
		/// Its Clicked handler is attached in the constructor, not in Build.
		/// </summary>
		private global::Gtk.Button AutoConfigureCtl;
		private global::Gtk.Entry EconomyUrlCtl;
		private global::Gtk.Label EconomyUrlLabel;
		private global::Gtk.Entry HelpUrlCtl;
		private global::Gtk.Label HelpUrlLabel;
		private global::Gtk.Label InventoryServiceLbl;
		private global::Gtk.Entry InventoryServiceUrlCtl;
		private global::Gtk.Entry LoginUrlCtl;
		private global::Gtk.Label LoginUrlLabel;
		private global::Gtk.Entry NameCtl;
		private global::Gtk.Label NameLabel;
		private global::Gtk.Entry NickCtl;
		private global::Gtk.Label NickLabel;
		private global::Gtk.Entry RegisterUrlCtl;
		private global::Gtk.Label RegisterUrlLabel;
		private global::Gtk.Entry WelcomeUrlCtl;
		private global::Gtk.Label WelcomeUrlLabel;
		private global::Gtk.Button buttonCancel;
		private global::Gtk.Button buttonOk;
		
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget MyInventory.Sources.Grid.UI.GridEditDialog
			this.Name = "MyInventory.Sources.Grid.UI.GridEditDialog";
			// The dialog opens centred on its parent window when one is set.
			this.WindowPosition = global::Gtk.WindowPosition.CenterOnParent;
			// Internal child MyInventory.Sources.Grid.UI.GridEditDialog.VBox
			global::Gtk.VBox w1 = this.VBox;
			w1.Name = "GridDlg_VBox";
			w1.BorderWidth = ((uint)(2));
			// Container child GridDlg_VBox.Gtk.Box+BoxChild
			this.table1 = new global::Gtk.Table (((uint)(9)), ((uint)(3)), false);
			this.table1.Name = "table1";
			// Six pixels of spacing separate rows and columns.
			this.table1.RowSpacing = ((uint)(6));
			this.table1.ColumnSpacing = ((uint)(6));
			// Container child table1.Gtk.Table+TableChild
			this.AssetServiceLbl = new global::Gtk.Label ();
			this.AssetServiceLbl.Name = "AssetServiceLbl";
			// Xalign 0 left-aligns the text within its cell.
			this.AssetServiceLbl.Xalign = 0F;
			// Catalog.GetString looks up a translation of the label text and returns the given
			// text when none exists.
			this.AssetServiceLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Asset service");
			this.table1.Add (this.AssetServiceLbl);
			// Table.Add attaches at the default cell, row 0 and column 0, and the TableChild
			// fetched here then moves it. For the asset label, TopAttach 8 and BottomAttach 9 put
			// it in the last row.
			global::Gtk.Table.TableChild w2 = ((global::Gtk.Table.TableChild)(this.table1 [this.AssetServiceLbl]));
			w2.TopAttach = ((uint)(8));
			w2.BottomAttach = ((uint)(9));
			// Fill without Expand keeps the label column only as wide as its widest label.
			w2.XOptions = global::Gtk.AttachOptions.Fill;
			w2.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.AssetServiceUrlCtl = new global::Gtk.Entry ();
			this.AssetServiceUrlCtl.CanFocus = true;
			this.AssetServiceUrlCtl.Name = "AssetServiceUrlCtl";
			this.AssetServiceUrlCtl.IsEditable = true;
			this.AssetServiceUrlCtl.InvisibleChar = '•';
			this.table1.Add (this.AssetServiceUrlCtl);
			global::Gtk.Table.TableChild w3 = ((global::Gtk.Table.TableChild)(this.table1 [this.AssetServiceUrlCtl]));
			// Row 8, column 1: LeftAttach 1 to RightAttach 2 spans exactly one column.
			w3.TopAttach = ((uint)(8));
			w3.BottomAttach = ((uint)(9));
			w3.LeftAttach = ((uint)(1));
			w3.RightAttach = ((uint)(2));
			// Only YOptions is set, so XOptions keeps the Table.Add default of Expand and Fill,
			// and the entry column takes extra width as the dialog grows.
			w3.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.AutoConfigureCtl = new global::Gtk.Button ();
			this.AutoConfigureCtl.CanFocus = true;
			this.AutoConfigureCtl.Name = "AutoConfigureCtl";
			// UseUnderline lets an underscore in the label mark a mnemonic key, but this label has
			// none.
			this.AutoConfigureCtl.UseUnderline = true;
			this.AutoConfigureCtl.Label = global::Mono.Unix.Catalog.GetString ("Auto configure");
			this.table1.Add (this.AutoConfigureCtl);
			global::Gtk.Table.TableChild w4 = ((global::Gtk.Table.TableChild)(this.table1 [this.AutoConfigureCtl]));
			// Row 2, column 2 places the button to the right of the login entry, which shares row
			// 2.
			w4.TopAttach = ((uint)(2));
			w4.BottomAttach = ((uint)(3));
			w4.LeftAttach = ((uint)(2));
			w4.RightAttach = ((uint)(3));
			w4.XOptions = global::Gtk.AttachOptions.Fill;
			w4.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.EconomyUrlCtl = new global::Gtk.Entry ();
			// Made insensitive here and hidden at the end of Build, so this row is neither visible
			// nor editable unless code later shows and enables it.
			this.EconomyUrlCtl.Sensitive = false;
			this.EconomyUrlCtl.CanFocus = true;
			this.EconomyUrlCtl.Name = "EconomyUrlCtl";
			this.EconomyUrlCtl.IsEditable = true;
			this.EconomyUrlCtl.InvisibleChar = '●';
			this.table1.Add (this.EconomyUrlCtl);
			global::Gtk.Table.TableChild w5 = ((global::Gtk.Table.TableChild)(this.table1 [this.EconomyUrlCtl]));
			// The economy entry sits in row 6.
			w5.TopAttach = ((uint)(6));
			w5.BottomAttach = ((uint)(7));
			w5.LeftAttach = ((uint)(1));
			w5.RightAttach = ((uint)(2));
			w5.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.EconomyUrlLabel = new global::Gtk.Label ();
			this.EconomyUrlLabel.Sensitive = false;
			this.EconomyUrlLabel.Name = "EconomyUrlLabel";
			this.EconomyUrlLabel.Xalign = 0F;
			this.EconomyUrlLabel.LabelProp = global::Mono.Unix.Catalog.GetString ("Economy url");
			this.table1.Add (this.EconomyUrlLabel);
			global::Gtk.Table.TableChild w6 = ((global::Gtk.Table.TableChild)(this.table1 [this.EconomyUrlLabel]));
			w6.TopAttach = ((uint)(6));
			w6.BottomAttach = ((uint)(7));
			w6.XOptions = global::Gtk.AttachOptions.Fill;
			w6.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.HelpUrlCtl = new global::Gtk.Entry ();
			this.HelpUrlCtl.Sensitive = false;
			this.HelpUrlCtl.CanFocus = true;
			this.HelpUrlCtl.Name = "HelpUrlCtl";
			this.HelpUrlCtl.IsEditable = true;
			this.HelpUrlCtl.InvisibleChar = '●';
			this.table1.Add (this.HelpUrlCtl);
			global::Gtk.Table.TableChild w7 = ((global::Gtk.Table.TableChild)(this.table1 [this.HelpUrlCtl]));
			// The help entry sits in row 4.
			w7.TopAttach = ((uint)(4));
			w7.BottomAttach = ((uint)(5));
			w7.LeftAttach = ((uint)(1));
			w7.RightAttach = ((uint)(2));
			w7.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.HelpUrlLabel = new global::Gtk.Label ();
			this.HelpUrlLabel.Sensitive = false;
			this.HelpUrlLabel.Name = "HelpUrlLabel";
			this.HelpUrlLabel.Xalign = 0F;
			this.HelpUrlLabel.LabelProp = global::Mono.Unix.Catalog.GetString ("Help url");
			this.table1.Add (this.HelpUrlLabel);
			global::Gtk.Table.TableChild w8 = ((global::Gtk.Table.TableChild)(this.table1 [this.HelpUrlLabel]));
			w8.TopAttach = ((uint)(4));
			w8.BottomAttach = ((uint)(5));
			w8.XOptions = global::Gtk.AttachOptions.Fill;
			w8.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.InventoryServiceLbl = new global::Gtk.Label ();
			this.InventoryServiceLbl.Name = "InventoryServiceLbl";
			this.InventoryServiceLbl.Xalign = 0F;
			this.InventoryServiceLbl.LabelProp = global::Mono.Unix.Catalog.GetString ("Inventory service");
			this.table1.Add (this.InventoryServiceLbl);
			global::Gtk.Table.TableChild w9 = ((global::Gtk.Table.TableChild)(this.table1 [this.InventoryServiceLbl]));
			// The inventory service label sits in row 7.
			w9.TopAttach = ((uint)(7));
			w9.BottomAttach = ((uint)(8));
			w9.XOptions = global::Gtk.AttachOptions.Fill;
			w9.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.InventoryServiceUrlCtl = new global::Gtk.Entry ();
			this.InventoryServiceUrlCtl.CanFocus = true;
			this.InventoryServiceUrlCtl.Name = "InventoryServiceUrlCtl";
			this.InventoryServiceUrlCtl.IsEditable = true;
			this.InventoryServiceUrlCtl.InvisibleChar = '•';
			this.table1.Add (this.InventoryServiceUrlCtl);
			global::Gtk.Table.TableChild w10 = ((global::Gtk.Table.TableChild)(this.table1 [this.InventoryServiceUrlCtl]));
			w10.TopAttach = ((uint)(7));
			w10.BottomAttach = ((uint)(8));
			w10.LeftAttach = ((uint)(1));
			w10.RightAttach = ((uint)(2));
			w10.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.LoginUrlCtl = new global::Gtk.Entry ();
			this.LoginUrlCtl.CanFocus = true;
			this.LoginUrlCtl.Name = "LoginUrlCtl";
			this.LoginUrlCtl.IsEditable = true;
			this.LoginUrlCtl.InvisibleChar = '●';
			this.table1.Add (this.LoginUrlCtl);
			global::Gtk.Table.TableChild w11 = ((global::Gtk.Table.TableChild)(this.table1 [this.LoginUrlCtl]));
			// The login entry sits in row 2, beside the auto-configure button.
			w11.TopAttach = ((uint)(2));
			w11.BottomAttach = ((uint)(3));
			w11.LeftAttach = ((uint)(1));
			w11.RightAttach = ((uint)(2));
			w11.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.LoginUrlLabel = new global::Gtk.Label ();
			this.LoginUrlLabel.Name = "LoginUrlLabel";
			this.LoginUrlLabel.Xalign = 0F;
			this.LoginUrlLabel.LabelProp = global::Mono.Unix.Catalog.GetString ("Login url");
			this.table1.Add (this.LoginUrlLabel);
			global::Gtk.Table.TableChild w12 = ((global::Gtk.Table.TableChild)(this.table1 [this.LoginUrlLabel]));
			w12.TopAttach = ((uint)(2));
			w12.BottomAttach = ((uint)(3));
			w12.XOptions = global::Gtk.AttachOptions.Fill;
			w12.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.NameCtl = new global::Gtk.Entry ();
			this.NameCtl.CanFocus = true;
			this.NameCtl.Name = "NameCtl";
			this.NameCtl.IsEditable = true;
			this.NameCtl.InvisibleChar = '●';
			this.table1.Add (this.NameCtl);
			global::Gtk.Table.TableChild w13 = ((global::Gtk.Table.TableChild)(this.table1 [this.NameCtl]));
			// The name entry sits in row 1.
			w13.TopAttach = ((uint)(1));
			w13.BottomAttach = ((uint)(2));
			w13.LeftAttach = ((uint)(1));
			w13.RightAttach = ((uint)(2));
			w13.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.NameLabel = new global::Gtk.Label ();
			this.NameLabel.Name = "NameLabel";
			this.NameLabel.Xalign = 0F;
			this.NameLabel.LabelProp = global::Mono.Unix.Catalog.GetString ("Name");
			this.table1.Add (this.NameLabel);
			global::Gtk.Table.TableChild w14 = ((global::Gtk.Table.TableChild)(this.table1 [this.NameLabel]));
			w14.TopAttach = ((uint)(1));
			w14.BottomAttach = ((uint)(2));
			w14.XOptions = global::Gtk.AttachOptions.Fill;
			w14.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.NickCtl = new global::Gtk.Entry ();
			this.NickCtl.CanFocus = true;
			this.NickCtl.Name = "NickCtl";
			this.NickCtl.IsEditable = true;
			this.NickCtl.InvisibleChar = '●';
			this.table1.Add (this.NickCtl);
			global::Gtk.Table.TableChild w15 = ((global::Gtk.Table.TableChild)(this.table1 [this.NickCtl]));
			// No TopAttach is set, so the nick entry stays in row 0 from the default attach, and
			// only its column moves to 1.
			w15.LeftAttach = ((uint)(1));
			w15.RightAttach = ((uint)(2));
			w15.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.NickLabel = new global::Gtk.Label ();
			this.NickLabel.Name = "NickLabel";
			this.NickLabel.Xalign = 0F;
			this.NickLabel.LabelProp = global::Mono.Unix.Catalog.GetString ("Nick");
			this.table1.Add (this.NickLabel);
			global::Gtk.Table.TableChild w16 = ((global::Gtk.Table.TableChild)(this.table1 [this.NickLabel]));
			// The nick label keeps both default attach positions, row 0 and column 0.
			w16.XOptions = global::Gtk.AttachOptions.Fill;
			w16.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.RegisterUrlCtl = new global::Gtk.Entry ();
			this.RegisterUrlCtl.Sensitive = false;
			this.RegisterUrlCtl.CanFocus = true;
			this.RegisterUrlCtl.Name = "RegisterUrlCtl";
			this.RegisterUrlCtl.IsEditable = true;
			this.RegisterUrlCtl.InvisibleChar = '●';
			this.table1.Add (this.RegisterUrlCtl);
			global::Gtk.Table.TableChild w17 = ((global::Gtk.Table.TableChild)(this.table1 [this.RegisterUrlCtl]));
			// The register entry sits in row 3.
			w17.TopAttach = ((uint)(3));
			w17.BottomAttach = ((uint)(4));
			w17.LeftAttach = ((uint)(1));
			w17.RightAttach = ((uint)(2));
			w17.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.RegisterUrlLabel = new global::Gtk.Label ();
			this.RegisterUrlLabel.Sensitive = false;
			this.RegisterUrlLabel.Name = "RegisterUrlLabel";
			this.RegisterUrlLabel.Xalign = 0F;
			this.RegisterUrlLabel.LabelProp = global::Mono.Unix.Catalog.GetString ("Register url");
			this.table1.Add (this.RegisterUrlLabel);
			global::Gtk.Table.TableChild w18 = ((global::Gtk.Table.TableChild)(this.table1 [this.RegisterUrlLabel]));
			w18.TopAttach = ((uint)(3));
			w18.BottomAttach = ((uint)(4));
			w18.XOptions = global::Gtk.AttachOptions.Fill;
			w18.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.WelcomeUrlCtl = new global::Gtk.Entry ();
			this.WelcomeUrlCtl.Sensitive = false;
			this.WelcomeUrlCtl.CanFocus = true;
			this.WelcomeUrlCtl.Name = "WelcomeUrlCtl";
			this.WelcomeUrlCtl.IsEditable = true;
			this.WelcomeUrlCtl.InvisibleChar = '●';
			this.table1.Add (this.WelcomeUrlCtl);
			global::Gtk.Table.TableChild w19 = ((global::Gtk.Table.TableChild)(this.table1 [this.WelcomeUrlCtl]));
			// The welcome entry sits in row 5.
			w19.TopAttach = ((uint)(5));
			w19.BottomAttach = ((uint)(6));
			w19.LeftAttach = ((uint)(1));
			w19.RightAttach = ((uint)(2));
			w19.YOptions = global::Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.WelcomeUrlLabel = new global::Gtk.Label ();
			this.WelcomeUrlLabel.Sensitive = false;
			this.WelcomeUrlLabel.Name = "WelcomeUrlLabel";
			this.WelcomeUrlLabel.Xalign = 0F;
			this.WelcomeUrlLabel.LabelProp = global::Mono.Unix.Catalog.GetString ("Welcome url");
			this.table1.Add (this.WelcomeUrlLabel);
			global::Gtk.Table.TableChild w20 = ((global::Gtk.Table.TableChild)(this.table1 [this.WelcomeUrlLabel]));
			w20.TopAttach = ((uint)(5));
			w20.BottomAttach = ((uint)(6));
			w20.XOptions = global::Gtk.AttachOptions.Fill;
			w20.YOptions = global::Gtk.AttachOptions.Fill;
			// The finished table goes into the dialog's VBox.
			w1.Add (this.table1);
			global::Gtk.Box.BoxChild w21 = ((global::Gtk.Box.BoxChild)(w1 [this.table1]));
			// Position 0 puts the table first in the VBox. With Expand and Fill false, it stays at
			// its natural height and takes no extra height when the dialog grows.
			w21.Position = 0;
			w21.Expand = false;
			w21.Fill = false;
			// Internal child MyInventory.Sources.Grid.UI.GridEditDialog.ActionArea
			global::Gtk.HButtonBox w22 = this.ActionArea;
			w22.Name = "dialog1_ActionArea";
			w22.Spacing = 10;
			w22.BorderWidth = ((uint)(5));
			// End packs the buttons toward the right edge, with 10 pixels between them.
			w22.LayoutStyle = global::Gtk.ButtonBoxStyle.End;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonCancel = new global::Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			// -6 is Gtk.ResponseType.Cancel, so clicking this button emits that response without
			// any Clicked handler of its own.
			this.AddActionWidget (this.buttonCancel, -6);
			global::Gtk.ButtonBox.ButtonBoxChild w23 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w22 [this.buttonCancel]));
			w23.Expand = false;
			w23.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonOk = new global::Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			// -5 is Gtk.ResponseType.Ok. Clicking emits that response, and OnButtonOkClicked also
			// runs because it is attached at the end of Build.
			this.AddActionWidget (this.buttonOk, -5);
			global::Gtk.ButtonBox.ButtonBoxChild w24 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w22 [this.buttonOk]));
			// Position 1 places OK after Cancel, at the right end.
			w24.Position = 1;
			w24.Expand = false;
			w24.Fill = false;
			// ShowAll makes every child visible, so the Hide calls below must follow it. If they
			// were moved earlier, ShowAll would show the four url rows again.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// The initial size is 516 by 367 pixels.
			this.DefaultWidth = 516;
			this.DefaultHeight = 367;
			// The economy, help, register and welcome rows, already insensitive, are hidden here.
			// Auto-configure can still set their text, and DlgToValues still saves it.
			this.EconomyUrlCtl.Hide ();
			this.EconomyUrlLabel.Hide ();
			this.HelpUrlCtl.Hide ();
			this.HelpUrlLabel.Hide ();
			this.RegisterUrlCtl.Hide ();
			this.RegisterUrlLabel.Hide ();
			this.WelcomeUrlCtl.Hide ();
			this.WelcomeUrlLabel.Hide ();
			// Show makes the dialog visible as Build returns, before the constructor fills the
			// entries.
			this.Show ();
			// OK is wired last. Its handler copies the entries into the record, writes it and
			// publishes an event.
			this.buttonOk.Clicked += new System.EventHandler (this.OnButtonOkClicked);
		}
	}
}
