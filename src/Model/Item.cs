/*
 * Represents one inventory item and converts it between formats: an OpenMetaverse InventoryItem,
 * an IAR XML element, an OpenSim XInventory XML reader or query-string text, and a JSON object
 * used for CouchDB storage. Property setters set IsDirty when a value changes. JSON reads, JSON
 * writes and asset realization clear it again. The asset id lives in an AssetReference
 * (AssetLink), which the AssetId setter creates on first use. RealizeAssets loads that asset and
 * recomputes the icon, because wearable icons depend on the loaded asset. Every InventoryType
 * assignment also recomputes the icon from the current AssetType, so loaders set AssetType first.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using OpenMetaverse;
using log4net;
using System.Text;
using System.Web;
using Divan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyInventory.Model.Serializing;
using ICSharpCode.SharpZipLib.Zip;

namespace MyInventory.Model
{
    /// <summary>
    /// Json.NET serializes this type through InventoryNodeConverter rather than its default
    /// property mapping.
    /// </summary>
    [JsonConverter(typeof(InventoryNodeConverter))]
    public class Item : InventoryNode
    {
        #region Backing Variables

        /// <summary>
        /// These are backing fields for the serialized properties. Each setter compares the new
        /// value against its field to decide whether the item has become dirty.
        /// </summary>
        private AssetType mAssetType;
        private string mCreatorId;
        private Guid mOwnerId;
        private Guid mLastOwnerId;
        private Guid mGroupId;
        private bool mGroupOwned;
        private SaleType mSaleType;
        private int mSalePrice;
        private string mDescription;
        private string mCreatorData;
        private InventoryType mInventoryType;
        private DateTime mCreationDate;
        private Permissions mPermissions;
        private UInt32 mFlags;
        private Guid mTransactionId;

        #endregion Backing Variables

        #region Constructor

        public Item()
            : base()
        {
        }

        /// <summary>
        /// The parent must be non-null, because its Id is read at once. Parent and ParentId are set
        /// before the grid fields are copied in.
        /// </summary>
        public Item(MyInventory.Model.Folder parent, OpenMetaverse.InventoryItem gridItem)
            : this()
        {
            this.Parent = parent;
            this.ParentId = parent.Id;

            UpdateFromOmvItem(gridItem);
        }

        #endregion Constructor

        #region Properties
        public AssetReference AssetLink { get; set; }

        /// <summary>
        /// Stored inside AssetLink rather than in a field, so that the id and any loaded asset
        /// travel together.
        /// </summary>
        [JsonProperty]
        public virtual Guid AssetId
        {
            get 
            {
                // An item with no AssetReference yet reports Guid.Empty instead of failing.
                if (AssetLink == null) return Guid.Empty;
                return AssetLink.Reference;
            }
            set 
            {
                // The first assignment creates the reference in an unrealized state. Later
                // assignments retarget the existing reference and keep its object.
                if (AssetLink == null)
                    AssetLink = new AssetReference(value);
                else
                    AssetLink.Reference = value;
                // Unlike the other setters, this one marks the item dirty even when the same id is
                // assigned again.
                IsDirty = true;
            }
        }
        [JsonProperty]
        public virtual AssetType AssetType 
        {
            get { return mAssetType; }
            set 
            {
                // The item is marked dirty only when the value actually differs. Assigning an
                // equal value leaves IsDirty as it was, and no setter ever clears it.
                if (mAssetType != value)
                    IsDirty = true;
                mAssetType = value; 
            }
        }
        [JsonProperty]
        public virtual string CreatorId
        {
            get { return mCreatorId; }
            set 
            {
                if (mCreatorId != value)
                    IsDirty = true;
                mCreatorId = value;
            }
        }
        [JsonProperty]
        public virtual Guid OwnerId
        {
            get { return mOwnerId; }
            set 
            {
                if (mOwnerId != value)
                    IsDirty = true;
                mOwnerId = value;
            }
        }
        [JsonProperty]
        public virtual Guid LastOwnerId
        {
            get { return mLastOwnerId; }
            set {
                if (mLastOwnerId != value)
                    IsDirty = true;
                mLastOwnerId = value;
            }
        }
        [JsonProperty]
        public virtual Guid GroupId
        {
            get { return mGroupId; }
            set 
            {
                if (mGroupId != value)
                    IsDirty = true;
                mGroupId = value;
            }
        }
        [JsonProperty]
        public virtual bool GroupOwned
        {
            get { return mGroupOwned; }
            set { 
                if (mGroupOwned != value)
                    IsDirty = true;
                mGroupOwned = value;
            }
        }
        [JsonProperty]
        public virtual SaleType SaleType
        {
            get { return mSaleType; }
            set {
                if (mSaleType != value)
                    IsDirty = true;
                mSaleType = value;
            }
        }
        [JsonProperty]
        public virtual int SalePrice
        {
            get { return mSalePrice; }
            set 
            {
                if (mSalePrice != value)
                    IsDirty = true;
                mSalePrice = value;
            }
        }
        [JsonProperty]
        public virtual string Description
        {
            get { return mDescription; }
            set 
            {
                if (mDescription != value)
                    IsDirty = true;
                mDescription = value;
            }
        }
        [JsonProperty]
        public virtual string CreatorData
        {
            get { return mCreatorData; }
            set 
            {
                if (mCreatorData != value)
                    IsDirty = true;
                mCreatorData = value;
            }
        }
        public override string DocType { get { return "Item"; } }

        [JsonProperty]
        public virtual InventoryType InventoryType
        {
            get { return mInventoryType; }
            set {
                if (mInventoryType != value)
                    IsDirty = true;
                mInventoryType = value;

                // The icon is recomputed on every assignment, even an unchanged one. DetermineIcon
                // reads IsLink, which comes from AssetType, so AssetType must already hold its
                // final value for a link item to get the link icon.
                DetermineIcon();
            }
        }
        [JsonProperty]
        public virtual DateTime CreationDate
        {
            get { return mCreationDate; }
            set {
                if (mCreationDate != value)
                    IsDirty = true;
                mCreationDate = value;
            }
        }
       
        [JsonProperty]
        public Permissions Permissions
        {
            get { return mPermissions; }
            set 
            {
                if (mPermissions != value)
                    IsDirty = true;
                mPermissions = value;
            }
        }
        [JsonProperty]
        public virtual UInt32 Flags
        {
            get { return mFlags; }
            set 
            {
                if (mFlags != value)
                    IsDirty = true;
                mFlags = value;
            }
        }
        [JsonProperty]
        public virtual Guid TransactionId
        {
            get { return mTransactionId; }
            set 
            {
                if (mTransactionId != value)
                    IsDirty = true;
                mTransactionId = value; 
            }
        }
        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Fills the item from an IAR inventory XML element by exact child names. A missing child
        /// makes Element return null, so reading its Value throws. LastOwnerId, TransactionId,
        /// CreatorData and ParentId are not touched and keep their previous values.
        /// </summary>
        public void UpdateFromIarXml(XElement root)
        {
            this.Name = root.Element("Name").Value;

            this.Id = new Guid(root.Element("ID").Value);
            this.AssetType = (AssetType)Int32.Parse(root.Element("AssetType").Value);
            this.InventoryType = (InventoryType)Int32.Parse(root.Element("InvType").Value);  // Yes this is correct
            this.CreatorId = root.Element("CreatorUUID").Value;
            // CreationDate is stored as Unix seconds and parsed as a signed 32-bit integer before
            // conversion.
            this.CreationDate = Utils.UnixTimeToDateTime(Int32.Parse(root.Element("CreationDate").Value));
            this.OwnerId = new Guid(root.Element("Owner").Value);
            this.Description = root.Element("Description").Value;
            this.AssetId = new Guid(root.Element("AssetID").Value);
            this.SaleType = (SaleType)byte.Parse(root.Element("SaleType").Value);
            this.SalePrice = Int32.Parse(root.Element("SalePrice").Value);
            this.Flags = UInt32.Parse(root.Element("Flags").Value);

            this.GroupId = new Guid(root.Element("GroupID").Value);
            this.GroupOwned = Boolean.Parse(root.Element("GroupOwned").Value);

            // This format carries no group permission mask, so GroupMask is forced to None rather
            // than read.
            this.Permissions = new Permissions()
            {
                BaseMask = (PermissionMask)UInt32.Parse(root.Element("BasePermissions").Value),
                EveryoneMask = (PermissionMask)UInt32.Parse(root.Element("EveryOnePermissions").Value),
                GroupMask = PermissionMask.None,
                NextOwnerMask = (PermissionMask)UInt32.Parse(root.Element("NextPermissions").Value),
                OwnerMask = (PermissionMask)UInt32.Parse(root.Element("CurrentPermissions").Value)
            };
        }

        /// <summary>
        /// Copies every grid field onto the item through the property setters, so only fields that
        /// differ mark it dirty. Name and Id go to the base InventoryNode properties.
        /// </summary>
        public void UpdateFromOmvItem(OpenMetaverse.InventoryItem gridItem)
        {
            Name = gridItem.Name;
            Id = gridItem.UUID.Guid;
            // A zero asset UUID from the grid does not overwrite an existing reference. For
            // example, an item that already points at asset A keeps A when the grid reports
            // UUID.Zero. An item with no AssetLink gets one created even for a zero id.
            if (gridItem.AssetUUID != UUID.Zero || AssetLink == null)
                AssetId = gridItem.AssetUUID.Guid;
            AssetType = gridItem.AssetType;
            // This must come after AssetType so that the icon chosen in the InventoryType setter
            // sees the right IsLink value.
            InventoryType = gridItem.InventoryType;
            Permissions = gridItem.Permissions;
            Flags = gridItem.Flags;
            CreationDate = gridItem.CreationDate;
            CreatorId = gridItem.CreatorID.ToString();
            OwnerId = gridItem.OwnerID.Guid;
            LastOwnerId = gridItem.LastOwnerID.Guid;
            GroupId = gridItem.GroupID.Guid;
            GroupOwned = gridItem.GroupOwned;
            SaleType = gridItem.SaleType;
            SalePrice = gridItem.SalePrice;
            Description = gridItem.Description;
            TransactionId = gridItem.TransactionID.Guid;
        }
        /// <summary>
        /// Builds one key=value&amp;... string in a fixed field order. Free-text fields go through
        /// HttpUtility.UrlEncode, so a Name of "My Hat" becomes "Name=My+Hat&amp;". Ids, enum
        /// numbers and masks are written as they stand.
        /// </summary>
        public string ToOpenSimXInventory()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("AssetID={0}&", this.AssetId);
            sb.AppendFormat("AssetType={0}&", (int)this.AssetType);
            sb.AppendFormat("Name={0}&", HttpUtility.UrlEncode(this.Name));
            sb.AppendFormat("Owner={0}&", this.OwnerId);
            sb.AppendFormat("ID={0}&", this.Id);
            sb.AppendFormat("InvType={0}&", (int)this.InventoryType);
            sb.AppendFormat("Folder={0}&", this.ParentId);
            sb.AppendFormat("CreatorId={0}&", HttpUtility.UrlEncode(this.CreatorId));
            sb.AppendFormat("CreatorData={0}&", HttpUtility.UrlEncode(this.CreatorData));
            sb.AppendFormat("Description={0}&", HttpUtility.UrlEncode(this.Description));
            // Each permission mask is written as its unsigned integer value.
            sb.AppendFormat("NextPermissions={0}&", (uint)this.Permissions.NextOwnerMask);
            sb.AppendFormat("CurrentPermissions={0}&", (uint)this.Permissions.OwnerMask);
            sb.AppendFormat("BasePermissions={0}&", (uint)this.Permissions.BaseMask);
            sb.AppendFormat("EveryOnePermissions={0}&", (uint)this.Permissions.EveryoneMask);
            sb.AppendFormat("GroupPermissions={0}&", (uint)this.Permissions.GroupMask);
            sb.AppendFormat("GroupID={0}&", this.GroupId);
            // A bool formats as "True" or "False". UpdateFromOpenSimXInventory lowercases this
            // field before parsing it.
            sb.AppendFormat("GroupOwned={0}&", this.GroupOwned);
            sb.AppendFormat("SalePrice={0}&", this.SalePrice);
            sb.AppendFormat("SaleType={0}&", (int)this.SaleType);
            sb.AppendFormat("Flags={0}&", this.Flags);
            // CreationDate is the last field, so it has no trailing '&'. It is converted back to
            // Unix seconds.
            sb.AppendFormat("CreationDate={0}", Utils.DateTimeToUnixTime(this.CreationDate));
            return sb.ToString();
        }
        /// <summary>
        /// Reads one XInventory item element when the reader is positioned on nodeName, and returns
        /// whether it did. If the reader is on another element, nothing is consumed and false is
        /// returned.
        /// </summary>
        public bool UpdateFromOpenSimXInventory(XmlReader reader, string nodeName = "item")
        {
            bool read = false;
            if (reader.Name == nodeName)
            {
                // ReadElementString and ReadElementContentAsInt need each child to appear with
                // exactly the name and in exactly the order used below. Any other order or a
                // missing element throws an XmlException.
                read = true;

                // Read the strings portion - from the Linden to the internal inventory
                reader.ReadStartElement(nodeName);

                // P: 'AssetID'
                this.AssetId = new Guid(reader.ReadElementString("AssetID"));
                // P: 'AssetType'
                this.AssetType = (AssetType)reader.ReadElementContentAsInt("AssetType", string.Empty);
                // P: 'BasePermissions' - type uint
                uint basePermissions = (uint)reader.ReadElementContentAsInt("BasePermissions", string.Empty);    
                // P: 'CreationDate' - type int
                this.CreationDate = Utils.UnixTimeToDateTime(reader.ReadElementContentAsInt("CreationDate", string.Empty));
                // P: 'CreatorId'
                this.CreatorId = reader.ReadElementString("CreatorId");
                // P: 'CreatorData'
                this.CreatorData = reader.ReadElementString("CreatorData");
                // P: 'CurrentPermissions' - type uint
                uint currentPermissions = (uint)reader.ReadElementContentAsInt("CurrentPermissions", string.Empty);
                // P: 'Description'
                this.Description = reader.ReadElementString("Description");
                // P: 'EveryOnePermissions' - type uint
                uint everyonePermissions = (uint)reader.ReadElementContentAsInt("EveryOnePermissions", string.Empty);
                // P: 'Flags' - type uint
                this.Flags = (uint)reader.ReadElementContentAsInt("Flags", string.Empty);
                // P: 'Folder'
                this.ParentId = new Guid(reader.ReadElementString("Folder"));
                // P: 'GroupID'
                this.GroupId = new Guid(reader.ReadElementString("GroupID"));
                // P: 'GroupOwned' - type bool
                this.GroupOwned = XmlConvert.ToBoolean(reader.ReadElementString("GroupOwned").ToLower());
                // P: 'GroupPermissions' - type uint
                uint groupPermissions = (uint)reader.ReadElementContentAsInt("GroupPermissions", string.Empty);
                // P: 'ID'
                this.Id = new Guid(reader.ReadElementString("ID"));
                // P: 'InvType'
                this.InventoryType = (InventoryType)reader.ReadElementContentAsInt("InvType", string.Empty);
                // P: 'Name'
                this.Name = reader.ReadElementString("Name");
                // P: 'NextPermissions' - type uint
                uint nextPermissions = (uint)reader.ReadElementContentAsInt("NextPermissions", string.Empty);
                // P: 'Owner'
                this.OwnerId = new Guid(reader.ReadElementString("Owner"));
                // P: 'SalePrice' - type int
                this.SalePrice = reader.ReadElementContentAsInt("SalePrice", string.Empty);
                // P: 'SaleType' - type byte
                this.SaleType = (SaleType)reader.ReadElementContentAsInt("SaleType", string.Empty);

                // The five masks are read in between other fields, so they are held in locals and
                // combined into one Permissions only after all children have been read.
                this.Permissions = new Permissions(basePermissions, everyonePermissions, groupPermissions, nextPermissions, currentPermissions);
                // Consumes the closing tag so that the reader ends up just past this item element.
                reader.ReadEndElement();
            }
            return read;
        }
        /// <summary>
        /// Builds a new grid item from the current values. Parent must be non-null, because its Id
        /// is used as ParentUUID rather than the stored ParentId.
        /// </summary>
        public virtual OpenMetaverse.InventoryItem ToOmvItem()
        {
            OpenMetaverse.InventoryItem item = new OpenMetaverse.InventoryItem(new UUID(Id));
            item.AssetType = AssetType;
            item.AssetUUID = new OpenMetaverse.UUID(AssetId);
            item.CreationDate = CreationDate;
            // CreatorId is a string, so it must hold a parsable UUID here or the UUID constructor
            // fails.
            item.CreatorID = new UUID(CreatorId);
            item.Description = Description;
            item.Flags = Flags;
            item.GroupID = new UUID(GroupId);
            item.GroupOwned = GroupOwned;
            item.InventoryType = InventoryType;
            item.LastOwnerID = new UUID(LastOwnerId);
            item.Name = Name;
            item.OwnerID = new UUID(OwnerId);
            item.ParentUUID = new UUID(Parent.Id);
            item.Permissions = Permissions;
            item.SalePrice = SalePrice;
            item.SaleType = SaleType;
            item.TransactionID = new UUID(TransactionId);
            return item;
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so Parent and other references are shared.
        /// AssetLink is cloned on its own so the copy can be realized or derealized without
        /// affecting the original.
        /// </summary>
        public virtual Item Clone()
        {
            Item ret = (Item)this.MemberwiseClone();
            if (AssetLink != null)
                ret.AssetLink = (AssetReference)AssetLink.Clone();
            return ret;
        }

        /// <summary>
        /// True for both item links and folder links.
        /// </summary>
        public bool IsLink { get { return AssetType == OpenMetaverse.AssetType.Link || AssetType == OpenMetaverse.AssetType.LinkFolder; } }
        /// <summary>
        /// For a link, AssetId holds the id of the linked node rather than a real asset. For a
        /// non-link item this returns Guid.Empty.
        /// </summary>
        public Guid LinkTargetId { get { return IsLink ? AssetId : Guid.Empty; } }
        #endregion Public Methods

        #region CouchDB serialization

        /// <summary>
        /// AssetLink is dereferenced without a null check, so this requires an asset reference, for
        /// example one set by ReadJson or the AssetId setter. The asset is loaded only if it is not
        /// already present.
        /// </summary>
        public virtual void RealizeAssets(ICouchDatabase couchDb)
        {
            if (AssetLink.Asset == null)
                AssetLink.Realize(couchDb);

            // The icon is recomputed once the asset is present, because wearable icons depend on
            // the asset's WearableType.
            if (AssetLink.Asset != null)
                DetermineIcon();
            else
            {
                // A missing asset is logged unless the item sits in a trash folder. An item with
                // no parent is never logged.
                if (Parent != null && Parent.PreferredType != OpenMetaverse.AssetType.TrashFolder)
                    Logger.InfoFormat("Asset is missing from '{0}' id='{1}'", Name, AssetLink.Reference);
            }
            // Clears IsDirty so that loading assets does not count as a change to be saved.
            IsDirty = false;
        }
        /// <summary>
        /// Drops the loaded asset but keeps AssetLink.Reference, so RealizeAssets can load it again
        /// later.
        /// </summary>
        public virtual void DerealizeAssets()
        {
            AssetLink.Asset = null;
        }
        #region JSON
        /// <summary>
        /// Writes the base node fields, then the item fields, under the property names that
        /// ReadJson expects. AssetLink must be non-null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, bool isEmbedded)
        {
            base.WriteJson(writer, isEmbedded);

            writer.WritePropertyName("Asset");
            // Only the asset id is stored under "Asset". The asset content itself is not written.
            writer.WriteValue(AssetLink.Reference);
            writer.WritePropertyName("AssetType");
            writer.WriteValue(AssetType);
            writer.WritePropertyName("CreatorId");
            writer.WriteValue(this.CreatorId);
            writer.WritePropertyName("OwnerId");
            writer.WriteValue(this.OwnerId);
            writer.WritePropertyName("LastOwnerId");
            writer.WriteValue(this.LastOwnerId);
            writer.WritePropertyName("GroupId");
            writer.WriteValue(this.GroupId);
            writer.WritePropertyName("GroupOwned");
            writer.WriteValue(this.GroupOwned);
            writer.WritePropertyName("SaleType");
            writer.WriteValue(this.SaleType);
            writer.WritePropertyName("SalePrice");
            writer.WriteValue(this.SalePrice);
            writer.WritePropertyName("Description");
            writer.WriteValue(this.Description);
            writer.WritePropertyName("CreatorData");
            writer.WriteValue(this.CreatorData);
            writer.WritePropertyName("InventoryType");
            writer.WriteValue(this.InventoryType);
            writer.WritePropertyName("CreationDate");
            writer.WriteValue(this.CreationDate);
            // Permissions is split into five separate properties that ReadJson reassembles.
            writer.WritePropertyName("BasePermissions");
            writer.WriteValue(Permissions.BaseMask);
            writer.WritePropertyName("OwnerPermissions");
            writer.WriteValue(Permissions.OwnerMask);
            writer.WritePropertyName("EveryonePermissions");
            writer.WriteValue(Permissions.EveryoneMask);
            writer.WritePropertyName("GroupPermissions");
            writer.WriteValue(Permissions.GroupMask);
            writer.WritePropertyName("NextOwnerPermissions");
            writer.WriteValue(Permissions.NextOwnerMask);
            writer.WritePropertyName("Flags");
            writer.WriteValue(this.Flags);
            writer.WritePropertyName("TransactionId");
            writer.WriteValue(this.TransactionId);

            // Writing counts as persisting the item, so it is no longer dirty.
            IsDirty = false;
        }
        /// <summary>
        /// Reverses WriteJson. Each key must be present, because indexing a missing key yields null
        /// and the Value call on it then throws.
        /// </summary>
        public override void ReadJson(JObject obj, bool isEmbedded)
        {
            base.ReadJson(obj, isEmbedded);

            // Always creates a fresh, unrealized reference, so any asset loaded before is dropped.
            AssetLink = new AssetReference(new Guid(obj["Asset"].Value<string>()));
            // AssetType is read as an integer and narrowed through sbyte before the enum cast.
            // SaleType is narrowed through byte in the same way.
            AssetType = (AssetType)(sbyte)obj["AssetType"].Value<int>();
            CreatorId = obj["CreatorId"].Value<string>();
            OwnerId = new Guid(obj["OwnerId"].Value<string>());
            LastOwnerId = new Guid(obj["LastOwnerId"].Value<string>());
            GroupId = new Guid(obj["GroupId"].Value<string>());
            GroupOwned = obj["GroupOwned"].Value<bool>();
            SaleType = (SaleType)(byte)obj["SaleType"].Value<int>();
            SalePrice = obj["SalePrice"].Value<int>();
            Description = obj["Description"].Value<string>();
            CreatorData = obj["CreatorData"].Value<string>();
            // This comes after AssetType so that the icon chosen here matches IsLink.
            InventoryType = (InventoryType)obj["InventoryType"].Value<int>();
            CreationDate = obj["CreationDate"].Value<DateTime>();
            Permissions = new Permissions()
            {
                BaseMask = (PermissionMask)obj["BasePermissions"].Value<uint>(),
                OwnerMask = (PermissionMask)obj["OwnerPermissions"].Value<uint>(),
                EveryoneMask = (PermissionMask)obj["EveryonePermissions"].Value<uint>(),
                GroupMask = (PermissionMask)obj["GroupPermissions"].Value<uint>(),
                NextOwnerMask = (PermissionMask)obj["NextOwnerPermissions"].Value<uint>()
            };
            Flags = obj["Flags"].Value<uint>();
            TransactionId = new Guid(obj["TransactionId"].Value<string>());

            // The setters above mark the item dirty whenever a value differs. The state just read
            // matches storage, so IsDirty is reset.
            IsDirty = false;
        }


        /// <summary>
        /// These overloads default to the non-embedded form.
        /// </summary>
        public override void WriteJson(JsonWriter writer)
        {
            WriteJson(writer, false);
        }

        public override void ReadJson(JObject obj)
        {
            ReadJson(obj, false);
        }

        #endregion JSON
        #endregion CouchDB serialization

        #region Private Methods

        /// <summary>
        /// Maps mInventoryType to a stock icon and passes IsLink so that links get their link
        /// variant.
        /// </summary>
        private void DetermineIcon()
        {
            switch (mInventoryType)
            {
                case OpenMetaverse.InventoryType.Texture:
                    CurrentIcon = GetIcon(StockIcons.Texture, IsLink);
                    break;
                case OpenMetaverse.InventoryType.Sound:
                    CurrentIcon = GetIcon(StockIcons.Sound, IsLink);
                    break;
                case OpenMetaverse.InventoryType.CallingCard:
                    CurrentIcon = GetIcon(StockIcons.CallingCard, IsLink);
                    break;
                case OpenMetaverse.InventoryType.Landmark:
                    CurrentIcon = GetIcon(StockIcons.Landmark, IsLink);
                    break;
                case OpenMetaverse.InventoryType.Object:
                    CurrentIcon = GetIcon(StockIcons.Object, IsLink);
                    break;
                case OpenMetaverse.InventoryType.Notecard:
                    CurrentIcon = GetIcon(StockIcons.Notecard, IsLink);
                    break;
                // Category and RootCategory share the same icon.
                case OpenMetaverse.InventoryType.Category:
                    CurrentIcon = GetIcon(StockIcons.Category, IsLink);
                    break;
                case OpenMetaverse.InventoryType.RootCategory:
                    CurrentIcon = GetIcon(StockIcons.Category, IsLink);
                    break;
                case OpenMetaverse.InventoryType.LSL:
                    CurrentIcon = GetIcon(StockIcons.LSL, IsLink);
                    break;
                case OpenMetaverse.InventoryType.Attachment:
                    CurrentIcon = GetIcon(StockIcons.Attachment, IsLink);
                    break;
                case OpenMetaverse.InventoryType.Wearable:
                    {
                        StockIcons icon = StockIcons.Wearable;
                        // The generic Wearable icon is used until the asset is loaded. For
                        // example, a wearable item shows Wearable after ReadJson, then Skin after
                        // RealizeAssets loads a skin asset. A WearableType not listed below also
                        // stays Wearable.
                        if (AssetLink != null && AssetLink.Asset != null)
                        {
                            switch (AssetLink.Asset.WearableType)
                            {
                                case WearableType.Shape: icon = StockIcons.Shape; break;
                                case WearableType.Skin: icon = StockIcons.Skin; break;
                                case WearableType.Hair: icon = StockIcons.Hair; break;
                                case WearableType.Eyes: icon = StockIcons.Eyes; break;
                                case WearableType.Shirt: icon = StockIcons.Shirt; break;
                                case WearableType.Pants: icon = StockIcons.Pants; break;
                                case WearableType.Shoes: icon = StockIcons.Shoes; break;
                                case WearableType.Socks: icon = StockIcons.Socks; break;
                                case WearableType.Jacket: icon = StockIcons.Jacket; break;
                                case WearableType.Gloves: icon = StockIcons.Gloves; break;
                                case WearableType.Undershirt: icon = StockIcons.Undershirt; break;
                                case WearableType.Underpants: icon = StockIcons.Underpants; break;
                                case WearableType.Skirt: icon = StockIcons.Skirt; break;
                                case WearableType.Alpha: icon = StockIcons.Alpha; break;
                                case WearableType.Tattoo: icon = StockIcons.Tattoo; break;
                                case WearableType.Physics: icon = StockIcons.Physics; break;
                            }
                        }
                        CurrentIcon = GetIcon(icon, IsLink);
                        break;
                    }
                case OpenMetaverse.InventoryType.Animation:
                    CurrentIcon = GetIcon(StockIcons.Animation, IsLink);
                    break;
                case OpenMetaverse.InventoryType.Gesture:
                    CurrentIcon = GetIcon(StockIcons.Gesture, IsLink);
                    break;
                case OpenMetaverse.InventoryType.Mesh:
                    CurrentIcon = GetIcon(StockIcons.Mesh, IsLink);
                    break;
                default:
                    // Any inventory type not listed above, including ones added to the enum later,
                    // gets the Missing icon.
                    CurrentIcon = GetIcon(StockIcons.Missing, IsLink);
                    break;
            }
        }
        #endregion Private Methods
    }
}
