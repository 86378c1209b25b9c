/*
 * Models an inventory folder: a node that owns an ordered list of child nodes, tracks changes to
 * its version, type and task fields through IsDirty, and picks a stock icon from its preferred
 * asset type or its name. AddChild and RemoveChild keep each child's Parent and ParentId in step,
 * and lazy filtered views read the children. A folder is filled from an OpenMetaverse
 * InventoryFolder, an OpenSim XML element or JSON, and is written back as JSON or as an OpenSim
 * form string. In JSON, children are nested only in the embedded form; otherwise each node is
 * stored on its own and Inventory reattaches it by ParentId.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using System.Text;

using OpenMetaverse;

using Gdk;
using Divan;
using Nini.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MyInventory.Model.Serializing;

namespace MyInventory.Model
{
    [JsonConverter(typeof(InventoryNodeConverter))]
    public class Folder : InventoryNode
    {
        /// <summary>
        /// Names that count as system folders even when PreferredType is Unknown; matching is exact
        /// and case-sensitive. DetermineIcon checks these names separately, so a name added here
        /// gets no special icon unless it is added there too.
        /// </summary>
        private static List<string> mExtraSystemFolders = new List<string>()
        {
            "#Phoenix",
            "#Firestorm",
            "#RLV",
        };

        /// <summary>
        /// Loaded once and shared by every folder. The constructor assigns it, but the
        /// PreferredType assignment that follows calls DetermineIcon, which in this class replaces
        /// it with a stock icon on every path.
        /// </summary>
        private static Gdk.Pixbuf mDefaultTreeIcon 
            = new Gdk.Pixbuf(Element.IconPath("StdViewer/Inv_FolderClosed.png"));

        #region Constructors

        /// <summary>
        /// Each new folder gets a fresh Id and starts dirty, because Version goes from 0 to 1
        /// through its change-tracking setter. mNodes must be created here because the child
        /// methods and views use it without a null check.
        /// </summary>
        public Folder()
        {
            Id = Guid.NewGuid();
            CurrentIcon = mDefaultTreeIcon;
            PreferredType = AssetType.Folder;
            mNodes = new List<InventoryNode>();

            Type = FolderType.Plain;

            EffectivePermissions = PermissionMask.All;
            Version = 1;
        }

        public Folder(FolderType type) : this()
        {
            Type = type;
        }

        public Folder(InventoryFolder omvFolder) : this()
        {
            UpdateFromOmv(omvFolder);
        }

        /// <summary>
        /// Describes a folder held by a task: TaskId records the given id, and EffectivePermissions
        /// takes the owner's mask instead of All.
        /// </summary>
        public Folder(Guid taskFolderId, PermissionMask ownerPermissions) : this()
        {
            TaskId = taskFolderId;
            Type = FolderType.Task;
            EffectivePermissions = ownerPermissions;
        }


        #endregion Constructors

        public void UpdateFromOmv(InventoryFolder omvFolder)
        {
            // Name is assigned before PreferredType so that DetermineIcon, which the PreferredType
            // setter calls, sees the new name when it picks a name-based icon.
            Name = omvFolder.Name;
            Id = omvFolder.UUID.Guid;
            ParentId = omvFolder.ParentUUID.Guid;
            Version = omvFolder.Version;
            PreferredType = omvFolder.PreferredType;
        }

        public override string DocType
        {
            get
            {
                return "Folder";
            }
        }

        /// <summary>
        /// True for any PreferredType other than Unknown, including the Folder type the constructor
        /// sets, so only folders of type Unknown fall back to the name list. Example: a folder read
        /// from OpenSim XML with Type -1 and Name "#RLV" is a system folder; the same folder named
        /// "Stuff" is not.
        /// </summary>
        public virtual bool IsSystemFolder
        {
            get
            {
                if (PreferredType != AssetType.Unknown)
                {
                    return true;
                }

                if ( mExtraSystemFolders.Contains(Name) )
                {
                    return true;
                }

                return false;
            }
        }

        public virtual bool IsPlainFolder
        {
            get
            {
                return (Type == FolderType.Plain);
            }
        }

        public virtual bool IsTaskFolder
        {
            get
            {
                return (Type == FolderType.Task);
            }
        }

        public virtual bool IsNotecardFolder
        {
            get
            {
                return (Type == FolderType.Notecard);
            }
        }

        public PermissionMask EffectivePermissions { get; private set; }

        public virtual FolderType Type { get; set; }

        /// <summary>
        /// The setter marks the folder dirty only on a real change, but it always calls
        /// DetermineIcon, so assigning the current value still refreshes CurrentIcon.
        /// </summary>
        private AssetType mPreferredType;
        public virtual AssetType PreferredType
        {
            get { return mPreferredType; }
            set
            {
                if (mPreferredType != value)
                {
                    IsDirty = true;
                }
                mPreferredType = value;

                DetermineIcon();
            }
        }

        /// <summary>
        /// Version, OwnerLocalId and TaskId follow the same rule: IsDirty is set when the value
        /// changes and is never cleared here; WriteJson and ReadJson clear it.
        /// </summary>
        private int mVersion;
        [JsonProperty]
        public virtual int Version
        {
            get { return mVersion; }
            set
            {
                if (mVersion != value)
                {
                    IsDirty = true;
                }
                mVersion = value;
            }
        }

        private uint mOwnerLocalId;
        [JsonProperty]
        public virtual uint OwnerLocalId
        {
            get { return mOwnerLocalId; }
            set
            {
                if (mOwnerLocalId != value)
                {
                    IsDirty = true;
                }
                mOwnerLocalId = value;
            }
        }

        private Guid mTaskId;
        [JsonProperty]
        public virtual Guid TaskId
        {
            get { return mTaskId; }
            set
            {
                if (mTaskId != value)
                {
                    IsDirty = true;
                }
                mTaskId = value;
            }
        }

        [JsonProperty("Nodes")]
        private List<InventoryNode> mNodes;
        /// <summary>
        /// The child is not removed from any earlier parent's list, so a move must call RemoveChild
        /// on the old parent first, as Inventory.UpdateItem does. No duplicate check is made, so
        /// adding the same node twice lists it twice.
        /// </summary>
        public void AddChild(InventoryNode child)
        {
            mNodes.Add(child);
            child.Parent = this;
            child.ParentId = this.Id;
        }

        /// <summary>
        /// List.Remove drops the first match and does nothing if the child is absent; Parent and
        /// ParentId are cleared either way, and the switch to Guid.Empty marks the child dirty.
        /// </summary>
        public void RemoveChild(InventoryNode child)
        {
            mNodes.Remove(child);
            child.Parent = null;
            child.ParentId = Guid.Empty;
        }

        /// <summary>
        /// Searches only direct children. Returns null both when no child has the id and when the
        /// matching child is not an Item.
        /// </summary>
        public Item GetItem(Guid id)
        {
            return mNodes.FirstOrDefault( (n) => { return n.Id == id; } ) as Item;
        }

        /// <summary>
        /// Items, Folders, Nodes and Links are lazy iterators over the live list, so changing this
        /// folder's children while one is enumerated throws InvalidOperationException;
        /// Inventory.RemoveFolder takes a copy with ToList first for this reason.
        /// </summary>
        public IEnumerable<Item> Items
        {
            get
            {
                foreach (var n in mNodes)
                {
                    if (n is Item)
                    {
                        yield return n as Item;
                    }
                }
            }
        }

        public IEnumerable<Folder> Folders
        {
            get
            {
                foreach (var n in mNodes)
                {
                    if (n is Folder)
                    {
                        yield return n as Folder;
                    }
                }
            }
        }

        public IEnumerable<InventoryNode> Nodes
        {
            get
            {
                foreach (var n in mNodes)
                {
                    yield return n;
                }
            }
        }

        public IEnumerable<InventoryNode> Links
        {
            get
            {
                foreach (var n in mNodes)
                {
                    if (n is Link)
                    {
                        yield return n;
                    }
                }
            }
        }

        /// <summary>
        /// Child elements must appear in exactly this order: ParentID, Type, Version, Name, Owner,
        /// ID. The method returns false and reads nothing if the reader is not on an element named
        /// nodeName. Otherwise it consumes the whole element, and a malformed Guid or an
        /// out-of-order or extra child makes it throw.
        /// </summary>
        public bool UpdateFromOpenSimXInventory(XmlReader reader, string nodeName = "folder")
        {
            var read = false;

            if (reader.Name == nodeName)
            {
                read = true;

                reader.ReadStartElement(nodeName);
                ParentId = new Guid(reader.ReadElementString("ParentID"));
                // The XML integer is cast straight to AssetType, so -1 becomes Unknown and
                // IsSystemFolder then depends on the name.
                PreferredType = (AssetType) reader.ReadElementContentAsInt("Type", string.Empty);
                Version = reader.ReadElementContentAsInt("Version", string.Empty);
                Name = reader.ReadElementString("Name");
                // Read only to move past it; the owner value is discarded.
                reader.ReadElementString("Owner");
                Id = new Guid(reader.ReadElementString("ID"));
                
                reader.ReadEndElement();
            }

            return read;
        }

        /// <summary>
        /// Builds key=value pairs joined by '&amp;'. Only Name is URL-encoded, because Guids and
        /// integers contain no reserved characters. Example: Version 3 and Name "My Stuff" give
        /// "...&amp;Version=3&amp;Name=My+Stuff&amp;Owner=...".
        /// </summary>
        public string ToOpenSimXInventory(Guid ownerId)
        {
            var sb = new StringBuilder();

            sb.AppendFormat("ParentID={0}&", ParentId);
            sb.AppendFormat("Type={0}&", (int)AssetType.Unknown); // -1
            sb.AppendFormat("Version={0}&", Version);
            sb.AppendFormat("Name={0}&", System.Web.HttpUtility.UrlEncode(Name));
            sb.AppendFormat("Owner={0}&", ownerId);
            sb.AppendFormat("ID={0}", Id);

            return sb.ToString();
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the same mNodes list: AddChild or
        /// RemoveChild on either folder changes both.
        /// </summary>
        public Folder Clone()
        {
            return (Folder) this.MemberwiseClone();
        }

        /// <summary>
        /// ReadJson reads Type back as an integer and casts it, so the numeric values of these
        /// members must not change.
        /// </summary>
        public enum FolderType { Plain, Task, Notecard };

        /// <summary>
        /// Children are written under "Nodes" only when isEmbedded is true, and they are serialized
        /// recursively. IsDirty is cleared at the end, so a write counts as a save.
        /// </summary>
        public override void WriteJson(JsonWriter writer, bool isEmbedded)
        {
            base.WriteJson(writer, isEmbedded);

            writer.WritePropertyName("Version");
            writer.WriteValue(Version);

            writer.WritePropertyName("PreferredType");
            writer.WriteValue(PreferredType);

            writer.WritePropertyName("InventoryId");
            writer.WriteValue(InventoryId);

            writer.WritePropertyName("OwnerLocalId");
            writer.WriteValue(OwnerLocalId);

            writer.WritePropertyName("TaskId");
            writer.WriteValue(TaskId);

            writer.WritePropertyName("Type");
            writer.WriteValue(Type);

            if (isEmbedded)
            {
                writer.WritePropertyName("Nodes");
                var serializer = new JsonSerializer();
                serializer.Serialize(writer, mNodes);
            }

            IsDirty = false;
        }

        /// <summary>
        /// Version, PreferredType, InventoryId, OwnerLocalId and TaskId must all be present, or the
        /// read throws on the missing token. The setters mark the folder dirty as values arrive, so
        /// IsDirty is reset at the end and a freshly loaded folder counts as unchanged.
        /// </summary>
        public override void ReadJson(JObject obj, bool isEmbedded)
        {
            base.ReadJson(obj, isEmbedded);

            Version = obj["Version"].Value<int>();

            PreferredType = (AssetType) obj["PreferredType"].Value<int>();

            InventoryId = new Guid(obj["InventoryId"].Value<string>());

            OwnerLocalId = obj["OwnerLocalId"].Value<uint>();

            TaskId = new Guid(obj["TaskId"].Value<string>());

            // When Type is absent it is inferred: a non-empty TaskId gives Task, anything else
            // Plain. Notecard is never inferred.
            if (obj["Type"] != null)
            {
                Type = (FolderType) obj["Type"].Value<int>();
            }
            else
            {
                if (TaskId != Guid.Empty)
                {
                    Type = FolderType.Task;
                }
                else
                {
                    Type = FolderType.Plain;
                }
            }
            
            // Children are read only in the embedded form. Each list found replaces mNodes instead
            // of adding to it, so when both "Nodes" and "Items" exist, "Items" wins. This method
            // does not set the children's Parent.
            if ( isEmbedded )
            {
                if (obj["Nodes"] != null)
                {
                    var serializer = new JsonSerializer();
                    var reader = obj["Nodes"].CreateReader();
                    mNodes = (List<InventoryNode>) serializer.Deserialize(reader, typeof(List<InventoryNode>));
                
                }

                if (obj["Items"] != null)
                {
                    var serializer = new JsonSerializer();
                    var reader = obj["Items"].CreateReader();
                    mNodes = (List<InventoryNode>) serializer.Deserialize(reader, typeof(List<InventoryNode>));
                
                }
            }


            IsDirty = false;
        }

        public override void WriteJson(JsonWriter writer)
        {
            WriteJson(writer, false);
        }

        public override void ReadJson(JObject obj)
        {
            ReadJson(obj, false);
        }

        /// <summary>
        /// Outfit and current-outfit folders share one icon, and Folder and RootFolder share
        /// Category. Any other type, including Unknown, falls to a name check against the same
        /// names as mExtraSystemFolders and then to Category.
        /// </summary>
        public void DetermineIcon()
        {
            switch (mPreferredType)
            {
                case AssetType.Animation:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.AnimationFolder);
                    break;

                case AssetType.Bodypart:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.BodypartFolder);
                    break;

                case AssetType.CallingCard:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.CallingcardFolder);
                    break;

                case AssetType.Clothing:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.ClothingFolder);
                    break;

                case AssetType.FavoriteFolder:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.FavoriteFolder);
                    break;

                case AssetType.Gesture:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.GestureFolder);
                    break;

                case AssetType.Inbox:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.InboxFolder);
                    break;

                case AssetType.Landmark:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.LandmarkFolder);
                    break;

                case AssetType.LostAndFoundFolder:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.LostAndFoundFolder);
                    break;

                case AssetType.LSLText:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.ScriptFolder);
                    break;

                case AssetType.Mesh:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.MeshesFolder);
                    break;

                case AssetType.MyOutfitsFolder:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.OutfitFolder);
                    break;

                case AssetType.Notecard:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.NotecardFolder);
                    break;

                case AssetType.Object:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.ObjectFolder);
                    break;

                case AssetType.SnapshotFolder:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.SnapshotFolder);
                    break;

                case AssetType.Sound:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.SoundFolder);
                    break;

                case AssetType.Texture:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.TextureFolder);
                    break;

                case AssetType.TrashFolder:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.TrashFolder);
                    break;

                case AssetType.CurrentOutfitFolder:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.OutfitFolder);
                    break;

                case AssetType.Folder:
                case AssetType.RootFolder:
                    this.CurrentIcon = Element.GetIcon(Element.StockIcons.Category);
                    break;

                default:
                    if (Name == "#Phoenix")
                    {
                        this.CurrentIcon = Element.GetIcon(Element.StockIcons.PhoenixFolder);
                    }
                    else if (Name == "#Firestorm")
                    {
                        this.CurrentIcon = Element.GetIcon(Element.StockIcons.FirestormFolder);
                    }
                    else if (Name == "#RLV")
                    {
                        this.CurrentIcon = Element.GetIcon(Element.StockIcons.RLVaFolder);
                    }
                    else
                    {
                        this.CurrentIcon = Element.GetIcon(Element.StockIcons.Category);
                    }

                    break;

            }
        }
    }
}
