/*
 * These end-to-end tests lay out an application directory, start the built Loader under Mono as a
 * separate process, and check the lines that the Loader and TestProgram write to the log file.
 * MakeApplication writes the configuration, the zipped program package and two plugin folders.
 * RunLoader returns only what one run appended to the log, so a test that starts the Loader
 * several times on one directory can check each start on its own. The mode string picks
 * TestProgram's behaviour.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

namespace lanvoRo.Component.Tests
{
    /// <summary>
    /// Runs the built Loader as its own process on an application directory with Test.package (TestProgram).
    /// </summary>
    public class LoaderTests
    {
        /// <summary>
        /// Plugin list naming only PluginA, the one TestProgram's plugins mode expects to find.
        /// </summary>
        private const string ProgramPlugin = "<package>PluginA</package>";

        /// <summary>
        /// Lays out an application directory: its configuration, Test.package and the plugin package PluginA.
        /// </summary>
        private static string MakeApplication(string mode, string programAssembly, string configuration)
        {
            string directory = TestFiles.NewDirectory();
            File.WriteAllText(Path.Combine(directory, "lanvoRo.Component.Loader.configuration"), configuration);
            byte[] dependency = TestFiles.Built("TestDependency", "TestDependency.dll");
            string build = Path.Combine(directory, "build");
            // The program package is written as a folder and saved as the zipped Test.package, and
            // the folder is then deleted, so the first start can only report loading from a file.
            // The resource entry holds plain text rather than an assembly, since the tests only
            // check that it is extracted.
            TestFiles.WritePackage(build, "1.0",
                string.Format("<test>{0}</test><program><assembly>{1}</assembly><splashScreen>splashScreen.png</splashScreen><icon>icon.ico</icon>"
                    + "<dependencies><assembly>TestDependency.dll</assembly></dependencies></program>", mode, programAssembly),
                "TestProgram.dll", TestFiles.Built("TestProgram", "TestProgram.dll"), "TestDependency.dll", dependency,
                "splashScreen.png", TestFiles.Sample("splashScreen.png"), "icon.ico", TestFiles.Sample("icon.ico"),
                @"de\TestProgram.resources.dll", "resources").SaveToFile(Path.Combine(directory, "Test.package"));
            Directory.Delete(build, true);
            // PluginA carries its own copy of TestDependency.dll; PluginB has an empty plugin
            // section and is only added by TestProgram at run time.
            TestFiles.WritePackage(Path.Combine(directory, "PluginA"), "1.0",
                "<plugin><dependencies><assembly>TestDependency.dll</assembly></dependencies></plugin>", "TestDependency.dll", dependency);
            TestFiles.WritePackage(Path.Combine(directory, "PluginB"), "1.0", "<plugin/>");
            return directory;
        }

        private static string MakeApplication(string mode)
        {
            return MakeApplication(mode, "TestProgram.dll", Configuration("<package>Test.package</package>", ProgramPlugin));
        }

        private static string Configuration(string program, string plugins)
        {
            // The discovery attribute is what TestProgram logs as PluginsDiscoveryPath, which is
            // why the state line shows plugins before Test.package.
            return string.Format("<configuration><program>{0}</program><plugins discovery=\"plugins\"><plugin type=\"test\">{1}</plugin></plugins></configuration>", program, plugins);
        }

        /// <summary>
        /// Runs the Loader until it ends and returns what this run added to the log file.
        /// </summary>
        private static string RunLoader(string directory, string logName = "Test.log")
        {
            string log = Path.Combine(directory, logName);
            // The log file persists across runs on one directory, so its length before this run
            // marks where this run's text starts, and the returned Substring begins there.
            long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"",
                Path.Combine(TestFiles.Root, "bin", "lanvoRo.Component.Loader", "lanvoRo.Component.Loader.exe"), directory));
            start.UseShellExecute = false;
            // MONO_IOMAP=all lets Mono match paths that differ in case or use backslashes, as
            // entry names such as de\TestProgram.resources.dll do.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process loader = Process.Start(start))
            {
                // A Loader still running after 60 seconds is killed, so the test fails instead of
                // hanging; the Loader must exit with 0 even in the failure cases below.
                if (!loader.WaitForExit(60000))
                    loader.Kill();
                Assert.Equal(0, loader.ExitCode);
            }
            return File.ReadAllText(log).Substring((int)logged);
        }

        [Fact]
        public void TheProgramRunsWithItsDependencyResolved()
        {
            string log = RunLoader(MakeApplication("run"));

            Assert.Contains("Loading: TestDependency.dll", log);
            Assert.Contains("Program class found: TestProgram", log);
            Assert.Contains("[TestProgram] Dependency: TestDependency", log);
            Assert.Contains("Program has ended.", log);
            Assert.DoesNotContain("ERROR", log);
        }

        [Fact]
        public void TheSplashScreenAndIconComeFromThePackage()
        {
            string log = RunLoader(MakeApplication("run"));

            Assert.Contains("Updating splash screen to the image found in the program package: splashScreen.png", log);
            Assert.Contains("Updating icon to the one found in the program package: icon.ico", log);
            Assert.DoesNotContain("Error ocurred while setting", log);
        }

        [Fact]
        public void TheCacheServesTheNextStartUntilAHigherVersionIsOffered()
        {
            string directory = MakeApplication("run");
            string first = RunLoader(directory);
            // The cache is read between the first and second start, so it holds what the first run
            // stored: the plugin and program package by name, plus the splash image and the icon,
            // the icon under the name Icon.ico.
            Package cache = Package.Load(Path.Combine(directory, "cache.package"));
            string second = RunLoader(directory);
            // An info file beside Test.package announcing 2.0, above the package's 1.0, makes the
            // third start read the file again instead of the cache.
            File.WriteAllText(Path.Combine(directory, "Test.info"), "<package version=\"2.0\"/>");
            string third = RunLoader(directory);

            Assert.Equal(new string[] { "PluginA", "Test.package", "splashScreen.png", "Icon.ico" }, cache.FileNames);
            Assert.Contains("Program package loaded from: File", first);
            Assert.Contains("Splash screen file name found in cache: splashScreen.png", second);
            Assert.Contains("Icon found in cache.", second);
            Assert.Contains("Program package loaded from: Cache", second);
            Assert.Contains("Plugin loaded from: Cache", second);
            Assert.Contains("Program package loaded from: File", third);
        }

        [Fact]
        public void ThePluginsChangedByTheProgramAreKeptForTheNextStart()
        {
            string directory = MakeApplication("plugins");
            string first = RunLoader(directory);
            XmlDocument configuration = new XmlDocument();
            // Read after the first start, once TestProgram's UpdateConfiguration has written
            // PluginB as inactive and removed PluginA.
            configuration.Load(Path.Combine(directory, "lanvoRo.Component.Loader.configuration"));
            string second = RunLoader(directory);

            // The state line gives, in order, the application directory, whether Engine holds this
            // package and this program, the cache path, the discovery path and the configured
            // package name.
            Assert.Contains(string.Format("State: {0} True True {1} plugins Test.package", directory, Path.Combine(directory, "cache.package")), first);
            Assert.Contains("Plugin: PluginA True", first);
            foreach (string seen in new string[] { "PluginLoaded PluginB", "PluginAdded PluginB", "PluginDeactivated PluginB", "PluginRemoved PluginA" })
                Assert.Contains("Plugin event: " + seen, first);
            Assert.Equal("<package active=\"False\">PluginB</package>", configuration.SelectSingleNode("/configuration/plugins/plugin[@type='test']").InnerXml);
            Assert.Contains("Plugin: PluginB False", second);
            // PluginA is gone from the configuration, and since PluginB is the only plugin listed,
            // TestProgram makes no further changes.
            Assert.DoesNotContain("PluginA", second);
        }

        [Fact]
        public void TheLanguageIsKeptAcrossARestart()
        {
            string directory = MakeApplication("restart");
            string log = RunLoader(directory);
            // RunLoader returns when the first process exits, but the restarted one may still be
            // writing; the loop rereads the whole log every 100 ms, up to 600 times (60 seconds),
            // until Finished. appears twice, which is when its first and last positions differ.
            for (int i = 0; i < 600 && log.IndexOf("Finished.") == log.LastIndexOf("Finished."); i++)
            {
                Thread.Sleep(100);
                log = File.ReadAllText(Path.Combine(directory, "Test.log"));
            }

            // The trailing newline makes the whole culture name match, so a culture such as de
            // would not match the later de-DE line.
            Assert.Contains("Culture: " + Thread.CurrentThread.CurrentUICulture.Name + Environment.NewLine, log);
            Assert.Contains("Language set to: de-DE", log);
            Assert.Contains("Culture: de-DE", log);
            Assert.NotEqual(log.IndexOf("Finished."), log.LastIndexOf("Finished."));
        }

        [Fact]
        public void ResourceAssembliesAreOnDiskOnlyWhileTheProgramRuns()
        {
            string directory = MakeApplication("run");
            string log = RunLoader(directory);

            Assert.Contains(@"Extracting: de\TestProgram.resources.dll", log);
            Assert.Contains("[TestProgram] Resource on disk: True", log);
            // The de folder extracted for the run must be gone once the Loader has exited.
            Assert.False(Directory.Exists(Path.Combine(directory, "de")));
        }

        [Fact]
        public void EachFailureIsLoggedAsCriticalAndEndsCleanly()
        {
            // With no package element there is no program package name, so the Loader logs under
            // its own name, hence the other log file below; the second directory names
            // TestDependency.dll as the program assembly, which holds no Program subclass.
            string withoutProgram = MakeApplication("run", "TestProgram.dll", Configuration("", ""));
            string withoutProgramClass = MakeApplication("run", "TestDependency.dll", Configuration("<package>Test.package</package>", ""));
            string throwing = MakeApplication("throw");

            Assert.Contains("CRITICAL [Loader] Program package name not found", RunLoader(withoutProgram, "lanvoRo.Component.Loader.log"));
            Assert.Contains("CRITICAL [Loader] Program class not found", RunLoader(withoutProgramClass));
            // TestProgram's constructor throws when the Loader invokes it by reflection, so the
            // logged exception is the TargetInvocationException that wraps it.
            Assert.Contains("CRITICAL [Loader] System.Reflection.TargetInvocationException", RunLoader(throwing));
        }
    }
}
