/*
 * Reads an inventory archive, a gzip-compressed tar file that may itself sit inside a zip file,
 * one entry at a time. The constructor builds a chain of file, gzip and tar streams and uses Read
 * to consume the first entry, which must be the archive.xml header. Each later Read call copies
 * the current entry into memory, resolves long-name entries, classifies the path into FolderType,
 * AssetType and Id, and then advances the tar reader. Path and FullPath split the path that was
 * read most recently. EntryCount opens the file on its own and only counts entries.
 */
using System;
using System.Text;
using System.Collections.Generic;
using OpenMetaverseTypes = OpenMetaverse;
using System.IO;

using System.Web; //For html decode, quick and dirty

using ICSharpCode.SharpZipLib.Tar; //For tarball
using ICSharpCode.SharpZipLib.GZip; //For tar.gz
using ICSharpCode.SharpZipLib.Zip;


namespace MyInventory.Sources.Iar
{
    public class IarReader : IDisposable
    {
        /// <summary>
        /// If any step after opening the file fails, including the header check, the file stream is
        /// closed and the exception is rethrown.
        /// </summary>
        public IarReader(string filepath)
        {
            //Open necessary sub-stream
            mFile = new FileStream(filepath, FileMode.Open, FileAccess.Read);
            try
            {
                // The comparison is exact and case-sensitive, so a file ending in ".ZIP" takes the
                // plain gzip branch.
                if(System.IO.Path.GetExtension(filepath) == ".zip")
                {
                    // For a zip file, the embedded archive has already been copied into memory, so
                    // the gzip stream reads from that copy rather than from mFile.
                    mGZip = new System.IO.Compression.GZipStream(FindIarStreamInZipfile(mFile), System.IO.Compression.CompressionMode.Decompress);
                }
                else
                {
                    //See SocialMetaverse/iar-v1.1 for details of IAR files
                    mGZip = new System.IO.Compression.GZipStream(mFile, System.IO.Compression.CompressionMode.Decompress);
                }
                    //    ^---assumes .iar compressed with gzip, any other formats supported?
                //Get first Entry
                mTar = new TarInputStream(mGZip);
                // The first entry is held here so that the Read call inside ReadHeader consumes
                // it.
                mCurrentTarEntry = mTar.GetNextEntry();
                //Parse header
                this.ReadHeader();
            }
            catch
            {
                mFile.Close();
                throw;
            }
        }

        //Search for a file with of name %*_inventory.iar% in archive
        static System.IO.Stream FindIarStreamInZipfile(Stream fileStream)
        {
            // Scans the zip entries in order and returns the first unencrypted file entry whose
            // extension IarSource.IsValidExtension accepts, copied into memory with its position
            // reset to 0. If no entry qualifies, it throws IarException.
            using (var zipfileStream = new ZipInputStream(fileStream))
            {
                ZipEntry zipEntry = zipfileStream.GetNextEntry();
                while (zipEntry != null)
                {
                    if(   zipEntry.IsFile 
                       && IarSource.IsValidExtension(System.IO.Path.GetExtension(zipEntry.Name))
                       && !zipEntry.IsCrypted
                       )
                    {
                        var data = new MemoryStream();
                        // ZipInputStream only yields the current entry's data, so this copies just
                        // the matching file.
                        zipfileStream.CopyTo(data);
                        data.Position = 0;
                        return data;
                    }

                    zipEntry = zipfileStream.GetNextEntry();
                }
            }
            //No Iar file found
            throw new IarException("No inventory archive found in zip file");
        }

        public static int EntryCount(string filepath)
        {
            FileStream file = new FileStream(filepath, FileMode.Open, FileAccess.Read);
            System.IO.Compression.GZipStream gzip;
            if (System.IO.Path.GetExtension(filepath) == ".zip")
            {
                gzip = new System.IO.Compression.GZipStream(FindIarStreamInZipfile(file), System.IO.Compression.CompressionMode.Decompress);
            }
            else
            {
                gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
            }

            var tar = new TarInputStream(gzip);
            int entryCount = 0;
            var current = tar.GetNextEntry();
            while (current != null)
            {
                if (current.Name != "archive.xml"
                    && current.Name != "././@LongLink")
                {
                    entryCount++;
                }
                current = tar.GetNextEntry();
            }
            gzip.Close();
            file.Close();
            return entryCount;
        }

		/// <summary>
		/// Reads the first entry through Read and requires it to be archive.xml with non-empty
		/// data; otherwise it throws IarException. It also records whether the archive was empty.
		/// </summary>
		void ReadHeader()
		{
			mEofReached = !this.Read(out string filePath, out Stream data);
			if(mEofReached || filePath != "archive.xml" || data == null || data.Length == 0) 
                throw new IarException();

			ParseHeader(data);
		}

        void ParseHeader(Stream content)
        {
        }

        /// <summary>
        /// TarInputStream limits reads to the current entry, so CopyTo copies exactly one entry's
        /// bytes. Position is reset so callers can read from the start.
        /// </summary>
        Stream ReadEntry()
        {
            var data = new MemoryStream();
            mTar.CopyTo(data);
            data.Position = 0;
            return data;
        }

        /// <summary>
        /// Returns false once no entry remains. Otherwise it fills filePath and data, updates the
        /// classification properties, stores the path for Path, and returns true.
        /// </summary>
        public bool Read(out string filePath, out Stream data)
        {
            filePath = null;
            data = null;
            if(mEofReached || mCurrentTarEntry == null)
            {
               return false;
            }
            
            filePath = mCurrentTarEntry.Name;
            data = ReadEntry();
            // This is the tar long-name convention: this entry's data holds the real name, and the
            // next entry holds the content. Both are consumed, so callers see one combined entry.
            if(filePath == "././@LongLink")
            {
                // Read next entry, with contains real file path/name.
                filePath = new StreamReader(data, Encoding.UTF8).ReadToEnd();

                // Cannot use DataHandler  due to wrong length field
                mCurrentTarEntry = mTar.GetNextEntry();
                if (mCurrentTarEntry == null)
                {
                    throw new IarException("Malformed tar stream");
                }

                // Read actual data
                data = ReadEntry();
            }

            // Resetting here keeps values from the previous entry from carrying over to paths that
            // match no rule.
            FolderType = FolderType.None;
            AssetType = OpenMetaverseTypes.AssetType.Unknown;
            Id = Guid.Empty;
            // The first matching prefix wins. A path under none of the known folders leaves
            // FolderType as None.
            foreach(KeyValuePair<string, FolderType> knownFolder in knownFolders)
            {
                if(filePath.StartsWith(knownFolder.Key))
                {
                    FolderType = knownFolder.Value;
                    break;
                }
            }

            // For example, "assets/X_texture.jp2" gives AssetType Texture and an Id parsed from
            // "X", the text before the first underscore.
            if(FolderType == FolderType.Asset)
            {
                foreach(KeyValuePair<OpenMetaverseTypes.AssetType, string> assetTypeName in assetTypeNames)
                {
                    if(filePath.EndsWith(assetTypeName.Value))
                    {
                        AssetType = assetTypeName.Key;
                        break;
                    }
                }

                Id = GetGuidFromAssetFilename(System.IO.Path.GetFileName(filePath));
            }
            else if(FolderType == FolderType.Inventory)
            {
                // A directory entry such as "inventory/Clothes__X/" has an empty file name, so Id
                // stays Guid.Empty.
                string libItemFilename = System.IO.Path.GetFileNameWithoutExtension(filePath);
                if(libItemFilename.Length > 0)
                    Id = GetGuidFromInventoryFilename(libItemFilename);
           }

            mFilePath = filePath;

            // Advancing here means mCurrentTarEntry always holds the next unread entry, and null
            // marks the end of the archive.
            mCurrentTarEntry = mTar.GetNextEntry();

            // Return false when there are no more entries
            return true;
        }

        /// <summary>
        /// The result is computed lazily, so it reflects mFilePath at the time of enumeration,
        /// which may be after later Read calls. Element 0, the top folder such as "inventory", is
        /// skipped, and only the last element has IsFolder set to false. For example,
        /// "inventory/Clothes__A/Shirt__B.xml" gives the folder Clothes with id A, then the item
        /// Shirt with id B.
        /// </summary>
        public IEnumerable<PathElement> Path
        {
            get
            {
                string[] elements = (System.IO.Path.GetDirectoryName(mFilePath) + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(mFilePath))
                    .Split(new char[]{'/', System.IO.Path.DirectorySeparatorChar});

                int offset = 1;
                while(offset < elements.Length)
                {
                    bool isFolder = true;
                    if(offset == (elements.Length - 1))
                    {
                        isFolder = false;
                    }

                    PathElement elem;
                    // An element containing "__" is split into a name and a Guid. The last element
                    // of an asset path gets an empty name and the asset Guid. Any other element
                    // keeps its HTML-decoded text and Guid.Empty.
                    if(elements[offset].Contains("__"))
                    {
						string filename = GetNameFromInventoryFilename(elements[offset]);
                        Guid id = GetGuidFromInventoryFilename(elements[offset]);
                        
                        elem = new PathElement(filename, id, isFolder);
                    }
                    else if(FolderType == FolderType.Asset && offset == (elements.Length - 1))
                    {
                        elem = new PathElement(string.Empty, GetGuidFromAssetFilename(elements[offset]), isFolder);
                    }
                    else
                    {
                        elem = new PathElement(HttpUtility.HtmlDecode(elements[offset]), Guid.Empty, isFolder);
                    }

                    ++offset;
                    yield return elem;
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern; the finalizer is suppressed because the streams are released
        /// here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #region Private members
        public Guid GetGuidFromAssetFilename(string filename)
        {
            //Asset files always have {UUID}_*, so split to get the UUID (!what if filename doesnt contain '_'?)
            return new Guid(filename.Substring(0, filename.IndexOf("_")));
        }

        /// <summary>
        /// Takes the text after the first "__". The Guid constructor throws FormatException if that
        /// text is not a valid GUID.
        /// </summary>
        public Guid GetGuidFromInventoryFilename(string filename)
        {
            //Inventory paths are "{name}__{guid}", so get the UUID from there
            return new Guid(filename.Substring(filename.IndexOf("__")+2));
        }

        /// <summary>
        /// Takes the text before the first "__" and HTML-decodes it, so "A&amp;amp;B__X" gives
        /// "A&amp;B".
        /// </summary>
        public string GetNameFromInventoryFilename(string filename)
        {
            //Inventory paths are "{name}__{guid}", so get the name from there
            return HttpUtility.HtmlDecode(filename.Substring(0, filename.IndexOf("__")));
        }

        public Guid Id { get; private set; }

        public FolderType FolderType { get; private set; }

        public OpenMetaverseTypes.AssetType AssetType { get; private set; }

        /// <summary>
        /// Joins the Path element names with '/'. In the earlier example this gives
        /// "Clothes/Shirt", without the top-level folder.
        /// </summary>
        public string FullPath()
        {
            StringBuilder builder = new StringBuilder();
            bool first = true;
            
            foreach(PathElement element in Path)
            {
                if(!first)
                    builder.Append("/");
                else
                    first = false;

                builder.Append(element.Name);
            }
            
            return builder.ToString();
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Only the gzip and file streams are
        /// closed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

            if(!this.disposed)
            {
                if(disposing)
                {
                    mGZip.Close();
                    mFile.Close();
                }
            }
            disposed = true;
        }
#endregion
        #region Member variables
        FileStream mFile;
        System.IO.Compression.GZipStream mGZip;
        TarInputStream mTar;
        bool mEofReached;
        string mFilePath;
        TarEntry mCurrentTarEntry;
        bool disposed;
        #endregion
        #region Tables
        /// <summary>
        /// Each prefix ends with '/', so a name such as "assetsX/" matches none of them. No prefix
        /// is a prefix of another, so dictionary order does not affect the match.
        /// </summary>
        readonly Dictionary<string, FolderType> knownFolders = new Dictionary<string, FolderType>()
        {
            {"assets/",    FolderType.Asset},
            {"objects/",   FolderType.Object},
            {"inventory/", FolderType.Inventory},
            {"terrains/",  FolderType.Terrain},
            {"settings/",  FolderType.Setting}
        };
        
        /// <summary>
        /// Keys are matched by suffix. No suffix in this table ends with another one, so the
        /// enumeration order in Read does not change which type is found.
        /// </summary>
        readonly Dictionary<OpenMetaverseTypes.AssetType, string> assetTypeNames = new Dictionary<OpenMetaverseTypes.AssetType, string>()
        {
            {OpenMetaverseTypes.AssetType.Animation,         "_animation.bvh"},
            {OpenMetaverseTypes.AssetType.Bodypart,          "_bodypart.txt"},
            {OpenMetaverseTypes.AssetType.CallingCard,       "_callingcard.txt"},
            {OpenMetaverseTypes.AssetType.Clothing,          "_clothing.txt"},
            {OpenMetaverseTypes.AssetType.Folder,            "_folder.txt"},
            {OpenMetaverseTypes.AssetType.Gesture,           "_gesture.txt"},
            {OpenMetaverseTypes.AssetType.ImageJPEG,         "_image.jpg"},
            {OpenMetaverseTypes.AssetType.ImageTGA,          "_image.tga"},
            {OpenMetaverseTypes.AssetType.Landmark,          "_landmark.txt"},
            {OpenMetaverseTypes.AssetType.LostAndFoundFolder,"_lostandfoundfolder.txt"},
            {OpenMetaverseTypes.AssetType.LSLBytecode,       "_bytecode.lso"},
            {OpenMetaverseTypes.AssetType.LSLText,           "_script.lsl"},
            {OpenMetaverseTypes.AssetType.Notecard,          "_notecard.txt"},
            {OpenMetaverseTypes.AssetType.Object,            "_object.xml"},
            {OpenMetaverseTypes.AssetType.RootFolder,        "_rootfolder.txt"},
            {OpenMetaverseTypes.AssetType.Simstate,          "_simstate.bin"},
            {OpenMetaverseTypes.AssetType.SnapshotFolder,    "_snapshotfolder.txt"},
            {OpenMetaverseTypes.AssetType.Sound,             "_sound.ogg"},
            {OpenMetaverseTypes.AssetType.SoundWAV,          "_sound.wav"},
            {OpenMetaverseTypes.AssetType.Texture,           "_texture.jp2"},
            {OpenMetaverseTypes.AssetType.TextureTGA,        "_texture.tga"},
            {OpenMetaverseTypes.AssetType.TrashFolder,       "_trashfolder.txt"}
        };
        #endregion

        /// <summary>
        /// An immutable step of Path: a decoded name, an id that is Guid.Empty when the element has
        /// none, and whether the step is a folder.
        /// </summary>
        public class PathElement
        {
            public PathElement(string name, Guid id, bool isFolder)
            {
                this.Id = id;
                this.Name = name;
                this.IsFolder = isFolder;
            }
            
            public Guid Id { get; private set; }
            public string Name { get; private set; }
            public bool IsFolder { get; private set; }
        }
    }
}
