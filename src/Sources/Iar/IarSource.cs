/*
 * Imports an inventory archive into the application's inventory and asset store, and stores its
 * own settings as a CouchDB document. Import reads archive entries through IarReader, turns
 * inventory entries into folders and items with ImportItem, and sends asset entries by type
 * through ImportAsset to per-type importers that save the asset. As each asset is saved, its id
 * goes into mAssetsLoaded and the assets it references go into mAssetDependencies. After the last
 * entry, PerformSanityCheck uses these records to check every loaded item, and the inventory is
 * saved. Initialize must run before Import so the database handle is set. Object assets are parsed
 * from scene-object XML by the static readers at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Drawing;
using System.Text;

using ICSharpCode.SharpZipLib.Zip;
using OpenMetaverse;
using log4net;
using Gtk;
using Divan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MyInventory.Model;
using MyInventory.Model.Assets;
using MyInventory.UI.Infrastructure;

using Item = MyInventory.Model.Item;

namespace MyInventory.Sources.Iar
{	
	/// <summary>
	/// Acts as a source the UI can list (icon, name, context menu) and as a JSON-serialisable Couch
	/// document, through WriteJson and ReadJson.
	/// </summary>
	public class IarSource : ISource, ICouchDocument, ICanJson
	{
		/// <summary>
		/// Describes the shape of a prim used in conjunction with OpenSim.Framework.HollowShape to determine
		/// the full shape of a path in a prim.
		/// Sourced from OpenSim.
		/// </summary>
		private enum ProfileShape : byte
		{
			/// <summary>
			/// ReadOnePrimitive parses the ProfileShape element text by these member names with
			/// Enum.Parse, so renaming a member changes which archive values parse. The numeric
			/// value is then ORed with the hollow shape into the profile curve byte.
			/// </summary>
			Circle = 0,
			Square = 1,
			IsometricTriangle = 2,
			EquilateralTriangle = 3,
			RightTriangle = 4,
			HalfCircle = 5
		}	
		
		/// <summary>
		/// Set only by Initialize; ImportItem, ImportObject and AssetHasAllDependencies read
		/// through this field, and Import() passes it on.
		/// </summary>
		private ICouchDatabase mCouchDb;
		
		/// <summary>
		/// Loaded by Initialize using mInventoryId; if nothing was found there, Import creates a
		/// new inventory with that id before reading entries.
		/// </summary>
		private MyInventory.Model.Inventory mInventory;
		/// <summary>
		/// A fresh id from the constructor, replaced by the stored value when ReadJson runs, so a
		/// reloaded source finds its earlier inventory.
		/// </summary>
		private Guid mInventoryId;
		
		// note: do not modify these make them serializable now
		// they are temporary to work around reimporting assets already
		// in the database
		private bool mIsReimporting = true;
		
		/// <summary>
		/// Maps a parent asset id to the ids of the assets it references. AddDependency creates the
		/// list on first use and skips a child already listed, so adding (A, T) twice leaves A
		/// mapped to [T].
		/// </summary>
		private class AssetDependencies : Dictionary <Guid, List <Guid>> {
			public AssetDependencies () : base ()
			{
			}
			
			public void AddDependency (Guid parent, Guid child)
			{
				if (!ContainsKey (parent)) {
					Add (parent, new List <Guid> ());
				}
				if (!this [parent].Contains (child)) {
					this [parent].Add(child);
				}
			}
		}
		
		/// <summary>
		/// Every item ImportItem creates or updates is appended here; PerformSanityCheck walks this
		/// list once the archive is read.
		/// </summary>
		private List <Item> mItemsLoaded = new List <Item> ();
		/// <summary>
		/// Ids of assets saved during this import; AssetHasAllDependencies uses it to tell assets
		/// from this archive apart from ones already in the database.
		/// </summary>
		private List <Guid> mAssetsLoaded = new List <Guid> ();
		/// <summary>
		/// Filled by the notecard, clothing, bodypart and object importers; texture, sound, script
		/// and animation imports add no edges.
		/// </summary>
		private AssetDependencies mAssetDependencies = new AssetDependencies ();

		public static readonly ILog Logger = LogManager.GetLogger ("MyInventory.Iar");

		private string mFilename;

		/// <summary>
		/// Exposes DocId as a string for the Couch library; the setter goes through the Guid
		/// constructor, so a value that is not a guid string throws.
		/// </summary>
		string ICouchDocument.Id {
			get {
				return DocId.ToString ();
			}
			set {
				DocId = new Guid (value);
			}
		}

		/// <summary>
		/// Kept only so the revision can be written back; WriteJson leaves out _rev while this is
		/// null.
		/// </summary>
		string ICouchDocument.Rev { get; set;  }

		public Guid DocId { get; private set; }
		
		public string Origin { get; private set; }
		
		public string Name { get; private set; }

		public MyInventory.Model.Inventory Inventory {
			get {
				return mInventory;
			}
		}
		
		/// <summary>
		/// Loaded once for the class from a relative path, so every instance returns the same
		/// pixbuf.
		/// </summary>
		private static readonly Gdk.Pixbuf BoxIcon = new Gdk.Pixbuf ("Icons/box_empty.png");
		
		public Gdk.Pixbuf Icon {
			get {
				return BoxIcon;
			}
		}
		
		/// <summary>
		/// Both ids start fresh; ReadJson overwrites them when the source is loaded from the
		/// database.
		/// </summary>
		public IarSource()
		{
			mInventoryId = Guid.NewGuid ();
			DocId = Guid.NewGuid ();
		}

		/// <summary>
		/// Name is the file name without its folder and extension, for example "archives/stuff.iar"
		/// gives "stuff".
		/// </summary>
		public IarSource (string filename) : this ()
		{
			mFilename = filename;
			Origin = "Iar";
			Name = Path.GetFileNameWithoutExtension (filename);
		}
		
		/// <summary>
		/// string.Empty is listed because Path.GetExtension returns an empty string for a name with
		/// no extension, so such entries count as valid. List.Contains compares case-sensitively,
		/// so ".IAR" does not match.
		/// </summary>
		private static readonly List <string> mLegalExtensions = new List <string>
		{
			".iar",
			".tgz",
			".gz",
			string.Empty
		};

		/// <summary>
		/// Must be called before Import. If GetById finds no inventory, Import later builds one for
		/// mInventoryId.
		/// </summary>
		public void Initialize (ICouchDatabase couchDb)
		{
			mCouchDb = couchDb;
			
			mInventory = Context.Inventories.GetById (mCouchDb, mInventoryId);
		}
		
		/// <summary>
		/// Uses the database handle stored by Initialize.
		/// </summary>
		public void Import ()
		{
			Import (mCouchDb);
		}

		/// <summary>
		/// Returns a single "Import" entry, which starts the import in the background.
		/// </summary>
		public IEnumerable <MenuItem> GetContextMenu ()
		{
			List <MenuItem> menuItems = new List <MenuItem> ();
			
			MenuItem mi = new MenuItem ("Import");
			mi.Activated += new EventHandler (OnImportTriggered);
			menuItems.Add (mi);

			return menuItems;
		}		
		
		/// <summary>
		/// Runs Import through the delegate's BeginInvoke, so the import happens on a thread pool
		/// thread and the callback runs there as well. EndInvoke rethrows any exception from
		/// Import, which is logged. The hierarchy-updated event is published only on success. The
		/// finally block resets progress to 0 of 1 and clears the status text whether or not the
		/// import succeeded.
		/// </summary>
		private void OnImportTriggered (object sender, EventArgs e)
		{
			ImportOperation asyncImport = new ImportOperation (Import);
			
			asyncImport.BeginInvoke (r => {
				try {
					asyncImport.EndInvoke (r);
					
					EventPublisher.Publish (new FolderHierarchyUpdatedEvent (
						Inventory), this);
				} catch (Exception exc) {
					Logger.Error ("Download of inventory terminated with an error");
					Logger.Error (exc);
				} finally {
					EventPublisher.Publish (new ReportProgressEvent (0, 1), this);
					EventPublisher.Publish (new StatusMessageEvent (string.Empty), this);
				}
			}, null);
		}

		/// <summary>
		/// Writes the same keys ReadJson reads back. _id is skipped for an empty guid and _rev
		/// while it is null. docType is always "Iar" so stored documents of this kind can be told
		/// apart.
		/// </summary>
		public virtual void WriteJson (JsonWriter writer)
		{
			if (DocId != Guid.Empty) {
				writer.WritePropertyName ("_id");
				writer.WriteValue (DocId);
			}

			if (((ICouchDocument)this).Rev != null) {
				writer.WritePropertyName ("_rev");
				writer.WriteValue (((ICouchDocument)this).Rev);	
			}
			
			writer.WritePropertyName ("docType");
			writer.WriteValue ("Iar");
			
			writer.WritePropertyName ("InventoryId");
			writer.WriteValue (mInventoryId);
	
			writer.WritePropertyName ("Filename");
			writer.WriteValue (mFilename);
	
			writer.WritePropertyName ("Origin");
			writer.WriteValue (Origin);

			writer.WritePropertyName ("Name");
			writer.WriteValue (Name);
		}

		/// <summary>
		/// Expects every key WriteJson writes. _id and InventoryId go through the Guid constructor,
		/// so they must hold guid strings or this throws.
		/// </summary>
		public virtual void ReadJson (JObject obj)
		{
			DocId = new Guid
			(
				obj ["_id"].Value <string> ()
			);
			
			((ICouchDocument)this).Rev = obj ["_rev"].Value <string> ();
			
			mInventoryId = new Guid
			(
				obj ["InventoryId"].Value <string> ()
			);
			
			mFilename = obj ["Filename"].Value <string> ();

			Origin = obj ["Origin"].Value <string> ();

			Name = obj ["Name"].Value <string> ();
		}

		/// <summary>
		/// Determines whether the specified file is an a legal archive extension.
		/// </summary>
		/// <param name='extension'>
		/// the extension to check, including its leading dot.
		/// </param>
		public static bool IsValidExtension (string extension)
		{
			// An exact match against mLegalExtensions, so the caller must pass the leading dot,
			// for example ".iar".
			return mLegalExtensions.Contains (extension);
		}
		
		/// <summary>
		/// Determines whether the specified zip file is an inventory archive
		/// delivered from the server.
		/// </summary>
		public static bool IsZipfileUseable (string filePath)
		{
			// Counts the zip entries that are files, have an accepted extension and are not
			// encrypted, and accepts the zip only when exactly one entry qualifies. A zip holding
			// one .iar and a readme.txt counts 1 and is accepted; one holding two .iar files
			// counts 2 and is rejected. Any path not ending in ".zip" leaves the count at 0 and
			// returns false.
			int entryCount = 0;

			// try and work out if a 'zip' file is a valid archive
			// (i.e. contains 1 entry and has a valid file name
			// and is not encrypted)
			if (Path.GetExtension (filePath) == ".zip") {
				using (FileStream fs = new FileStream (filePath,
						FileMode.Open, FileAccess.Read)) {
					using (ZipInputStream zip = new ZipInputStream (fs)) {
						ZipEntry ze = zip.GetNextEntry ();

						while (ze != null) {
							if (ze.IsFile
							    && IsValidExtension (Path.GetExtension (ze.Name))
							    && !ze.IsCrypted) {
								entryCount++;
							}

							ze = zip.GetNextEntry ();
						}
					} // using (ZipInputStream zip = new ZipInputStream (fs)) {
				} // using (FileStream fs = new FileStream (filePath,
			} // if (Path.GetExtension (filePath) == ".zip") {

			return entryCount == 1;
		}
		
		/// <summary>
		/// Reads each entry of the archive once, in archive order, and finishes with the
		/// consistency check and the inventory save.
		/// </summary>
		private void Import (ICouchDatabase couchDb)
		{
			Logger.DebugFormat ("Staring import of '{0}'", mFilename);
			
			if (mInventory == null) {
				mInventory = new MyInventory.Model.Inventory (mInventoryId);
				mInventory.Initialize (couchDb);
			}
			
			int entryCount = IarReader.EntryCount (mFilename);
			int currentEntry = 0;
			
			// ensure that filePath is checked for validity before you call this!
			using (IarReader iar = new IarReader (mFilename)) {
				string entryPath;
				Stream data;

				while (iar.Read (out entryPath, out data)) {
					// Zero-length inventory entries are skipped without advancing the progress
					// counter.
					if (iar.FolderType == FolderType.Inventory &&
						data.Length == 0) {
						// these are folders, we can ignore them
						// because they contain no useful information
					}
					else {
						// Progress is reported before each handled entry, so the first handled
						// entry reports 0 of entryCount.
						EventPublisher.Publish (new ReportProgressEvent (
							currentEntry++, entryCount), this);

						if (iar.FolderType == FolderType.Inventory) {
							Logger.DebugFormat ("Importing '{0}'", iar.FullPath ());
							ImportItem (mInventory, iar.Path, data);
						} else if (iar.FolderType == FolderType.Asset) {
							
							// Starts as the archive id and may be replaced below when the archive
							// gives an empty id.
							Guid assetId = iar.Id;
							
							// fathomless black magic fuckery foo capers betwixt two assets
							if (iar.Id == Guid.Empty) {
								Logger.WarnFormat ("Asset of type '{0}' with an invalid asset id was found, attempting to fix", iar.AssetType);
								
								// For an asset with an empty id, the inventory is searched for
								// items of the same asset type that also have an empty AssetId.
								// Only items already added to the inventory can match. With
								// exactly one match, item and asset share a new guid so they stay
								// linked. With zero or several matches the candidates are logged,
								// assetId stays empty, and the asset is not imported.
								List <Item> itemsWithEmptyIds =
									Inventory.FindItems (i => i.AssetId == Guid.Empty && iar.AssetType == i.AssetType).ToList ();
								
								if (itemsWithEmptyIds.Count == 1) {
									Logger.WarnFormat ("Performing fixup on item '{0}'", itemsWithEmptyIds [0].Name);
									
									assetId = Guid.NewGuid ();
									itemsWithEmptyIds[0].AssetId = assetId;
								}
								else {
									Logger.WarnFormat ("Asset with and invalid id encountered, asset type was '{0}'", iar.AssetType);
									
									foreach (Item item in itemsWithEmptyIds)
									{
										Logger.WarnFormat ("Potential owner: '{0}'", item.Name);
									}							
								}
							}
							
							// An asset already in the database is skipped unless mIsReimporting is
							// set; while it is true, every asset with an id is imported again.
							if (assetId != Guid.Empty) {	
								if (!Context.Assets.HasAsset (couchDb, assetId)
								    || mIsReimporting) {
									ImportAsset (couchDb, iar.AssetType, assetId, data);
								}
							}
						} else {
							// this should never happen
							// the only two types of things in
							// the inventory that can only be assets
							// or folders
							Logger.ErrorFormat ("Inventory Archive contains an unknown entry '{0}'", iar.FolderType);
						}
					}
				}
			} // using (IarReader iar = new IarReader (filePath)) {
			
			// Runs only after all entries are read, because an asset can reference another asset
			// that appears later in the archive.
			PerformSanityCheck ();

			Context.Inventories.Save (
				mCouchDb,
				Inventory);
		}
		
		/// <summary>
		/// Check that all items refer to assets that exist
		/// </summary>
		private void PerformSanityCheck ()
		{
			// Counts the loaded items whose asset or its references cannot be found, logs each
			// one, and logs a summary instead of the success message when any are found.
			int faults = 0;
			
			foreach (Item item in mItemsLoaded) {
				if (!AssetHasAllDependencies (item.AssetId)) {
					Logger.WarnFormat ("Archive is inconsistent: '{0}' relies on assets which are missing",
						item.Name);
					
					faults++;
				}
			}
			
			if (faults > 0) {
				Logger.WarnFormat ("Archive contains {0} inconsistent items ",
					faults);
			}
			else {
				Logger.InfoFormat ("Sucessfully imported '{0}'", mFilename);
			}
		}

		/// <summary>
		/// For an asset saved in this import, each listed child must pass one of three checks: the
		/// same check run recursively, KnownAssetIds, or presence in the database. The first child
		/// that fails all three returns false. For an asset not saved here, only its presence in
		/// the database is checked. Example: object O saved now, referencing texture T not in this
		/// archive; the recursive call returns whether the database has T, and if not, T passes
		/// only if KnownAssetIds knows it.
		/// </summary>
		private bool AssetHasAllDependencies (Guid assetId)
		{
			if (mAssetsLoaded.Contains (assetId)) {
				if (mAssetDependencies.ContainsKey (assetId)) {
					foreach (Guid dependencyAssetId in mAssetDependencies [assetId]) {
						// ok this is a bit recursive boys, but it works very fine
						// really you have no idea just how fucking fine it ACTUALLY
						// works. Really, there are no words. Complete kudos on epic fail.
						if (!AssetHasAllDependencies (dependencyAssetId)
								&& !KnownAssetIds.IsKnown (dependencyAssetId)
								&& !Context.Assets.HasAsset (mCouchDb, dependencyAssetId)) {
							Logger.WarnFormat ("Missing asset '{0}'", dependencyAssetId);
							
							return false;
						}
					}
				}
			} else {
				return Context.Assets.HasAsset (mCouchDb, assetId);
			}
			
			return true;
		}

		/// <summary>
		/// The first loop walks the path's folder elements, leaving folder at the innermost one.
		/// Each folder is taken from the inventory, else from the database, else built from the
		/// element. A new folder is added under the previous one; for the first element the parent
		/// is null. The item is then placed in that innermost folder.
		/// </summary>
		private void ImportItem (MyInventory.Model.Inventory inventory, IEnumerable <IarReader.PathElement> path, Stream data)
		{
			MyInventory.Model.Folder folder = null;

			// this is a MAJOR WTFBALL perhaps a little bit of redundancy
			// creeping in there. think about how to fix it, I doubt its worth
			// invoking LINQ Path() at all. it's a cool function though

			foreach (IarReader.PathElement pe in path) {
				if (pe.IsFolder) {
					if (inventory.ContainsFolder (pe.Id)) {
						// folder already exists in inventory
						folder = inventory.GetFolder (pe.Id);
					} else {
						// no existing folder found on current inventory
						// going to attempt to find an existing folder in
						// the database first, otherwise grab build a brand
						// new object from the data provided
						MyInventory.Model.Folder existing = Context.Inventories.GetFolderById (mCouchDb, pe.Id);
						
						if (existing == null) {
							existing = BuildFolderFromElement (pe);	
						}

						inventory.AddFolder (existing, folder);

						folder = existing;
					}
				}
			}

			// whilst a little cumbersome the code from here and the above loop
			// is basically in two halves, the above loop puts the folder on the
			// tree, the following builds and inserts the item

			XmlReaderSettings settings = new XmlReaderSettings ();
			// With DTD processing prohibited, an item document that contains a DTD makes Load
			// throw XmlException. With no resolver, nothing outside the stream is fetched.
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			settings.IgnoreWhitespace = true;

			XDocument doc;

			using (XmlReader itemReader = XmlReader.Create (data, settings)) {
				doc = XDocument.Load (itemReader);
			}

			// Expects an InventoryItem root with an ID child. If either is missing, Element
			// returns null and the next access throws NullReferenceException.
			XElement element = doc.Element ("InventoryItem");
			Guid itemId = new Guid (element.Element ("ID").Value);

			// An item already in the inventory is updated in place and moved with UpdateItem.
			// Otherwise it is taken from the database, or created when absent, then filled from
			// the XML and added. In both cases it is appended to mItemsLoaded, so an item met
			// twice appears twice there.
			if (inventory.ContainsItem (itemId)) {
				Item item = inventory.GetItem (itemId);
				item.UpdateFromIarXml (element);

				inventory.UpdateItem (item, folder);
				mItemsLoaded.Add (item);
			} else {
				Item item = Context.Inventories.GetItemById (mCouchDb, itemId);

				if (item == null) {
					item = new Item ();	
				}
				
				item.UpdateFromIarXml (element);

				inventory.AddItem (item, folder);
				mItemsLoaded.Add (item);
			}
		}

		/// <summary>
		/// Each listed type returns after its importer runs. Any other type is only logged: it is
		/// not saved, not added to mAssetsLoaded, and the sanity check can find it only in the
		/// database.
		/// </summary>
		private void ImportAsset (ICouchDatabase couchDb, AssetType assetType, Guid assetId, Stream data)
		{
			switch (assetType) {
			case OpenMetaverse.AssetType.Texture:
				ImportTexture (couchDb, assetId, data);
				return;
			case OpenMetaverse.AssetType.Sound:
				ImportSound (couchDb, assetId, data);
				return;
			case OpenMetaverse.AssetType.Clothing:
				ImportClothing (couchDb, assetId, data);
				return;
			case OpenMetaverse.AssetType.Object:
				ImportObject (couchDb, assetId, data);
				return;
			case OpenMetaverse.AssetType.Notecard:
				ImportNotecard (couchDb, assetId, data);
				return;
			case OpenMetaverse.AssetType.LSLText:
				ImportScript (couchDb, assetId, data);
				return;
			case OpenMetaverse.AssetType.Bodypart:
				ImportBodypart (couchDb, assetId, data);
				return;
			case OpenMetaverse.AssetType.Animation:
				ImportAnimation (couchDb, assetId, data);
				return;
			}
			
			Logger.WarnFormat ("Unsupported asset type encountered '{0}'", assetType);
		}
		
		/// <summary>
		/// Creates a new folder using information available to hand at the time
		/// </summary>
		private MyInventory.Model.Folder BuildFolderFromElement (IarReader.PathElement element)
		{
			// Only the id and the name come from the path element; every other folder property
			// keeps its default.
			MyInventory.Model.Folder folder = new MyInventory.Model.Folder (MyInventory.Model.Folder.FolderType.Plain);
			
			folder.Id = element.Id;
			folder.Name = element.Name;
			   
			return folder;
		}

		/// <summary>
		/// Animation, script, texture and sound assets are stored as raw bytes through
		/// SimpleBytestreamImport, with no dependencies recorded.
		/// </summary>
		private void ImportAnimation (ICouchDatabase couchDb, Guid assetId, Stream data)
		{
			Logger.DebugFormat ("Importing animation '{0}'", assetId);
			
			AnimationAsset animation = new AnimationAsset (assetId);

			SimpleBytestreamImport (couchDb, animation, data);
		}
		
		private void ImportScript (ICouchDatabase couchDb, Guid assetId, Stream data)
		{
			Logger.DebugFormat ("Importing script '{0}'", assetId);

			ScriptAsset script = new ScriptAsset (assetId);
			
			SimpleBytestreamImport (couchDb, script, data);
		}

		private void ImportTexture (ICouchDatabase couchDb, Guid assetId, Stream data)
		{
			Logger.DebugFormat ("Importing texture '{0}'", assetId);
			
			TextureAsset texture = new TextureAsset (assetId);
			
			SimpleBytestreamImport (couchDb, texture, data);
		}

		private void ImportSound (ICouchDatabase couchDb, Guid assetId, Stream data)
		{
			Logger.DebugFormat ("Importing sound '{0}'", assetId);
			
			SoundAsset sound = new SoundAsset (assetId);
			
			SimpleBytestreamImport (couchDb, sound, data);
		}
		
		private void ImportNotecard (ICouchDatabase couchDb, Guid assetId, Stream data)
		{
			Logger.DebugFormat ("Importing notecard '{0}'", assetId);
			
			NotecardAsset notecard = new NotecardAsset (assetId);
			
			// Copies the whole entry into Data and sets Size to its length before the bytes are
			// decoded.
			notecard.Data = new byte [data.Length];
			notecard.Size = notecard.Data.Length;
			data.Read (notecard.Data, 0, (int)data.Length);

			// interpret the notecard to dig up embedded items to sort
			// out the potential dependencies
			OpenMetaverse.Assets.AssetNotecard notecardInterpreter = new OpenMetaverse.Assets.AssetNotecard (new UUID (assetId), notecard.Data);

			if (notecardInterpreter.Decode ()) {
				foreach (InventoryItem item in notecardInterpreter.EmbeddedItems) {
					mAssetDependencies.AddDependency (notecard.AssetId, item.AssetUUID.Guid);
				}
			}
			else {
				Logger.WarnFormat ("Failed to decode notecard '{0}'", assetId);
			}
			
			// going slack jawed that *no one* has reported corruption in their
			// notecards, i had some fucked up formatting problems in mine
			// so if those were actually valid in honest to god notecard assets
			// then im gunna take a side grade on my whoop ass

			Context.Assets.Save (couchDb, notecard, mIsReimporting);
			mAssetsLoaded.Add (notecard.Id);
		}
		
		private void ImportClothing (ICouchDatabase couchDb, Guid assetId, Stream data)
		{
			Logger.DebugFormat ("Importing clothing '{0}'", assetId);
			
			ClothingAsset clothing = new ClothingAsset (assetId);
			clothing.Data = new byte [data.Length];
			clothing.Size = clothing.Data.Length;
			data.Read (clothing.Data, 0, (int)data.Length);

			// Each texture found by the decoder is stored both as a sub-asset reference and as a
			// dependency. WearableType is set only when decoding succeeds; otherwise the raw bytes
			// are still saved.
			OpenMetaverse.Assets.AssetClothing clothingInterpreter = new OpenMetaverse.Assets.AssetClothing (new UUID (assetId), clothing.Data);

			if (clothingInterpreter.Decode ()) {
				foreach (UUID texture in clothingInterpreter.Textures.Values) {
					clothing.SubAssets.Add (new AssetReference (texture.Guid));
					
					mAssetDependencies.AddDependency (clothing.AssetId, texture.Guid);
				}
				
				clothing.WearableType = clothingInterpreter.WearableType;
			}
			else {
				Logger.WarnFormat ("Failed to decode clothing '{0}'", assetId);
			}			
			
			Context.Assets.Save (couchDb, clothing, mIsReimporting);
			mAssetsLoaded.Add (clothing.Id);
		}
		
		private void ImportBodypart (ICouchDatabase couchDb, Guid assetId, Stream data)
		{
			Logger.DebugFormat ("Importing bodypart '{0}'", assetId);
			
			BodypartAsset bodypart = new BodypartAsset (assetId);
			bodypart.Data = new byte [data.Length];
			bodypart.Size = bodypart.Data.Length;
			data.Read (bodypart.Data, 0, (int)data.Length);

			// Follows the same steps as ImportClothing: textures become sub-assets and
			// dependencies, and the wearable type is set only after a successful decode.
			OpenMetaverse.Assets.AssetBodypart bodypartInterpreter = new OpenMetaverse.Assets.AssetBodypart (new UUID (assetId), bodypart.Data);

			if (bodypartInterpreter.Decode ()) {
				foreach (UUID texture in bodypartInterpreter.Textures.Values) {
					bodypart.SubAssets.Add (new AssetReference (texture.Guid));

					mAssetDependencies.AddDependency (bodypart.AssetId, texture.Guid);
				}
				
				bodypart.WearableType = bodypartInterpreter.WearableType;
			}
			else {
				Logger.WarnFormat ("Failed to decode bodypart '{0}'", assetId);
			}
			
			Context.Assets.Save (couchDb, bodypart, mIsReimporting);
			mAssetsLoaded.Add (bodypart.Id);
		}

		private void ImportObject (ICouchDatabase couchDb, Guid assetId, Stream data)
		{
			Logger.DebugFormat ("Importing object '{0}'", assetId);
			
			// FUCK...
			// this could be weird as all hell if it
			// ever happens

			ObjectAsset objectAsset = null;

			// Any exception from the lookup is swallowed, including a failed cast when the stored
			// asset is of another type. In that case, or when nothing is stored, a new ObjectAsset
			// is created below.
			try {
				objectAsset = (ObjectAsset)Context.Assets.GetByAssetId (mCouchDb, assetId);
			} catch {}
			
			if (objectAsset == null) {
				objectAsset = new ObjectAsset (assetId);
			}
			
			try {
				// Each prim contributes its default texture, its mesh (or its sculpt map when it
				// is not a mesh), every face texture, and the asset of every item in its task
				// inventory as children of this object.
				objectAsset.Primitives = BuildPrimitivesFromXml (data);

				// this is basically around about the only interesting bit of data we
				// require which is how to compose objects together.
				foreach (Prim prim in objectAsset.Primitives) {
					if (prim.DefaultTexture != null) {
						mAssetDependencies.AddDependency (
							assetId,
							prim.DefaultTexture.Reference);
					}
					
					if (prim.IsMesh) {
						mAssetDependencies.AddDependency (
							assetId, 
							prim.Mesh.Reference);
					}
					else if (prim.Sculpty != null) {
						mAssetDependencies.AddDependency (
							assetId,
							prim.Sculpty.Reference);
					}
					
					foreach (TextureReference tex in prim.Textures) {
						mAssetDependencies.AddDependency (
							assetId, 
							tex.Reference);
					}
					
					foreach (Item item in prim.TaskFolder.Items) {
						mAssetDependencies.AddDependency (
							assetId, 
							item.AssetId);
					}
				}
				
				Context.Assets.Save (couchDb, objectAsset, mIsReimporting);
				mAssetsLoaded.Add (objectAsset.Id);
			} catch (XmlException e) {
				Logger.ErrorFormat ("XML object could not be parsed: {0}", e.Message);

				log4net.ILog invalidObjectLogger
					= LogManager.GetLogger ("InvalidObject");
				
				invalidObjectLogger.ErrorFormat (
					"XML object could not be parsed: {0}", e.Message);
				
				// Rewinds the entry so the full raw XML can be written to the separate
				// InvalidObject log. This works only because BuildPrimitivesFromXml leaves the
				// stream open.
				data.Seek (0, SeekOrigin.Begin);
				
				invalidObjectLogger.Error (
					new StreamReader (
						data,
						Encoding.UTF8).ReadToEnd ());
			}
		}

		/// <summary>
		/// Shared by the byte-only importers: it copies the whole stream into Data, sets Size to
		/// match, saves the asset, and records its id as loaded.
		/// </summary>
		private void SimpleBytestreamImport (ICouchDatabase couchDb, Asset asset, Stream data)
		{
			asset.Data = new byte [data.Length];
			asset.Size = asset.Data.Length;
			data.Read (asset.Data, 0, (int)data.Length);

			Context.Assets.Save (couchDb, asset, mIsReimporting);
			mAssetsLoaded.Add (asset.Id);
		}

		/// <summary>
		/// Reads the children of one part strictly in document order. Each required field is read
		/// by name, and a name mismatch throws XmlException. Optional fields are tested by the
		/// current name before reading. Several values are read into unused locals only to move the
		/// reader past them.
		/// </summary>
		private static Model.Assets.Prim ReadOnePrimitive (XmlReader reader)
		{
			Primitive primitive = new Primitive ();
			Folder taskFolder = new Folder (Folder.FolderType.Task);
			string creatorData = null;
			
			// note: shady if i know whats going on, see definition of the
			// PrimFlags enum to see why this is dirty, theres a reference
			// to an XML parser that is not where its claimed in OMV
			bool allowedDrop = false;

			// When the AllowedDrop element is absent, the part is treated as allowing inventory
			// drop.
			if (reader.Name == "AllowedDrop") {
				allowedDrop = reader.ReadElementContentAsBoolean ("AllowedDrop", string.Empty);
			}
			else {
				allowedDrop = true;
			}
			
			if (allowedDrop) {
				primitive.Flags |= PrimFlags.AllowInventoryDrop;
			}			
			
			if (primitive.Properties == null) {
				primitive.Properties = new Primitive.ObjectProperties ();
			}

			primitive.Properties.CreatorID = ReadUUID (reader, "CreatorID");
			
			if (reader.NodeType == XmlNodeType.Element
					&& reader.Name == "CreatorData") {
				creatorData = reader.ReadElementString ("CreatorData");
			}

			primitive.Properties.FolderID = ReadUUID (reader, "FolderID");
			// The serial is read as an int and cast to short.
			primitive.Properties.InventorySerial = (short)reader.ReadElementContentAsInt ("InventorySerial", string.Empty);
			
			// Each TaskInventoryItem is read field by field in fixed order, with the five
			// permission masks gathered into one Permissions object. The item is then added to the
			// task folder. The closing TaskInventory tag is read only when present, which covers a
			// self-closing empty element.
			if (reader.Name == "TaskInventory") {
				reader.ReadStartElement ("TaskInventory", string.Empty);
				while (reader.Name == "TaskInventoryItem") {
					Item inventoryItem = new Item ();
					
					reader.ReadStartElement ("TaskInventoryItem", string.Empty);
					
					inventoryItem.AssetId = ReadUUID (reader, "AssetID").Guid;
					uint basePermissions = (uint)reader.ReadElementContentAsInt ("BasePermissions", string.Empty);
					inventoryItem.CreationDate = Utils.UnixTimeToDateTime ((uint)reader.ReadElementContentAsInt ("CreationDate", string.Empty));
					inventoryItem.CreatorId = ReadUUID (reader, "CreatorID").Guid.ToString ();
					
					if (reader.NodeType == XmlNodeType.Element
							&& reader.Name == "CreatorData") {
						inventoryItem.CreatorData = reader.ReadElementString ("CreatorData");
					}
					
					inventoryItem.Description = reader.ReadElementContentAsString ("Description", string.Empty);
					uint everyonePermissions = (uint)reader.ReadElementContentAsInt ("EveryonePermissions", string.Empty);
					inventoryItem.Flags = (uint)reader.ReadElementContentAsInt ("Flags", string.Empty);
					inventoryItem.GroupId = ReadUUID (reader, "GroupID").Guid;
					uint groupPermissions = (uint)reader.ReadElementContentAsInt ("GroupPermissions", string.Empty);
					// The value is cast through sbyte, so 255 becomes -1 before the enum cast; the
					// same applies to Type below.
					inventoryItem.InventoryType = (InventoryType)(sbyte)reader.ReadElementContentAsInt ("InvType", string.Empty);
					inventoryItem.Id = ReadUUID (reader, "ItemID").Guid;
					UUID oldItemId = ReadUUID (reader, "OldItemID");
					inventoryItem.LastOwnerId = ReadUUID (reader, "LastOwnerID").Guid;
					inventoryItem.Name = reader.ReadElementContentAsString ("Name", string.Empty);
					uint nextPermissions = (uint)reader.ReadElementContentAsInt ("NextPermissions", string.Empty);
					inventoryItem.OwnerId = ReadUUID (reader, "OwnerID").Guid;
					uint currentPermissions = (uint)reader.ReadElementContentAsInt ("CurrentPermissions", string.Empty);
					UUID parentId = ReadUUID (reader, "ParentID");
					UUID parentPartId = ReadUUID (reader, "ParentPartID");
					UUID permsGranter = ReadUUID (reader, "PermsGranter");
					int permsMask = reader.ReadElementContentAsInt ("PermsMask", string.Empty);
					inventoryItem.AssetType = (AssetType)(sbyte)reader.ReadElementContentAsInt ("Type", string.Empty);
					
					if (reader.Name == "OwnerChanged") {
						// we don't care about this phrase of enterprise
						bool ownerChanged = reader.ReadElementContentAsBoolean ("OwnerChanged", string.Empty);
					}
					
					inventoryItem.Permissions = new Permissions (
						basePermissions,
						everyonePermissions,
						groupPermissions,
						nextPermissions,
						currentPermissions);
					
					reader.ReadEndElement ();
					taskFolder.AddChild (inventoryItem);
				}
				if (reader.NodeType == XmlNodeType.EndElement) {
					reader.ReadEndElement ();
				}
			}
			
			// Bits from ObjectFlags are ORed onto the flags already set, so AllowInventoryDrop set
			// above is kept.
			if (reader.NodeType == XmlNodeType.Element
					&& reader.Name == "ObjectFlags") {
				PrimFlags primFlags = (PrimFlags)reader.ReadElementContentAsInt ("ObjectFlags", string.Empty);
				primitive.Flags |= primFlags;
			}
			
			primitive.ID = ReadUUID (reader, "UUID");
			primitive.LocalID = (uint)reader.ReadElementContentAsLong ("LocalId", string.Empty);
			primitive.Properties.Name = reader.ReadElementString ("Name");
			primitive.PrimData.Material = (Material)(byte)reader.ReadElementContentAsInt ("Material", string.Empty);
			
			bool passTouches = false;

			if (reader.Name == "PassTouches") {
				passTouches = reader.ReadElementContentAsBoolean ("PassTouches", string.Empty);
			}
			
			bool passCollisions = false;
			
			// The name is matched exactly as "passCollisions", since XML names are case-sensitive.
			if (reader.Name == "passCollisions") {
				passCollisions = reader.ReadElementContentAsBoolean ("passCollisions", string.Empty);
			}
			
			primitive.RegionHandle = (ulong)reader.ReadElementContentAsLong ("RegionHandle", string.Empty);
			int scriptAccessPin = reader.ReadElementContentAsInt ("ScriptAccessPin", string.Empty);
			
			// Both slave-prim lists are skipped whole with ReadInnerXml.
			if (reader.NodeType == XmlNodeType.Element
					&& reader.Name == "PlaySoundSlavePrims") {
				reader.ReadInnerXml ();
			}
			
			if (reader.NodeType == XmlNodeType.Element
					&& reader.Name == "LoopSoundSlavePrims") {
				reader.ReadInnerXml ();
			}

			Vector3 groupPosition = ReadVector (reader, "GroupPosition");
			primitive.Position = ReadVector (reader, "OffsetPosition");
			primitive.Rotation = ReadQuaternion (reader, "RotationOffset");
			primitive.Velocity = ReadVector (reader, "Velocity");
			
			if (reader.Name == "RotationalVelocity") {
				Vector3 rotationalVelocity = ReadVector (reader, "RotationalVelocity");
			}
			
			primitive.AngularVelocity = ReadVector (reader, "AngularVelocity");
			primitive.Acceleration = ReadVector (reader, "Acceleration");
			
			if (reader.NodeType == XmlNodeType.Element
					&& reader.Name == "CreatorData") {
				creatorData = reader.ReadElementString ("CreatorData");
			}

			primitive.Properties.Description = reader.ReadElementString ("Description");

			// why didnt they just base64 this fucker?
			reader.ReadStartElement ("Color");
			// Components are read only when the Color element has children; an empty Color is
			// consumed by ReadStartElement alone, leaving TextColor unchanged.
			if (reader.Name == "R") {
				primitive.TextColor.R = reader.ReadElementContentAsFloat ("R", string.Empty);
				primitive.TextColor.G = reader.ReadElementContentAsFloat ("G", string.Empty);
				primitive.TextColor.B = reader.ReadElementContentAsFloat ("B", string.Empty);
				primitive.TextColor.A = reader.ReadElementContentAsFloat ("A", string.Empty);
				reader.ReadEndElement ();
			}

			primitive.Text = reader.ReadElementString ("Text", string.Empty);
			primitive.Properties.SitName = reader.ReadElementString ("SitName", string.Empty);
			primitive.Properties.TouchName = reader.ReadElementString ("TouchName", string.Empty);
			int linkNum = reader.ReadElementContentAsInt ("LinkNum", string.Empty);
			primitive.ClickAction = (ClickAction)(byte)reader.ReadElementContentAsInt ("ClickAction", string.Empty);
			// Opens the Shape element, which is closed by the ReadEndElement after the flexible
			// and light data.
			reader.ReadStartElement ("Shape");
			primitive.PrimData.ProfileCurve = (ProfileCurve)(byte)reader.ReadElementContentAsInt ("ProfileCurve", string.Empty);
			
			// The texture entry is base64 text, decoded into OpenMetaverse's TextureEntry;
			// ExtraParams below is decoded the same way.
			byte[] textureEntry = Convert.FromBase64String (reader.ReadElementString ("TextureEntry"));
			primitive.Textures = new Primitive.TextureEntry (textureEntry, 0, textureEntry.Length);
			
			primitive.SetExtraParamsFromBytes (Convert.FromBase64String (reader.ReadElementString ("ExtraParams")), 0);

			// Each path and profile value arrives as a packed integer and is converted to its
			// float form by the matching Primitive.Unpack helper.
			primitive.PrimData.PathBegin = Primitive.UnpackBeginCut ((ushort)reader.ReadElementContentAsInt ("PathBegin", string.Empty));
			primitive.PrimData.PathCurve = (PathCurve)(byte)reader.ReadElementContentAsInt ("PathCurve", string.Empty);
			primitive.PrimData.PathEnd = Primitive.UnpackEndCut ((ushort)reader.ReadElementContentAsInt ("PathEnd", string.Empty));
			primitive.PrimData.PathRadiusOffset = Primitive.UnpackPathTwist ((sbyte)reader.ReadElementContentAsInt ("PathRadiusOffset", string.Empty));
			primitive.PrimData.PathRevolutions = Primitive.UnpackPathRevolutions ((byte)reader.ReadElementContentAsInt ("PathRevolutions", string.Empty));
			primitive.PrimData.PathScaleX = Primitive.UnpackPathScale ((byte)reader.ReadElementContentAsInt ("PathScaleX", string.Empty));
			primitive.PrimData.PathScaleY = Primitive.UnpackPathScale ((byte)reader.ReadElementContentAsInt ("PathScaleY", string.Empty));
			primitive.PrimData.PathShearX = Primitive.UnpackPathShear ((sbyte)reader.ReadElementContentAsInt ("PathShearX", string.Empty));
			primitive.PrimData.PathShearY = Primitive.UnpackPathShear ((sbyte)reader.ReadElementContentAsInt ("PathShearY", string.Empty));
			primitive.PrimData.PathSkew = Primitive.UnpackPathTwist ((sbyte)reader.ReadElementContentAsInt ("PathSkew", string.Empty));
			primitive.PrimData.PathTaperX = Primitive.UnpackPathTaper ((sbyte)reader.ReadElementContentAsInt ("PathTaperX", string.Empty));
			primitive.PrimData.PathTaperY = Primitive.UnpackPathShear ((sbyte)reader.ReadElementContentAsInt ("PathTaperY", string.Empty));
			primitive.PrimData.PathTwist = Primitive.UnpackPathTwist ((sbyte)reader.ReadElementContentAsInt ("PathTwist", string.Empty));
			primitive.PrimData.PathTwistBegin = Primitive.UnpackPathTwist ((sbyte)reader.ReadElementContentAsInt ("PathTwistBegin", string.Empty));
			
			primitive.PrimData.PCode = (PCode)(byte)reader.ReadElementContentAsInt ("PCode", string.Empty);
			primitive.PrimData.ProfileBegin = Primitive.UnpackBeginCut ((ushort)reader.ReadElementContentAsInt ("ProfileBegin", string.Empty));
			primitive.PrimData.ProfileEnd = Primitive.UnpackEndCut ((ushort)reader.ReadElementContentAsInt ("ProfileEnd", string.Empty));
			primitive.PrimData.ProfileHollow = Primitive.UnpackProfileHollow ((ushort)reader.ReadElementContentAsInt ("ProfileHollow", string.Empty));
			
			// An inner Scale is optional here; the Scale read after Shape closes overwrites it.
			if (reader.Name == "Scale" && reader.NodeType == XmlNodeType.Element) {
				primitive.Scale = ReadVector (reader, "Scale");
			}
			
			primitive.PrimData.State = (byte)reader.ReadElementContentAsInt ("State", string.Empty);

			// Both names are parsed with Enum.Parse, which throws ArgumentException for an unknown
			// name. The shape value is then ORed with the hole type to form profileCurve.
			ProfileShape profileShape = (ProfileShape)Enum.Parse (typeof(ProfileShape), reader.ReadElementString ("ProfileShape"));
			HoleType holeType = (HoleType)Enum.Parse (typeof(HoleType), reader.ReadElementString ("HollowShape"));
			
			// basic set bitmask loving
			primitive.PrimData.profileCurve = (byte)((byte)profileShape | (int)holeType);

			// SculptType is always read to advance the reader, but sculpt data is attached only
			// when the sculpt texture id is non-zero.
			UUID sculptTexture = ReadUUID (reader, "SculptTexture");
			SculptType sculptType = (SculptType)(byte)reader.ReadElementContentAsInt ("SculptType", string.Empty);
			if (sculptTexture != UUID.Zero) {
				primitive.Sculpt = new Primitive.SculptData ();
				primitive.Sculpt.SculptTexture = sculptTexture;
				primitive.Sculpt.Type = sculptType;
			}
				
			// Flexible and light settings are read into temporaries and attached only when
			// FlexiEntry or LightEntry is true.
			Primitive.FlexibleData flexibleData = new Primitive.FlexibleData ();
			Primitive.LightData lightData = new Primitive.LightData ();
			
			// Discards the single element that comes before FlexiSoftness.
			reader.ReadInnerXml ();
			
			flexibleData.Softness = reader.ReadElementContentAsInt ("FlexiSoftness", string.Empty);
			flexibleData.Tension = reader.ReadElementContentAsFloat ("FlexiTension", string.Empty);
			flexibleData.Drag = reader.ReadElementContentAsFloat ("FlexiDrag", string.Empty);
			flexibleData.Gravity = reader.ReadElementContentAsFloat ("FlexiGravity", string.Empty);
			flexibleData.Wind = reader.ReadElementContentAsFloat ("FlexiWind", string.Empty);
			flexibleData.Force.X = reader.ReadElementContentAsFloat ("FlexiForceX", string.Empty);
			flexibleData.Force.Y = reader.ReadElementContentAsFloat ("FlexiForceY", string.Empty);
			flexibleData.Force.Z = reader.ReadElementContentAsFloat ("FlexiForceZ", string.Empty);

			lightData.Color.R = reader.ReadElementContentAsFloat ("LightColorR", string.Empty);
			lightData.Color.G = reader.ReadElementContentAsFloat ("LightColorG", string.Empty);
			lightData.Color.B = reader.ReadElementContentAsFloat ("LightColorB", string.Empty);
			lightData.Color.A = reader.ReadElementContentAsFloat ("LightColorA", string.Empty);
			lightData.Radius = reader.ReadElementContentAsFloat ("LightRadius", string.Empty);
			lightData.Cutoff = reader.ReadElementContentAsFloat ("LightCutoff", string.Empty);
			lightData.Falloff = reader.ReadElementContentAsFloat ("LightFalloff", string.Empty);
			lightData.Intensity = reader.ReadElementContentAsFloat ("LightIntensity", string.Empty);

			bool isFlexible = reader.ReadElementContentAsBoolean ("FlexiEntry", string.Empty);
			bool isLight = reader.ReadElementContentAsBoolean ("LightEntry", string.Empty);

			// Discards the single element that follows LightEntry, before Shape closes.
			reader.ReadInnerXml ();

			if (isFlexible)
				primitive.Flexible = flexibleData;
			if (isLight)
				primitive.Light = lightData;
			
			// Closes the Shape element opened earlier.
			reader.ReadEndElement ();
			
			primitive.Scale = ReadVector (reader, "Scale");
			
			// UpdateFlag, when present, is skipped.
			if (reader.Name == "UpdateFlag") {
				reader.ReadInnerXml ();
			}
								
			Quaternion sitTargetOrientation = ReadQuaternion (reader, "SitTargetOrientation");
			Vector3 sitTargetPosition = ReadVector (reader, "SitTargetPosition");
			Vector3 sitTargetPositionLL = ReadVector (reader, "SitTargetPositionLL");
			Quaternion sitTargetOrientationLL = ReadQuaternion (reader, "SitTargetOrientationLL");
			primitive.ParentID = (uint)reader.ReadElementContentAsLong ("ParentID", string.Empty);
			primitive.Properties.CreationDate = Utils.UnixTimeToDateTime (reader.ReadElementContentAsInt ("CreationDate", string.Empty));
			primitive.Properties.Category = (ObjectCategory)reader.ReadElementContentAsInt ("Category", string.Empty);
			primitive.Properties.SalePrice = reader.ReadElementContentAsInt ("SalePrice", string.Empty);
			primitive.Properties.SaleType = (SaleType)(byte)reader.ReadElementContentAsInt ("ObjectSaleType", string.Empty);
			primitive.Properties.OwnershipCost = reader.ReadElementContentAsInt ("OwnershipCost", string.Empty);
			primitive.Properties.GroupID = ReadUUID (reader, "GroupID");
			primitive.Properties.OwnerID = ReadUUID (reader, "OwnerID");
			primitive.Properties.LastOwnerID = ReadUUID (reader, "LastOwnerID");
			primitive.Properties.Permissions.BaseMask = (PermissionMask)reader.ReadElementContentAsInt ("BaseMask", string.Empty);
			primitive.Properties.Permissions.OwnerMask = (PermissionMask)reader.ReadElementContentAsInt ("OwnerMask", string.Empty);
			primitive.Properties.Permissions.GroupMask = (PermissionMask)reader.ReadElementContentAsInt ("GroupMask", string.Empty);
			primitive.Properties.Permissions.EveryoneMask = (PermissionMask)reader.ReadElementContentAsInt ("EveryoneMask", string.Empty);
			primitive.Properties.Permissions.NextOwnerMask = (PermissionMask)reader.ReadElementContentAsInt ("NextOwnerMask", string.Empty);

			// The Flags text lists names separated by spaces. They are turned into the comma form
			// Enum.TryParse accepts, so "Physics Phantom" becomes "Physics,Phantom". On failure
			// the value is logged and the flags are left unchanged.
			string strFlags = reader.ReadElementString ("Flags").Replace (" ", ",");
			PrimFlags objflags;
			
			if (!Enum.TryParse (strFlags, out objflags)) {
				Logger.WarnFormat ("Failed paring flags with value '{0}'", strFlags);
			}
			else {
				primitive.Flags |= objflags;
			}			

			UUID collisionSound = ReadUUID (reader, "CollisionSound");
			float collisionSoundVolume = reader.ReadElementContentAsFloat ("CollisionSoundVolume", string.Empty);
			
			// Texture animation and particle system data are optional base64 blobs, decoded only
			// when their element is present.
			if (reader.Name == "TextureAnimation"
				&& reader.NodeType == XmlNodeType.Element) {
				byte[] textureAnim = Convert.FromBase64String (reader.ReadElementString ("TextureAnimation"));
				primitive.TextureAnim = new Primitive.TextureAnimation (textureAnim, 0);
			}
			
			if (reader.Name == "ParticleSystem"
				&& reader.NodeType == XmlNodeType.Element) {
				byte[] particleSys = Convert.FromBase64String (reader.ReadElementString ("ParticleSystem"));
				primitive.ParticleSys = new Primitive.ParticleSystem (particleSys, 0);
			}
			
			// that really *is* a bunch of crap
			if (reader.Name == "PayPrice0"
				&& reader.NodeType == XmlNodeType.Element) {
				// Each PayPrice element present is read and discarded.
				reader.ReadElementString ("PayPrice0");
			}
			
			if (reader.Name == "PayPrice1"
				&& reader.NodeType == XmlNodeType.Element) {
				reader.ReadElementString ("PayPrice1");
			}
			
			if (reader.Name == "PayPrice2"
				&& reader.NodeType == XmlNodeType.Element) {
				reader.ReadElementString ("PayPrice2");
			}
			
			if (reader.Name == "PayPrice3"
				&& reader.NodeType == XmlNodeType.Element) {
				reader.ReadElementString ("PayPrice3");
			}
			
			if (reader.Name == "PayPrice4"
				&& reader.NodeType == XmlNodeType.Element) {
				reader.ReadElementString ("PayPrice4");
			}
			
			if (reader.NodeType == XmlNodeType.Element
					&& reader.Name == "CreatorData") {
				creatorData = reader.ReadElementString ("CreatorData");
			}
			
			// one more object cobbled together
			Model.Assets.Prim prim = new Model.Assets.Prim (
				primitive,
				taskFolder,
				linkNum);
			
			// Values Primitive has no field for are copied onto the Prim wrapper, together with
			// the task folder and the link number.
			prim.CreatorData = creatorData;
			prim.PassTouches = passTouches;
			prim.PassCollisions = passCollisions;
			prim.ScriptAccessPin = scriptAccessPin;
			prim.SitTargetPosition = sitTargetPosition;
			prim.SitTargetOrientation = sitTargetOrientation;
			prim.CollisionSound = collisionSound.Guid;
			prim.CollisionSoundVolume = collisionSoundVolume;
			
			return prim;
		}

		/// <summary>
		/// Reads one SceneObjectPart wrapper around ReadOnePrimitive and consumes its closing tag.
		/// </summary>
		public static Model.Assets.Prim ReadSceneObjectPart (XmlReader reader)
		{
			reader.ReadStartElement ("SceneObjectPart");

			Model.Assets.Prim prim = ReadOnePrimitive (reader);

			reader.ReadEndElement ();

			return prim;
		}
		
		/// <summary>
		/// Reads consecutive SceneObjectGroup siblings. A group whose first child is another group
		/// is read recursively. Otherwise the root part comes first, followed by each Part under
		/// OtherParts, all parsed by Prim.ReadFromXml, so the root always comes before its other
		/// parts. GroupScriptStates is skipped, and each group's closing tag is read at the end of
		/// the loop.
		/// </summary>
		public static List <Model.Assets.Prim> ReadSceneObjectGroup (XmlReader reader)
		{
			List <Model.Assets.Prim> primitives = new List <Model.Assets.Prim> ();
			
			while (reader.Name == "SceneObjectGroup"
				&& reader.NodeType == XmlNodeType.Element) {

				reader.ReadStartElement ("SceneObjectGroup");

				if (reader.NodeType == XmlNodeType.Element) {
					if (reader.Name == "SceneObjectGroup") {
						// alright, we really ARE dealing with repeated SceneObjectGroups
						// which is surprisingly weird indeed but hey whatever, its
						// just XML, who actually puts an enclosing node around each
						// individual SceneObjectGroup???
						// *rethink* wtf, why???
						// open wtf forge dsfkljsdklfjsdkljklfdjsdkl, recursive xml
						primitives.AddRange (ReadSceneObjectGroup (reader));
					}
					else {
						reader.ReadStartElement ("RootPart");
						primitives.Add (Model.Assets.Prim.ReadFromXml (reader));
						reader.ReadEndElement ();

						if (reader.Name == "OtherParts") {
							reader.ReadStartElement ("OtherParts");

							// The OtherParts closing tag is read only when it had Part children;
							// an empty OtherParts is consumed by ReadStartElement alone.
							if (reader.NodeType == XmlNodeType.Element
								&& reader.Name == "Part") {

								while (reader.Name == "Part") {
									reader.ReadStartElement ("Part");
									primitives.Add (Model.Assets.Prim.ReadFromXml (reader));
									reader.ReadEndElement ();
								}

								reader.ReadEndElement ();
							}

							if (reader.Name == "GroupScriptStates") {
								reader.Skip ();
							}
						}
					}
				} // if (reader.NodeType == XmlNodeType.Element) { // weird nodetype spam

				reader.ReadEndElement ();

			} // while (reader.Name == "SceneObjectGroup") {
			
			return primitives;
		}

		/// <summary>
		/// CloseInput is false so the entry stream stays open after parsing; ImportObject relies on
		/// this to rewind and log the raw XML after a parse failure.
		/// </summary>
		public static List <Model.Assets.Prim> BuildPrimitivesFromXml (Stream data)
		{
			List <Model.Assets.Prim> primitives = new List <Model.Assets.Prim> ();

			XmlReaderSettings settings = new XmlReaderSettings ();
			settings.IgnoreWhitespace = true;
			settings.IgnoreProcessingInstructions	= true;
			settings.IgnoreComments = true;
			settings.CloseInput = false;
				
			XmlReader reader = XmlReader.Create (data, settings);
			
			try {
				reader.Read ();
			} catch (XmlException e) {
				reader.Close ();
				
				// Only a first-read failure with exactly this message is retried: the stream is
				// rewound, its first text line is discarded, and reading starts again after it.
				// Any other failure is rethrown.
				if (e.Message == "Text node cannot appear in this state.  Line 1, position 1.") {
					data.Seek (0, SeekOrigin.Begin);

					StreamReader sr = new StreamReader (data);
					sr.ReadLine ();

					reader = XmlReader.Create (sr, settings);
					reader.Read ();
				}
				else {
					throw;
				}
			}

			// coalesced objects are fucked
			bool coalescedObject = false;
			// An optional CoalescedObject wrapper is entered here, and its closing tag is read
			// after the groups inside it.
			if (reader.Name == "CoalescedObject") {
				coalescedObject = true;
				reader.ReadStartElement ("CoalescedObject");
			}

			// read the scene object
			primitives = ReadSceneObjectGroup (reader);

			if (coalescedObject) {
				reader.ReadEndElement ();
			}

			return primitives;
		}
		
		/// <summary>
		/// Reads a wrapper element named by the caller that holds a single Guid or UUID child. The
		/// result of TryParse is ignored, so malformed id text does not throw here.
		/// </summary>
		private static UUID ReadUUID (XmlReader reader, string name)
		{
			reader.ReadStartElement (name);
			
			UUID id;
			string idStr;

			if (reader.Name == "Guid") {
				idStr = reader.ReadElementString ("Guid");
			} else {
				idStr = reader.ReadElementString ("UUID");
			}
			
			UUID.TryParse (idStr, out id);
			
			reader.ReadEndElement ();
			
			return id;
		}

		/// <summary>
		/// Expects X, Y and Z children in that order inside the named element, each read as a
		/// float.
		/// </summary>
		private static Vector3 ReadVector (XmlReader reader, string name)
		{
			reader.ReadStartElement (name);

			Vector3 v;
			
			v.X = reader.ReadElementContentAsFloat ("X", string.Empty);
			v.Y = reader.ReadElementContentAsFloat ("Y", string.Empty);
			v.Z = reader.ReadElementContentAsFloat ("Z", string.Empty);
						
			reader.ReadEndElement ();
			
			return v;
		}

		/// <summary>
		/// Expects X, Y, Z and W children in that order; a missing or misnamed component throws
		/// XmlException.
		/// </summary>
		private static Quaternion ReadQuaternion (XmlReader reader, string name)
		{
			reader.ReadStartElement (name);

			Quaternion q;
			
			q.X = reader.ReadElementContentAsFloat ("X", string.Empty);
			q.Y = reader.ReadElementContentAsFloat ("Y", string.Empty);
			q.Z = reader.ReadElementContentAsFloat ("Z", string.Empty);
			q.W = reader.ReadElementContentAsFloat ("W", string.Empty);
		
			reader.ReadEndElement ();
			
			return q;
		}
	} // end class
}
