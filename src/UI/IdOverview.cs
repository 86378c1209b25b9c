/*
 * Read-only panel that shows an inventory item's item id, asset id and byte stream id as a
 * labelled three-row table. Build creates the widgets once from the constructor, and each
 * assignment to Item rewrites all three fields. The asset fields stay empty when the item has no
 * asset or no byte stream id.
 */
namespace MyInventory.UI
{
	using System.ComponentModel;

	using Gtk;
	using Item = MyInventory.Model.Item;

	using Mono.Unix;

	using MyInventory.Model;

	/// <summary>
	/// This view displays Item info (ItemID, AssetID and ByteStreamID) in a table format
	/// </summary>
	[ToolboxItem(true)]
	public class IdOverview : Gtk.Bin
	{
		/// <summary>
		/// Widget fields are assigned in Build and are only written afterwards, by the Item setter.
		/// </summary>
		private Table table1;
		private Entry AssetIdCtl;
		private Label AssetIdLbl;
		private Entry ByteStreamCtl;
		private Label ByteStreamIdLbl;
		private Entry ItemIdCtl;
		private Label ItemIdLbl;

		public IdOverview()
		{
			this.Build();
		}

		/// <summary>
		/// A valid item must have an UUID for the item ID; the Asset section may not be filled out completely, if at all.
		/// </summary>
		public Item Item
		{
			// Write-only property, so callers cannot read the current item back from this widget.
			set
			{
				// The value and its AssetLink must be non-null; only AssetLink.Asset is checked
				// for null below.
				ItemIdCtl.Text = value.Id.ToString();
				// Both asset fields are cleared first, so values left from a previously shown item
				// never remain when the new item lacks them.
				AssetIdCtl.Text = string.Empty;
				ByteStreamCtl.Text = string.Empty;

				if (value.AssetLink.Asset != null)
				{
					AssetIdCtl.Text = value.AssetLink.Asset.AssetId.ToString();
					
					// A null or empty byte stream id leaves the field empty, as cleared above.
					if (!string.IsNullOrEmpty(value.AssetLink.Asset.ByteStreamId))
					{
						ByteStreamCtl.Text = value.AssetLink.Asset.ByteStreamId;
					}
				}
			}
		}

		/// <summary>
		/// Lays out labels in column 0 and non-editable, frameless entries in column 1, rows
		/// ordered item id, asset id, byte stream id.
		/// </summary>
		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			// Attaching the Stetic bin container lets this Gtk.Bin hold the table added at the end
			// of Build.
			Stetic.BinContainer.Attach(this);
			this.Name = "MyInventory.UI.IdOverview";

			this.table1 = new Table(3, 2, false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = 6;
			this.table1.ColumnSpacing = 6;

			this.AssetIdCtl = new Entry();
			this.AssetIdCtl.CanFocus = true;
			this.AssetIdCtl.Name = "AssetIdCtl";
			this.AssetIdCtl.IsEditable = false;
			this.AssetIdCtl.HasFrame = false;
			this.AssetIdCtl.InvisibleChar = '•';
			this.table1.Add(this.AssetIdCtl);
			Table.TableChild assetIdCtlChild = (Table.TableChild)this.table1[this.AssetIdCtl];
			assetIdCtlChild.TopAttach = 1;
			assetIdCtlChild.BottomAttach = 2;
			assetIdCtlChild.LeftAttach = 1;
			assetIdCtlChild.RightAttach = 2;
			assetIdCtlChild.YOptions = AttachOptions.Fill;

			this.AssetIdLbl = new Label();
			this.AssetIdLbl.Name = "AssetIdLbl";
			// Xalign 0 aligns each label's text to the left edge of its cell.
			this.AssetIdLbl.Xalign = 0F;
			this.AssetIdLbl.LabelProp = Catalog.GetString("Asset id");
			this.table1.Add(this.AssetIdLbl);
			Table.TableChild assetIdLblChild = (Table.TableChild)this.table1[this.AssetIdLbl];
			assetIdLblChild.TopAttach = 1;
			assetIdLblChild.BottomAttach = 2;
			assetIdLblChild.XOptions = AttachOptions.Fill;
			assetIdLblChild.YOptions = AttachOptions.Fill;

			this.ByteStreamCtl = new Entry();
			this.ByteStreamCtl.CanFocus = true;
			this.ByteStreamCtl.Name = "ByteStreamCtl";
			this.ByteStreamCtl.IsEditable = false;
			this.ByteStreamCtl.HasFrame = false;
			this.ByteStreamCtl.InvisibleChar = '•';
			this.table1.Add(this.ByteStreamCtl);
			Table.TableChild byteStreamCtlChild = (Table.TableChild)this.table1[this.ByteStreamCtl];
			byteStreamCtlChild.TopAttach = 2;
			byteStreamCtlChild.BottomAttach = 3;
			byteStreamCtlChild.LeftAttach = 1;
			byteStreamCtlChild.RightAttach = 2;
			byteStreamCtlChild.YOptions = AttachOptions.Fill;

			this.ByteStreamIdLbl = new Label();
			this.ByteStreamIdLbl.Name = "ByteStreamIdLbl";
			this.ByteStreamIdLbl.Xalign = 0F;
			this.ByteStreamIdLbl.LabelProp = Catalog.GetString("Bytestream id");
			this.table1.Add(this.ByteStreamIdLbl);
			Table.TableChild byteStreamIdLblChild = (Table.TableChild)this.table1[this.ByteStreamIdLbl];
			byteStreamIdLblChild.TopAttach = 2;
			byteStreamIdLblChild.BottomAttach = 3;
			byteStreamIdLblChild.XOptions = AttachOptions.Fill;
			byteStreamIdLblChild.YOptions = AttachOptions.Fill;

			this.ItemIdCtl = new Entry();
			this.ItemIdCtl.CanFocus = true;
			this.ItemIdCtl.Name = "ItemIdCtl";
			this.ItemIdCtl.IsEditable = false;
			this.ItemIdCtl.HasFrame = false;
			this.ItemIdCtl.InvisibleChar = '•';
			this.table1.Add(this.ItemIdCtl);
			Table.TableChild itemIdCtlChild = (Table.TableChild)this.table1[this.ItemIdCtl];
			itemIdCtlChild.LeftAttach = 1;
			itemIdCtlChild.RightAttach = 2;
			itemIdCtlChild.YOptions = AttachOptions.Fill;

			this.ItemIdLbl = new Label();
			this.ItemIdLbl.Name = "ItemIdLbl";
			this.ItemIdLbl.Xalign = 0F;
			this.ItemIdLbl.LabelProp = Catalog.GetString("Item id");
			this.table1.Add(this.ItemIdLbl);
			Table.TableChild itemIdLblChild = (Table.TableChild)this.table1[this.ItemIdLbl];
			itemIdLblChild.XOptions = AttachOptions.Fill;
			itemIdLblChild.YOptions = AttachOptions.Fill;

			// The table is the single child of this bin.
			this.Add(this.table1);

			if (this.Child != null)
			{
				this.Child.ShowAll();
			}

			// The children are shown, but the panel itself is hidden, so the code placing it must
			// show it.
			this.Hide();
		}
	}
}
