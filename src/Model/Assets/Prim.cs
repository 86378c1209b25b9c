/*
 * Models one in-world prim as an inventory asset that can be stored, reloaded, downloaded from the
 * grid and rebuilt on it. The prim's real state lives in an OpenMetaverse Primitive held in a
 * private field, and Data holds this class's own XML serialization of it; UpdateFromPrimitive
 * keeps the two in step and also copies texture, sculpt and mesh references and the name,
 * description and permissions. XML is read by ReadFromXml and written by WriteXml as a
 * SceneObjectPart element whose child elements must appear in one fixed order. Upload creates the
 * prim through a GridClient, waits for the sim's object update, then sends the task folder items.
 * Downloads queue the texture, sculpt and mesh sub-assets and the task folder on an
 * ItemAssetDownloadTask, whose callbacks fill in the references later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using MyInventory.Sources.Grid;
using Newtonsoft.Json;
using OpenMetaverse;
using Divan;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Text;

namespace MyInventory.Model.Assets
{
    /// <summary>
    /// A prim asset that is also cloneable; the JSON attributes mark the properties that take part
    /// in serialization, and WriteJson and ReadJson also handle them by name.
    /// </summary>
    public class Prim : Element, ICloneable
    {
        /// <summary>
        /// Prim data that can be set by the consumer of the class
        /// </summary>
        [JsonProperty]
        public virtual byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// Byte length of Data; UpdateFromPrimitive sets it each time it regenerates Data, and
        /// ReadJson restores it, so it only matches Data after one of those runs.
        /// </summary>
        [JsonProperty]
        public virtual int Size
        {
            get;
            protected set;
        }

        /// <summary>
        /// If this prim is of a static variety, this is the texture it is wrapped in
        /// </summary>
        [JsonProperty]
        public virtual TextureReference DefaultTexture
        {
            get;
            set;
        }

        /// <summary>
        /// If this is a Sculpty, this is its sculpt texture asset
        /// </summary>
        [JsonProperty]
        public virtual TextureReference Sculpty
        {
            get;
            set;
        }

        /// <summary>
        /// Any textures that are on the faces of this prim 
        /// </summary>
        [JsonProperty]
        public virtual List<TextureReference> Textures
        {
            get;
            set;
        }

        /// <summary>
        /// True if this object is a mesh, false if is a sculpty
        /// </summary>
        [JsonProperty]
        public virtual bool IsMesh
        {
            get;
            set;
        }

        /// <summary>
        /// An optional 1 based index that shows this prim's position in a link set
        /// </summary>
        [JsonProperty]
        public virtual int LinkIndex
        {
            get;
            set;
        }

        /// <summary>
        /// An optional mesh that this prim may have as its shape
        /// </summary>
        [JsonProperty]
        public virtual MeshReference Mesh
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the items inside the prim; Realize, Upload, WriteXml and the download constructor
        /// read or replace it, and the parameterless constructor starts it as an empty task-type
        /// folder.
        /// </summary>
        [JsonProperty]
        public virtual Folder TaskFolder
        {
            get;
            set;
        }

        #region Properties from OpenMetaverse.Primitive.ObjectProperties

        /// <summary>
        /// Extra creator text kept beside the creator UUID; ReadFromXml accepts it at any of three
        /// positions in the XML, passing the value found so far each time.
        /// </summary>
        [JsonProperty]
        public virtual string CreatorData
        {
            get;
            set;
        }

        [JsonProperty]
        public virtual string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Copied from the primitive's object properties by UpdateFromPrimitive, and written to
        /// JSON; WriteXml takes its masks from the primitive instead.
        /// </summary>
        [JsonProperty]
        public virtual Permissions Permissions
        {
            get;
            set;
        }

        [JsonProperty]
        public virtual bool PassTouches
        {
            get;
            set;
        }

        [JsonProperty]
        public virtual bool PassCollisions
        {
            get;
            set;
        }

        /// <summary>
        /// Read from and written to the SceneObjectPart XML and JSON; Upload does not send it to
        /// the sim.
        /// </summary>
        [JsonProperty]
        public virtual int ScriptAccessPin
        {
            get;
            set;
        }

        /// <summary>
        /// Stored on this class rather than on the primitive; WriteXml writes it, and ReadFromXml
        /// reads it next to SitTargetOrientation.
        /// </summary>
        [JsonProperty]
        public virtual Vector3 SitTargetPosition
        {
            get;
            set;
        }

        [JsonProperty]
        public virtual Quaternion SitTargetOrientation
        {
            get;
            set;
        }

        #endregion

        #region Sound stuff
        /// <summary>
        /// Sound asset played on collision, written to XML and JSON; ReadJson parses it from a
        /// string, so the JSON must hold a Guid in text form.
        /// </summary>
        [JsonProperty]
        public virtual Guid CollisionSound
        {
            get;
            set;
        }

        [JsonProperty]
        public virtual float CollisionSoundVolume
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// The profile shape of a prim
        /// </summary>
        private enum ProfileShape : byte
        {
            /// <summary>
            /// Low values of the profile curve byte; WriteShape casts the primitive's profile curve
            /// to this enum to write its name, and ReadShape parses the name back and ORs it with
            /// the hollow shape.
            /// </summary>
            Circle = 0,
            Square = 1,
            IsometricTriangle = 2,
            EquilateralTriangle = 3,
            RightTriangle = 4,
            HalfCircle = 5
        }

        /// <summary>
        /// Loads every referenced asset from the database, relying on Textures and TaskFolder being
        /// non-null as the parameterless constructor leaves them; null references to default
        /// texture, sculpt and mesh are skipped.
        /// </summary>
        public void Realize(ICouchDatabase couchDb)
        {
            if (DefaultTexture != null)
                DefaultTexture.Realize(couchDb);

            foreach (TextureReference texture in Textures)
                texture.Realize(couchDb);

            if (Sculpty != null)
                Sculpty.Realize(couchDb);

            if (Mesh != null)
                Mesh.Realize(couchDb);

            // Each task item is pointed back at this prim's folder before its own assets are
            // loaded, so items read from JSON get the parent link they need.
            foreach (Item item in TaskFolder.Items)
            {
                item.Parent = TaskFolder;
                item.RealizeAssets(couchDb);
            }
        }

        /// <summary>
        /// Lazily yields the assets this prim needs; nothing runs until the caller enumerates. The
        /// default texture and face textures are skipped when their Reference is empty, but Sculpty
        /// and Mesh are yielded whenever present. Example: a default texture plus two faces, one
        /// with an empty reference, yields two assets; two faces sharing one texture yield that
        /// asset twice, as nothing removes duplicates.
        /// </summary>
        public IEnumerable<Asset> GetDependencies()
        {
            if (DefaultTexture != null && DefaultTexture.Reference != Guid.Empty)
                yield return DefaultTexture.Asset;

            if (Sculpty != null)
                yield return Sculpty.Asset;

            if (Mesh != null)
                yield return Mesh.Asset;

            foreach (TextureReference tr in Textures)
            {
                if (tr.Reference != Guid.Empty)
                    yield return tr.Asset;
            }

            yield break;
        }

        /// <summary>
        /// Cached Open Metaverse primitive built from the prim data
        /// </summary>
        private Primitive mPrimitive;

        /// <summary>
        /// The prim's concrete data in the form of an Open Metaverse Primitive
        /// </summary>
        public Primitive OmvPrimitive
        {
            // Built on first use and cached in mPrimitive; later reads return the same object
            // until a setter or UpdateFromPrimitive replaces it.
            get
            {
                if (mPrimitive == null)
                {
                    // With stored Data the primitive is rebuilt by parsing that XML; with no Data
                    // a blank primitive is created, and its Properties object is made at once so
                    // callers can assign into it.
                    if (Data != null)
                        mPrimitive = DeserializePrimitive();
                    else
                    {
                        mPrimitive = new Primitive();
                        mPrimitive.Properties = new Primitive.ObjectProperties();
                    }
                }
                return mPrimitive;
            }

            private set { mPrimitive = value; }
        }

        /// <summary>
        /// Parses Data as a SceneObjectPart fragment by running ReadFromXml on a throwaway Prim and
        /// taking that Prim's primitive, so this Prim's own fields are left untouched.
        /// </summary>
        private Primitive DeserializePrimitive()
        {
            Primitive result = null;
            // Whitespace, comments and processing instructions are dropped so the
            // element-by-element reads in ReadFromXml only meet the elements they expect.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreComments = true;
            settings.CloseInput = false;

            // The stream wraps Data directly; CloseInput is off, so the reader does not close it,
            // and the outer using disposes it.
            using (Stream s = new MemoryStream(Data))
            {
                using (XmlReader xr = XmlReader.Create(s, settings))
                {
                    // The throwaway Prim ends ReadFromXml with UpdateFromPrimitive, so the
                    // primitive returned is the copy made there.
                    Prim p = ReadFromXml(xr);
                    result = p.OmvPrimitive;
                }
            }
            return result;
        }

        /// <summary>
        /// Creates this prim in the client's current sim and returns the primitive the sim
        /// reported. The handler must be subscribed before AddPrim so the creation update is not
        /// missed; it is removed after the wait whether or not the update came, and a timeout
        /// raises GridConnectionException. Only then is the task folder, when set, uploaded into
        /// the new prim, using the sim's local ID.
        /// </summary>
        public Primitive Upload(GridClient client, ItemAssetUploadTask task)
        {
            // The event is set by the handler on the client's network thread and waited on here,
            // which joins the two threads.
            using (AutoResetEvent primCreated = new AutoResetEvent(false))
            {
                // this needs to be in a function so that we can re-run it on sim crossings
                EventHandler<PrimEventArgs> handler = delegate(object sender, PrimEventArgs e)
                {
                    // we only care about the prim we were working with
                    if ((e.Prim.Flags & PrimFlags.CreateSelected) == 0)
                        return;

                    // Face textures, light, flexible, sculpt, name and description are sent as
                    // separate calls after creation, since AddPrim only carries the shape,
                    // position, scale and rotation.
                    client.Objects.SetTextures(e.Simulator, e.Prim.LocalID, OmvPrimitive.Textures);

                    // A light is sent only with intensity above zero, so a prim whose light has
                    // zero intensity is created without one.
                    if (OmvPrimitive.Light != null && OmvPrimitive.Light.Intensity > 0)
                        client.Objects.SetLight(e.Simulator, e.Prim.LocalID, OmvPrimitive.Light);

                    if (OmvPrimitive.Flexible != null)
                        client.Objects.SetFlexible(e.Simulator, e.Prim.LocalID, OmvPrimitive.Flexible);

                    // A sculpt is only sent when it names a texture; a sculpt block with a zero
                    // UUID is left off.
                    if (OmvPrimitive.Sculpt != null && OmvPrimitive.Sculpt.SculptTexture != UUID.Zero)
                        client.Objects.SetSculpt(e.Simulator, e.Prim.LocalID, OmvPrimitive.Sculpt);

                    // Name and Description come from this object, not from the primitive's
                    // properties; the properties object is only checked for null, and empty
                    // strings are not sent.
                    if (OmvPrimitive.Properties != null)
                    {
                        if (!string.IsNullOrEmpty(Name))
                            client.Objects.SetName(e.Simulator, e.Prim.LocalID, Name);
                        if (!string.IsNullOrEmpty(Description))
                            client.Objects.SetDescription(e.Simulator, e.Prim.LocalID, Description);
                    }
                    // Taking the sim's primitive gives OmvPrimitive the new local ID that the task
                    // inventory calls below target; UpdateFromPrimitive then stores a copy of it
                    // and regenerates Data, Id and the references from it.
                    OmvPrimitive = e.Prim;
                    UpdateFromPrimitive(e.Prim);
                    // Setting the event last means the waiting thread resumes only after the
                    // primitive and Data have been replaced.
                    primCreated.Set();
                };
                client.Objects.ObjectUpdate += handler;
                // Created under the agent's active group, with PrimData, position, scale and
                // rotation taken from the stored primitive.
                client.Objects.AddPrim(
                    client.Network.CurrentSim,
                    this.OmvPrimitive.PrimData,
                    client.Self.ActiveGroup,
                    OmvPrimitive.Position,
                    OmvPrimitive.Scale,
                    OmvPrimitive.Rotation);

                // Waits up to MainClass.LongTimeout; the result says whether the handler ran in
                // time.
                bool created = primCreated.WaitOne(MainClass.LongTimeout, false);
                // Removed before the timeout check so the handler is detached on both paths.
                client.Objects.ObjectUpdate -= handler;
                if (!created)
                    throw new GridConnectionException("Timeout waiting for prim creation");
            }

            // Task items are uploaded in their own context of the task; each callback receives the
            // items that were uploaded to the user's inventory and moves them into the prim.
            if (TaskFolder != null)
            {
                task.CreateContext();

                foreach (Item item in TaskFolder.Items)
                {
                    // Scripts go through CopyScriptToTask with the running flag set to true, and
                    // other types through UpdateTaskInventory; null entries in the list are
                    // skipped.
                    task.AddItemToCurrentContext(item, delegate(IEnumerable<Item> list)
                    {
                        foreach (Item uploadedItem in list)
                        {
                            if (uploadedItem != null)
                            {
                                if (uploadedItem.InventoryType == InventoryType.LSL)
                                    client.Inventory.CopyScriptToTask(
                                        OmvPrimitive.LocalID, uploadedItem.ToOmvItem(), true);
                                else
                                    client.Inventory.UpdateTaskInventory(
                                            OmvPrimitive.LocalID, uploadedItem.ToOmvItem());
                                // in these cases we need to delete the uploaded item, otherwise it looks like
                                // we have two scripts in inventory.  For now we are doing an LL style delete
                                // which puts it into the user's trash folder.  It would be ideal if it was 
                                // just completely removed from the user's inventory.  However, as this item 
                                // will eventually get cleaned its probably ok for now.

                                System.Threading.Thread.Sleep(100);
                                // Removes the inventory copy after it has been placed in the prim,
                                // following a 100 ms pause after the task call.
                                Utilities.HardDeleteItem(client, uploadedItem.Id);                            
                            }
                        }
                    });
                }

                // Runs the queued item uploads; the callbacks above fire from inside it.
                task.Upload(client);
            }

            // Returns the primitive reported by the sim, or the stored primitive if nothing was
            // created, though then the timeout has already thrown.
            return OmvPrimitive;
        }

        /// <summary>
        /// Applies a map of guids to update the the guids on all of the components of this prim
        /// </summary>
        public void RemapAssetIds(Dictionary<Guid, Guid> assetIdMap)
        {
            // The primitive's texture IDs are swapped only when their old ID is a key in the map;
            // unmapped IDs stay as they are. Example: with map {A to B}, a default texture A
            // becomes B and a face using C is left unchanged.
            if (OmvPrimitive.Textures.DefaultTexture.TextureID.Guid != Guid.Empty &&
                assetIdMap.ContainsKey(OmvPrimitive.Textures.DefaultTexture.TextureID.Guid))
                OmvPrimitive.Textures.DefaultTexture.TextureID =
                    assetIdMap[OmvPrimitive.Textures.DefaultTexture.TextureID.Guid].ToUUID();

            // Null face slots are skipped; the face array holds entries only for faces that
            // override the default.
            foreach (Primitive.TextureEntryFace face in OmvPrimitive.Textures.FaceTextures)
            {
                if (face != null)
                {

                    if (assetIdMap.ContainsKey(face.TextureID.Guid))
                        face.TextureID = assetIdMap[face.TextureID.Guid].ToUUID();
                }
            }

            // The sculpt or mesh asset ID in the sculpt block is remapped only when it is non-zero
            // and mapped.
            if (OmvPrimitive.Sculpt != null && OmvPrimitive.Sculpt.SculptTexture != UUID.Zero
                && assetIdMap.ContainsKey(OmvPrimitive.Sculpt.SculptTexture.Guid))
                OmvPrimitive.Sculpt.SculptTexture =
                    assetIdMap[OmvPrimitive.Sculpt.SculptTexture.Guid].ToUUID();

            // Unlike the primitive's IDs above, every non-empty reference must be a key in the
            // map, because the dictionary indexer throws KeyNotFoundException for a missing key.
            if (DefaultTexture != null && DefaultTexture.Reference != Guid.Empty)
                DefaultTexture.Reference = assetIdMap[DefaultTexture.Reference];

            if (Sculpty != null && Sculpty.Reference != Guid.Empty)
                Sculpty.Reference = assetIdMap[Sculpty.Reference];

            if (Mesh != null && Mesh.Reference != Guid.Empty)
                Mesh.Reference = assetIdMap[Mesh.Reference];

            foreach (TextureReference tr in Textures)
            {
                if (tr.Reference != Guid.Empty)
                    tr.Reference = assetIdMap[tr.Reference];
            }
        }

        /// <summary>
        /// Queues a download for each texture, sculpt or mesh the primitive uses; each callback
        /// runs later and fills in the matching reference on this Prim. Empty texture IDs are not
        /// queued.
        /// </summary>
        protected virtual void AddTextureSubAssets(ItemAssetDownloadTask task, Primitive prim)
        {

            TextureAsset asset = null;
            // The default texture is queued only when it has an ID, and its callback replaces
            // DefaultTexture with a reference built from the downloaded asset.
            if (prim.Textures.DefaultTexture.TextureID.Guid != Guid.Empty)
            {
                asset = new TextureAsset(prim.Textures.DefaultTexture.TextureID.Guid);
                if (asset != null)
                {
                    task.AddAssetToQueue(asset, delegate(Asset t)
                    {
                        this.DefaultTexture = new TextureReference((TextureAsset)t);
                    });
                }
            }

            // One queue entry is made per non-null face with a texture, so a texture shared by
            // several faces is queued once per face.
            foreach (Primitive.TextureEntryFace face in prim.Textures.FaceTextures)
            {
                if (face != null)
                {
                    if (face.TextureID.Guid != Guid.Empty)
                    {
                        asset = new TextureAsset(face.TextureID.Guid);
                        if (asset != null)
                        {
                            // The callback attaches the asset to the first reference with the same
                            // asset ID; because UpdateFromPrimitive already filled Textures from
                            // the faces, the matching entry usually exists, and a new reference is
                            // appended only when none matches.
                            task.AddAssetToQueue(asset, delegate(Asset t)
                            {
                                bool found = false;
                                for (int cnt = 0; cnt < Textures.Count; cnt++)
                                {
                                    if (Textures[cnt].Reference == t.AssetId)
                                    {
                                        found = true;
                                        Textures[cnt].Asset = (TextureAsset)t;
                                        break;
                                    }
                                }

                                if (!found)
                                    Textures.Add(new TextureReference((TextureAsset)t));
                            });
                        }
                    }
                }
            }

            // For a sculpt the sculpt block's texture ID is a texture asset; for a mesh the same
            // field holds the mesh asset ID, which is queued as a MeshAsset.
            if (prim.Type == PrimType.Sculpt)
            {
                if (prim.Sculpt != null && prim.Sculpt.SculptTexture != UUID.Zero)
                {
                    asset = new TextureAsset(prim.Sculpt.SculptTexture.Guid);
                    if (asset != null)
                    {
                        task.AddAssetToQueue(asset, delegate(Asset t)
                        {
                            this.Sculpty = new TextureReference((TextureAsset)t);
                        });
                    }
                }
            }
            else if (prim.Type == PrimType.Mesh)
            {
                // The mesh branch reads prim.Sculpt without a null check, so mesh prims are
                // expected to carry a sculpt block.
                MeshAsset meshAsset = new MeshAsset(prim.Sculpt.SculptTexture.Guid);
                if (meshAsset != null)
                {
                    task.AddAssetToQueue(meshAsset, delegate(Asset t)
                    {
                        this.Mesh = new MeshReference((MeshAsset)t);
                    });
                }
            }
        }

        /// <summary>
        /// Writes the base element's properties first and then this class's properties in a fixed
        /// order; ReadJson reads them back by name, so the order only affects the layout of the
        /// output.
        /// </summary>
        public override void WriteJson(JsonWriter writer)
        {
            base.WriteJson(writer);
            writer.WritePropertyName("Data");
            writer.WriteValue(this.Data);

            writer.WritePropertyName("Size");
            writer.WriteValue(this.Size);

            writer.WritePropertyName("Description");
            writer.WriteValue(this.Description);

            writer.WritePropertyName("DefaultTexture");
            writer.WriteValue(this.DefaultTexture);

            writer.WritePropertyName("Sculpty");
            writer.WriteValue(this.Sculpty);

            writer.WritePropertyName("Textures");
            writer.WriteValue(this.Textures);

            writer.WritePropertyName("IsMesh");
            writer.WriteValue(this.IsMesh);

            writer.WritePropertyName("LinkIndex");
            writer.WriteValue(this.LinkIndex);

            writer.WritePropertyName("Mesh");
            writer.WriteValue(this.Mesh);

            writer.WritePropertyName("CreatorData");
            writer.WriteValue(this.CreatorData);

            writer.WritePropertyName("TaskFolder");
            writer.WriteValue(this.TaskFolder);

            writer.WritePropertyName("Permissions");
            writer.WriteValue(this.Permissions);

            writer.WritePropertyName("PassTouches");
            writer.WriteValue(this.PassTouches);

            writer.WritePropertyName("PassCollisions");
            writer.WriteValue(this.PassCollisions);

            writer.WritePropertyName("ScriptAccessPin");
            writer.WriteValue(this.ScriptAccessPin);

            writer.WritePropertyName("SitTargetPosition");
            writer.WriteValue(this.SitTargetPosition);

            writer.WritePropertyName("SitTargetOrientation");
            writer.WriteValue(this.SitTargetOrientation);

            writer.WritePropertyName("CollisionSound");
            writer.WriteValue(this.CollisionSound);

            writer.WritePropertyName("CollisionSoundVolume");
            writer.WriteValue(this.CollisionSoundVolume);
        }

        /// <summary>
        /// Reads the keys WriteJson writes, after the base class has read its own. Description is
        /// the only key checked for presence; all other keys are read unconditionally, so the JSON
        /// must carry every one of them.
        /// </summary>
        public override void ReadJson(JObject obj)
        {
            base.ReadJson(obj);

            // Data is restored directly, while the cached primitive field is left as it was; after
            // a fresh construction it is null, so the next OmvPrimitive read parses this Data.
            Data = obj["Data"].Value<byte[]>();
            Size = obj["Size"].Value<int>();

            if (obj["Description"] != null)
                Description = obj["Description"].Value<string>();

            DefaultTexture = obj["DefaultTexture"].Value<TextureReference>();
            Sculpty = obj["Sculpty"].Value<TextureReference>();
            Textures = obj["Textures"].Value<List<TextureReference>>();

            IsMesh = obj["IsMesh"].Value<bool>();
            LinkIndex = obj["LinkIndex"].Value<int>();
            Mesh = obj["Mesh"].Value<MeshReference>();
            CreatorData = obj["CreatorData"].Value<string>();
            TaskFolder = obj["TaskFolder"].Value<Folder>();
            Permissions = obj["Permissions"].Value<Permissions>();

            PassTouches = obj["PassTouches"].Value<bool>();
            PassCollisions = obj["PassCollisions"].Value<bool>();
            ScriptAccessPin = obj["ScriptAccessPin"].Value<int>();
            SitTargetPosition = obj["SitTargetPosition"].Value<Vector3>();
            SitTargetOrientation = obj["SitTargetOrientation"].Value<Quaternion>();

            // CollisionSound is parsed from its string form, so the token must hold text that the
            // Guid constructor accepts.
            CollisionSound = new Guid(obj["CollisionSound"].Value<string>());
            CollisionSoundVolume = obj["CollisionSoundVolume"].Value<float>();
        }

        /// <summary>
        /// Creates an empty prim with a task folder and an empty texture list, which Realize,
        /// GetDependencies and the texture code depend on being non-null.
        /// </summary>
        public Prim()
        {
            // Each new prim gets its own task-type folder, which other constructors or a download
            // callback may replace later.
            TaskFolder = new Folder(Folder.FolderType.Task);
            Textures = new List<TextureReference>();
            CurrentIcon = GetIcon(StockIcons.Prim);
        }

        /// <summary>
        /// Builds a prim from a primitive already on hand, such as one read from a sim, with its
        /// task folder and link position.
        /// </summary>
        public Prim(Primitive p, Folder taskFolder, int linkIndex) : this ()
        {
            // LinkIndex and TaskFolder are set before UpdateFromPrimitive so the XML it writes
            // into Data includes them.
            OmvPrimitive = p;
            LinkIndex = linkIndex;
            this.TaskFolder = taskFolder;

            UpdateFromPrimitive(p);

            // UpdateFromPrimitive already built references, including empty ones; the steps below
            // replace DefaultTexture only when it has an ID, and rebuild Textures with only faces
            // that name a texture.
            if (p.Textures.DefaultTexture != null)
            {
                if (p.Textures.DefaultTexture.TextureID.Guid != Guid.Empty)
                {
                    DefaultTexture = new TextureReference(p.Textures.DefaultTexture.TextureID.Guid);
                }
            }
            
            // Textures is cleared before the rebuild, dropping the entries UpdateFromPrimitive
            // made for faces with an empty ID.
            Textures.Clear();
            foreach (Primitive.TextureEntryFace face in p.Textures.FaceTextures)
            {
                if (face != null)
                {
                    if (face.TextureID.Guid != Guid.Empty)
                    {
                        Textures.Add(new TextureReference(face.TextureID.Guid));
                    }
                }
            }
            // get the mesh associated with this prim
            if (p.Sculpt == null || p.Sculpt.SculptTexture == UUID.Zero)
                return;
            // A sculpt block with a texture ID marks either a sculpty or, for any other type, a
            // mesh; IsMesh records which of the two references was set.
            if (p.Type == PrimType.Sculpt)
            {
                Sculpty = new TextureReference(p.Sculpt.SculptTexture.Guid);
                IsMesh = false;
            }
            else
            {
                Mesh = new MeshReference(p.Sculpt.SculptTexture.Guid);
                IsMesh = true;
            }
            
        }

        /// <summary>
        /// Builds a prim from a primitive during a download: references are created at once, and
        /// the queued callbacks fill in the texture assets and the task folder when the task runs.
        /// </summary>
        public Prim(ItemAssetDownloadTask task, Primitive p, int linkIndex) : this()
        {
            // Here UpdateFromPrimitive runs before LinkIndex is assigned, so the XML written into
            // Data at this point carries the default link number of zero.
            UpdateFromPrimitive(p);
            LinkIndex = linkIndex;

            AddTextureSubAssets(task, p);

            // The first delegate fetches the task inventory over the grid when the task runs; the
            // second installs the result as TaskFolder.
            task.AddTaskFolderToQueue(
                delegate(GridClient client) { return Utilities.DownloadTaskInventory(client, p); },
                delegate(Folder f) { this.TaskFolder = f; });
        }

        /// <summary>
        /// Read an individual item in the task folder
        /// </summary>
        private static Item ReadTaskFolderItem(XmlReader reader)
        {
            // Reads one TaskInventoryItem element; the child elements must come in exactly this
            // order, because each ReadElementContentAs call with a name throws when the current
            // element has another name.
            Item result = new Item();
            reader.ReadStartElement("TaskInventoryItem", string.Empty);

            // Permission masks are read into locals as they appear and combined into one
            // Permissions value once all five are known.
            result.AssetId = reader.ReadGuid("AssetID");
            uint basePermissions = (uint)reader.ReadElementContentAsInt("BasePermissions", string.Empty);
            result.CreationDate = Utils.UnixTimeToDateTime((uint)reader.ReadElementContentAsInt("CreationDate", string.Empty));
            result.CreatorId = reader.ReadGuid("CreatorID").ToString();
            // CreatorData is read with a helper that is given the item's current value, while the
            // other elements use the plain named reads.
            result.CreatorData = reader.ConditionalReadElementString("CreatorData", result.CreatorData);
            result.Description = reader.ReadElementContentAsString("Description", string.Empty);
            uint everyonePermissions = (uint)reader.ReadElementContentAsInt("EveryonePermissions", string.Empty);
            result.Flags = (uint)reader.ReadElementContentAsInt("Flags", string.Empty);
            result.GroupId = reader.ReadGuid("GroupID");
            uint groupPermissions = (uint)reader.ReadElementContentAsInt("GroupPermissions", string.Empty);
            // InvType and Type are narrowed through sbyte before the enum cast, matching the
            // signed byte values those enums use.
            result.InventoryType = (OpenMetaverse.InventoryType)(sbyte)reader.ReadElementContentAsInt("InvType", string.Empty);
            result.Id = reader.ReadGuid("ItemID");
            // OldItemID, ParentID, ParentPartID, PermsGranter, PermsMask and OwnerChanged are read
            // only to move the reader past them; their values are not stored.
            Guid oldItemID = reader.ReadGuid("OldItemID");
            result.LastOwnerId = reader.ReadGuid("LastOwnerID");
            result.Name = reader.ReadElementContentAsString("Name", string.Empty);
            uint nextPermissions = (uint)reader.ReadElementContentAsInt("NextPermissions", string.Empty);
            result.OwnerId = reader.ReadGuid("OwnerID");
            uint currentPermissions = (uint)reader.ReadElementContentAsInt("CurrentPermissions", string.Empty);
            Guid parentId = reader.ReadGuid("ParentID");
            Guid parentPartId = reader.ReadGuid("ParentPartID");
            Guid permsGranter = reader.ReadGuid("PermsGranter");
            int permsMask = reader.ReadElementContentAsInt("PermsMask", string.Empty);
            result.AssetType = (OpenMetaverse.AssetType)(sbyte)reader.ReadElementContentAsInt("Type", string.Empty);
            bool ownerChanged = reader.ConditionalReadElementContentAsBoolean("OwnerChanged");

            // Argument order is base, everyone, group, next owner, then current; the current value
            // is what WriteTaskFolderItem writes from the owner mask.
            result.Permissions = new OpenMetaverse.Permissions(
                basePermissions,
                everyonePermissions,
                groupPermissions,
                nextPermissions,
                currentPermissions);

            // Consumes the TaskInventoryItem end tag so the caller's loop sees the next sibling.
            reader.ReadEndElement();

            return result;
        }

        /// <summary>
        /// Reads the Task Folder
        /// </summary>
        private static void ReadTaskFolderFromXml(XmlReader reader, Prim p)
        {
            // Copies the folder ID and inventory serial that ReadFromXml has just read into the
            // primitive's properties, so those two reads must come before this call.
            p.TaskFolder.Id = p.OmvPrimitive.Properties.FolderID.Guid;
            p.TaskFolder.Version = p.OmvPrimitive.Properties.InventorySerial;

            // The TaskInventory element is optional; when the reader is elsewhere the folder keeps
            // only its ID and version.
            if (reader.Name == "TaskInventory")
            {
                reader.ReadStartElement("TaskInventory", string.Empty);
                // Items are read while the current element is a TaskInventoryItem; each item read
                // ends on the next sibling, so the loop stops at the closing tag.
                while (reader.Name == "TaskInventoryItem")
                {
                    Item item = ReadTaskFolderItem(reader);
                    p.TaskFolder.AddChild(item);
                }
                // Needs a real end tag; a self-closing TaskInventory would have no end node here,
                // which is why WriteTaskFolder writes a full end element.
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Read nullable flags
        /// </summary>
        private static PrimFlags ConditionalReadElementContentAsPrimFlags(XmlReader reader, string name)
        {
            
            // The integer content of ObjectFlags is cast straight to PrimFlags, and ReadFromXml
            // ORs the result into the flags already set.
            return (PrimFlags)reader.ConditionalReadElementContentAsInt("ObjectFlags");
        }

        /// <summary>
        /// Parses the profile shape
        /// </summary>
        private static ProfileShape ReadProfileShape(XmlReader reader, string name)
        {
            // Enum.Parse turns the element text into a shape, such as "Square" into 1; a numeric
            // string is accepted too, and an unknown name throws ArgumentException.
            return (ProfileShape)Enum.Parse(
                    typeof(ProfileShape),
                    reader.ReadElementString(name));
        }

        /// <summary>
        /// Parses the hollow shape
        /// </summary>
        private static HoleType ReadHoleType(XmlReader reader, string name)
        {
            // Parses the HollowShape text by enum name in the same way, so it must hold a HoleType
            // name or number.
            return (HoleType)Enum.Parse(
                    typeof(HoleType),
                    reader.ReadElementString(name));
        }

        /// <summary>
        /// Reads the Shape element's children up to HollowShape; the caller has already entered
        /// Shape and reads the sculpt, flexible and light elements that follow.
        /// </summary>
        private static Primitive.ConstructionData ReadShape(
            XmlReader reader,
            Prim p)
        {
            // Starts from the prim's current construction data and returns the edited copy, which
            // the caller stores back into PrimData.
            Primitive.ConstructionData result = p.OmvPrimitive.PrimData;
            p.OmvPrimitive.PrimData.ProfileCurve = (ProfileCurve)(byte)reader.ReadElementContentAsInt("ProfileCurve", string.Empty);

            // TextureEntry and ExtraParams are base64 blobs; the texture entry becomes the prim's
            // Textures, and the extra parameters are parsed straight into the primitive.
            byte[] textureData = Convert.FromBase64String(reader.ReadElementString("TextureEntry"));
            p.OmvPrimitive.Textures = new Primitive.TextureEntry(textureData, 0, textureData.Length);

            byte[] extraParams = Convert.FromBase64String(reader.ReadElementString("ExtraParams"));
            p.OmvPrimitive.SetExtraParamsFromBytes(extraParams, 0);

            // Each path and profile value is stored in the packed integer form and unpacked to a
            // float here; WriteShape applies the matching Pack method when writing.
            result.PathBegin = Primitive.UnpackBeginCut((ushort)reader.ReadElementContentAsInt("PathBegin", string.Empty));
            result.PathCurve = (PathCurve)(byte)reader.ReadElementContentAsInt("PathCurve", string.Empty);
            result.PathEnd = Primitive.UnpackEndCut((ushort)reader.ReadElementContentAsInt("PathEnd", string.Empty));
            result.PathRadiusOffset = Primitive.UnpackPathTwist((sbyte)reader.ReadElementContentAsInt("PathRadiusOffset", string.Empty));
            result.PathRevolutions = Primitive.UnpackPathRevolutions((byte)reader.ReadElementContentAsInt("PathRevolutions", string.Empty));
            result.PathScaleX = Primitive.UnpackPathScale((byte)reader.ReadElementContentAsInt("PathScaleX", string.Empty));
            result.PathScaleY = Primitive.UnpackPathScale((byte)reader.ReadElementContentAsInt("PathScaleY", string.Empty));
            // Shear and twist values are signed; the integer is narrowed through sbyte, so a
            // stored 246 reads as -10 before unpacking.
            result.PathShearX = Primitive.UnpackPathShear((sbyte)reader.ReadElementContentAsInt("PathShearX", string.Empty));
            result.PathShearY = Primitive.UnpackPathShear((sbyte)reader.ReadElementContentAsInt("PathShearY", string.Empty));
            result.PathSkew = Primitive.UnpackPathTwist((sbyte)reader.ReadElementContentAsInt("PathSkew", string.Empty));
            result.PathTaperX = Primitive.UnpackPathTaper((sbyte)reader.ReadElementContentAsInt("PathTaperX", string.Empty));
            result.PathTaperY = Primitive.UnpackPathShear((sbyte)reader.ReadElementContentAsInt("PathTaperY", string.Empty));
            result.PathTwist =  Primitive.UnpackPathTwist((sbyte)reader.ReadElementContentAsInt("PathTwist", string.Empty));
            result.PathTwistBegin = Primitive.UnpackPathTwist((sbyte)reader.ReadElementContentAsInt("PathTwistBegin", string.Empty));
            // PCode and State are plain bytes and are cast without unpacking.
            result.PCode = (PCode)(byte)reader.ReadElementContentAsInt("PCode", string.Empty);
            result.ProfileBegin = Primitive.UnpackBeginCut((ushort)reader.ReadElementContentAsInt("ProfileBegin", string.Empty));
            result.ProfileEnd = Primitive.UnpackEndCut((ushort)reader.ReadElementContentAsInt("ProfileEnd", string.Empty));
            result.ProfileHollow = Primitive.UnpackProfileHollow((ushort)reader.ReadElementContentAsInt("ProfileHollow", string.Empty));
            // Scale may appear inside Shape; ReadFromXml reads the Scale after Shape again and
            // that later value is the one kept.
            p.OmvPrimitive.Scale = reader.ConditionalReadVector("Scale");
            result.State = (byte)reader.ReadElementContentAsInt("State", string.Empty);

            // The ProfileShape and HollowShape names are read after the raw ProfileCurve byte and
            // replace it below.
            byte profileShape = (byte)Prim.ReadProfileShape(reader, "ProfileShape");
            byte holeType = (byte)Prim.ReadHoleType(reader, "HollowShape");

            // Shape values 0 to 5 occupy the low bits and HoleType values the high ones, so OR
            // joins them into one byte; for example Square (1) with a hole type of 0x10 gives
            // 0x11.
            result.profileCurve = (byte)(profileShape | holeType);
            return result;
        }

        /// <summary>
        /// Reads the three sculpt elements of Shape; when SculptData holds bytes, the sculpt block
        /// is built from those bytes, and otherwise from the separately read texture and type.
        /// </summary>
        private static Primitive.SculptData ReadSculpty(XmlReader reader)
        {
            Primitive.SculptData sculpty;

            // The texture and type are always read, to advance the reader, even when the bytes
            // below take their place.
            UUID sculptTexture = reader.ReadUUID("SculptTexture");
            SculptType sculptType = (SculptType)(byte)reader.ReadElementContentAsInt("SculptType", string.Empty);
            byte[] sculptData = reader.ConditionalReadBase64("SculptData");
            if (sculptData != null)
            {
                sculpty = new Primitive.SculptData(sculptData, 0);
            }
            else
            {
                sculpty = new Primitive.SculptData();
                sculpty.SculptTexture = sculptTexture;
                sculpty.Type = sculptType;
            }
            return sculpty;
        }

        /// <summary>
        /// Reads the six flexible elements in order; the result is applied to the primitive only if
        /// FlexiEntry is true.
        /// </summary>
        private static Primitive.FlexibleData ReadFlexi(XmlReader reader)
        {
            Primitive.FlexibleData flexi = new Primitive.FlexibleData();

            // Softness is an integer element, while the other scalar values are floats.
            flexi.Softness = reader.ReadElementContentAsInt("FlexiSoftness", string.Empty);
            flexi.Tension = reader.ReadElementContentAsFloat("FlexiTension", string.Empty);
            flexi.Drag = reader.ReadElementContentAsFloat("FlexiDrag", string.Empty);
            flexi.Gravity = reader.ReadElementContentAsFloat("FlexiGravity", string.Empty);
            flexi.Wind = reader.ReadElementContentAsFloat("FlexiWind", string.Empty);
            flexi.Force = reader.ReadVector("FlexiForce", CompoundElement.Flat);

            return flexi;
        }

        /// <summary>
        /// Reads the five light elements; the result is applied only if LightEntry is true, so
        /// WriteLight's placeholder values for prims without a light are read and then dropped.
        /// </summary>
        private static Primitive.LightData ReadLight(XmlReader reader)
        {
            Primitive.LightData light = new Primitive.LightData();

            light.Color = reader.ReadColor("LightColor", CompoundElement.Flat);
            light.Radius = reader.ReadElementContentAsFloat("LightRadius", string.Empty);
            light.Cutoff = reader.ReadElementContentAsFloat("LightCutoff", string.Empty);
            light.Falloff = reader.ReadElementContentAsFloat("LightFalloff", string.Empty);
            light.Intensity = reader.ReadElementContentAsFloat("LightIntensity", string.Empty);

            return light;
        }

        /// <summary>
        /// Read the values from a griddata XML file
        /// </summary>
        public static Prim ReadFromXml(XmlReader reader)
        {
            // Starts from a new Prim with a blank primitive and properties, so every read below
            // can assign into them. The child elements must come in the order WriteXml writes
            // them; CreatorData, task inventory, sound lists, UpdateFlag and the final trailing
            // elements are checked or read by helpers.
            Prim result = new Prim();
            result.OmvPrimitive = new Primitive();
            result.OmvPrimitive.Properties = new Primitive.ObjectProperties();

            // Parsing begins at the SceneObjectPart start tag and ends at its end tag, leaving the
            // reader on whatever follows.
            reader.ReadStartElement("SceneObjectPart");

            // Flags build up from three sources: AllowedDrop here, ObjectFlags, and the Flags text
            // near the end; each is ORed in, so none clears another.
            bool allowedDrop = reader.ConditionalReadElementContentAsBoolean("AllowedDrop");
            if (allowedDrop)
            {
                result.OmvPrimitive.Flags |= PrimFlags.AllowInventoryDrop;
            }

            // CreatorID, FolderID and InventorySerial go into the primitive's properties, where
            // ReadTaskFolderFromXml expects to find them.
            result.OmvPrimitive.Properties.CreatorID = reader.ReadUUID("CreatorID");
            result.CreatorData = reader.ConditionalReadElementString("CreatorData", result.CreatorData);
            result.OmvPrimitive.Properties.FolderID = reader.ReadUUID("FolderID");
            result.OmvPrimitive.Properties.InventorySerial = (short)reader.ReadElementContentAsInt("InventorySerial", string.Empty);

            // task folder if this is a linkset or an item that has scripts in it
            ReadTaskFolderFromXml(reader, result);

            // The ObjectFlags integer is combined with the allow-drop bit already set above.
            result.OmvPrimitive.Flags |= ConditionalReadElementContentAsPrimFlags(reader, "ObjectFlags");

            // The UUID becomes the primitive ID that UpdateFromPrimitive later copies into Id.
            result.OmvPrimitive.ID = reader.ReadUUID("UUID");
            result.OmvPrimitive.LocalID = (uint)reader.ReadElementContentAsLong("LocalId", string.Empty);

            result.OmvPrimitive.Properties.Name = reader.ReadElementString("Name");
            result.OmvPrimitive.PrimData.Material = (Material)(byte)reader.ReadElementContentAsInt("Material", string.Empty);
            result.PassTouches = reader.ConditionalReadElementContentAsBoolean("PassTouches");
            result.PassCollisions = reader.ConditionalReadElementContentAsBoolean("PassCollisions");
            result.OmvPrimitive.RegionHandle = (ulong)reader.ReadElementContentAsLong("RegionHandle", string.Empty);
            result.ScriptAccessPin = reader.ReadElementContentAsInt("ScriptAccessPin", string.Empty);

            // The two sound lists are skipped only when present as elements at this position, so
            // XML without them still parses.
            if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "PlaySoundSlavePrims"))
                reader.ReadInnerXml(); // the above if prevents it from being flatled
            if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "LoopSoundSlavePrims"))
                reader.ReadInnerXml(); // the above if prevents it from being flatled
            // GroupPosition is read to advance the reader but not stored; WriteXml writes it as
            // zero, and the prim's position comes from OffsetPosition.
            Vector3 groupPosition = reader.ReadVector("GroupPosition", CompoundElement.Deep);
            result.OmvPrimitive.Position = reader.ReadVector("OffsetPosition", CompoundElement.Deep);
            result.OmvPrimitive.Rotation = reader.ReadQuaternion("RotationOffset");
            result.OmvPrimitive.Velocity = reader.ReadVector("Velocity", CompoundElement.Deep);
            // RotationalVelocity and AngularVelocity both land in the same property, so when both
            // are present the AngularVelocity value is the one kept.
            result.OmvPrimitive.AngularVelocity = reader.ConditionalReadVector("RotationalVelocity");
            result.OmvPrimitive.AngularVelocity = reader.ReadVector("AngularVelocity", CompoundElement.Deep);
            result.OmvPrimitive.Acceleration = reader.ReadVector("Acceleration", CompoundElement.Deep);
            result.CreatorData = reader.ConditionalReadElementString("CreatorData", result.CreatorData);
            result.OmvPrimitive.Properties.Description = reader.ReadElementString("Description");
            //might be worth pulling out as binary
            result.OmvPrimitive.TextColor = reader.ReadColor("Color", CompoundElement.Deep);
            result.OmvPrimitive.Text = reader.ReadElementString("Text", string.Empty);
            result.OmvPrimitive.Properties.SitName = reader.ReadElementString("SitName", string.Empty);
            result.OmvPrimitive.Properties.TouchName = reader.ReadElementString("TouchName", string.Empty);
            // LinkNum becomes LinkIndex, the link position WriteXml writes back.
            result.LinkIndex = reader.ReadElementContentAsInt("LinkNum", string.Empty);
            result.OmvPrimitive.ClickAction = (ClickAction)(byte)reader.ReadElementContentAsInt("ClickAction", string.Empty);

            // Enters Shape; its children are read in order by ReadShape, ReadSculpty, ReadFlexi,
            // ReadLight and the three Entry flags.
            reader.ReadStartElement("Shape");
            result.OmvPrimitive.PrimData = Prim.ReadShape(reader, result);
            // The optional blocks are read into locals because the Entry flags that say whether to
            // use them come after them in the XML.
            Primitive.SculptData sculpty = Prim.ReadSculpty(reader);
            Primitive.FlexibleData flexi = Prim.ReadFlexi(reader);
            Primitive.LightData light = Prim.ReadLight(reader);
            // The three Entry booleans decide which of the parsed blocks are attached; a false
            // flag leaves that primitive property as it was.
            bool flexiEntry = reader.ReadElementContentAsBoolean("FlexiEntry", string.Empty);
            bool lightEntry = reader.ReadElementContentAsBoolean("LightEntry", string.Empty);
            bool sculptEntry = reader.ReadElementContentAsBoolean("SculptEntry", string.Empty);

            if (flexiEntry)
                result.OmvPrimitive.Flexible = flexi;
            if (lightEntry)
                result.OmvPrimitive.Light = light;
            if (sculptEntry)
                result.OmvPrimitive.Sculpt = sculpty;

            // Leaves the Shape element; the reader then stands on the outer Scale.
            reader.ReadEndElement();

            // This outer Scale overwrites any Scale read inside Shape.
            result.OmvPrimitive.Scale = reader.ReadVector("Scale", CompoundElement.Deep);

            // UpdateFlag is skipped when present and not stored.
            if (reader.Name == "UpdateFlag")
                reader.ReadInnerXml();

            // SitTargetOrientation comes before SitTargetPosition here, the same order WriteXml
            // uses.
            result.SitTargetOrientation = reader.ReadQuaternion("SitTargetOrientation");
            result.SitTargetPosition = reader.ReadVector("SitTargetPosition", CompoundElement.Deep);
            // The two LL sit target values are read only to advance the reader; WriteXml writes
            // them as zero and identity.
            Vector3 sitTargetPositionLL = reader.ReadVector("SitTargetPositionLL", CompoundElement.Deep);
            Quaternion sitTargetOrientationLL = reader.ReadQuaternion("SitTargetOrientationLL");
            result.OmvPrimitive.ParentID = (uint)reader.ReadElementContentAsLong("ParentID", string.Empty);
            // CreationDate is held as Unix seconds and converted to a DateTime here; WriteXml
            // converts it back.
            result.OmvPrimitive.Properties.CreationDate = Utils.UnixTimeToDateTime(reader.ReadElementContentAsInt("CreationDate", string.Empty));
            result.OmvPrimitive.Properties.Category = (ObjectCategory)reader.ReadElementContentAsInt("Category", string.Empty);
            result.OmvPrimitive.Properties.SalePrice = reader.ReadElementContentAsInt("SalePrice", string.Empty);
            result.OmvPrimitive.Properties.SaleType = (SaleType)(byte)reader.ReadElementContentAsInt("ObjectSaleType", string.Empty);
            result.OmvPrimitive.Properties.OwnershipCost = reader.ReadElementContentAsInt("OwnershipCost", string.Empty);
            result.OmvPrimitive.Properties.GroupID = reader.ReadUUID("GroupID");
            result.OmvPrimitive.Properties.OwnerID = reader.ReadUUID("OwnerID");
            result.OmvPrimitive.Properties.LastOwnerID = reader.ReadUUID("LastOwnerID");

            // The permission masks are cast straight from the integers, the same values WriteXml
            // writes from the primitive's permissions.
            result.OmvPrimitive.Properties.Permissions.BaseMask = (PermissionMask)reader.ReadElementContentAsInt("BaseMask", string.Empty);
            result.OmvPrimitive.Properties.Permissions.OwnerMask = (PermissionMask)reader.ReadElementContentAsInt("OwnerMask", string.Empty);
            result.OmvPrimitive.Properties.Permissions.GroupMask = (PermissionMask)reader.ReadElementContentAsInt("GroupMask", string.Empty);
            result.OmvPrimitive.Properties.Permissions.EveryoneMask = (PermissionMask)reader.ReadElementContentAsInt("EveryoneMask", string.Empty);
            result.OmvPrimitive.Properties.Permissions.NextOwnerMask = (PermissionMask)reader.ReadElementContentAsInt("NextOwnerMask", string.Empty);

            // WriteXml writes the flag names separated by spaces; replacing spaces with commas
            // gives the form Enum.TryParse accepts, so "Physics Temporary" becomes
            // "Physics,Temporary".
            string flags = reader.ReadElementString("Flags").Replace(" ", ",");
            PrimFlags parsedFlags;
            // If parsing fails a warning is logged and TryParse leaves parsedFlags at zero, so the
            // OR below adds nothing and earlier flags stay.
            if (!Enum.TryParse<PrimFlags>(flags, out parsedFlags))
            {
                Logger.WarnFormat("Failed paring flags with value '{0}'", flags);
            }
            result.OmvPrimitive.Flags |= parsedFlags;

            // CollisionSound and CollisionSoundVolume are stored on this class, not on the
            // primitive.
            result.CollisionSound = reader.ReadGuid("CollisionSound");
            result.CollisionSoundVolume = reader.ReadElementContentAsFloat("CollisionSoundVolume", string.Empty);

            // Texture animation and particle data are attached only when their base64 elements
            // yield bytes.
            byte[] textureAnim = reader.ConditionalReadBase64("TextureAnimation");
            if (textureAnim != null)
            {
                result.OmvPrimitive.TextureAnim = new Primitive.TextureAnimation(textureAnim, 0);
            }

            byte[] particleSystem = reader.ConditionalReadBase64("ParticleSystem");
            if (particleSystem != null)
            {
                result.OmvPrimitive.ParticleSys = new Primitive.ParticleSystem(particleSystem, 0);
            }

            // The five pay prices are read only to advance the reader; WriteXml writes them as
            // zero.
            reader.ConditionalReadElementContentAsInt("PayPrice0");
            reader.ConditionalReadElementContentAsInt("PayPrice1");
            reader.ConditionalReadElementContentAsInt("PayPrice2");
            reader.ConditionalReadElementContentAsInt("PayPrice3");
            reader.ConditionalReadElementContentAsInt("PayPrice4");

            // A trailing CreatorData may still appear here; the value read so far is passed in
            // each time.
            result.CreatorData = reader.ConditionalReadElementString("CreatorData", result.CreatorData);

            // Consumes the SceneObjectPart end tag.
            reader.ReadEndElement();

            // Regenerates Data from the parsed primitive and copies Id, name, description,
            // permissions and references, so Data holds this class's serialization rather than the
            // input bytes.
            result.UpdateFromPrimitive(result.OmvPrimitive);

            return result;
        }

        /// <summary>
        /// Writes one task item in the element order ReadTaskFolderItem reads; several fields have
        /// no source on Item and are written as fixed values.
        /// </summary>
        private void WriteTaskFolderItem(XmlWriter writer, Item item)
        {
            writer.WriteStartElement("TaskInventoryItem");

            writer.WriteValue("AssetID", item.AssetId);
            writer.WriteValue("BasePermissions", (uint)item.Permissions.BaseMask);
            writer.WriteValue("CreationDate", Utils.DateTimeToUnixTime(item.CreationDate));
            writer.WriteValue("CreatorID", new UUID(item.CreatorId));
            writer.WriteValue("Description", item.Description);
            writer.WriteValue("EveryonePermissions", (uint)item.Permissions.EveryoneMask);
            writer.WriteValue("Flags", item.Flags);
            writer.WriteValue("GroupID", item.GroupId);
            writer.WriteValue("GroupPermissions", (uint)item.Permissions.GroupMask);
            writer.WriteValue("InvType", (int)item.InventoryType);
            writer.WriteValue("ItemID", item.Id);
            // The item's own ID is written as its old ID, because Item keeps only one ID.
            writer.WriteValue("OldItemID", item.Id);
            writer.WriteValue("LastOwnerID", item.LastOwnerId);
            writer.WriteValue("Name", item.Name);
            writer.WriteValue("NextPermissions", (uint)item.Permissions.NextOwnerMask);
            writer.WriteValue("OwnerID", item.OwnerId);
            // The owner mask is written as CurrentPermissions, which ReadTaskFolderItem passes as
            // the current permissions.
            writer.WriteValue("CurrentPermissions", (uint)item.Permissions.OwnerMask);
            writer.WriteValue("ParentID", item.ParentId);
            // ParentPartID is the owning prim's ID, so this must be called while OmvPrimitive is
            // set.
            writer.WriteValue("ParentPartID", OmvPrimitive.ID);
            // The permission granter and its mask are written as an empty Guid and zero.
            writer.WriteValue("PermsGranter", Guid.Empty);
            writer.WriteValue("PermsMask", 0);
            writer.WriteValue("Type", (int)item.AssetType);
            // OwnerChanged is true when the creator ID string differs from the owner ID's string
            // form.
            writer.WriteValue("OwnerChanged", item.CreatorId != item.OwnerId.ToString());

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes FolderID and InventorySerial followed by TaskInventory, the order ReadFromXml
        /// reads them in before it calls ReadTaskFolderFromXml.
        /// </summary>
        private void WriteTaskFolder(XmlWriter writer, Folder folder)
        {
            writer.WriteValue("FolderID", folder.Id);
            writer.WriteValue("InventorySerial", folder.Version);
            writer.WriteStartElement("TaskInventory");
            foreach (Item item in folder.Items)
            {
                WriteTaskFolderItem(writer, item);
            }
            // A full end tag keeps TaskInventory as a start and end pair even with no items, which
            // ReadTaskFolderFromXml's ReadStartElement and ReadEndElement pair needs.
            writer.WriteFullEndElement();
        }

        /// <summary>
        /// Writes the SceneObjectPart element whose child order ReadFromXml follows; a reordered or
        /// missing element would break the named reads there. Several values are fixed placeholders
        /// that the reader reads past.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("SceneObjectPart");

            // Only the allow-drop bit is written here; every flag is written again as text in
            // Flags near the end.
            writer.WriteValue("AllowedDrop",((OmvPrimitive.Flags & PrimFlags.AllowInventoryDrop) != 0));
            writer.WriteValue("CreatorID", OmvPrimitive.Properties.CreatorID);
            // TaskFolder must be non-null here; the parameterless constructor gives one.
            WriteTaskFolder(writer, TaskFolder);

            writer.WriteValue("UUID", OmvPrimitive.ID);
            writer.WriteValue("LocalId", OmvPrimitive.LocalID);
            writer.WriteValue("Name", OmvPrimitive.Properties.Name);
            writer.WriteValue("Material", (int)OmvPrimitive.PrimData.Material);
            writer.WriteValue("PassTouches", PassTouches);
            writer.WriteValue("PassCollisions", PassCollisions);
            // RegionHandle is written as zero, so stored prims do not keep the region they came
            // from.
            writer.WriteValue("RegionHandle", 0);
            writer.WriteValue("ScriptAccessPin", ScriptAccessPin);

            // GroupPosition is written as zero, and the prim's position goes in OffsetPosition.
            writer.WriteValue("GroupPosition", Vector3.Zero);
            writer.WriteValue("OffsetPosition", OmvPrimitive.Position);
            writer.WriteValue("RotationOffset", OmvPrimitive.Rotation);
            writer.WriteValue("Velocity", OmvPrimitive.Velocity);
            writer.WriteValue("AngularVelocity", OmvPrimitive.AngularVelocity);
            writer.WriteValue("Acceleration", OmvPrimitive.Acceleration);

            writer.WriteValue("Description", OmvPrimitive.Properties.Description);

            writer.WriteValue("Color", OmvPrimitive.TextColor);
            writer.WriteValue("Text", OmvPrimitive.Text);

            writer.WriteValue("SitName", OmvPrimitive.Properties.SitName);
            writer.WriteValue("TouchName", OmvPrimitive.Properties.TouchName);

            // slave number
            writer.WriteValue("LinkNum", LinkIndex);

            // ClickAction is written as its integer value, which the reader narrows through byte.
            writer.WriteValue("ClickAction", (int)OmvPrimitive.ClickAction);

            // The Shape section writes the shape fields, then sculpt, flexible and light blocks
            // with placeholders when absent, then the three Entry flags that tell the reader which
            // blocks are real.
            writer.WriteStartElement("Shape");
            WriteShape(writer, OmvPrimitive.PrimData, OmvPrimitive.Textures, OmvPrimitive.GetExtraParamsBytes());
            WriteSculpty(writer, OmvPrimitive.Sculpt);
            WriteFlexi(writer, OmvPrimitive.Flexible);
            WriteLight(writer, OmvPrimitive.Light);

            // Each Entry flag is true when the primitive has that block, and the reader uses it to
            // decide whether to keep the parsed values.
            writer.WriteValue("FlexiEntry", (OmvPrimitive.Flexible != null));
            writer.WriteValue("LightEntry", (OmvPrimitive.Light != null));
            writer.WriteValue("SculptEntry", (OmvPrimitive.Sculpt != null));

            writer.WriteEndElement();

            // Scale is written once, after Shape; ReadFromXml reads it here.
            writer.WriteValue("Scale", OmvPrimitive.Scale);
            writer.WriteValue("SitTargetOrientation", SitTargetOrientation);
            writer.WriteValue("SitTargetPosition", SitTargetPosition);
            // The LL sit target elements are written as zero and identity, and the reader discards
            // them.
            writer.WriteValue("SitTargetPositionLL", Vector3.Zero);
            writer.WriteValue("SitTargetOrientationLL", Quaternion.Identity);
            writer.WriteValue("ParentID", OmvPrimitive.ParentID);
            writer.WriteValue("CreationDate", Utils.DateTimeToUnixTime(OmvPrimitive.Properties.CreationDate));

            writer.WriteValue("Category", (int)OmvPrimitive.Properties.Category);

            writer.WriteValue("SalePrice", OmvPrimitive.Properties.SalePrice);

            writer.WriteValue("ObjectSaleType", (int)OmvPrimitive.Properties.SaleType);
            writer.WriteValue("OwnershipCost", OmvPrimitive.Properties.OwnershipCost);
            writer.WriteValue("GroupID", OmvPrimitive.Properties.GroupID);
            writer.WriteValue("OwnerID", OmvPrimitive.Properties.OwnerID);
            writer.WriteValue("LastOwnerID", OmvPrimitive.Properties.LastOwnerID);
            writer.WriteValue("BaseMask", (int)OmvPrimitive.Properties.Permissions.BaseMask);
            writer.WriteValue("OwnerMask", (int)OmvPrimitive.Properties.Permissions.OwnerMask);
            writer.WriteValue("GroupMask", (int)OmvPrimitive.Properties.Permissions.GroupMask);
            writer.WriteValue("EveryoneMask", (int)OmvPrimitive.Properties.Permissions.EveryoneMask);
            writer.WriteValue("NextOwnerMask", (int)OmvPrimitive.Properties.Permissions.NextOwnerMask);
            // Flag names are written with the commas removed, so "Physics, Temporary" becomes
            // "Physics Temporary"; ReadFromXml turns the spaces back into commas.
            writer.WriteValue("Flags", OmvPrimitive.Flags.ToString().Replace(",", ""));

            writer.WriteValue("CollisionSound", CollisionSound);
            writer.WriteValue("CollisionSoundVolume", CollisionSoundVolume);
            writer.WriteValue("TextureAnimation", OmvPrimitive.TextureAnim.GetBytes());
            writer.WriteValue("ParticleSystem", OmvPrimitive.ParticleSys.GetBytes());
            // The five pay prices are always written as zero.
            writer.WriteValue("PayPrice0", 0);
            writer.WriteValue("PayPrice1", 0);
            writer.WriteValue("PayPrice2", 0);
            writer.WriteValue("PayPrice3", 0);
            writer.WriteValue("PayPrice4", 0);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the light elements; without a light, black colour, zero radius, cutoff and
        /// falloff and intensity 1 are written so the element list stays complete, and LightEntry
        /// false tells the reader to ignore them.
        /// </summary>
        private void WriteLight(XmlWriter writer, Primitive.LightData light)
        {
            if (light != null)
            {
                writer.WriteValue("LightColor", light.Color, CompoundElement.Flat);
                writer.WriteValue("LightRadius", light.Radius);
                writer.WriteValue("LightCutoff", light.Cutoff);
                writer.WriteValue("LightFalloff", light.Falloff);
                writer.WriteValue("LightIntensity", light.Intensity);
            }
            else
            {
                writer.WriteValue("LightColor", Color4.Black, CompoundElement.Flat);
                writer.WriteValue("LightRadius", 0);
                writer.WriteValue("LightCutoff", 0);
                writer.WriteValue("LightFalloff", 0);
                writer.WriteValue("LightIntensity", 1);
            }
        }

        /// <summary>
        /// Writes the flexible elements, or zeros and a zero force when the prim has none, keeping
        /// the element list the same for ReadFlexi.
        /// </summary>
        private void WriteFlexi(XmlWriter writer, Primitive.FlexibleData flexi)
        {
            if (flexi != null)
            {
                writer.WriteValue("FlexiSoftness", flexi.Softness);
                writer.WriteValue("FlexiTension", flexi.Tension);
                writer.WriteValue("FlexiDrag", flexi.Drag);
                writer.WriteValue("FlexiGravity", flexi.Gravity);
                writer.WriteValue("FlexiWind", flexi.Wind);
                writer.WriteValue("FlexiForce", flexi.Force, CompoundElement.Flat);
            }
            else
            {
                writer.WriteValue("FlexiSoftness", 0);
                writer.WriteValue("FlexiTension", 0);
                writer.WriteValue("FlexiDrag", 0);
                writer.WriteValue("FlexiGravity", 0);
                writer.WriteValue("FlexiWind", 0);
                writer.WriteValue("FlexiForce", Vector3.Zero, CompoundElement.Flat);
            }
        }

        /// <summary>
        /// Writes the sculpt elements; SculptData holds the serialized block, which ReadSculpty
        /// prefers over the separate texture and type.
        /// </summary>
        private void WriteSculpty(XmlWriter writer, Primitive.SculptData sculpty)
        {
            if (sculpty != null)
            {
                writer.WriteValue("SculptTexture", sculpty.SculptTexture);
                writer.WriteValue("SculptType", (int)sculpty.Type);
                writer.WriteValue("SculptData", sculpty.GetBytes());

            }
            else
            {
                // there is a difference between not writing this element at all and
                // writing an empty one.
                writer.WriteValue("SculptTexture", UUID.Zero);
                writer.WriteValue("SculptType", (int)SculptType.None);
                writer.WriteValue("SculptData", string.Empty);
            }
        }

        /// <summary>
        /// Writes the Shape children in the order ReadShape reads them; the packed forms here are
        /// the ones the Unpack calls there reverse.
        /// </summary>
        private void WriteShape(XmlWriter writer, Primitive.ConstructionData shape, Primitive.TextureEntry textures, byte[] extraParams)
        {
            // The raw profile curve byte is written first, but the reader rebuilds it from the
            // ProfileShape and HollowShape names at the end.
            writer.WriteValue("ProfileCurve", shape.profileCurve);
            writer.WriteValue("TextureEntry", textures.GetBytes());
            writer.WriteValue("ExtraParams", extraParams);
            // Each float is packed to the integer form the sim uses, and ReadShape reads it back
            // with the matching Unpack call.
            writer.WriteValue("PathBegin", Primitive.PackBeginCut(shape.PathBegin));
            writer.WriteValue("PathCurve", (int)shape.PathCurve);
            writer.WriteValue("PathEnd", Primitive.PackEndCut(shape.PathEnd));
            writer.WriteValue("PathRadiusOffset", Primitive.PackPathTwist(shape.PathRadiusOffset));
            writer.WriteValue("PathRevolutions", Primitive.PackPathRevolutions(shape.PathRevolutions));
            writer.WriteValue("PathScaleX", Primitive.PackPathScale(shape.PathScaleX));
            writer.WriteValue("PathScaleY", Primitive.PackPathScale(shape.PathScaleY));
            // Shear packs to a signed value; the byte cast writes it as unsigned, so -10 becomes
            // 246, and the reader's sbyte cast restores -10.
            writer.WriteValue("PathShearX", (byte)Primitive.PackPathShear(shape.PathShearX));
            writer.WriteValue("PathShearY", (byte)Primitive.PackPathShear(shape.PathShearY));
            writer.WriteValue("PathSkew", Primitive.PackPathTwist(shape.PathSkew));
            writer.WriteValue("PathTaperX", Primitive.PackPathTaper(shape.PathTaperX));
            writer.WriteValue("PathTaperY", Primitive.PackPathTaper(shape.PathTaperY));
            writer.WriteValue("PathTwist", Primitive.PackPathTwist(shape.PathTwist));
            writer.WriteValue("PathTwistBegin", Primitive.PackPathTwist(shape.PathTwistBegin));
            writer.WriteValue("PCode", (int)shape.PCode);
            writer.WriteValue("ProfileBegin", Primitive.PackBeginCut(shape.ProfileBegin));
            writer.WriteValue("ProfileEnd", Primitive.PackEndCut(shape.ProfileEnd));
            writer.WriteValue("ProfileHollow", Primitive.PackProfileHollow(shape.ProfileHollow));
            writer.WriteValue("State", shape.State);

            // The profile curve is cast to ProfileShape to write the shape's name, and the hole
            // type is written by name; ReadShape ORs the two back together.
            writer.WriteValue("ProfileShape", ((ProfileShape)shape.ProfileCurve).ToString());
            writer.WriteValue("HollowShape", shape.ProfileHole.ToString());
        }

        /// <summary>
        /// Serializes this object to XML
        /// </summary>
        public byte[] ToXml()
        {
            // Writes a UTF-8 fragment without a byte order mark or XML declaration, so the bytes
            // start directly at the SceneObjectPart element.
            UTF8Encoding encoding = new UTF8Encoding(false);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = encoding;
            // Fragment conformance lets the writer produce a lone element without document-level
            // checks.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.OmitXmlDeclaration = true;
            MemoryStream ms = new MemoryStream();
            XmlWriter xw = XmlWriter.Create(ms, settings);
            WriteXml(xw);
            xw.Flush();
                        
            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // data written; resizing to Length trims it, so a 256-byte buffer holding 200 bytes
            // becomes 200 bytes.
            byte[] retArr = ms.GetBuffer();
            Array.Resize(ref retArr, (int)ms.Length);

            return retArr;
        }

        /// <summary>
        /// Syncs this object with a primitive: stores a copy, regenerates Data and Size from it,
        /// sets Id, and rebuilds the sculpt or mesh reference, the texture references and the name,
        /// description and permissions.
        /// </summary>
        private void UpdateFromPrimitive(Primitive p)
        {
            // The copy is stored before ToXml runs, because WriteXml reads everything from
            // OmvPrimitive.
            this.OmvPrimitive = new Primitive(p);

            // Data is regenerated from this object's current state, so LinkIndex, TaskFolder and
            // the other class properties set before this call end up in it.
            this.Data = this.ToXml();
            this.Size = this.Data.Length;
            this.Id = p.ID.Guid;

            // Only mesh and sculpt prims set a reference here; for other types the existing Mesh,
            // Sculpty and IsMesh values are left unchanged.
            if (p.Type == PrimType.Mesh)
            {
                this.Mesh = new MeshReference(p.Sculpt.SculptTexture.Guid);
                this.IsMesh = true;
            }
            else
            {
                if (p.Type == PrimType.Sculpt)
                {
                    this.Sculpty = new TextureReference(p.Sculpt.SculptTexture.Guid);
                    this.IsMesh = false;
                }
            }

            // Unlike the first constructor, this rebuild keeps faces and a default texture with an
            // empty ID; GetDependencies and RemapAssetIds skip those empty references.
            if (p.Textures != null)
            {
                this.DefaultTexture = new TextureReference(p.Textures.DefaultTexture.TextureID.Guid);
                this.Textures.Clear();
                foreach (Primitive.TextureEntryFace face in p.Textures.FaceTextures)
                {
                    if (face != null)
                    {
                        this.Textures.Add(new TextureReference(face.TextureID.Guid));
                    }
                }
            }

            // Name, Description and Permissions are taken only when the primitive has a properties
            // object.
            if (p.Properties != null)
            {
                Name = p.Properties.Name;
                Description = p.Properties.Description;
                Permissions = p.Properties.Permissions;
            }
        }

        /// <summary>
        /// Returns a copy that does not share Data, the cached primitive, the texture, sculpt and
        /// mesh references or the texture list with this prim; other reference fields such as
        /// TaskFolder stay shared, as MemberwiseClone copies references.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies every field first; the steps below replace the shared ones
            // that need their own copies.
            Prim clone = (Prim)MemberwiseClone();
            // Data is copied into a new array, so it must be non-null when Clone is called.
            clone.Data = new byte[this.Data.Length];
            this.Data.CopyTo(clone.Data, 0);

            // When this prim has a cached primitive, the clone gets its own by parsing Data,
            // rather than sharing the same object.
            if (mPrimitive != null)
            {
                // clone the private prim field
                clone.mPrimitive = DeserializePrimitive();
            }

            // Each present reference is cloned, so later asset or ID changes on the clone leave
            // the original's references alone.
            if (DefaultTexture != null)
                clone.DefaultTexture = (TextureReference)this.DefaultTexture.Clone();

            if (Sculpty != null)
                clone.Sculpty = (TextureReference)this.Sculpty.Clone();

            if (Mesh != null)
                clone.Mesh = (MeshReference)this.Mesh.Clone();

            // A new list of cloned references replaces the shared Textures list.
            clone.Textures = new List<TextureReference>();
            foreach (TextureReference texture in this.Textures)
            {
                clone.Textures.Add((TextureReference)texture.Clone());
            }

            return clone;
        }
    }
}
