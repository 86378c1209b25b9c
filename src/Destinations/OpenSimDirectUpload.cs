/*
 * Copies one node of the local inventory tree, with the folders above it, into an avatar's
 * inventory on an OpenSim grid by posting to its XInventory and asset HTTP services. Upload queues
 * Run on the thread pool. Run resolves the service URLs and the avatar id, recreates the ancestor
 * folders through EnsureFolder, then walks the node with Export. Export sends each item through
 * ExportItem, after UploadAsset has posted the item's asset and, before it, the assets that asset
 * uses. Link items are held back during the walk and sent at the end, once the folders and items
 * they point to have new ids in mNewIds. All HTTP goes through Send, and progress, status and the
 * final count are published as events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

using Divan;
using log4net;
using OpenMetaverse;

using MyInventory.Model;
using MyInventory.Model.Assets;
using MyInventory.Sources.Grid;
using MyInventory.Sources.Iar;
using MyInventory.UI.Infrastructure;

using Asset = MyInventory.Model.Asset;
using Item = MyInventory.Model.Item;

namespace MyInventory.Destinations
{
    /// <summary>
    /// Exports a node of "My inventory", along its path there, straight to an account's
    /// OpenSim inventory (XInventory) and asset services.
    /// </summary>
    public class OpenSimDirectUpload
    {
        public static readonly ILog Logger = LogManager.GetLogger("MyInventory.Upload");

        /// <summary>
        /// The database the account was read from; assets and byte streams are loaded from it.
        /// </summary>
        private ICouchDatabase mCouchDb;
        /// <summary>
        /// Full endpoints built by ServiceUrl: every inventory call posts to the first, every asset
        /// upload to the second.
        /// </summary>
        private string mInventoryUrl;
        private string mAssetUrl;
        /// <summary>
        /// The avatar that receives the export, sent as PRINCIPAL on every inventory call and set
        /// as owner of each item copy.
        /// </summary>
        private Guid mOwnerId;
        /// <summary>
        /// Asset ids already handled in this export, whether uploaded, missing from the database or
        /// without data; Add returning false stops a second upload of an asset shared by several
        /// items, and stops endless recursion when assets reference each other.
        /// </summary>
        private HashSet<Guid> mUploadedAssets = new HashSet<Guid>();
        /// <summary>
        /// Maps a local id (folder, folder-link target or item) to the id it got on the grid, so
        /// deferred link items can find their targets.
        /// </summary>
        private Dictionary<Guid, Guid> mNewIds = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Link items held back during the walk, each with the grid folder it goes into.
        /// </summary>
        private List<KeyValuePair<Guid, Item>> mLinkItems = new List<KeyValuePair<Guid, Item>>();
        /// <summary>
        /// mItemCount is the total from CountItems, mItemsDone the items processed so far, failures
        /// included, and mFailures those that were not added; the result reports done minus
        /// failures.
        /// </summary>
        private int mItemCount;
        private int mItemsDone;
        private int mFailures;

        public OpenSimDirectUpload()
        {
        }

        /// <summary>
        /// Starts the export in the background; progress and the outcome go to the status bar.
        /// </summary>
        public void Upload(Account account, List<InventoryNode> path, InventoryNode node)
        {
            // Returns at once; Run catches every exception, so a failure ends as a status message
            // rather than on the pool thread.
            ThreadPool.QueueUserWorkItem(state => Run(account, path, node));
        }

        /// <summary>
        /// Steps run in order: service URLs, avatar id (logging in only when the account has none),
        /// item count, ancestor folders, the node, then the deferred link items. Run does not reset
        /// the fields, so the instance keeps one export's ids, uploaded assets and counts.
        /// </summary>
        private void Run(Account account, List<InventoryNode> path, InventoryNode node)
        {
            // The account as messages show it: first and last name, then @ and the grid's nick.
            string destination = account.FirstName + " " + account.LastName + "@" + account.Grid.Nick;
            try
            {
                // Both endpoints are needed before anything is sent; a grid lacking either URL
                // ends here with a status message and no login.
                mInventoryUrl = ServiceUrl(account.Grid.InventoryServiceUrl, "xinventory");
                mAssetUrl = ServiceUrl(account.Grid.AssetServiceUrl, "assets");
                if (mInventoryUrl == null || mAssetUrl == null)
                {
                    Finish(string.Format("Export to {0} is not possible: the grid '{1}' has no inventory or asset service URL", destination, account.Grid.Nick));
                    return;
                }

                mCouchDb = account.CouchDb;
                mOwnerId = account.AvatarId;
                // An empty avatar id means the account has never logged in; Login fills it in or
                // throws, and the general catch below reports that.
                if (mOwnerId == Guid.Empty)
                {
                    Status(string.Format("Logging in {0}", destination));
                    mOwnerId = Login(account);
                }

                Logger.InfoFormat("Exporting '{0}' to {1}", NameOf(node), destination);
                Status(string.Format("Exporting '{0}' to {1}", NameOf(node), destination));
                // Counted up front so progress can report done out of total; links without a
                // target count zero.
                mItemCount = CountItems(node);

                // the path's folders down to the node's parent; the node itself is exported below them
                Guid folderId = GetRootFolderId();
                // An empty path gives no ancestors, since Take with a negative count yields
                // nothing. Flattened folder links are skipped, so their contents land in the
                // folder above, as Export does for them.
                foreach (InventoryNode ancestor in path.Take(path.Count - 1))
                {
                    if (!(ancestor is FolderLink && ((FolderLink)ancestor).Flattened))
                        folderId = EnsureFolder(folderId, NameOf(ancestor));
                }
                // During this walk mLinkItems is not null, so ExportItem only collects link items.
                Export(folderId, node);
                // the link items last, when what they point to has its new id
                var linkItems = mLinkItems;
                // Nulling the field before the loop is what makes ExportItem send the collected
                // links instead of collecting them again.
                mLinkItems = null;
                foreach (var linkItem in linkItems)
                    ExportItem(linkItem.Key, linkItem.Value);

                // Example: 12 items counted and processed with 2 failures gives "Exported 10 of 12
                // items".
                string result = string.Format("Exported {0} of {1} items to {2}", mItemsDone - mFailures, mItemCount, destination);
                Logger.Info(result);
                Finish(result);
            }
            catch (WebException e)
            {
                // A WebException, from an HTTP error, a timeout or an answer Send rejects, aborts
                // the whole export, since ExportItem lets it through.
                Logger.ErrorFormat("Export to {0} stopped, the grid's services did not answer: {1}", destination, e.Message);
                Finish(string.Format("Export to {0} failed: the grid's services did not answer ({1})", destination, e.Message));
            }
            catch (Exception e)
            {
                // Everything else, such as a failed login, a missing root folder or a folder the
                // service did not create, also ends the export.
                Logger.Error(string.Format("Export to {0} terminated with an error", destination), e);
                Finish(string.Format("Export to {0} failed: {1}", destination, e.Message));
            }
        }

        /// <summary>
        /// The avatar id of an account that has not logged in yet, from a login at its grid
        /// </summary>
        private static Guid Login(Account account)
        {
            // A temporary client used only to learn the avatar id; the session ends in the finally
            // block right after the id is read.
            var client = new GridClient();
            // A failed login throws with the grid's login message, which Run puts into the status.
            if (!client.Network.Login(account.FirstName, account.LastName, account.Password, Utilities.EnsureHttpProtocol(account.Grid.LoginUrl)))
                throw new InvalidOperationException("the login failed: " + client.Network.LoginMessage);
            try
            {
                // Stored on the account object, so a later export with that object skips the
                // login; it is not saved to the database here.
                account.AvatarId = client.Self.AgentID.Guid;
                return account.AvatarId;
            }
            finally
            {
                client.Network.Logout();
            }
        }

        #region Walking "My inventory"

        /// <summary>
        /// Links take their target's name, so folders created for links are named like the target.
        /// </summary>
        private static string NameOf(InventoryNode node)
        {
            if (node is FolderLink)
                return ((FolderLink)node).Target.Name;
            if (node is ItemLink)
                return ((ItemLink)node).Target.Name;
            return node.Name;
        }

        /// <summary>
        /// Recursive count: a folder sums its children, a folder link counts its target's tree, an
        /// item link counts 1 when it has a target. Example: a folder with two items and a link to
        /// a folder of three items counts 5.
        /// </summary>
        private static int CountItems(InventoryNode node)
        {
            if (node is Folder)
                return ((Folder)node).Nodes.Sum(n => CountItems(n));
            if (node is FolderLink)
                return ((FolderLink)node).Target == null ? 0 : CountItems(((FolderLink)node).Target);
            if (node is ItemLink)
                return ((ItemLink)node).Target == null ? 0 : 1;
            return node is Item ? 1 : 0;
        }

        /// <summary>
        /// A folder gets a grid folder of its name under folderId, an existing one being reused,
        /// and its new id is recorded in mNewIds before its children are exported; a flattened
        /// folder link records the parent folder instead, so its contents land beside the link.
        /// </summary>
        private void Export(Guid folderId, InventoryNode node)
        {
            if (node is Folder)
            {
                ExportContents(mNewIds[node.Id] = EnsureFolder(folderId, node.Name), (Folder)node);
            }
            else if (node is FolderLink)
            {
                var link = (FolderLink)node;
                // A link without a target exports nothing and was counted as zero.
                if (link.Target == null)
                    return;
                ExportContents(mNewIds[link.Target.Id] = link.Flattened ? folderId : EnsureFolder(folderId, link.Target.Name), link.Target);
            }
            else if (node is ItemLink)
            {
                // An item link exports its target item, so mNewIds then maps the target's id.
                if (((ItemLink)node).Target != null)
                    ExportItem(folderId, ((ItemLink)node).Target);
            }
            else if (node is Item)
            {
                ExportItem(folderId, (Item)node);
            }
        }

        private void ExportContents(Guid folderId, Folder folder)
        {
            foreach (InventoryNode child in folder.Nodes)
                Export(folderId, child);
        }

        /// <summary>
        /// Sends one item: its asset first, then an ADDITEM with a copy that has a new id, the grid
        /// folder as parent and the avatar as owner. Every call that gets past the deferral adds
        /// one to mItemsDone, whether or not it failed.
        /// </summary>
        private void ExportItem(Guid folderId, Item item)
        {
            if (item.IsLink && mLinkItems != null)
            {
                mLinkItems.Add(new KeyValuePair<Guid, Item>(folderId, item));
                return;
            }
            Status(string.Format("Exporting '{0}'", item.Name));
            try
            {
                // a link item's asset id is the id of the item it points to
                if (!item.IsLink)
                    UploadAsset(item.AssetId, item.Name, item.Description, item.CreatorId);

                // the avatar's copy of the item, with an id of its own
                Item copy = item.Clone();
                // A fresh id rather than the local one; mNewIds keeps the mapping for later links.
                // An item exported twice, for example directly and through an item link, maps to
                // its last copy.
                copy.Id = Guid.NewGuid();
                mNewIds[item.Id] = copy.Id;
                // A link whose target was exported in this run points to the target's new id;
                // otherwise its asset link stays as cloned.
                if (item.IsLink && mNewIds.ContainsKey(item.AssetId))
                    copy.AssetLink = new AssetReference(mNewIds[item.AssetId]);
                copy.ParentId = folderId;
                copy.OwnerId = mOwnerId;
                // A false or missing RESULT counts as a failure but does not stop the export.
                if (!CallInventoryForResult("ADDITEM", copy.ToOpenSimXInventory()))
                {
                    Logger.WarnFormat("The inventory service did not add the item '{0}' ({1})", item.Name, item.Id);
                    mFailures++;
                }
            }
            catch (Exception e) when (!(e is WebException))
            {
                // Errors other than WebException, including an asset or dependency the service did
                // not store, are counted against this item only; a WebException goes up to Run and
                // stops everything.
                Logger.Error(string.Format("Failed to export the item '{0}'", item.Name), e);
                mFailures++;
            }
            // Deferred links are processed after the walk, so the progress count keeps rising
            // then.
            EventPublisher.Publish(new ReportProgressEvent(++mItemsDone, mItemCount), this);
        }

        #endregion

        #region Assets

        /// <summary>
        /// Uploads an asset from the database, after the assets it uses (an object's textures and contents,
        /// a notecard's embedded items, a wearable's textures); each asset keeps its id.
        /// </summary>
        private void UploadAsset(Guid assetId, string name, string description, string creatorId)
        {
            // assets every grid has (the default textures) are not in archives nor uploaded
            if (assetId == Guid.Empty || KnownAssetIds.IsKnown(assetId) || !mUploadedAssets.Add(assetId))
                return;

            // The stored asset document is found by asset id; its kind decides below how the bytes
            // are produced.
            Asset asset = Context.Assets.GetByAssetId(mCouchDb, assetId);
            if (asset == null)
            {
                Logger.WarnFormat("The asset {0} of '{1}' is not in the database, it is not uploaded", assetId, name);
                return;
            }

            byte[] data = null;
            // An object's data is built from its prims rather than from stored bytes, and every
            // prim's textures and contents are uploaded before the object itself.
            if (asset is ObjectAsset)
            {
                var primitives = ((ObjectAsset)asset).Primitives;
                foreach (Prim prim in primitives)
                    UploadPrimDependencies(prim, name);
                // An object with no prims leaves data null and gets the warning below.
                if (primitives.Count > 0)
                    data = ToSceneObjectGroup(primitives);
            }
            else
            {
                // These steps do not exclude each other: an asset can be a notecard and a compound
                // asset and still take its data from a byte stream.
                if (asset is NotecardAsset && ((NotecardAsset)asset).TaskFolder != null)
                {
                    foreach (Item embedded in ((NotecardAsset)asset).TaskFolder.Items)
                        UploadAsset(embedded.AssetId, embedded.Name, embedded.Description, embedded.CreatorId);
                }
                if (asset is CompoundAsset)
                {
                    foreach (AssetReference sub in ((CompoundAsset)asset).SubAssets)
                        UploadAsset(sub.Reference, name, string.Empty, creatorId);
                }
                if (!string.IsNullOrEmpty(asset.ByteStreamId))
                {
                    var bytes = Context.ByteStreams.GetById(mCouchDb, asset.ByteStreamId);
                    if (bytes != null)
                        data = bytes.Data;
                }
            }

            // Also reached when the byte stream id is empty or the stream is missing; the id stays
            // in mUploadedAssets, so it is not tried again.
            if (data == null)
            {
                Logger.WarnFormat("The asset {0} of '{1}' has no data in the database, it is not uploaded", assetId, name);
                return;
            }
            // The asset's own name is used; an unnamed asset takes the name passed in, such as the
            // item's or the object's name.
            PostAsset(assetId, asset.AssetType, data, string.IsNullOrEmpty(asset.Name) ? name : asset.Name, description, creatorId);
        }

        /// <summary>
        /// Gathers the ids a prim uses, default and face textures, sculpt and mesh, and uploads
        /// each under the object's name, then the assets of the prim's contents under their own
        /// names and creators.
        /// </summary>
        private void UploadPrimDependencies(Prim prim, string objectName)
        {
            var textures = new List<Guid>();
            if (prim.DefaultTexture != null)
                textures.Add(prim.DefaultTexture.Reference);
            if (prim.Textures != null)
                textures.AddRange(prim.Textures.Select(t => t.Reference));
            if (prim.Sculpty != null)
                textures.Add(prim.Sculpty.Reference);
            if (prim.Mesh != null)
                textures.Add(prim.Mesh.Reference);

            foreach (Guid texture in textures)
                UploadAsset(texture, objectName, string.Empty, string.Empty);

            if (prim.TaskFolder != null)
            {
                foreach (Item content in prim.TaskFolder.Items)
                    UploadAsset(content.AssetId, content.Name, content.Description, content.CreatorId);
            }
        }

        /// <summary>
        /// An object's prims as OpenSim's SceneObjectGroup XML: the first prim is the root part.
        /// </summary>
        private static byte[] ToSceneObjectGroup(List<Prim> primitives)
        {
            // No XML declaration, since this text becomes the asset's bytes; UTF-8 without a byte
            // order mark.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true };
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("SceneObjectGroup");
                    writer.WriteStartElement("RootPart");
                    // The prim's own XML goes in unchanged through WriteRaw, so it has to be well
                    // formed already; the caller passes at least one prim.
                    writer.WriteRaw(Encoding.UTF8.GetString(primitives[0].ToXml()));
                    writer.WriteEndElement();
                    // OtherParts is written even for a single-prim object, empty then.
                    writer.WriteStartElement("OtherParts");
                    foreach (Prim part in primitives.Skip(1))
                    {
                        writer.WriteStartElement("Part");
                        writer.WriteRaw(Encoding.UTF8.GetString(part.ToXml()));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                // Read after the writer is disposed, so the buffered XML has been flushed into the
                // stream.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Posts an AssetBase document and requires the answer, a string element, to hold the
        /// asset's id; the asset keeps its database id, so items referring to it need no change.
        /// </summary>
        private void PostAsset(Guid assetId, AssetType type, byte[] data, string name, string description, string creatorId)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            string body;
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("AssetBase");
                    writer.WriteElementString("Data", Convert.ToBase64String(data));
                    writer.WriteStartElement("FullID");
                    writer.WriteElementString("Guid", assetId.ToString());
                    writer.WriteEndElement();
                    writer.WriteElementString("ID", assetId.ToString());
                    writer.WriteElementString("Name", Truncate(name));
                    writer.WriteElementString("Description", Truncate(description));
                    // The OpenMetaverse AssetType as its integer value.
                    writer.WriteElementString("Type", ((int)type).ToString());
                    writer.WriteElementString("Local", "false");
                    writer.WriteElementString("Temporary", "false");
                    // A null creator is sent as an empty element.
                    writer.WriteElementString("CreatorID", creatorId ?? string.Empty);
                    writer.WriteElementString("Flags", "Normal");
                    writer.WriteEndElement();
                }
                body = Encoding.UTF8.GetString(stream.ToArray());
            }

            string stored;
            using (XmlReader reader = Send(mAssetUrl, "text/xml", body, "string"))
                stored = reader.ReadElementString("string").Trim();

            // Compared with Guid.ToString's lowercase hyphenated form; any other answer throws,
            // which ExportItem counts as the item's failure.
            if (stored != assetId.ToString())
                throw new InvalidOperationException(string.Format("the asset service did not store the asset {0} of '{1}'", assetId, name));
            Logger.DebugFormat("Uploaded the asset {0} of '{1}'", assetId, name);
        }

        /// <summary>
        /// The asset service keeps at most 64 characters of a name or description
        /// </summary>
        private static string Truncate(string text)
        {
            // Null becomes empty; for example, a 70-character name keeps its first 64 characters.
            text = text ?? string.Empty;
            return text.Length > 64 ? text.Substring(0, 64) : text;
        }

        #endregion

        #region Inventory service

        /// <summary>
        /// The answer is parsed into a throwaway Folder only to read the root's id.
        /// </summary>
        private Guid GetRootFolderId()
        {
            using (XmlReader reader = CallInventory("GETROOTFOLDER", "PRINCIPAL=" + mOwnerId))
            {
                var root = new Folder();
                if (!root.UpdateFromOpenSimXInventory(reader))
                    throw new InvalidOperationException(string.Format("the inventory service has no inventory for the avatar {0}", mOwnerId));
                return root.Id;
            }
        }

        /// <summary>
        /// The id of the folder of that name in the parent folder, created when missing
        /// </summary>
        private Guid EnsureFolder(Guid parentId, string name)
        {
            // Lists the parent's content and searches its FOLDERS element for an exact,
            // case-sensitive name match, so exporting the same path again reuses folders made
            // before.
            using (XmlReader reader = CallInventory("GETFOLDERCONTENT", "PRINCIPAL=" + mOwnerId + "&FOLDER=" + parentId))
            {
                while (reader.NodeType == XmlNodeType.Element)
                {
                    // Other elements of the answer and an empty folder list are skipped.
                    if (reader.Name != "FOLDERS" || reader.IsEmptyElement)
                    {
                        reader.Skip();
                        continue;
                    }
                    reader.ReadStartElement("FOLDERS");
                    while (reader.NodeType == XmlNodeType.Element)
                    {
                        var existing = new Folder();
                        existing.UpdateFromOpenSimXInventory(reader, reader.Name);
                        // The first match wins; the using block disposes the reader on this early
                        // return.
                        if (existing.Name == name)
                            return existing.Id;
                    }
                    reader.ReadEndElement();
                }
            }

            // Only reached when no folder matched; the returned id is the one this Folder object
            // carries and sends in ADDFOLDER.
            var folder = new Folder { Name = name, ParentId = parentId };
            if (!CallInventoryForResult("ADDFOLDER", folder.ToOpenSimXInventory(mOwnerId)))
                throw new InvalidOperationException(string.Format("the inventory service did not create the folder '{0}'", name));
            Logger.DebugFormat("Created the folder '{0}' ({1})", name, folder.Id);
            return folder.Id;
        }

        private bool CallInventoryForResult(string method, string fields)
        {
            using (XmlReader reader = CallInventory(method, fields))
            {
                bool result;
                // True only when the first child is RESULT and its trimmed text parses as true, in
                // any case; anything else gives false.
                return reader.Name == "RESULT" && bool.TryParse(reader.ReadElementString("RESULT").Trim(), out result) && result;
            }
        }

        /// <summary>
        /// Posts an XInventory call, whose fields come form-encoded; the reader is left on the first child of the ServerResponse.
        /// </summary>
        private XmlReader CallInventory(string method, string fields)
        {
            // Fields are appended as given, so callers pass them already form-encoded; the caller
            // owns the returned reader and disposes it.
            XmlReader reader = Send(mInventoryUrl, "application/x-www-form-urlencoded", "METHOD=" + method + "&" + fields, "ServerResponse");
            reader.ReadStartElement("ServerResponse");
            return reader;
        }

        #endregion

        #region HTTP

        /// <summary>
        /// The service URL joined with the path (unless it ends with it already), or null when the grid has none
        /// </summary>
        private static string ServiceUrl(string baseUrl, string path)
        {
            // A null, empty or blank URL gives null, which Run treats as a missing service.
            if (string.IsNullOrWhiteSpace(baseUrl))
                return null;
            string url = Utilities.EnsureHttpProtocol(baseUrl.Trim()).TrimEnd('/');
            // A base that already ends in the path, in any case, is used as is once trailing
            // slashes are trimmed; otherwise the path is appended after a slash.
            return url.EndsWith("/" + path, StringComparison.OrdinalIgnoreCase) ? url : url + "/" + path;
        }

        /// <summary>
        /// Posts the body and returns a reader on the answer's root element, which must be the expected one;
        /// anything else counts as a service that does not answer.
        /// </summary>
        private static XmlReader Send(string url, string contentType, string body, string rootElement)
        {
            // Every call is a POST; GetResponse throws a WebException for error statuses and
            // timeouts, and it reaches Run.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Timeout = MainClass.LongTimeout;

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // ContentLength is the UTF-8 byte count, not the string length, so non-ASCII names are
            // sent whole.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);

            string answer;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                answer = reader.ReadToEnd();

            // Whitespace is dropped so callers can step through elements by NodeType; DTDs are
            // refused and no resolver is set.
            var settings = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XmlReader xml = XmlReader.Create(new StringReader(answer), settings);
            bool expected;
            try
            {
                // Only the root element is checked here; malformed XML further in surfaces later,
                // while callers read.
                expected = xml.MoveToContent() == XmlNodeType.Element && xml.Name == rootElement;
            }
            catch (XmlException)
            {
                expected = false;
            }
            if (expected)
                return xml;
            xml.Close();
            // A wrong root or an unparsable start becomes a WebException, so Run reports services
            // that did not answer.
            throw new WebException(string.Format("{0} gave an unexpected answer", url));
        }

        #endregion

        private void Status(string message)
        {
            EventPublisher.Publish(new StatusMessageEvent(message), this);
        }

        private void Finish(string message)
        {
            // Progress is reset to 0 of 1 before the final message, on success and failure alike.
            EventPublisher.Publish(new ReportProgressEvent(0, 1), this);
            Status(message);
        }
    }
}
