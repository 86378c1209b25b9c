/*
 * Defines the asset model: a base asset document, a reference that pairs an asset with its stored
 * bytes, and a content-addressed byte-stream document. Factory maps an AssetType to a concrete
 * asset subclass, and Download or Upload move the bytes to or from the grid through Utilities.
 * Each class writes and reads its own JSON properties on top of its base class. An AssetReference
 * stores only a Guid until Realize runs. Realize then loads the asset by that Guid and copies Data
 * and Size from the ByteStream named by the asset's ByteStreamId.
 */
using System;
using OpenMetaverse;
using OpenMetaverse.Assets;
using Divan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using MyInventory.Model.Serializing;
using MyInventory.Model.Assets;
using MyInventory.Sources;
using MyInventory.Sources.Grid;

namespace MyInventory.Model
{
    /// <summary>
    /// Base asset document whose JSON layout comes from WriteJson and ReadJson below, applied
    /// through AssetConverter. The Guid that identifies it lives in the inherited Element Id.
    /// </summary>
    [JsonConverter(typeof(AssetConverter))]
    public class Asset: Element, ICloneable
    {
        public Asset()
        {
        }

        /// <summary>
        /// Id of the asset's ByteStream document (only non-null if we've downloaded the metadata+content)
        /// </summary>
        public virtual string ByteStreamId
        {
            get;
            set;
        }

        /// <summary>
        /// Decrypted Asset Data
        /// </summary>
        public virtual byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// Length of Data
        /// </summary>
        public virtual int Size
        {
            // Set together with Data: Download makes it Data.Length, or 0 when nothing came back,
            // and AssetReference.Realize sets it from the loaded byte stream.
            get;
            set;
        }

        /// <summary>
        /// Asset Unique ID
        /// </summary>
        public virtual System.Guid AssetId
        {
            get
            {
                // Reads the inherited string _id, so AssetId and Element.Id are always the same
                // Guid, and the protected setter changes both.
                return new System.Guid(_id);
            }
            protected set
            {
                _id = value.ToString();
            }
        }

        /// <summary>
        /// Inventory Item the asset was assigned to
        /// </summary>
        public virtual System.Guid TaskId
        {
            get;
            set;
        }

        public virtual System.Guid OwnerId
        {
            get;
            set;
        }

        public virtual string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Wearable type for wearables
        /// </summary>
        public virtual WearableType WearableType
        {
            get;
            set;
        }

        /// <summary>
        /// Asset Type, can be Bitmap, Notecard, Bodypart etc.
        /// </summary>
        public virtual AssetType AssetType
        {
            get;
            protected set;
        }

        public virtual bool IsAssetIdLocal
        {
            get;
            set;
        }

        /// <summary>
        /// Written as docType by Element.WriteJson and checked by Element.ReadJson, so stored
        /// assets must carry "Asset" unless a subclass overrides this.
        /// </summary>
        public override string DocType
        {
            get
            {
                return "Asset";
            }
        }

        /// <summary>
        /// Empty hook, called by AssetReference.Realize after Data is filled, so subclasses can
        /// load further documents.
        /// </summary>
        public virtual void Realize(ICouchDatabase couchDb)
        {
        }

        /// <summary>
        /// Returns a new subclass instance built with the given Guid. For example,
        /// AssetType.Texture gives a TextureAsset.
        /// </summary>
        public static Asset Factory(AssetType type, System.Guid id)
        {
            switch (type)
            {
                case (AssetType.Sound):
                    return new SoundAsset(id);
                case (AssetType.Landmark):
                    return new LandmarkAsset(id);
                case (AssetType.LSLText):
                    return new ScriptAsset(id);
                case (AssetType.Notecard):
                    return new NotecardAsset(id);
                case (AssetType.Gesture):
                    return new GestureAsset(id);
                case (AssetType.Texture):
                    return new TextureAsset(id);
                case (AssetType.Clothing):
                    return new ClothingAsset(id);
                case (AssetType.Bodypart):
                    return new BodypartAsset(id);
                case (AssetType.CallingCard):
                    return new CallingCardAsset(id);
                case (AssetType.Animation):
                    return new AnimationAsset(id);
                case (AssetType.Object):
                    return new ObjectAsset(id);
                case (AssetType.Mesh):
                    return new MeshAsset(id);
                default:
                    // Callers must handle null here. Folder, Link and every other type not listed
                    // get only a logged warning.
                    Logger.WarnFormat("Unhandled asset subclass:{0}", type);
                    return null;
            }
        }

        /// <summary>
        /// Download the asset from the grid.  Relies on AssetId, and AssetType
        /// </summary>
        /// <returns></returns>
        public virtual Item Download(GridClient client, ItemAssetDownloadTask task, PermissionMask inheritedPermissions)
        {
            // The owning task is taken from the item's parent, so task.Item and its Parent must
            // not be null. AssetId and AssetType must already be set.
            Data = Utilities.DownloadAsset(client, task.Item.Parent.TaskId, task.Item.Id, AssetId, AssetType);

            if (Data != null)
            {
                Size = Data.Length;
            }
            else
            {
                Size = 0;
            }
            // Null means the download produced no replacement items. Overrides can return one
            // instead.
            return null; //No replacement assets
        }

        /// <summary>
        /// Picks the first non-empty of the given name, this asset's Name, then the item's Name.
        /// For example, (null, item "Hat") with Name "Cap" gives "Cap", and with Name empty gives
        /// "Hat".
        /// </summary>
        protected string AssignNameToAsset(string name, Item item)
        {
            if (string.IsNullOrEmpty(name))
            {
                if (string.IsNullOrEmpty(Name))
                {
                    return item.Name;
                }
                else
                {
                    return Name;
                }
            }
            else
            {
                return name;
            }
        }

        public virtual System.Collections.Generic.IEnumerable<Item> Upload(GridClient client, ItemAssetUploadTask task, string name)
        {
            //Jump through a couple of hoops to figure out the parameters for creation
            string assetName = AssignNameToAsset(name, task.Item);
            // The item's description is reused only when the item holds this same asset type.
            // Otherwise the new asset gets an empty description.
            string description = (task.Item.AssetType != AssetType) ? string.Empty : task.Item.Description;
            // The inventory type for the new item comes from this asset's AssetType through
            // DetermineInventoryType.
            Item item = Utilities.UploadAssetViaHttp(client, this, DetermineInventoryType(AssetType), task.Destination, assetName, description);
            if (item != null)
            {
                // Attaches the created item to the destination folder in memory before returning
                // it.
                task.Destination.AddChild(item);
                var items = new System.Collections.Generic.List<Item>();
                items.Add(item);
                return items;
            }
            // Null, not an empty list, when the HTTP upload returns no item, so callers must check
            // for it.
            return null;
        }

        /// <summary>
        /// Adds the asset properties after _id, _rev, docType and Name from Element.
        /// </summary>
        public override void WriteJson(JsonWriter writer)
        {
            base.WriteJson(writer);

            // Always written, even when null, so the property exists on every asset document.
            writer.WritePropertyName("ByteStreamId");
            writer.WriteValue(ByteStreamId);

            // An empty Guid is left out, and ReadJson then leaves TaskId and OwnerId at
            // Guid.Empty.
            if (TaskId != System.Guid.Empty)
            {
                writer.WritePropertyName("TaskId");
                writer.WriteValue(TaskId);
            }

            if (OwnerId != System.Guid.Empty)
            {
                writer.WritePropertyName("OwnerId");
                writer.WriteValue(OwnerId);
            }

            if (!String.IsNullOrEmpty(Description))
            {
                writer.WritePropertyName("Description");
                writer.WriteValue(Description);
            }

            writer.WritePropertyName("WearableType");
            writer.WriteValue(WearableType);

            writer.WritePropertyName("AssetType");
            writer.WriteValue(AssetType);
        }

        /// <summary>
        /// Reverses WriteJson. The optional properties are set only when present.
        /// </summary>
        public override void ReadJson(JObject obj)
        {
            base.ReadJson(obj);

            if (obj["ByteStreamId"] != null)
            {
                ByteStreamId = obj["ByteStreamId"].Value<string>();
            }

            if (obj["TaskId"] != null)
            {
                TaskId = new System.Guid(obj["TaskId"].Value<string>());
            }

            if (obj["OwnerId"] != null)
            {
                OwnerId = new System.Guid(obj["OwnerId"].Value<string>());
            }

            if (obj["Description"] != null)
            {
                Description = obj["Description"].Value<string>();
            }

            // WearableType and AssetType are read without a presence check, as integers cast to
            // their enums, so every stored asset must contain both.
            WearableType = (WearableType)obj["WearableType"].Value<int>();
            AssetType = (AssetType)obj["AssetType"].Value<int>();
        }

        /// <summary>
        /// Translates asset type to inventory type.
        /// </summary>
        protected static InventoryType DetermineInventoryType(AssetType type)
        {
            // Gives the inventory type that Upload sends with a new asset.
            switch (type)
            {
                case AssetType.Object:
                    return InventoryType.Object;
                case AssetType.Texture:
                    return InventoryType.Texture;
                // Clothing and body parts share the single Wearable inventory type.
                case AssetType.Clothing:
                case AssetType.Bodypart:
                    return InventoryType.Wearable;
                case AssetType.Notecard:
                    return InventoryType.Notecard;
                case AssetType.Animation:
                    return InventoryType.Animation;
                case AssetType.LSLText:
                    return InventoryType.LSL;
                case AssetType.Sound:
                    return InventoryType.Sound;
                case AssetType.CallingCard:
                    return InventoryType.CallingCard;
                case AssetType.Landmark:
                    return InventoryType.Landmark;
                // Folder asset types map to inventory categories rather than item types.
                case AssetType.Folder:
                    return InventoryType.Category;
                case AssetType.RootFolder:
                    return InventoryType.RootCategory;
                case AssetType.Gesture:
                    return InventoryType.Gesture;
                case AssetType.Mesh:
                    return InventoryType.Mesh;
                // Links, outfit folders, Simstate and any value not listed all map to Unknown.
                case AssetType.Simstate:
                case AssetType.Link:
                case AssetType.LinkFolder:
                case AssetType.CurrentOutfitFolder:
                case AssetType.OutfitFolder:
                case AssetType.MyOutfitsFolder:
                case AssetType.Unknown:
                default:
                    return InventoryType.Unknown;
            }
        }

        #region ICloneable Members

        /// <summary>
        /// Shallow copy: the clone shares the same Data array, so changing bytes in place affects
        /// both.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        #endregion
    }

    /// <summary>
    /// Intermediate object for encapsulation the Asset, i.e. the metadata, and the asset bytes, ensuring both are always Downloaded together.
    /// </summary>
    [JsonConverter(typeof(AssetReferenceConverter))]
    public class AssetReference: ICloneable
    {
        /// <summary>
        /// Keeps the asset and copies its Id into Reference, so the pair can be stored and later
        /// realized again.
        /// </summary>
        public AssetReference(Asset asset)
        {
            Asset = asset;
            Reference = asset.Id;
        }

        /// <summary>
        /// Holds only the Guid. Asset stays null until Realize loads it.
        /// </summary>
        public AssetReference(System.Guid reference)
        {
            Reference = reference;
        }

        /// <summary>
        /// Pointer to the Asset instance
        /// </summary>
        public System.Guid Reference
        {
            get;
            set;
        }

        private Asset mAsset;
        public Asset Asset
        {
            get
            {
                return mAsset;
            }
            // A non-null asset also overwrites Reference. Setting null keeps the old Reference, so
            // Realize can still reload by it.
            set
            {
                mAsset = value;
                if (value != null)
                {
                    Reference = value.Id;
                }
            }
        }

        /// <summary>
        /// Loads the asset document by Reference, then its bytes, then calls the asset's own
        /// Realize. If no asset is found, Asset becomes null and nothing else happens.
        /// </summary>
        public void Realize(ICouchDatabase couchDb)
        {
            Asset = Context.Assets.GetByAssetId(couchDb, Reference);
            if (Asset != null)
            {
                // Assets without a ByteStreamId are left with whatever Data they already had.
                if (!string.IsNullOrEmpty(Asset.ByteStreamId))
                {
                    var byteStream = Context.ByteStreams.GetById(couchDb, Asset.ByteStreamId);
                    if (byteStream != null)
                    {
                        Asset.Data = byteStream.Data;
                        Asset.Size = byteStream.Data.Length;
                    }
                }

                // Runs after Data and Size are set, so subclass hooks can use the bytes.
                Asset.Realize(couchDb);
            }
        }

        #region ICloneable Members

        /// <summary>
        /// The asset is cloned as well, so the copy does not share it. Its Data array is still
        /// shared, because Asset.Clone is shallow.
        /// </summary>
        public object Clone()
        {
            var clone = (AssetReference)MemberwiseClone();
            if (Asset != null)
            {
                // Going through the setter also sets the clone's Reference to the cloned asset's
                // Id.
                clone.Asset = (Asset)Asset.Clone();
            }
            return clone;
        }

        #endregion
    }

    /// <summary>
    /// Couch document that holds raw asset bytes apart from the asset's metadata document.
    /// </summary>
    public class ByteStream: ICouchDocument, ICanJson
    {
        public ByteStream()
        {
        }

        public ByteStream(byte[] data, string id)
            : this()
        {
            Data = data;
            Id = id;
        }

        /// <summary>
        /// Uses the SHA-1 of the content as the id, so identical bytes always give the same
        /// document id.
        /// </summary>
        public ByteStream(byte[] data)
            : this(data, GetSHA1(data))
        {
        }

        public byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the 20-byte SHA-1 of data as 40 lowercase hex characters. For example, byte 0x0A
        /// becomes "0a".
        /// </summary>
        public static string GetSHA1(byte[] data)
        {
            byte[] hash;
            System.Security.Cryptography.SHA1 sha1 = new System.Security.Cryptography.SHA1Managed();
            var hx = string.Empty;
            hash = sha1.ComputeHash(data);
            foreach (byte b in hash)
            {
                hx += string.Format("{0:x2}", b);
            }
            return hx;
        }

        #region ICouchDocument Members

        public string Rev
        {
            get;
            set;
        }

        public string Id
        {
            get;
            set;
        }

        #endregion

        #region ICanJson Members

        /// <summary>
        /// Id and Data must be non-null here. _rev is written only when set, which a new document
        /// does not have.
        /// </summary>
        public void WriteJson(JsonWriter writer)
        {
            writer.WritePropertyName("_id");
            writer.WriteValue(Id.ToString());

            if (!String.IsNullOrEmpty(Rev))
            {
                writer.WritePropertyName("_rev");
                writer.WriteValue(Rev);
            }

            writer.WritePropertyName("docType");
            writer.WriteValue("ByteStream");

            // Size is written for readers of the document only. ReadJson does not read it back and
            // takes the length from Data.
            writer.WritePropertyName("Size");
            writer.WriteValue(Data.Length);

            // Json.NET writes a byte array as a base64 string.
            writer.WritePropertyName("Data");
            writer.WriteValue(Data);
        }


        /// <summary>
        /// _id, _rev and Data must all be present, because each is read without a null check.
        /// </summary>
        public void ReadJson(JObject obj)
        {
            Id = obj["_id"].Value<string>();
            Rev = obj["_rev"].Value<string>();
            // Json.NET decodes the base64 string back into bytes.
            Data = (byte[])(new JsonSerializer().Deserialize(obj["Data"].CreateReader(), typeof(byte[])));
        }

        #endregion
    }
}
