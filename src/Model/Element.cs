/*
 * Provides the base class for model objects stored as CouchDB documents, holding a Guid identity,
 * a revision and a Name that marks the object dirty when changed. WriteJson and ReadJson give the
 * shared JSON properties that subclasses extend by calling the base first. Divan reaches the id
 * and revision through the explicit ICouchDocument members and the protected _id and _rev. It also
 * keeps a static table of Gtk icons indexed by StockIcons, loaded once by the static constructor.
 * Link-overlay versions are built on demand and cached.
 */
using System.Collections.Generic;
using System.IO;
using OpenMetaverse;
using Divan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using Gdk;
using Gtk;

namespace MyInventory.Model
{
    /// <summary>
    /// Abstract supertype for all model objects which will be stored as CouchDB documents
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Element: ICouchDocument, ICanJson
    {
        /// <summary>
        /// Stock Icons
        /// </summary>
        public enum StockIcons
        {
            Animation = 0,
            Attachment,
            CallingCard,
            Category,
            /// <summary>
            /// Folder is an alias with the same value as Category, so both share one icon slot.
            /// Gesture continues from that value.
            /// </summary>
            Folder = Category,
            Gesture,
            Landmark,
            LSL,
            Mesh,
            Notecard,
            Object,
            RootCategory,
            Snapshot,
            Sound,
            Texture,
            Wearable,
            Prim,

            //Folder Icons
            AnimationFolder,
            BodypartFolder,
            CallingcardFolder,
            ClothingFolder,
            FavoriteFolder,
            FirestormFolder,
            GestureFolder,
            InboxFolder,
            LandmarkFolder,
            LostAndFoundFolder,
            MeshesFolder,
            NotecardFolder,
            ObjectFolder,
            OutfitFolder,
            PhoenixFolder,
            RLVaFolder,
            ScriptFolder,
            SnapshotFolder,
            SoundFolder,
            TextureFolder,
            TrashFolder,

            //Body part Icons
            Alpha,
            Eyes,
            Gloves,
            Hair,
            Jacket,
            Pants,
            Physics,
            Shape,
            Shirt,
            Shoes,
            Skin,
            Skirt,
            Socks,
            Tattoo,
            Underpants,
            Undershirt,

            //Misc
            Link,
            LinkFolder,
            LinkItem,
            Missing,
            /// <summary>
            /// Not an icon. Its value is the number of entries before it and sets the size of the
            /// icon array.
            /// </summary>
            Count
        }

        /// <summary>
        /// Shared by all model classes, for example Asset.Factory and ReadJson below.
        /// </summary>
        public static readonly ILog Logger = LogManager.GetLogger("MyInventory.Model");

        /// <summary>
        /// Track dirty to know when to write back to the db
        /// </summary>
        private bool isDirty;

        #region ICouchDocument Members
        /// <summary>
        /// Divan sees the id as a string, and setting it parses that string back into a Guid.
        /// </summary>
        string ICouchDocument.Id
        {
            get
            {
                return Id.ToString();
            }
            set
            {
                Id = new System.Guid(value);
            }
        }

        /// <summary>
        /// Maps onto the protected _rev, which ReadJson and WriteJson also use through this
        /// interface.
        /// </summary>
        string ICouchDocument.Rev
        {
            get
            {
                return _rev;
            }
            set
            {
                _rev = value;
            }
        }
        #endregion

        /// <summary>
        /// Set when Name changes value and cleared at the end of ReadJson. Subclasses can also set
        /// it.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return isDirty;
            }
            protected set
            {
                isDirty = value;
            }
        }

        /// <summary>
        /// Each new element gets a fresh Guid, so WriteJson writes an _id unless one is set back to
        /// Guid.Empty.
        /// </summary>
        public Element()
        {
            Id = System.Guid.NewGuid();
        }

        private string mName;
        [JsonProperty]
        public virtual string Name
        {
            get
            {
                return mName;
            }
            set
            {
                // Assigning the current value leaves the dirty flag untouched.
                if (mName != value)
                {
                    IsDirty = true;
                }
                mName = value;
            }
        }

        /// <summary>
        /// Document type used by Couch
        /// </summary>
        public virtual string DocType
        {
            // Written as docType by WriteJson and compared against docType by ReadJson. Subclasses
            // override it.
            get
            {
                return ("Element");
            }
        }

        /// <summary>
        /// Identity, public accessor.
        /// </summary>
        [JsonProperty]
        public System.Guid Id
        {
            get;
            set;
        }

        /// <summary>
        /// Id Reflection to Divan
        /// </summary>
        protected string _id
        {
            // The Guid in string form, which Asset.AssetId also reads and writes.
            get
            {
                return Id.ToString();
            }
            set
            {
                Id = new System.Guid(value);
            }
        }

        /// <summary>
        /// Rev. Reflection to Divan
        /// </summary>
        protected string _rev
        {
            get;
            set;
        }

        /// <summary>
        /// Get the stock icon (from shared_static) for the StockIcons enum index
        /// </summary>
        /// <param name="icon"></param>
        /// <returns></returns>
        public static Pixbuf GetIcon(StockIcons icon)
        {
            // Same as GetIcon(icon, false), the plain shared icon without a link overlay.
            return GetIcon(icon, false);
        }

        /// <summary>
        /// Joins the icon directory from the Paths/Icons setting, "./Icons" by default, with the
        /// given relative file name.
        /// </summary>
        protected static string IconPath(string name)
        {
            return Path.Combine(
                Context.GetSetting("Paths", "Icons", @"./Icons"),
                name);
        }

        /// <summary>
        /// Runs once, before the first Element is created or any static member is used, so Context
        /// settings must be readable at that point.
        /// </summary>
        static Element()
        {
            // One slot per StockIcons value below Count. Each is filled below with the icon for
            // its value.
            mSharedIcons = new Pixbuf[(int)StockIcons.Count];
            mSharedIcons[(int)StockIcons.Animation] = new Pixbuf(IconPath("StdViewer/inv_item_animation.png"));
            mSharedIcons[(int)StockIcons.Attachment] = new Pixbuf(IconPath("StdViewer/inv_item_attach.png"));
            mSharedIcons[(int)StockIcons.CallingCard] = new Pixbuf(IconPath("StdViewer/inv_item_callingcard_offline.png"));
            mSharedIcons[(int)StockIcons.Category] = new Pixbuf(IconPath("StdViewer/inv_folder_plain_closed.png"));
            // Same slot as Category above, assigned the same file again.
            mSharedIcons[(int)StockIcons.Folder] = new Pixbuf(IconPath("StdViewer/inv_folder_plain_closed.png"));
            mSharedIcons[(int)StockIcons.Gesture] = new Pixbuf(IconPath("StdViewer/inv_item_gesture.png"));
            mSharedIcons[(int)StockIcons.Landmark] = new Pixbuf(IconPath("StdViewer/inv_item_landmark.png"));
            mSharedIcons[(int)StockIcons.LSL] = new Pixbuf(IconPath("StdViewer/inv_item_script.png"));
            mSharedIcons[(int)StockIcons.Mesh] = new Pixbuf(IconPath("StdViewer/inv_item_mesh.png"));
            mSharedIcons[(int)StockIcons.Notecard] = new Pixbuf(IconPath("StdViewer/inv_item_notecard.png"));
            mSharedIcons[(int)StockIcons.Object] = new Pixbuf(IconPath("StdViewer/inv_item_object.png"));
            mSharedIcons[(int)StockIcons.RootCategory] = new Pixbuf(IconPath("StdViewer/inv_folder_plain_closed.png"));
            mSharedIcons[(int)StockIcons.Snapshot] = new Pixbuf(IconPath("StdViewer/inv_item_snapshot.png"));
            mSharedIcons[(int)StockIcons.Sound] = new Pixbuf(IconPath("StdViewer/inv_item_sound.png"));
            mSharedIcons[(int)StockIcons.Texture] = new Pixbuf(IconPath("StdViewer/inv_item_texture.png"));
            mSharedIcons[(int)StockIcons.Wearable] = new Pixbuf(IconPath("StdViewer/inv_item_clothing.png"));
            mSharedIcons[(int)StockIcons.Prim] = new Pixbuf(IconPath("StdViewer/inv_item_object_multi.png"));
            mSharedIcons[(int)StockIcons.AnimationFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_animation.png"));
            mSharedIcons[(int)StockIcons.BodypartFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_bodypart.png"));
            mSharedIcons[(int)StockIcons.CallingcardFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_callingcard.png"));
            mSharedIcons[(int)StockIcons.ClothingFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_clothing.png"));
            mSharedIcons[(int)StockIcons.FavoriteFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_favorite.png"));
            mSharedIcons[(int)StockIcons.FirestormFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_firestorm.png"));
            mSharedIcons[(int)StockIcons.GestureFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_gesture.png"));
            mSharedIcons[(int)StockIcons.InboxFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_inbox.png"));
            mSharedIcons[(int)StockIcons.LandmarkFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_landmark.png"));
            mSharedIcons[(int)StockIcons.LostAndFoundFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_lostandfound.png"));
            mSharedIcons[(int)StockIcons.MeshesFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_meshes.png"));
            mSharedIcons[(int)StockIcons.NotecardFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_notecard.png"));
            mSharedIcons[(int)StockIcons.ObjectFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_object.png"));
            mSharedIcons[(int)StockIcons.OutfitFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_outfit.png"));
            mSharedIcons[(int)StockIcons.PhoenixFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_phoenix.png"));
            mSharedIcons[(int)StockIcons.RLVaFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_RLVa.png"));
            mSharedIcons[(int)StockIcons.ScriptFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_script.png"));
            mSharedIcons[(int)StockIcons.SnapshotFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_snapshot.png"));
            mSharedIcons[(int)StockIcons.SoundFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_sound.png"));
            mSharedIcons[(int)StockIcons.TextureFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_texture.png"));
            mSharedIcons[(int)StockIcons.TrashFolder] = new Pixbuf(IconPath("StdViewer/inv_folder_trash.png"));
            mSharedIcons[(int)StockIcons.Alpha] = new Pixbuf(IconPath("StdViewer/inv_item_alpha.png"));
            mSharedIcons[(int)StockIcons.Eyes] = new Pixbuf(IconPath("StdViewer/inv_item_eyes.png"));
            mSharedIcons[(int)StockIcons.Gloves] = new Pixbuf(IconPath("StdViewer/inv_item_gloves.png"));
            mSharedIcons[(int)StockIcons.Hair] = new Pixbuf(IconPath("StdViewer/inv_item_hair.png"));
            mSharedIcons[(int)StockIcons.Jacket] = new Pixbuf(IconPath("StdViewer/inv_item_jacket.png"));
            mSharedIcons[(int)StockIcons.Pants] = new Pixbuf(IconPath("StdViewer/inv_item_pants.png"));
            mSharedIcons[(int)StockIcons.Physics] = new Pixbuf(IconPath("StdViewer/Inv_Physics.png"));
            mSharedIcons[(int)StockIcons.Shape] = new Pixbuf(IconPath("StdViewer/inv_item_shape.png"));
            mSharedIcons[(int)StockIcons.Shirt] = new Pixbuf(IconPath("StdViewer/inv_item_shirt.png"));
            mSharedIcons[(int)StockIcons.Shoes] = new Pixbuf(IconPath("StdViewer/inv_item_shoes.png"));
            mSharedIcons[(int)StockIcons.Skin] = new Pixbuf(IconPath("StdViewer/inv_item_skin.png"));
            mSharedIcons[(int)StockIcons.Skirt] = new Pixbuf(IconPath("StdViewer/inv_item_skirt.png"));
            mSharedIcons[(int)StockIcons.Socks] = new Pixbuf(IconPath("StdViewer/inv_item_socks.png"));
            mSharedIcons[(int)StockIcons.Tattoo] = new Pixbuf(IconPath("StdViewer/inv_item_tattoo.png"));
            mSharedIcons[(int)StockIcons.Underpants] = new Pixbuf(IconPath("StdViewer/inv_item_underpants.png"));
            mSharedIcons[(int)StockIcons.Undershirt] = new Pixbuf(IconPath("StdViewer/inv_item_undershirt.png"));
            mSharedIcons[(int)StockIcons.Link] = new Pixbuf(IconPath("StdViewer/status_no_fly.png"));
            // These two files are taken from the icon directory itself, not from the StdViewer
            // subfolder.
            mSharedIcons[(int)StockIcons.LinkFolder] = new Pixbuf(IconPath("inv_link_folder_plain_closed.png"));
            mSharedIcons[(int)StockIcons.LinkItem] = new Pixbuf(IconPath("inv_link_item_object.png"));
            mSharedIcons[(int)StockIcons.Missing] = new Pixbuf(IconPath("StdViewer/Info_Small.png"));
        }

        /// <summary>
        /// Get the stock icon (from shared_static) for the StockIcons enum index with optional link indication
        /// </summary>
        /// <param name="icon"></param>
        /// <param name="addLinkOverlay"></param>
        /// <returns></returns>
        public static Pixbuf GetIcon(StockIcons icon, bool addLinkOverlay)
        {
            // Overlay icons are built on the first request for each icon and reused after that.
            if (addLinkOverlay)
            {
                Pixbuf result;
                if (!mOverlayIcons.TryGetValue(icon, out result))
                {
                    var overlay = new Pixbuf(IconPath("Inv_link_overlay.png"));
                    // The shared icon is copied first, so compositing the overlay never changes
                    // the plain version returned to other callers.
                    result = (Pixbuf)mSharedIcons[(int)icon].Clone();
                    // Draws the overlay at scale 1.0 with no offset onto the whole copied icon,
                    // fully opaque.
                    overlay.Composite(result, 0, 0, result.Width, result.Height, 0.0, 0.0, 1.0, 1.0, InterpType.Hyper, 255);
                    // Cached per StockIcons value, so later calls for the same icon return this
                    // same Pixbuf.
                    mOverlayIcons.Add(icon, result);
                }
                return result;
            }
            return mSharedIcons[(int)icon];
        }

        public virtual Gdk.Pixbuf CurrentIcon
        {
            get;
            set;
        }

        private static Pixbuf[] mSharedIcons;
        /// <summary>
        /// Created before the static constructor body runs, because static field initializers run
        /// first.
        /// </summary>
        private static Dictionary<StockIcons, Pixbuf> mOverlayIcons = new Dictionary<StockIcons, Pixbuf>();

        /// <summary>
        /// Writes the properties common to all documents. Subclasses call this first and then add
        /// their own properties.
        /// </summary>
        public virtual void WriteJson(JsonWriter writer)
        {
            if (Id != System.Guid.Empty)
            {
                writer.WritePropertyName("_id");
                writer.WriteValue(Id.ToString());
            }

            // A null revision is left out, but an empty string is still written.
            if (((ICouchDocument)this).Rev != null)
            {
                writer.WritePropertyName("_rev");
                writer.WriteValue(((ICouchDocument)this).Rev);
            }

            writer.WritePropertyName("docType");
            writer.WriteValue(this.DocType);

            // An empty or null Name is left out, and ReadJson then keeps the current Name.
            if (!string.IsNullOrEmpty(Name))
            {
                writer.WritePropertyName("Name");
                writer.WriteValue(Name);
            }
        }

        /// <summary>
        /// Reads the common properties and clears the dirty flag. Subclasses call this first and
        /// then read their own properties.
        /// </summary>
        public virtual void ReadJson(JObject obj)
        {
            // A docType mismatch is only logged, and reading continues.
            if (obj["docType"] != null && obj["docType"].Value<string>() != DocType)
            {
                Logger.ErrorFormat("Attempt to deserialize an with wrong doctype, expected:'{0}' found:'{1}'", DocType, obj["docType"].Value<string>());
            }

            // Only inventory nodes may lack _id, and they get a new Guid. Every other element must
            // have _id in its document.
            if (this is InventoryNode && obj["_id"] == null)
            {
                Id = System.Guid.NewGuid();
            }
            else
            {
                Id = new System.Guid(obj["_id"].Value<string>());
            }

            // Inventory nodes without _rev get a random Guid string as their revision. Other
            // elements must carry _rev.
            if (this is InventoryNode && obj["_rev"] == null)
            {
                ((ICouchDocument)this).Rev = System.Guid.NewGuid().ToString();
            }
            else
            {
                ((ICouchDocument)this).Rev = obj["_rev"].Value<string>();
            }

            if (obj["Name"] != null)
            {
                Name = obj["Name"].Value<string>();
            }
            // Cleared last because assigning Name above may have set the flag, so a freshly read
            // object counts as unchanged.
            IsDirty = false;
        }
    }
}
