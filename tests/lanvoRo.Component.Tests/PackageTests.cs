/*
 * These tests run Package against files written in a fresh directory, which each test makes its
 * current directory so that relative names such as Folder or cache.package land there. The
 * constructor and Dispose clear the static Package.Cache and restore the working directory,
 * because the cache decides where later loads come from. A package found in the cache by name is
 * read from the cache unless an info file beside its source offers a higher version. The tests
 * cover folder, zip, HTTP and FTP sources, building and saving, version comparison, assembly
 * loading and incomplete packages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zip;
using Xunit;

namespace lanvoRo.Component.Tests
{
    public class PackageTests : IDisposable
    {
        private readonly string _Directory = TestFiles.NewDirectory();
        private readonly string _WorkingDirectory = Directory.GetCurrentDirectory();

        public PackageTests()
        {
            Package.Cache = null;
            Directory.SetCurrentDirectory(this._Directory);
        }

        public void Dispose()
        {
            Package.Cache = null;
            Directory.SetCurrentDirectory(this._WorkingDirectory);
        }

        private static string Text(Package package, string fileName)
        {
            // Decodes a stored file as UTF-8 text.
            return Encoding.UTF8.GetString(package.Get(fileName));
        }

        [Fact]
        public void FolderAndZipPackagesAreRead()
        {
            List<int> progress = new List<int>();
            Package.PackageLoadProgressHandler onProgress = (path, percent) => progress.Add(percent);
            // The handler is attached only around the Load, so progress holds this load's reports
            // alone.
            Package.OnPackageLoadProgress += onProgress;
            TestFiles.WritePackage("Folder", "1.0",
                "<program><assembly>a.dll</assembly><dependencies><assembly>b.dll</assembly><assembly>c.dll</assembly></dependencies></program>",
                "readme.txt", "hello", "icon.ico", TestFiles.Sample("icon.ico"), "splashScreen.png", TestFiles.Sample("splashScreen.png"));
            Package ready = null;
            Package folder = Package.Load("Folder", delegate(Package package) { ready = package; });
            Package.OnPackageLoadProgress -= onProgress;
            // Saving the folder package as a zip gives a second source with the same contents, so
            // each check below runs on both.
            folder.SaveToFile("Zip.package");
            Package zip = Package.Load("Zip.package");

            Assert.Same(folder, ready);
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.Equal(Package.PackageLocation.Folder, folder.Location);
            Assert.Equal(Package.PackageLocation.File, zip.Location);
            foreach (Package package in new Package[] { folder, zip })
            {
                Assert.True(package.WaitUntilReady());
                // package.info is not listed, and files keep the order in which they were written.
                Assert.Equal(new string[] { "readme.txt", "icon.ico", "splashScreen.png" }, package.FileNames);
                // Lookups ignore case.
                Assert.True(package.Contains("README.TXT"));
                Assert.False(package.Contains("other.txt"));
                Assert.Equal("hello", new StreamReader(package.GetStream("readme.txt")).ReadToEnd());
                Assert.Equal(400, package.GetImage("splashScreen.png").Width);
                Assert.Equal(32, package.GetIcon("icon.ico").Width);
                Assert.Equal(new string[] { "b.dll", "c.dll" }, package.GetMultipleInfo("/package/program/dependencies/assembly"));
                // GetMultipleInfo and GetInfo give null for a path with no node, not an empty
                // result.
                Assert.Null(package.GetMultipleInfo("/package/plugin/dependencies/assembly"));
                Assert.Null(package.GetInfo("/package/program/icon"));
                package.SetInfo("/package/program/assembly", "d.dll");
                Assert.Equal("d.dll", package.GetInfo("/package/program/assembly"));
                Assert.Contains("<assembly>d.dll</assembly>", package.PackageInfo);
                // SetInfo changes only an existing node; the program section has no icon element,
                // so setting one throws.
                Assert.Throws<PackageException>(() => package.SetInfo("/package/program/icon", "x.ico"));
            }
        }

        [Fact]
        public void RemotePackagesAreLoadedFromHttpAndFtp()
        {
            // The cached package is a folder named Remote.package at version 1.0, so its cache
            // entry carries the name the URLs use; the folder is then deleted so that only the
            // cache holds it.
            Package.Cache = Package.Load(new Package[] { TestFiles.WritePackage("Remote.package", "1.0", "", "readme.txt", "old") });
            Directory.Delete("Remote.package", true);
            Directory.CreateDirectory("served");
            TestFiles.WritePackage("Remote", "2.0", "", "readme.txt", "new").SaveToFile(Path.Combine("served", "Remote.package"));
            // Remote.info announces 2.0, above the cached 1.0, so the HTTP load has to fetch the
            // served package rather than use the cache.
            File.WriteAllText(Path.Combine("served", "Remote.info"), "<package version=\"2.0\"/>");
            int httpPort = TestFiles.FreePort();
            int ftpPort = TestFiles.FreePort();
            Package http, ftp;
            // LocalServer's arguments start Python's http.server here, and pyftpdlib below, over
            // the served folder, only for the using block.
            using (new LocalServer(httpPort, string.Format("-m http.server {0} --bind 127.0.0.1 --directory served", httpPort)))
                http = Package.Load(string.Format("http://127.0.0.1:{0}/Remote.package", httpPort));
            // The cache is cleared so the FTP load has no cached copy to fall back on.
            Package.Cache = null;
            using (new LocalServer(ftpPort, string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -d served", ftpPort)))
                ftp = Package.Load(string.Format("ftp://127.0.0.1:{0}/Remote.package", ftpPort));

            Assert.Equal(Package.PackageLocation.Http, http.Location);
            Assert.Equal(Package.PackageLocation.Ftp, ftp.Location);
            Assert.Equal("new", Text(http, "readme.txt"));
            Assert.Equal("new", Text(ftp, "readme.txt"));
            // By now the HTTP server is stopped and the cache is empty, so the same URL fails with
            // a PackageException.
            Assert.Throws<PackageException>(() => Package.Load(string.Format("http://127.0.0.1:{0}/Remote.package", httpPort)));
        }

        [Fact]
        public void PackagesAreBuiltSavedAndFoundInTheCacheByName()
        {
            Package source = TestFiles.WritePackage("Built", "1.0", "", "readme.txt", "hello", @"de\Built.resources.dll", "resources");
            Package.Cache = Package.Load(new Package[] { source });
            Package.Cache.AddFile("bytes.txt", Encoding.UTF8.GetBytes("from bytes"));
            // The stream is left positioned after its 13 bytes, yet the check on stream.txt
            // expects all of them, so the content comes from the stream's start rather than from
            // its current position.
            MemoryStream written = new MemoryStream();
            written.Write(Encoding.UTF8.GetBytes("from a stream"), 0, 13);
            // Run on a task with 10 seconds allowed, so an AddFile that blocks fails the test
            // rather than hanging it.
            Assert.True(Task.Run(() => Package.Cache.AddFile("stream.txt", written)).Wait(10000));
            // A name that is already in the package is refused.
            Assert.Throws<PackageException>(() => Package.Cache.AddFile("bytes.txt", new byte[1]));
            Package.Cache.SaveToFile("cache.package");
            Directory.Delete("Built", true);

            Package.Cache = Package.Load("cache.package");
            // Built no longer exists on disk, so this load is served from the cache entry of that
            // name.
            Package cached = Package.Load("Built");
            cached.SaveToFolder("all");
            // Naming files limits the save to them; the GetFiles check shows that only readme.txt
            // lands in one.
            cached.SaveToFolder("one", "readme.txt");
            // A name that climbs out of the target folder makes the next SaveToFolder throw, and
            // outside.txt is not created in the working directory.
            cached.AddFile(@"..\outside.txt", Encoding.UTF8.GetBytes("outside"));
            Assert.Throws<PackageException>(() => cached.SaveToFolder("again"));

            // The cache lists the cached package under its name, Built, followed by the two added
            // files.
            Assert.Equal(new string[] { "Built", "bytes.txt", "stream.txt" }, Package.Cache.FileNames);
            Assert.Equal("from a stream", Text(Package.Cache, "stream.txt"));
            Assert.Equal(Package.PackageLocation.Cache, cached.Location);
            Assert.Equal("resources", Text(cached, @"de\Built.resources.dll"));
            // The backslash in the entry name becomes a de subfolder on save, and the saved folder
            // loads again as a package.
            Assert.Equal("resources", File.ReadAllText(Path.Combine("all", "de", "Built.resources.dll")));
            Assert.Equal("hello", Text(Package.Load("all"), "readme.txt"));
            Assert.Equal(new string[] { Path.Combine("one", "readme.txt") }, Directory.GetFiles("one"));
            Assert.False(File.Exists("outside.txt"));
        }

        [Fact]
        public void AHigherVersionInTheInfoFileReadsACachedPackageAgain()
        {
            // Versions compare part by part as numbers: 10 beats 9, 1.2 is below 1.2.1, and the
            // first part that differs decides, so 2 beats 1.9.9.
            Assert.Equal(0, Package.CompareVersions("1.2", "1.2"));
            Assert.Equal(1, Package.CompareVersions("1.10", "1.9"));
            Assert.Equal(-1, Package.CompareVersions("1.2", "1.2.1"));
            Assert.Equal(1, Package.CompareVersions("2", "1.9.9"));
            TestFiles.WritePackage("Versioned", "1.0", "", "readme.txt", "hello").SaveToFile("Versioned.package");
            Package.Cache = Package.Load(new Package[] { Package.Load("Versioned.package") });

            // No Versioned.info exists yet, so the cached copy is used; an equal version keeps it
            // too, and only 1.0.1 forces reading the file.
            Package withoutInfo = Package.Load("Versioned.package");
            File.WriteAllText("Versioned.info", "<package version=\"1.0\"/>");
            Package sameVersion = Package.Load("Versioned.package");
            File.WriteAllText("Versioned.info", "<package version=\"1.0.1\"/>");
            Package higherVersion = Package.Load("Versioned.package");

            Assert.Equal(Package.PackageLocation.Cache, withoutInfo.Location);
            Assert.Equal(Package.PackageLocation.Cache, sameVersion.Location);
            Assert.Equal(Package.PackageLocation.File, higherVersion.Location);
        }

        [Fact]
        public void AssembliesAreLoadedOnceAndResolvedByFullName()
        {
            Package folder = TestFiles.WritePackage("Assemblies", "1.0", "", "TestDependency.dll", TestFiles.Built("TestDependency", "TestDependency.dll"));
            folder.SaveToFile("Assemblies.package");

            // The folder copy is loaded from its file, so Location is that path; loading the same
            // assembly again from the zip's bytes gives back that first instance.
            Assembly fromFolder = folder.GetAssembly("TestDependency.dll");
            Assembly fromBytes = Package.Load("Assemblies.package").GetAssembly("TestDependency.dll");

            Assert.Equal(Path.GetFullPath(Path.Combine("Assemblies", "TestDependency.dll")), fromFolder.Location);
            Assert.Same(fromFolder, fromBytes);
            Assert.Same(fromFolder, Package.ResolveAssembly(fromFolder.FullName));
            // ResolveAssembly finds loaded assemblies by full name and gives null for an unknown
            // one.
            Assert.Null(Package.ResolveAssembly("Missing, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
        }

        [Fact]
        public void AListedFileThatThePackageLacksFailsTheLoad()
        {
            TestFiles.WritePackage("Lacking", "1.0", "", "readme.txt", "hello");
            // package.info still names readme.txt, so the folder lacks a listed file; the zip is
            // built holding package.info alone, to give the same case.
            File.Delete(Path.Combine("Lacking", "readme.txt"));
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("package.info", File.ReadAllBytes(Path.Combine("Lacking", "package.info")));
                zip.Save("Lacking.package");
            }

            Assert.Throws<PackageException>(() => Package.Load("Lacking"));
            Assert.Throws<PackageException>(() => Package.Load("Lacking.package"));
        }
    }
}
