// The grid stand-in (a plain replacement for a Second Life / OpenSim grid, a game's server, not a rebuild): its in-memory
// users, inventory folders and items, and assets, with their OpenSim XInventory / AssetBase XML forms.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace GridServer
{
    /// <summary>
    /// Keeps the grid's users, inventory folders, items and assets in memory and converts them to
    /// and from the form fields and XML of the XInventory and asset calls. AddUser has to come
    /// first for an account: it creates the user's root folder. AddFolder then accepts a folder
    /// only for an owner who has a user and under a parent folder of that owner, and AddItem
    /// accepts an item only into a folder of its owner. Each stored or deleted entry bumps the
    /// Version of the folders it leaves or enters through Touch. Every access to the four
    /// collections happens under the one lock, so request threads may call in at once.
    /// </summary>
    public class User
    {
        public string FirstName;
        public string LastName;
        public string PasswordHash; // "$1$" + MD5 hex of the password
        public Guid AgentId;
        public Guid RootFolderId;

        public bool CheckPassword(string given)
        {
            if (string.IsNullOrEmpty(given))
                return false;
            if (!given.StartsWith("$1$"))
                given = GridStore.Md5Password(given);
            return string.Equals(given, PasswordHash, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class InventoryFolder
    {
        public Guid ParentID;
        public int Type;
        public int Version;
        public string Name;
        public Guid Owner;
        public Guid ID;

        public static InventoryFolder FromForm(NameValueCollection form)
        {
            return new InventoryFolder
            {
                ParentID = Program.ParseGuid(form["ParentID"]),
                Type = GridStore.ParseInt(form["Type"], -1),
                Version = GridStore.ParseInt(form["Version"], 1),
                Name = form["Name"] ?? string.Empty,
                Owner = Program.ParseGuid(form["Owner"]),
                ID = Program.ParseGuid(form["ID"])
            };
        }

        public XElement ToXml(string name)
        {
            return new XElement(name, new XAttribute("type", "List"),
                new XElement("ParentID", ParentID),
                new XElement("Type", Type),
                new XElement("Version", Version),
                new XElement("Name", Name),
                new XElement("Owner", Owner),
                new XElement("ID", ID));
        }
    }

    public class InventoryItem
    {
        public Guid AssetID;
        public int AssetType;
        public int BasePermissions;
        public int CreationDate;
        public string CreatorId;
        public string CreatorData;
        public int CurrentPermissions;
        public string Description;
        public int EveryOnePermissions;
        public int Flags;
        public Guid Folder;
        public Guid GroupID;
        public bool GroupOwned;
        public int GroupPermissions;
        public Guid ID;
        public int InvType;
        public string Name;
        public int NextPermissions;
        public Guid Owner;
        public int SalePrice;
        public int SaleType;

        public static InventoryItem FromForm(NameValueCollection form)
        {
            bool groupOwned;
            return new InventoryItem
            {
                AssetID = Program.ParseGuid(form["AssetID"]),
                AssetType = GridStore.ParseInt(form["AssetType"], -1),
                BasePermissions = GridStore.ParseInt(form["BasePermissions"], 0),
                CreationDate = GridStore.ParseInt(form["CreationDate"], 0),
                CreatorId = form["CreatorId"] ?? Guid.Empty.ToString(),
                CreatorData = form["CreatorData"] ?? string.Empty,
                CurrentPermissions = GridStore.ParseInt(form["CurrentPermissions"], 0),
                Description = form["Description"] ?? string.Empty,
                EveryOnePermissions = GridStore.ParseInt(form["EveryOnePermissions"], 0),
                Flags = GridStore.ParseInt(form["Flags"], 0),
                Folder = Program.ParseGuid(form["Folder"]),
                GroupID = Program.ParseGuid(form["GroupID"]),
                GroupOwned = bool.TryParse(form["GroupOwned"], out groupOwned) && groupOwned,
                GroupPermissions = GridStore.ParseInt(form["GroupPermissions"], 0),
                ID = Program.ParseGuid(form["ID"]),
                InvType = GridStore.ParseInt(form["InvType"], -1),
                Name = form["Name"] ?? string.Empty,
                NextPermissions = GridStore.ParseInt(form["NextPermissions"], 0),
                Owner = Program.ParseGuid(form["Owner"]),
                SalePrice = GridStore.ParseInt(form["SalePrice"], 0),
                SaleType = GridStore.ParseInt(form["SaleType"], 0)
            };
        }

        // the elements in the order OpenSim writes them (and Item.UpdateFromOpenSimXInventory reads them)
        public XElement ToXml(string name)
        {
            return new XElement(name, new XAttribute("type", "List"),
                new XElement("AssetID", AssetID),
                new XElement("AssetType", AssetType),
                new XElement("BasePermissions", BasePermissions),
                new XElement("CreationDate", CreationDate),
                new XElement("CreatorId", CreatorId),
                new XElement("CreatorData", CreatorData),
                new XElement("CurrentPermissions", CurrentPermissions),
                new XElement("Description", Description),
                new XElement("EveryOnePermissions", EveryOnePermissions),
                new XElement("Flags", Flags),
                new XElement("Folder", Folder),
                new XElement("GroupID", GroupID),
                new XElement("GroupOwned", GroupOwned ? "True" : "False"),
                new XElement("GroupPermissions", GroupPermissions),
                new XElement("ID", ID),
                new XElement("InvType", InvType),
                new XElement("Name", Name),
                new XElement("NextPermissions", NextPermissions),
                new XElement("Owner", Owner),
                new XElement("SalePrice", SalePrice),
                new XElement("SaleType", SaleType));
        }
    }

    public class StoredAsset
    {
        public Guid ID;
        public string Name;
        public string Description;
        public int Type;
        public bool Local;
        public bool Temporary;
        public string CreatorID;
        public string Flags;
        public byte[] Data;
    }

    public class GridStore
    {
        public const int RootFolderType = 9; // AssetType.RootFolder

        readonly object mLock = new object();
        readonly List<User> mUsers = new List<User>();
        readonly Dictionary<Guid, InventoryFolder> mFolders = new Dictionary<Guid, InventoryFolder>();
        readonly Dictionary<Guid, InventoryItem> mItems = new Dictionary<Guid, InventoryItem>();
        readonly Dictionary<Guid, StoredAsset> mAssets = new Dictionary<Guid, StoredAsset>();

        /// <summary>
        /// OpenSim's authentication service keeps a salted hash of the password; this stub keeps
        /// only the unsalted "$1$" form a login sends, so CheckPassword compares against it
        /// directly, hashing a plain password first.
        /// </summary>
        public static string Md5Password(string password)
        {
            using (var md5 = MD5.Create())
                return "$1$" + string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
        }

        // int fields as OpenSim keeps them: a permission mask above int.MaxValue is kept as its signed value
        public static int ParseInt(string text, int missing)
        {
            long value;
            if (!long.TryParse(text, out value))
                return missing;
            return unchecked((int)value);
        }

        public User AddUser(string first, string last, string password)
        {
            lock (mLock)
            {
                // the agent id follows from the name, so an account keeps it across runs of the stand-in
                Guid agentId;
                using (var md5 = MD5.Create())
                    agentId = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes((first + " " + last).ToLowerInvariant())));
                var root = new InventoryFolder { ParentID = Guid.Empty, Type = RootFolderType, Version = 1, Name = "My Inventory", Owner = agentId, ID = Guid.NewGuid() };
                mFolders[root.ID] = root;
                var user = new User { FirstName = first, LastName = last, PasswordHash = Md5Password(password), AgentId = agentId, RootFolderId = root.ID };
                mUsers.Add(user);
                return user;
            }
        }

        public User FindUser(string first, string last)
        {
            lock (mLock)
                return mUsers.FirstOrDefault(u => string.Equals(u.FirstName, first, StringComparison.OrdinalIgnoreCase)
                                               && string.Equals(u.LastName, last, StringComparison.OrdinalIgnoreCase));
        }

        bool IsUser(Guid agentId)
        {
            return mUsers.Any(u => u.AgentId == agentId);
        }

        public InventoryFolder GetRootFolder(Guid principal)
        {
            lock (mLock)
            {
                var user = mUsers.FirstOrDefault(u => u.AgentId == principal);
                return user != null ? mFolders[user.RootFolderId] : null;
            }
        }

        public InventoryFolder GetFolder(Guid id)
        {
            lock (mLock)
                return mFolders.ContainsKey(id) ? mFolders[id] : null;
        }

        public InventoryFolder GetFolderForType(Guid principal, int type)
        {
            lock (mLock)
                return mFolders.Values.FirstOrDefault(f => f.Owner == principal && f.Type == type);
        }

        public List<InventoryFolder> GetSubFolders(Guid parentId)
        {
            lock (mLock)
                return mFolders.Values.Where(f => f.ParentID == parentId && parentId != Guid.Empty).OrderBy(f => f.Name).ToList();
        }

        public List<InventoryItem> GetItems(Guid folderId)
        {
            lock (mLock)
                return mItems.Values.Where(i => i.Folder == folderId).OrderBy(i => i.Name).ToList();
        }

        public InventoryItem GetItem(Guid id)
        {
            lock (mLock)
                return mItems.ContainsKey(id) ? mItems[id] : null;
        }

        // a folder goes under an existing folder of the same owner; storing it again updates it
        public bool AddFolder(InventoryFolder folder)
        {
            lock (mLock)
            {
                InventoryFolder parent;
                if (folder.ID == Guid.Empty || !IsUser(folder.Owner)
                    || !mFolders.TryGetValue(folder.ParentID, out parent) || parent.Owner != folder.Owner
                    || (mFolders.ContainsKey(folder.ID) && mFolders[folder.ID].Owner != folder.Owner)
                    || IsDescendantOf(folder.ParentID, folder.ID))
                    return false;
                if (mFolders.ContainsKey(folder.ID))
                    Touch(mFolders[folder.ID].ParentID);
                mFolders[folder.ID] = folder;
                Touch(folder.ParentID);
                return true;
            }
        }

        bool IsDescendantOf(Guid folderId, Guid ancestorId)
        {
            for (var id = folderId; id != Guid.Empty && mFolders.ContainsKey(id); id = mFolders[id].ParentID)
                if (id == ancestorId)
                    return true;
            return false;
        }

        // an item goes into an existing folder of its owner; storing it again updates it
        public bool AddItem(InventoryItem item)
        {
            lock (mLock)
            {
                InventoryFolder folder;
                if (item.ID == Guid.Empty || !mFolders.TryGetValue(item.Folder, out folder) || folder.Owner != item.Owner
                    || (mItems.ContainsKey(item.ID) && mItems[item.ID].Owner != item.Owner))
                    return false;
                if (item.CreationDate == 0)
                    item.CreationDate = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                if (mItems.ContainsKey(item.ID))
                    Touch(mItems[item.ID].Folder);
                mItems[item.ID] = item;
                Touch(item.Folder);
                return true;
            }
        }

        public bool UpdateItem(InventoryItem item)
        {
            lock (mLock)
            {
                InventoryItem old;
                if (!mItems.TryGetValue(item.ID, out old) || old.Owner != item.Owner)
                    return false;
                InventoryFolder folder;
                if (!mFolders.TryGetValue(item.Folder, out folder) || folder.Owner != item.Owner)
                    item.Folder = old.Folder;
                if (item.CreationDate == 0)
                    item.CreationDate = old.CreationDate;
                mItems[item.ID] = item;
                Touch(old.Folder);
                Touch(item.Folder);
                return true;
            }
        }

        public bool DeleteItems(Guid principal, IEnumerable<Guid> ids)
        {
            lock (mLock)
            {
                bool all = true;
                foreach (var id in ids)
                {
                    InventoryItem item;
                    if (mItems.TryGetValue(id, out item) && item.Owner == principal)
                    {
                        mItems.Remove(id);
                        Touch(item.Folder);
                    }
                    else
                        all = false;
                }
                return all;
            }
        }

        void Touch(Guid folderId)
        {
            if (mFolders.ContainsKey(folderId))
                mFolders[folderId].Version++;
        }

        // POST /assets: an <AssetBase>; an asset already stored under that id is kept (assets do not change)
        public string StoreAsset(XElement assetBase)
        {
            Func<string, string> value = name =>
            {
                var e = assetBase.Elements().FirstOrDefault(x => x.Name.LocalName == name);
                return e != null ? e.Value : null;
            };
            var fullId = assetBase.Elements().FirstOrDefault(x => x.Name.LocalName == "FullID");
            Guid id = Program.ParseGuid(value("ID"));
            if (id == Guid.Empty && fullId != null)
                id = Program.ParseGuid(fullId.Value);
            if (id == Guid.Empty)
                id = Guid.NewGuid();
            bool local, temporary;
            var asset = new StoredAsset
            {
                ID = id,
                Name = value("Name") ?? string.Empty,
                Description = value("Description") ?? string.Empty,
                Type = ParseInt(value("Type"), -1),
                Local = bool.TryParse(value("Local"), out local) && local,
                Temporary = bool.TryParse(value("Temporary"), out temporary) && temporary,
                CreatorID = value("CreatorID") ?? Guid.Empty.ToString(),
                Flags = string.IsNullOrEmpty(value("Flags")) ? "Normal" : value("Flags"),
                Data = Convert.FromBase64String(value("Data") ?? string.Empty)
            };
            lock (mLock)
                if (!mAssets.ContainsKey(id))
                    mAssets[id] = asset;
            return id.ToString();
        }

        public XElement GetAsset(string idText)
        {
            StoredAsset asset;
            lock (mLock)
                if (!mAssets.TryGetValue(Program.ParseGuid(idText), out asset))
                    return null;
            return new XElement("AssetBase",
                new XElement("Data", Convert.ToBase64String(asset.Data)),
                new XElement("FullID", new XElement("Guid", asset.ID)),
                new XElement("ID", asset.ID),
                new XElement("Name", asset.Name),
                new XElement("Description", asset.Description),
                new XElement("Type", asset.Type),
                new XElement("Local", asset.Local ? "true" : "false"),
                new XElement("Temporary", asset.Temporary ? "true" : "false"),
                new XElement("CreatorID", asset.CreatorID),
                new XElement("Flags", asset.Flags));
        }
    }
}
