/*
 * Shows a texture asset's identifiers and, when it can, its picture in a modal-style dialog. The
 * constructor first builds and shows the widgets, then tries to render the image: it checks that
 * the Gdk pixbuf loaders include JPEG and decodes the asset bytes with OpenJPEG. It then writes
 * them out as a JPEG temp file and loads that file into the image widget. A decoding failure only
 * leaves the image empty and logs a warning. The three id fields are filled whether or not the
 * picture could be shown.
 */
namespace MyInventory.UI
{
	using System.Drawing.Imaging;
	using System.IO;

	using Gtk;	

	using log4net;

	using Mono.Unix;

	using MyInventory.Model.Assets;
	
	using OpenMetaverse.Imaging;


	/// <summary>
	/// Dialog laid out as a three-row id table above an image, with a single OK button that
	/// destroys the dialog.
	/// </summary>
	public class DisplayTextureAsset : Dialog
	{
		private Table table1;
		private Entry AssetIdCtl;
		private Label AssetIdLbl;
		private Entry ByteStreamCtl;
		private Label ByteStreamIdLbl;
		private Entry ItemIdCtl;
		private Label ItemIdLbl;
		private Gtk.Image Image;
		private Button buttonOk;

		/// <summary>
		/// Log for the image conversion warnings raised by the constructor.
		/// </summary>
		public readonly ILog Logger = LogManager.GetLogger("MyInventory");

		/// <summary>
		/// Build runs first, so every widget field is assigned before the image and id entries are
		/// written; it also shows the dialog, so the contents appear after it is already visible.
		/// </summary>
		public DisplayTextureAsset(TextureAsset asset, System.Guid itemId, 
			                                 System.Guid assetId, string byteStreamId)
		{
			this.Build();

			// Gdk.Pixbuf can only load the temp file if a JPEG loader is installed; without one
			// the conversion is skipped and no picture is shown.
			bool hasJpeg = false;
			
			foreach (Gdk.PixbufFormat format in Gdk.Pixbuf.Formats)
			{
				if (format.Name == "jpeg")
				{
					hasJpeg = true;
					break;
				}
			}			

			string tempfile = null;

			// Only GLib.GException is caught here, for example from the Pixbuf load; other
			// exceptions from creating the temp file leave the constructor.
			try
			{
				if (hasJpeg)
				{
					// GetTempFileName creates an empty file with a unique name, which ConvertToJpg
					// then overwrites with JPEG data.
					tempfile = System.IO.Path.GetTempFileName();

					if (ConvertToJpg(asset.Data, tempfile))
					{
						// The Pixbuf reads the whole file into memory, so the file can be deleted
						// right after in the finally block.
						this.Image.Pixbuf = new Gdk.Pixbuf(tempfile);
					}
					else
					{
						this.Logger.Warn("Error converting image to jpg");
					}
				}
			}
			catch (GLib.GException ex)
			{
				this.Logger.WarnFormat("Gnome exception: {0}", ex.Message);
			}
			finally
			{
				// The temp file is removed on success, on conversion failure and on a caught
				// exception; it stays null only when no JPEG loader exists.
				if (tempfile != null)
				{
					File.Delete(tempfile);
				}
			}

			ItemIdCtl.Text = itemId.ToString();
			AssetIdCtl.Text = assetId.ToString();
			// A null byte stream id is shown as an empty field.
			ByteStreamCtl.Text = byteStreamId ?? string.Empty;
		}

		/// <summary>
		/// Decodes JPEG2000 bytes with OpenJPEG and saves the result as a JPEG at fileName. Returns
		/// false when no image components are found, when decoding fails or when any exception is
		/// thrown, so the caller only has to check the result.
		/// </summary>
		private bool ConvertToJpg(byte[] image, string fileName)
		{
			try
			{
				OpenJPEG.J2KLayerInfo[] layers; // not used, passed in for size func
				int components;
				// Only the component count is used: zero components means the data holds no
				// decodable image, so the full decode is not attempted.
				OpenJPEG.DecodeLayerBoundaries(image, out layers, out components);

				if (components > 0)
				{
					ManagedImage dummy;
					System.Drawing.Image img;
					// DecodeToImage yields both a ManagedImage and a System.Drawing image; only
					// the latter is used, since it can be saved directly in JPEG format.
					if (OpenJPEG.DecodeToImage(image, out dummy, out img))
					{
						img.Save(fileName, ImageFormat.Jpeg);
						img.Dispose();
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			catch
			{
				// Every exception, including malformed data, is turned into a false result.
				return false;
			}
		}

		/// <summary>
		/// Destroying the dialog closes it and frees its widgets; the OK response is not otherwise
		/// handled.
		/// </summary>
		protected void OnButtonOkClicked(object sender, System.EventArgs e)
		{
			this.Destroy();
		}

		/// <summary>
		/// Creates the widgets and lays them out, then shows the dialog and connects the OK
		/// handler. The constructor relies on this having run before it touches any widget field.
		/// </summary>
		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			this.Name = "MyInventory.UI.DisplayTextureAsset";
			this.Title = Catalog.GetString("Texture asset");
			this.WindowPosition = WindowPosition.CenterOnParent;

			VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = 2;

			// Three rows by two columns: labels in column 0 and read-only entries in column 1,
			// with rows ordered item id, asset id, byte stream id.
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
			// Attach values are cell edges, so Top 1 / Bottom 2 and Left 1 / Right 2 put the asset
			// id entry in row 1, column 1; unset attach values keep their defaults of row 0,
			// column 0.
			Table.TableChild assetIdCtlChild = (Table.TableChild)this.table1[this.AssetIdCtl];
			assetIdCtlChild.TopAttach = 1;
			assetIdCtlChild.BottomAttach = 2;
			assetIdCtlChild.LeftAttach = 1;
			assetIdCtlChild.RightAttach = 2;
			assetIdCtlChild.YOptions = AttachOptions.Fill;

			this.AssetIdLbl = new Label();
			this.AssetIdLbl.Name = "AssetIdLbl";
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
			this.ItemIdLbl.LabelProp = Catalog.GetString("Item id");
			this.table1.Add(this.ItemIdLbl);
			Table.TableChild itemIdLblChild = (Table.TableChild)this.table1[this.ItemIdLbl];
			itemIdLblChild.XOptions = AttachOptions.Fill;
			itemIdLblChild.YOptions = AttachOptions.Fill;

			// The table goes first in the dialog's vertical box and the image second, neither
			// growing when the dialog is resized.
			dialogBox.Add(this.table1);
			Box.BoxChild tableChild = (Box.BoxChild)dialogBox[this.table1];
			tableChild.Position = 0;
			tableChild.Expand = false;
			tableChild.Fill = false;

			this.Image = new Gtk.Image();
			this.Image.Name = "Image";
			dialogBox.Add(this.Image);
			Box.BoxChild imageChild = (Box.BoxChild)dialogBox[this.Image];
			imageChild.Position = 1;
			imageChild.Expand = false;
			imageChild.Fill = false;

			HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			actionArea.LayoutStyle = ButtonBoxStyle.End;

			this.buttonOk = new Button();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			// Registering the button as an action widget ties it to the Ok response; closing is
			// actually done by the Clicked handler attached at the end.
			this.AddActionWidget(this.buttonOk, ResponseType.Ok);
			ButtonBox.ButtonBoxChild buttonOkChild = (ButtonBox.ButtonBoxChild)actionArea[this.buttonOk];
			buttonOkChild.Expand = false;
			buttonOkChild.Fill = false;

			if (this.Child != null)
			{
				this.Child.ShowAll();
			}

			this.DefaultWidth = 400;
			this.DefaultHeight = 300;
			// The dialog becomes visible here, at its 400 by 300 default size, before the
			// constructor has loaded the picture.
			this.Show();
			this.buttonOk.Clicked += new System.EventHandler(this.OnButtonOkClicked);
		}
	}
}
