/*
 * Holds a set of named files plus an XML info document, loads them from a zip archive, a folder,
 * an FTP or HTTP URL or a shared in-memory cache, and writes them back out as a zip file, a zip
 * byte array or a folder. Load(path) first tries the static Cache, then picks a loader by URL
 * scheme or by whether the path is a directory or a file. Each loader resets the ready handle,
 * asks ShouldLoad whether a sibling .info version document justifies a load, fills _PackageInfo,
 * _FileNames and _FileData when it does, then sets the handle, reports progress 100 and calls the
 * ready callback. File bytes live in _FileData under lower-cased names, while _FileNames keeps the
 * names as given and in info-document order. Get and the info accessors refuse to run until the
 * ready handle is set, and the cache package, the progress event and the loaded-assembly table are
 * static, shared by every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Ionic.Zip;
using System.Drawing;

namespace lanvoRo.Component
{
    /// <summary>
    /// The constructor is protected, so outside code gets instances only through the static Load
    /// overloads or a derived class.
    /// </summary>
    public class Package
    {
        #region Events
        /// <summary>
        /// Receives the path or URL being loaded and a percentage; loaders send 0 at the start and
        /// on failure, 100 at the end, and 50 throughout a download whose length is unknown.
        /// </summary>
        public delegate void PackageLoadProgressHandler(string packagePath, int percent);
        /// <summary>
        /// Backing field for OnPackageLoadProgress; loaders test it for null and invoke it directly
        /// on the loading thread.
        /// </summary>
        private static PackageLoadProgressHandler _OnPackageLoadProgress;
        /// <summary>
        /// Package whose _FileData LoadFromCache searches, keyed by the lower-cased file name of
        /// the requested package; a package built by Load(Package[]) has exactly that layout. Null
        /// turns the cache lookup off.
        /// </summary>
        public static Package Cache
        {
            get { return Package._Cache; }
            set { Package._Cache = value; }
        }

        /// <summary>
        /// Synchronized accessors on a static member lock on the Package type, so concurrent
        /// subscribers do not lose each other's handlers.
        /// </summary>
        public static event PackageLoadProgressHandler OnPackageLoadProgress
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                Package._OnPackageLoadProgress += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                Package._OnPackageLoadProgress -= value;
            }
        }

        #endregion
        #region Enums
        /// <summary>
        /// Recorded by the loaders; Get uses File and Folder to read entries it has not stored, and
        /// GetAssembly uses Folder to load from disk. Invalid is the default value, which
        /// Load(Package[]) leaves in place.
        /// </summary>
        public enum PackageLocation
        {
            Invalid,
            File,
            Folder,
            Memory,
            Ftp,
            Http,
            Cache
        }
        #endregion
        #region Member Variables
        /// <summary>
        /// Zip path, folder path or URL passed to Load; "." for a Memory package and only the
        /// package file name for a Cache package.
        /// </summary>
        protected string _PackagePath;
        protected PackageLocation _Location;
        /// <summary>
        /// Its /package/files/file elements list the file names, and the root's version attribute
        /// drives ShouldLoad; it stays empty until a loader fills it.
        /// </summary>
        protected XmlDocument _PackageInfo = new XmlDocument();
        /// <summary>
        /// Names as given, in info-document order; the SaveTo methods iterate this list.
        /// </summary>
        protected List<string> _FileNames = new List<string>();
        protected Hashtable _FileData = new Hashtable();
        /// <summary>
        /// Starts unset; each loader resets it and sets it only after a successful pass, so a
        /// failed load leaves it unset and Get keeps refusing.
        /// </summary>
        protected ManualResetEvent _ReadyWaitHandle = new ManualResetEvent(false);
        protected static Package _Cache = null;
        /// <summary>
        /// Assemblies keyed by full name across all packages; GetAssembly hands back the first copy
        /// registered and ResolveAssembly reads from it.
        /// </summary>
        protected static Hashtable _LoadedAssemblies = new Hashtable();
        #endregion
        #region Constructors
        protected Package()
        {
        }

        #endregion
        #region Properties
        public string PackagePath
        {
            get { return this._PackagePath; }
        }

        public PackageLocation Location
        {
            get { return this._Location; }
        }

        public string PackageInfo
        {
            get { return this._PackageInfo.DocumentElement.OuterXml; }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the package's own list.
        /// </summary>
        public string[] FileNames
        {
            get { return this._FileNames.ToArray(); }
        }

        public WaitHandle ReadyWaitHandle
        {
            get { return this._ReadyWaitHandle; }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Blocks for up to 30000 ms, that is 30 seconds.
        /// </summary>
        public bool WaitUntilReady()
        {
            return this.WaitUntilReady(30000);
        }

        public bool WaitUntilReady(int millisecondsTimeout)
        {
            // True once the handle is set, false if the timeout passes first; Timeout.Infinite
            // (-1) waits without limit.
            return this._ReadyWaitHandle.WaitOne(millisecondsTimeout, false);
        }

        /// <summary>
        /// Case-insensitive, matching the lower-cased keys of _FileData: "Logo.PNG" finds
        /// "logo.png".
        /// </summary>
        public bool Contains(string fileName)
        {
            foreach (string f in this._FileNames)
            {
                if (f.ToLower() == fileName.ToLower()) return true;
            }
            return false;
        }

        public Image GetImage(string fileName)
        {
            // Builds a fresh MemoryStream over Get's bytes on each call, so it inherits Get's
            // ready check.
            return Image.FromStream(this.GetStream(fileName));
        }

        public Icon GetIcon(string fileName)
        {
            return new Icon(this.GetStream(fileName));
        }

        public System.IO.Stream GetStream(string fileName)
        {
            return new System.IO.MemoryStream(this.Get(fileName));
        }

        /// <summary>
        /// Folder packages load straight from the file on disk with LoadFrom; every other location
        /// loads from the bytes that Get returns.
        /// </summary>
        public Assembly GetAssembly(string fileName)
        {
            Assembly asm = null;
            if (this._Location == PackageLocation.Folder)
                asm = Assembly.LoadFrom(System.IO.Path.Combine(this._PackagePath, fileName));
            else
                asm = Assembly.Load(this.Get(fileName));

            // When an earlier call already registered the same full name, that earlier assembly is
            // returned and the one just loaded is not registered.
            if (asm != null)
            {
                if (Package._LoadedAssemblies[asm.FullName] != null) // avoid loading a local copy if already loaded from another package
                    return Package._LoadedAssemblies[asm.FullName] as Assembly;
                Package._LoadedAssemblies[asm.FullName] = asm;
            }
            return asm;
        }

        /// <summary>
        /// Needs the exact full display name, and finds only assemblies that GetAssembly has
        /// returned before.
        /// </summary>
        public static Assembly ResolveAssembly(string name)
        {
            return Package._LoadedAssemblies[name] as Assembly;
        }

        /// <summary>
        /// The duplicate check is exact-case against _FileNames while the data key is lower-cased,
        /// so adding "A.txt" after "a.txt" passes the check and replaces the stored bytes. The info
        /// document must already have /package/files, as Load(Package[]) builds it. No ready check
        /// is made.
        /// </summary>
        public void AddFile(string fileName, byte[] fileData)
        {
            if (this._FileNames.Contains(fileName))
                throw new PackageException(String.Format("File {0} already loaded.", fileName));

            // The element is only attached after /package/files is found, so a throw leaves the
            // document, list and table unchanged.
            XmlNode node = this._PackageInfo.CreateElement("file");
            node.InnerText = fileName;
            XmlNode xfiles = this._PackageInfo.SelectSingleNode("/package/files");
            if (xfiles == null)
                throw new PackageException(String.Format("Could not add file to the package info, /package/files does not exist."));
            xfiles.AppendChild(node);
            this._FileNames.Add(fileName);
            this._FileData[fileName.ToLower()] = fileData;
        }

        public void AddFile(string fileName, System.IO.Stream fileStream)
        {
            if (this._FileNames.Contains(fileName))
                throw new PackageException(String.Format("File {0} already loaded.", fileName));

            XmlNode node = this._PackageInfo.CreateElement("file");
            node.InnerText = fileName;
            XmlNode xfiles = this._PackageInfo.SelectSingleNode("/package/files");
            if (xfiles == null)
                throw new PackageException(String.Format("Could not add file to the package info, /package/files does not exist."));

            // Reads from position 0 in 16384-byte chunks, the last trimmed to what remains: a
            // 40000-byte stream is read as 16384, 16384 and 7232 bytes. The stream must support
            // Length and seeking.
            byte[] data = new byte[fileStream.Length];
            int offset = 0;
            fileStream.Position = 0;
            while (offset < fileStream.Length)
                offset += fileStream.Read(data, offset, offset + 0x4000 > fileStream.Length ? (int)fileStream.Length - offset : 0x4000);

            // The node, the name and the data are committed only after the whole read, so a failed
            // read adds nothing.
            xfiles.AppendChild(node);
            this._FileNames.Add(fileName);
            this._FileData[fileName.ToLower()] = data;
        }
        #endregion
        #region Methods - Retrieval
        /// <summary>
        /// Checks the ready handle without waiting and throws when it is unset.
        /// </summary>
        public byte[] Get(string fileName)
        {
            if (!this._ReadyWaitHandle.WaitOne(0, false))
                throw new PackageException(String.Format("Package is not ready, can't retrieve {0}.", fileName));

            // Entries loaded up front or by an earlier call come from _FileData; anything else is
            // read from the source and stored under the lower-cased name.
            if (this._FileData.Contains(fileName.ToLower()))
                return this._FileData[fileName.ToLower()] as byte[];

            byte[] data = null;
            // Only File and Folder can read an entry not yet stored; for Memory, Ftp, Http, Cache
            // and Invalid the result is null, and that null is stored too.
            switch (this._Location)
            {
                case PackageLocation.File:
                    // The archive at _PackagePath is reopened for every entry that is not yet
                    // stored.
                    using (ZipFile file = ZipFile.Read(this._PackagePath))
                    {
                        using (MemoryStream memory = new MemoryStream())
                        {
                            file[fileName].Extract(memory);
                            // An empty extraction counts as unreadable, so a zero-length entry
                            // cannot be served.
                            if (memory.Length == 0)
                                throw new PackageException(String.Format("Could not read {0}.", fileName));

                            memory.Position = 0;
                            data = new byte[memory.Length];
                            int offset = 0;
                            while (offset < memory.Length)
                                offset += memory.Read(data, offset, (int)memory.Length - offset);
                        }
                    }
                    break;

                case PackageLocation.Folder:
                    data = File.ReadAllBytes(System.IO.Path.Combine(this._PackagePath, fileName));
                    break;
            }

            this._FileData[fileName.ToLower()] = data;
            return data;
        }

        public string GetInfo(string xpath)
        {
            if (!this._ReadyWaitHandle.WaitOne(0, false))
                throw new PackageException(String.Format("Package is not ready, can't get info {0}.", xpath));

            XmlNode node = this._PackageInfo.DocumentElement.SelectSingleNode(xpath);
            if (node == null) return null;
            return node.InnerText;
        }

        public string[] GetMultipleInfo(string xpath)
        {
            if (!this._ReadyWaitHandle.WaitOne(0, false))
                throw new PackageException(String.Format("Package is not ready, can't get info {0}.", xpath));

            XmlNodeList nodes = this._PackageInfo.DocumentElement.SelectNodes(xpath);
            // Null rather than an empty array when nothing matches; otherwise the inner text of
            // each match in document order.
            if (nodes.Count < 1) return null;

            string[] data = new string[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
                data[i] = nodes[i].InnerText;

            return data;
        }

        /// <summary>
        /// Only changes an existing node's text and never creates one, so a path with no match
        /// throws. The change stays in _PackageInfo until a SaveTo method writes it out.
        /// </summary>
        public void SetInfo(string xpath, string value)
        {
            if (!this._ReadyWaitHandle.WaitOne(0, false))
                throw new PackageException(String.Format("Package is not ready, can't get info {0}.", xpath));

            XmlNode node = this._PackageInfo.DocumentElement.SelectSingleNode(xpath);
            if (node == null) throw new PackageException(String.Format("Couldn't set info for {0} to {1}, xpath does not exist.", xpath, value));
            node.InnerText = value;
        }
        #endregion
        #region Static Methods
        /// <summary>
        /// Bundles other packages: each is serialized with SaveToMemory and stored under its path's
        /// file name, which is the key layout LoadFromCache expects of Package.Cache. The result
        /// has no path and the default location, so Get can only serve what is stored here.
        /// </summary>
        public static Package Load(Package[] packages)
        {
            Package package = new Package();
            package._PackageInfo.LoadXml("<package><files></files></package>");
            XmlNode xfiles = package._PackageInfo.SelectSingleNode("/package/files");

            // Each child must be ready, because SaveToMemory reads its files through Get. The
            // ready handle is set inside the loop, so an empty array leaves the bundle unready.
            foreach (Package p in packages)
            {
                string fileName = System.IO.Path.GetFileName(p._PackagePath);
                package._FileNames.Add(fileName);
                XmlElement xelem = package._PackageInfo.CreateElement("file");
                xelem.InnerText = fileName;
                xfiles.AppendChild(xelem);

                package._FileData[fileName.ToLower()] = p.SaveToMemory();

                package._ReadyWaitHandle.Set();
            }

            return package;
        }

        public static Package Load(string path)
        {
            return Package.Load(path, null);
        }

        /// <summary>
        /// A cached copy, when found, is handed to the chosen loader, which refreshes it only when
        /// ShouldLoad allows. A path that matches no branch returns the cached copy, or null
        /// without one. Scheme checks ignore case, and readyHandler runs before this returns.
        /// </summary>
        public static Package Load(string path, PackageReadyHandler readyHandler)
        {
            Package package = Package.LoadFromCache(path);

            if (path.ToLower().StartsWith("http://", true, null) ||
                path.ToLower().StartsWith("https://", true, null))
                package = Package.LoadFromHttp(package, path, readyHandler);
            else if (path.ToLower().StartsWith("ftp://", true, null))
                package = Package.LoadFromFtp(package, path, readyHandler);
            else if (Directory.Exists(path))
                package = Package.LoadFromFolder(package, path, readyHandler);
            else if (File.Exists(path))
                package = Package.LoadFromFile(package, path, readyHandler);

            return package;
        }
        #endregion
        #region Methods - Saving
        /// <summary>
        /// Writes package.info as the first zip entry, then every listed file in _FileNames order,
        /// pulling bytes through Get, so the package must be ready.
        /// </summary>
        public void SaveToFile(string filePath)
        {
            using (ZipFile zip = new ZipFile())
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    this._PackageInfo.Save(memory);
                    memory.Position = 0;
                    zip.AddEntry("package.info", memory);
                    foreach (string fileName in this._FileNames)
                    {
                        zip.AddEntry(fileName, this.Get(fileName));
                    }
                    zip.Save(filePath);
                }
            }
        }

        /// <summary>
        /// Creates the folder when needed, writes package.info, then each listed file, giving the
        /// layout LoadFromFolder reads back.
        /// </summary>
        public void SaveToFolder(string folderPath)
        {
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            this._PackageInfo.Save(System.IO.Path.Combine(folderPath, "package.info"));
            foreach (string fileName in this._FileNames)
            {
                this.SaveToFolder(folderPath, fileName);
            }
        }

        public void SaveToFolder(string folderPath, string fileName)
        {
            byte[] data = this.Get(fileName);
            if (data == null)
                throw new PackageException(String.Format("Could not extract: {0}", fileName));

            string path = System.IO.Path.Combine(folderPath, fileName);
            // Both paths are made absolute and the folder gets exactly one trailing separator, so
            // for folder "C:\out" a name such as "..\out2\x" resolves to "C:\out2\x", fails the
            // ordinal, case-sensitive prefix test and throws.
            string folder = System.IO.Path.GetFullPath(folderPath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            if (!System.IO.Path.GetFullPath(path).StartsWith(folder, StringComparison.Ordinal))
                throw new PackageException(String.Format("Could not extract outside {0}: {1}", folderPath, fileName));
            // Names that contain subfolders, such as "img\logo.png", get their directories created
            // first.
            if (!Directory.Exists(System.IO.Path.GetDirectoryName(path)))
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

            // FileMode.Create replaces any existing file of that name.
            using (BinaryWriter writer = new BinaryWriter(File.Open(path, FileMode.Create)))
            {
                writer.Write(data);
            }
        }

        /// <summary>
        /// Same entry order as SaveToFile, but the archive goes to a second stream whose bytes are
        /// copied out; LoadFromMemory reads this format back, and Load(Package[]) bundles packages
        /// with it.
        /// </summary>
        public byte[] SaveToMemory()
        {
            using (ZipFile zip = new ZipFile())
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    this._PackageInfo.Save(memory);
                    memory.Position = 0;
                    zip.AddEntry("package.info", memory);
                    foreach (string fileName in this._FileNames)
                    {
                        zip.AddEntry(fileName, this.Get(fileName));
                    }
                    using (MemoryStream mem = new MemoryStream())
                    {
                        zip.Save(mem);
                        mem.Seek(0, SeekOrigin.Begin);
                        byte[] data = new byte[mem.Length];
                        int offset = 0;
                        while (offset < mem.Length)
                            offset += mem.Read(data, offset, (int)mem.Length - offset);

                        return data;
                    }
                }
            }
        }
        #endregion
        #region Protected Static Loaders
        /// <summary>
        /// Does nothing; each loader calls it after setting ready and reporting 100, before the
        /// ready callback.
        /// </summary>
        protected void OnPackageLoaded(Package package)
        {
        }

        /// <summary>
        /// Derives a bare package name: the last segment of an http, https or ftp URL's path, the
        /// text after the last backslash of a local path, or the whole path otherwise. A URL whose
        /// path is /pkgs/ui.zip gives "ui.zip"; a path written with forward slashes only is used
        /// whole.
        /// </summary>
        protected static Package LoadFromCache(string path)
        {
            if (Package._Cache == null) return null;

            string packageName = null;
            if (path.ToLower().StartsWith("http://", true, null) ||
                path.ToLower().StartsWith("https://", true, null) ||
                path.ToLower().StartsWith("ftp://", true, null))
            {
                Uri uri = new Uri(path);
                packageName = System.IO.Path.GetFileName(uri.LocalPath);
            } else if(path.IndexOf("\\") != -1) {
                packageName = path.Substring(path.LastIndexOf("\\") + 1);
            }
            else
            {
                packageName = path;
            }

            if (packageName.Length > 0)
            {
                // Read straight from the cache's table, bypassing Get and its ready check.
                byte[] cachedPackage = Package._Cache._FileData[packageName.ToLower()] as byte[];

                if (cachedPackage != null)
                {
                    // The cached bytes form a full zip, parsed into a new ready package that the
                    // caller's loader may then refresh from the real source.
                    Package package = Package.LoadFromMemory(cachedPackage);
                    package._PackagePath = packageName;
                    package._Location = PackageLocation.Cache;
                    return package;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares dot-separated numeric parts left to right and returns -1, 0 or 1. "1.2.10"
        /// against "1.2.9" gives 1 at the third part; when the shared parts are equal the longer
        /// string is greater, so "1.2" against "1.2.0" gives -1. A non-numeric part makes int.Parse
        /// throw.
        /// </summary>
        public static int CompareVersions(string version1, string version2)
        {
            string[] v1 = version1.Split('.');
            string[] v2 = version2.Split('.');

            int i = 0;
            while (i < (v1.Length < v2.Length ? v1.Length : v2.Length))
            {
                int v1n = int.Parse(v1[i]);
                int v2n = int.Parse(v2[i]);
                if (v2n > v1n) return -1;
                else if (v1n > v2n) return 1;
                i++;
            }

            if (v2.Length > v1.Length) return -1;
            else if (v2.Length == v1.Length) return 0;
            else return 1;
        }

        /// <summary>
        /// True when the current info has no root version attribute, which includes an empty,
        /// never-loaded document; false when the new info lacks one, which includes a sidecar that
        /// failed to load; otherwise true only for a strictly higher new version.
        /// </summary>
        protected static bool ShouldLoad(XmlDocument currentPackageInfo, XmlDocument newPackageInfo)
        {
            XmlNode node = currentPackageInfo.SelectSingleNode("/package/@version");
            if (node == null) return true;
            XmlNode newNode = newPackageInfo.SelectSingleNode("/package/@version");
            if (newNode == null) return false;
            return Package.CompareVersions(newNode.Value, node.Value) > 0;
        }

        protected static Package LoadFromMemory(byte[] buffer)
        {
            return Package.LoadFromMemory(new MemoryStream(buffer));
        }

        /// <summary>
        /// Builds a ready Memory package from a zip stream, with the XmlResolver cleared so
        /// external references in the info document are not fetched. package.info is parsed first,
        /// then each entry it lists is extracted into _FileData, and a listed entry that extracts
        /// empty throws.
        /// </summary>
        protected static Package LoadFromMemory(Stream buffer)
        {
            Package package = new Package();
            package._Location = PackageLocation.Memory;
            package._PackagePath = ".";
            package._PackageInfo.XmlResolver = null;
            using (ZipFile zip = ZipFile.Read(buffer))
            {
                using (MemoryStream mem = new MemoryStream())
                {
                    zip["package.info"].Extract(mem);
                    mem.Position = 0;
                    package._PackageInfo.Load(mem);
                }

                // Entry names come from the info document, not from the archive's own listing, so
                // unlisted entries are ignored.
                foreach (XmlNode node in package._PackageInfo.DocumentElement.SelectNodes("/package/files/file"))
                {
                    package._FileNames.Add(node.InnerText);
                    using (MemoryStream mem = new MemoryStream())
                    {
                        zip[node.InnerText].Extract(mem);
                        if (mem.Length == 0)
                            throw new PackageException(String.Format("Could not read {0}.", node.InnerText));
                        byte[] data = new byte[mem.Length];
                        mem.Position = 0;
                        int offset = 0;
                        while (offset < mem.Length)
                            offset += mem.Read(data, offset, (int)mem.Length - offset);

                        package._FileData[node.InnerText.ToLower()] = data;
                    }
                }
            }
            package._ReadyWaitHandle.Set();
            // The handle was set just before this return, after every entry was stored.
            return package;
        }

        /// <summary>
        /// The version sidecar is the URL with its extension changed to .info. Any failure fetching
        /// it is swallowed and leaves an empty document, which ShouldLoad reads as no reload for a
        /// package that already has a version and as a load for a new one.
        /// </summary>
        protected static Package LoadFromFtp(Package package, string ftpUrl, PackageReadyHandler readyHandler)
        {
            if (package == null)
            {
                package = new Package();
                package._Location = PackageLocation.Ftp;
                package._PackagePath = ftpUrl;
            }

            package._ReadyWaitHandle.Reset();
            // The handle was reset just before, so Get throws for as long as the download runs.
            if (Package._OnPackageLoadProgress != null)
                Package._OnPackageLoadProgress(ftpUrl, 0);

            WebResponse response = null;
            XmlDocument pi = new XmlDocument();
            pi.XmlResolver = null;
            try
            {
                WebRequest request = WebRequest.Create(Path.ChangeExtension(ftpUrl, ".info"));
                response = request.GetResponse();
                pi.Load(response.GetResponseStream());
            }
            catch { }
            finally { if (response != null) response.Close(); }

            if (Package.ShouldLoad(package._PackageInfo, pi))
            {
                try
                {
                    using (MemoryStream mem = new MemoryStream())
                    {
                        WebRequest request = WebRequest.Create(ftpUrl);
                        WebResponse response2 = request.GetResponse();
                        using (Stream stream = response2.GetResponseStream())
                        {
                            byte[] buffer = new byte[0x4000];
                            while (stream.CanRead)
                            {
                                // Asks for a full 16384-byte buffer unless a known ContentLength
                                // would be overshot: with ContentLength 40000 the third read asks
                                // for 7232. A non-positive ContentLength means unknown, and
                                // reading then runs until Read returns 0.
                                int read = stream.Read(buffer, 0, response2.ContentLength <= 0 || mem.Length + buffer.Length <= response2.ContentLength ? buffer.Length : (int)(response2.ContentLength - mem.Length));
                                if (read == 0) break;
                                mem.Write(buffer, 0, read);
                                // Progress is bytes so far over ContentLength, e.g. 16384 of
                                // 100000 gives 16; with an unknown length it stays at 50.
                                if (Package._OnPackageLoadProgress != null)
                                    Package._OnPackageLoadProgress(ftpUrl, response2.ContentLength <= 0 ? 50 : (int)((100 * mem.Length) / response2.ContentLength));
                            }
                        }

                        // An empty download is an error, wrapped by the catch below.
                        if (mem.Length == 0)
                            throw new PackageException(String.Format("Could not read package data FTP: {0}", ftpUrl));

                        mem.Position = 0;
                        // The bytes are parsed into a temporary package whose tables and info
                        // document are moved onto this instance, so a caller holding it, such as a
                        // copy from the cache, sees the new contents.
                        Package tempPackage = Package.LoadFromMemory(mem);
                        package._FileData = tempPackage._FileData;
                        package._FileNames = tempPackage._FileNames;
                        package._PackageInfo = tempPackage._PackageInfo;
                        package._Location = PackageLocation.Ftp;
                        package._PackagePath = ftpUrl;
                    }
                }
                catch (Exception ex)
                {
                    // On any failure progress drops to 0 and the handle stays reset, leaving the
                    // package unready.
                    if (Package._OnPackageLoadProgress != null)
                        Package._OnPackageLoadProgress(ftpUrl, 0);
                    throw new PackageException(String.Format("Could not load package from FTP: {0}", ftpUrl), ex);
                }
            }
            
            package._ReadyWaitHandle.Set();

            if (Package._OnPackageLoadProgress != null)
                Package._OnPackageLoadProgress(ftpUrl, 100);
            package.OnPackageLoaded(package);
            if (readyHandler != null)
                readyHandler(package);

            return package;
        }

        /// <summary>
        /// Same flow as LoadFromFtp, except that the expected length can also come from the
        /// Content-Length header.
        /// </summary>
        protected static Package LoadFromHttp(Package package, string httpUrl, PackageReadyHandler readyHandler)
        {
            if (package == null)
            {
                package = new Package();
                package._Location = PackageLocation.Http;
                package._PackagePath = httpUrl;
            }

            package._ReadyWaitHandle.Reset();
            if (Package._OnPackageLoadProgress != null)
                Package._OnPackageLoadProgress(httpUrl, 0);

            WebResponse response = null;
            XmlDocument pi = new XmlDocument();
            pi.XmlResolver = null;
            try
            {
                WebRequest request = WebRequest.Create(Path.ChangeExtension(httpUrl, ".info"));
                response = request.GetResponse();
                pi.Load(response.GetResponseStream());
            }
            catch { }
            finally { if (response != null) response.Close(); }

            if (Package.ShouldLoad(package._PackageInfo, pi))
            {
                try
                {
                    using (MemoryStream mem = new MemoryStream())
                    {
                        WebRequest request = WebRequest.Create(httpUrl);
                        WebResponse response2 = request.GetResponse();
                        using (Stream stream = response2.GetResponseStream())
                        {
                            byte[] buffer = new byte[0x4000];
                            while (stream.CanRead)
                            {
                                // Recomputed on each pass: ContentLength when positive, else the
                                // Content-Length header if it parses, else 0, which means unknown.
                                int contentLength = 0;
                                if (response2.ContentLength > 0)
                                    contentLength = (int)response2.ContentLength;
                                else if (response2.Headers["Content-Length"] != null)
                                    int.TryParse(response2.Headers["Content-Length"], out contentLength);

                                int read = stream.Read(buffer, 0, contentLength <= 0 || mem.Length + buffer.Length <= contentLength ? buffer.Length : (int)(contentLength - mem.Length));
                                if (read == 0) break;
                                mem.Write(buffer, 0, read);
                                if (Package._OnPackageLoadProgress != null)
                                    Package._OnPackageLoadProgress(httpUrl, contentLength <= 0 ? 50 : (int)((100 * mem.Length) / contentLength));
                            }
                        }

                        if (mem.Length == 0)
                            throw new PackageException(String.Format("Could not read package data HTTP: {0}", httpUrl));

                        mem.Position = 0;
                        Package tempPackage = Package.LoadFromMemory(mem);
                        package._FileData = tempPackage._FileData;
                        package._FileNames = tempPackage._FileNames;
                        package._PackageInfo = tempPackage._PackageInfo;
                        package._Location = PackageLocation.Http;
                        package._PackagePath = httpUrl;
                    }
                }
                catch (Exception ex)
                {
                    if (Package._OnPackageLoadProgress != null)
                        Package._OnPackageLoadProgress(httpUrl, 0);
                    throw new PackageException(String.Format("Could not load package from HTTP: {0}", httpUrl), ex);
                }
            }
            
            package._ReadyWaitHandle.Set();

            if (Package._OnPackageLoadProgress != null)
                Package._OnPackageLoadProgress(httpUrl, 100);
            package.OnPackageLoaded(package);
            // The callback runs on the loading thread after the handle is set, before Load
            // returns.
            if (readyHandler != null)
                readyHandler(package);

            return package;
        }

        protected static Package LoadFromFolder(Package package, string folderPath, PackageReadyHandler readyHandler)
        {
            if (package == null)
            {
                package = new Package();
                package._Location = PackageLocation.Folder;
                package._PackagePath = folderPath;
            }

            package._ReadyWaitHandle.Reset();
            if (Package._OnPackageLoadProgress != null)
                Package._OnPackageLoadProgress(folderPath, 0);

            XmlDocument pi = new XmlDocument();
            pi.XmlResolver = null;
            try
            {
                pi.Load(Path.ChangeExtension(folderPath, ".info"));
            }
            catch { }

            if (Package.ShouldLoad(package._PackageInfo, pi))
            {
                try
                {
                    // Reuses pi, overwriting the sidecar's content with the folder's package.info.
                    pi.Load(Path.Combine(folderPath, "package.info"));
                    package._PackageInfo = pi;
                    package._FileNames.Clear();
                    package._FileData.Clear();
                    package._Location = PackageLocation.Folder;
                    package._PackagePath = folderPath;

                    XmlNodeList nodes = package._PackageInfo.DocumentElement.SelectNodes("/package/files/file");
                    foreach (XmlNode node in nodes)
                    {
                        package._FileNames.Add(node.InnerText);
                        string file = Path.Combine(folderPath, node.InnerText);
                        // A listed file that is missing throws and fails the whole load.
                        byte[] data = File.ReadAllBytes(file);
                        if(data != null)
                            package._FileData[node.InnerText.ToLower()] = data;
                            
                        // Progress counts files: with 4 listed files it reports 25, 50, 75 and
                        // 100. The lists were cleared above, so _FileNames.Count equals the files
                        // read so far.
                        if (Package._OnPackageLoadProgress != null)
                            Package._OnPackageLoadProgress(folderPath, 100 * package._FileNames.Count / nodes.Count);
                    }
                }
                catch (Exception ex)
                {
                    if (Package._OnPackageLoadProgress != null)
                        Package._OnPackageLoadProgress(folderPath, 0);
                    throw new PackageException(String.Format("Could not load package from folder: {0}", folderPath), ex);
                }
            }
            
            package._ReadyWaitHandle.Set();

            if (Package._OnPackageLoadProgress != null)
                Package._OnPackageLoadProgress(folderPath, 100);
            package.OnPackageLoaded(package);
            if (readyHandler != null)
                readyHandler(package);

            return package;
        }

        /// <summary>
        /// The sidecar sits beside the archive, so "ui.zip" is checked against "ui.info"; the
        /// archive itself must contain a package.info listing its entries.
        /// </summary>
        protected static Package LoadFromFile(Package package, string filePath, PackageReadyHandler readyHandler)
        {
            if (package == null)
            {
                package = new Package();
                package._Location = PackageLocation.File;
                package._PackagePath = filePath;
            }

            package._ReadyWaitHandle.Reset();
            if (Package._OnPackageLoadProgress != null)
                Package._OnPackageLoadProgress(filePath, 0);

            XmlDocument pi = new XmlDocument();
            pi.XmlResolver = null;
            try
            {
                pi.Load(Path.ChangeExtension(filePath, ".info"));
            }
            catch { }

            if (Package.ShouldLoad(package._PackageInfo, pi))
            {
                try
                {
                    using (ZipFile zip = ZipFile.Read(filePath))
                    {
                        using (MemoryStream mem = new MemoryStream())
                        {
                            zip["package.info"].Extract(mem);
                            mem.Position = 0;
                            // The same pi that held the sidecar is reloaded with the archive's own
                            // package.info.
                            pi.Load(mem);
                        }

                        package._PackageInfo = pi;
                        package._FileNames.Clear();
                        package._FileData.Clear();
                        package._Location = PackageLocation.File;
                        package._PackagePath = filePath;

                        foreach (XmlNode node in package._PackageInfo.DocumentElement.SelectNodes("/package/files/file"))
                        {
                            package._FileNames.Add(node.InnerText);
                            using (MemoryStream mem = new MemoryStream())
                            {
                                zip[node.InnerText].Extract(mem);
                                if (mem.Length == 0)
                                    throw new PackageException(String.Format("Could not read {0}.", node.InnerText));

                                byte[] data = new byte[mem.Length];
                                mem.Position = 0;
                                int offset = 0;
                                while (offset < mem.Length)
                                {
                                    // Copies in 131072-byte steps with progress per file, so a
                                    // 300000-byte entry reports 43, 87 and 100 and the next file
                                    // starts again from low values.
                                    offset += mem.Read(data, offset, offset + 0x20000 > mem.Length ? (int)mem.Length - offset : 0x20000);
                                    if (Package._OnPackageLoadProgress != null)
                                        Package._OnPackageLoadProgress(filePath, (int)(100 * offset / mem.Length));
                                }
                                
                                package._FileData[node.InnerText.ToLower()] = data;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Package._OnPackageLoadProgress != null)
                        Package._OnPackageLoadProgress(filePath, 0);
                    throw new PackageException(String.Format("Could not load package from file: {0}", filePath), ex);
                }
            }
            
            package._ReadyWaitHandle.Set();

            if (Package._OnPackageLoadProgress != null)
                Package._OnPackageLoadProgress(filePath, 100);
            package.OnPackageLoaded(package);
            if (readyHandler != null)
                readyHandler(package);

            return package;
        }
        #endregion
        #region Delegates
        /// <summary>
        /// Receives the finished package once it is ready; passed in through Load(path,
        /// readyHandler).
        /// </summary>
        public delegate void PackageReadyHandler(Package package);
        #endregion
    }
}
