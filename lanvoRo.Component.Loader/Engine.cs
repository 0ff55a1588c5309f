/*
 * Starts and hosts a package-based Windows Forms program. Main reads an XML configuration from the
 * current directory, loads the program package and its assemblies, then loads each configured
 * plugin package. It then finds a Program subclass in the program assembly, constructs it with the
 * package and runs it on the message loop. All state is static: the configuration document, the
 * plugin list and the list of packages to cache are filled during Main, and afterwards the public
 * plugin methods and properties read or edit them. A splash screen is seeded from the cache
 * package saved by the previous run and refined as packages load. After the program exits, the
 * loader offers an error report, writes the loaded packages plus the splash image and icon into
 * the cache package for the next start, deletes extracted resource files and restarts if Restart
 * was called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

using lanvoRo.Component;


namespace lanvoRo.Component.Loader
{
    /// <summary>
    /// All members are static and share one set of loader state. Main must have run first, because
    /// _Log, _Configuration and _ApplicationDirectory are only set up there.
    /// </summary>
    public class Engine
    {
        #region Class members
        /// <summary>
        /// Set once in Main, from the first command-line argument or from the executable's folder.
        /// It stays null until then, and Path.Combine in CachePackagePath throws on null.
        /// </summary>
        private static string _ApplicationDirectory;
        /// <summary>
        /// Loaded in Main by relative file name. Edits made through Language, AddPlugin,
        /// RemovePlugin and SetPluginActive change only this in-memory document until
        /// UpdateConfiguration writes it back.
        /// </summary>
        private static XmlDocument _Configuration = new XmlDocument();

        /// <summary>
        /// Assigned only after the program object has been constructed. It is therefore still null
        /// while plugins load and while the Program constructor runs.
        /// </summary>
        private static Package _ProgramPackage;
        private static Program _Program;
        /// <summary>
        /// Created at the top of Main, before the AssemblyResolve handler is registered, so the
        /// handler can always log.
        /// </summary>
        private static Log _Log;

        /// <summary>
        /// Holds at most one entry per package path, because LoadPlugin skips a path that is
        /// already listed. RemovePlugin takes entries out again.
        /// </summary>
        private static List<PluginInfo> _Plugins = new List<PluginInfo>();
        /// <summary>
        /// Each package that should end up in the next run's cache file. Plugin packages are added
        /// as they load, and the program package is added last, once the program object exists.
        /// </summary>
        private static List<Package> _PackagesToCache = new List<Package>();

        /// <summary>
        /// Checked only at the very end of Main. A restart therefore happens after the error
        /// report, the cache save and the resource cleanup have finished.
        /// </summary>
        private static bool _Restarting = false;
        #endregion

        #region Class properties
        /// <summary>
        /// Gets the directory in which the application will operate.
        /// </summary>
        public static string ApplicationDirectory
        {
            get { return _ApplicationDirectory; }
        }


        /// <summary>
        /// Gets the program package.
        /// </summary>
        public static Package ProgramPackage
        {
            get { return _ProgramPackage; }
        }


        /// <summary>
        /// Gets the program instance.
        /// </summary>
        public static Program Program
        {
            get { return _Program; }
        }


        /// <summary>
        /// Gets the cache package file.
        /// </summary>
        public static string CachePackagePath
        {
            // Always resolved under the application directory. The configuration file, by
            // contrast, is read by bare name from the current directory, which Main only switches
            // to that directory when an argument is given.
            get { return Path.Combine(_ApplicationDirectory, "cache.package"); }
        }
        #endregion

        #region Properties from configuration
        /// <summary>
        /// Gets the plugins discovery path.
        /// </summary>
        public static string PluginsDiscoveryPath
        {
            // Returns the discovery attribute's value, or null when the plugins element or the
            // attribute is absent.
            get
            { return GetInfo("/configuration/plugins/@discovery"); }
        }


        /// <summary>
        /// Gets or sets the language to be used by the program and its plugins.
        /// </summary>
        public static string Language
        {
            get
            {
                // Returns null when the language element is missing, and Main then keeps the
                // default UI culture.
                return GetInfo("/configuration/program/language");
            }

            set
            {
                // Requires /configuration/program to exist whenever the language element has to be
                // created, because the new element is appended to it.
                XmlNode node = _Configuration.SelectSingleNode("/configuration/program/language");

                if (node == null)
                {
                    node = _Configuration.CreateElement("language");
                    XmlNode program = _Configuration.SelectSingleNode("/configuration/program");
                    program.AppendChild(node);
                }

                // The culture is applied only at startup. A new value takes effect on the next
                // start, and only after UpdateConfiguration has saved it.
                node.InnerText = value;
            }
        }
        #endregion

        #region Class methods
        /// <summary>
        /// Application.Exit only ends the message loop. Main then carries on with reporting,
        /// caching and cleanup, and finally sees _Restarting and calls Application.Restart.
        /// </summary>
        public static void Restart()
        {
            _Restarting = true;
            Application.Exit();
        }


        /// <summary>
        /// Returns the InnerText of the first node the XPath selects, which is the element text or
        /// the attribute value, or null when nothing matches. Absolute paths work even though
        /// selection starts at the document element. This throws if the configuration has not been
        /// loaded yet.
        /// </summary>
        public static string GetInfo(string xpath)
        {
            XmlNode node = _Configuration.DocumentElement.SelectSingleNode(xpath);
            if (node == null)
                return null;
            else
                return node.InnerText;
        }


        /// <summary>
        /// Matches the type with exact, case-sensitive string equality and includes inactive
        /// plugins. It returns a fresh array, which is empty when nothing matches.
        /// </summary>
        public static PluginInfo[] GetPlugins(string type)
        {
            List<PluginInfo> plugins = new List<PluginInfo>();
            foreach (PluginInfo plugin in _Plugins)
            {
                if (plugin.Type == type)
                    plugins.Add(plugin);
            }

            return plugins.ToArray();
        }


        /// <summary>
        /// The runtime raises this handler when normal probing cannot find an assembly, for example
        /// when one package assembly references another. The lookup is handed to
        /// Package.ResolveAssembly, and returning null lets the load fail as it normally would.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = Package.ResolveAssembly(args.Name);

            if (assembly == null)
                _Log.Write(Log.Level.ERROR, "Could not resolve assembly: {0}", args.Name);
            else
                _Log.Write(Log.Level.INFORMATION, "Resolved assembly: {0}", args.Name);

            return assembly;
        }


        /// <summary>
        /// Prompts only when a reportProblemTo entry is configured and the log's error counter is
        /// above zero. Main calls this on every abort path after the configuration is read, except
        /// a failed program package load, and once more after the program ends.
        /// </summary>
        private static void ReportProblem(string programTitle, string packageInfo)
        {
            string email = GetInfo("/configuration/log/reportProblemTo");

            if (email != null && Log.ErrorCount > 0)
            {
                DialogResult result = MessageBox.Show(
                    string.Format("Do you want to report these errors, so they can be fixed? Thanks."),
                    string.Format("Errors detected in {0}", programTitle),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1);

                if (result == DialogResult.Yes)
                {
                    bool emailSent = Log.EmailLog(
                        email,
                        string.Format("{0}{1}", programTitle, " problem report"),
                        string.Format("Package info: {0}", packageInfo));

                    // If the automatic send fails, the user is shown the log file path so the file
                    // can be sent by hand. In the message, {1} is the address and {2} is the log
                    // file.
                    if (!emailSent)
                    {
                        MessageBox.Show(
                            string.Format("Could not send email automatically. Please send the following file to {1}:\r\n{2}\r\n\r\nThanks for helping make {0} better!",
                            programTitle,
                            email,
                            Log.FileName),
                            string.Format("An error ocurred in the {0}", programTitle),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }
        }
        #endregion

        #region Plugin management
        /// <summary>
        /// Handlers receive the plugin record and which of the five lifecycle changes happened.
        /// </summary>
        public delegate void PluginEventHandler(PluginInfo plugin, PluginEventType pluginEventType);


        /// <summary>
        /// Mutable record shared between the plugin list and event handlers. Active mirrors the
        /// package node's active attribute, and SetPluginActive updates both together.
        /// </summary>
        public class PluginInfo
        {
            public Package Package;
            public string Type;
            public bool Active = true;

            public PluginInfo(Package package, string type, bool active)
            {
                this.Package = package;
                this.Type = type;
                this.Active = active;
            }
        }

        /// <summary>
        /// PluginLoaded is raised by LoadPlugin and PluginAdded by AddPlugin after it.
        /// SetPluginActive raises Activated or Deactivated, and RemovePlugin raises Removed.
        /// </summary>
        public enum PluginEventType
        {
            PluginAdded,


            PluginLoaded,


            PluginActivated,


            PluginDeactivated,


            PluginRemoved
        }


        public static event PluginEventHandler OnPluginEvent;


        /// <summary>
        /// With no subscribers the event is null and nothing is raised. For PluginLoaded, handlers
        /// can receive a null record when building the PluginInfo threw.
        /// </summary>
        private static void RaisePluginEvent(PluginInfo pluginInfo, PluginEventType pluginEventType)
        {
            if (OnPluginEvent != null)
                OnPluginEvent(pluginInfo, pluginEventType);
        }


        /// <summary>
        /// First matches the plugin record by full package path, then matches the configuration
        /// node by file name only. Two packages with the same file name in different folders
        /// therefore both map to the first such node. When nothing matches, an error is logged and
        /// no exception is thrown.
        /// </summary>
        public static void SetPluginActive(Package package, bool active)
        {
            foreach (PluginInfo plugin in _Plugins)
            {
                if (plugin.Package.PackagePath == package.PackagePath)
                {
                    XmlNodeList nodes = _Configuration.SelectNodes("/configuration/plugins//plugin/package");
                    foreach (XmlNode node in nodes)
                    {
                        if (Path.GetFileName(node.InnerText) == Path.GetFileName(package.PackagePath))
                        {
                            // Older entries may lack the attribute, so it is created before being
                            // written. bool.ToString writes "True" or "False", which bool.TryParse
                            // in LoadPlugin reads back.
                            if (node.Attributes["active"] == null)
                                node.Attributes.Append(_Configuration.CreateAttribute("active"));
                            node.Attributes["active"].Value = active.ToString();

                            plugin.Active = active;
                            RaisePluginEvent(plugin, active ? PluginEventType.PluginActivated : PluginEventType.PluginDeactivated);
                            // Stops at the first matching node. Falling out of both loops means no
                            // match, which leads to the error log below.
                            return;
                        }
                    }
                }
            }

            _Log.Write(Log.Level.ERROR, "Could not update active state for: {0}", package.PackagePath);
        }


        /// <summary>
        /// Searches for a plugin record with the same path that also has a configuration node with
        /// the same file name. It then removes the record, drops that package from the cache list
        /// and deletes the node from the in-memory configuration. Assemblies already loaded from
        /// the package stay loaded in the application domain.
        /// </summary>
        public static void RemovePlugin(Package package)
        {
            PluginInfo existingPluginInfo = null;
            XmlNode existingPluginPackage = null;
            foreach (PluginInfo plugin in _Plugins)
            {
                if (plugin.Package.PackagePath == package.PackagePath)
                {
                    XmlNodeList nodes = _Configuration.SelectNodes("/configuration/plugins//plugin/package");
                    foreach (XmlNode node in nodes)
                    {
                        if (Path.GetFileName(node.InnerText) == Path.GetFileName(package.PackagePath))
                        {
                            existingPluginPackage = node;
                            break;
                        }
                    }

                    if (existingPluginPackage != null)
                    {
                        existingPluginInfo = plugin;
                        break;
                    }
                }
            }

            if (existingPluginPackage != null && existingPluginInfo != null)
            {
                _Plugins.Remove(existingPluginInfo);

                Package existingPackage = null;
                foreach (Package tempPackage in _PackagesToCache)
                {
                    // Packages are compared by the first assembly entry in their manifests. There
                    // is no break, so the last match wins, and two packages that both lack an
                    // assembly entry compare equal because both values are null.
                    if (tempPackage.GetInfo("/package//assembly") == package.GetInfo("/package//assembly"))
                        existingPackage = tempPackage;
                }
                if (existingPackage != null)
                    _PackagesToCache.Remove(existingPackage);

                // The node leaves only the in-memory document, so the removal lasts past this run
                // only if UpdateConfiguration is called.
                existingPluginPackage.ParentNode.RemoveChild(existingPluginPackage);

                RaisePluginEvent(existingPluginInfo, PluginEventType.PluginRemoved);
            }
            else
            {
                _Log.Write(Log.Level.ERROR, "Could not remove: {0}", package.PackagePath);
            }
        }
        #endregion

        #region Class startup
        /// <summary>
        /// Windows Forms and its message boxes need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must come before any form is created, which here means before the splash
            // screen.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Logs go to a fixed file name at first, until the program package path is known
            // further down.
            Log.SetFileName("lanvoRo.Component.Loader.log");
            _Log = new Log("Loader");
            Log.LoggingLevel = Log.Level.INFORMATION;

            // Registered before any package assembly is loaded, so that references between package
            // assemblies can be resolved through the packages.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            // An optional first argument overrides the application directory. Without one, the
            // executable's folder is used.
            if (args.Length > 0)
                _ApplicationDirectory = args[0];
            else
                _ApplicationDirectory = Path.GetDirectoryName(Application.ExecutablePath);

            // The current directory is switched only when an argument was given. A failure is
            // logged, and startup continues in the old directory, where the relative configuration
            // and resource paths then point.
            if (args.Length > 0)
            {
                try
                {
                    Directory.SetCurrentDirectory(_ApplicationDirectory);
                }
                catch (Exception exception)
                {
                    _Log.Write(Log.Level.ERROR, "Couldn't set application directory to: {0}", _ApplicationDirectory);
                    _Log.Write(Log.Level.ERROR, exception);
                }
            }


            // read configuration file
            _Configuration.Load("lanvoRo.Component.Loader.configuration");


            // load program package path from configuration file and make log file name based on it
            string programPackagePath = GetInfo("/configuration/program/package");
            // Without a program package path there is nothing to start. The problem report uses
            // the loader's own name because no package is known yet.
            if (programPackagePath == null)
            {
                _Log.Write(Log.Level.CRITICAL, "Program package name not found. Invalid package, aborting.");
                ReportProblem("lanvoRo.Component.Loader", "N/A");
                return;
            }
            // The log file is renamed after the program package. For example,
            // "packages/Editor.package" becomes "Editor.log" in the application directory.
            Log.SetFileName(Path.Combine(_ApplicationDirectory, Path.ChangeExtension(Path.GetFileName(programPackagePath), ".log")), true);
            _Log.Write(Log.Level.INFORMATION, "Program package name: {0}", programPackagePath);


            _Log.Write(Log.Level.INFORMATION, "Starting {0}.", Path.GetFileNameWithoutExtension(programPackagePath));

            // set UI culture if provided in settings
            if (Language != null)
            {
                try
                {
                    // The CultureInfo constructor throws for an unknown name. That failure is
                    // logged, and the thread keeps its default UI culture.
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Language);
                    _Log.Write(Log.Level.INFORMATION, "Language set to: {0}", Language);
                }
                catch (Exception exception)
                {
                    _Log.Write(Log.Level.ERROR, "Couldn't set language to: {0}", Language);
                    _Log.Write(Log.Level.ERROR, exception);
                }
            }

            _Log.Write(Log.Level.INFORMATION, "Showing splash screen...");
            // Shown before any package loads, so the user sees something at once. Its image and
            // icon are replaced step by step: first from the cache, then from the program package,
            // then from each plugin that provides one.
            SplashScreenForm splashScreenForm = new SplashScreenForm();
            splashScreenForm.Show();

            try
            {
                _Log.Write(Log.Level.INFORMATION, "Attempting to load cache...");
                // On a first run, or when the cache file cannot be read, the failure is only
                // logged. The next two steps guard against a null Package.Cache.
                Package.Cache = Package.Load(CachePackagePath);
                _Log.Write(Log.Level.INFORMATION, "Cache loaded.");
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Cache couldn't be loaded:");
                _Log.Write(Log.Level.ERROR, exception);
            }

            try
            {
                string splashScreenFileNameFromCache = null;
                if (Package.Cache != null)
                {
                    // The first extension found in this order wins. The names match what the end
                    // of Main stores, "splashScreen" plus the program image's extension.
                    foreach (string fileName in new string[] { "splashScreen.jpg", "splashScreen.bmp", "splashScreen.gif", "splashScreen.png" })
                    {
                        if (Package.Cache.Contains(fileName))
                        {
                            splashScreenFileNameFromCache = fileName;
                            _Log.Write(Log.Level.INFORMATION, "Splash screen file name found in cache: {0}", splashScreenFileNameFromCache);
                            break;
                        }
                    }
                    if (splashScreenFileNameFromCache != null)
                    {
                        splashScreenForm.SetImage(Package.Cache.GetImage(splashScreenFileNameFromCache));
                    }
                }
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Error ocurred while trying to use splash screen from the cache:");
                _Log.Write(Log.Level.ERROR, exception);
            }

            try
            {
                // The cached icon is only a placeholder until the program package supplies its
                // own.
                if (Package.Cache != null && Package.Cache.Contains("icon.ico"))
                {
                    _Log.Write(Log.Level.INFORMATION, "Icon found in cache.");
                    splashScreenForm.SetIcon(Package.Cache.GetIcon("icon.ico"));
                }
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Error ocurred while trying to use icon from the cache:");
                _Log.Write(Log.Level.ERROR, exception);
            }


            // load program package
            Package programPackage = null;
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Loading program package: {0}", programPackagePath);
                // This is the only abort that shows its own message box instead of calling
                // ReportProblem.
                programPackage = Package.Load(programPackagePath);
                _Log.Write(Log.Level.INFORMATION, "Program package loaded from: {0}", programPackage.Location.ToString());
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.CRITICAL, "Program package could not be loaded, aborting:");
                _Log.Write(Log.Level.CRITICAL, exception);

                MessageBox.Show(
                    string.Format("Unable to load the program. Make sure you have a working Internet connection, then try starting application again."),
                    string.Format("Could not load {0}", Path.GetFileNameWithoutExtension(programPackagePath)),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1);

                return;
            }


            // try to get program splash screen image
            string programSplashScreenFileName = null;
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Looking for splash screen in the program package...");
                // A missing splash entry is logged as an error but is not fatal. The cached image,
                // if any, stays on screen.
                programSplashScreenFileName = programPackage.GetInfo(
                    "/package/program/splashScreen");

                if (programSplashScreenFileName == null)
                {
                    _Log.Write(Log.Level.ERROR, "No splash screen found in the program package.");
                }
                else
                {
                    _Log.Write(Log.Level.INFORMATION, "Updating splash screen to the image found in the program package: {0}", programSplashScreenFileName);
                    splashScreenForm.SetImage(
                        programPackage.GetImage(programSplashScreenFileName));
                }
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Error ocurred while setting splash screen:");
                _Log.Write(Log.Level.ERROR, exception);
            }


            // try to get program icon
            string programIconFileName = null;
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Looking for icon in the program package...");
                // Same handling as the splash image. The file name found here is also reused when
                // the cache is built after the program exits.
                programIconFileName = programPackage.GetInfo(
                    "/package/program/icon");

                if (programIconFileName == null)
                {
                    _Log.Write(Log.Level.ERROR, "No icon found in the program package.");
                }
                else
                {
                    _Log.Write(Log.Level.INFORMATION, "Updating icon to the one found in the program package: {0}", programIconFileName);
                    splashScreenForm.SetIcon(
                        programPackage.GetIcon(programIconFileName));
                }
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Error ocurred while setting icon:");
                _Log.Write(Log.Level.ERROR, exception);
            }


            // load dependent assemblies
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Loading package dependent assemblies...");
                // Dependencies are loaded before the program assembly so that its references are
                // already available. Each failure is logged on its own and does not stop the
                // others. Only the loading matters here, and the returned assemblies are not kept.
                string[] dependentAssemblies = programPackage.GetMultipleInfo("/package/program/dependencies/assembly");
                if (dependentAssemblies == null || dependentAssemblies.Length == 0)
                {
                    _Log.Write(Log.Level.INFORMATION, "No package dependent assemblies.");
                }
                else
                {
                    foreach (string dependentAssemblyFileName in dependentAssemblies)
                    {
                        try
                        {
                            _Log.Write(Log.Level.INFORMATION, "Loading: {0}", dependentAssemblyFileName);
                            programPackage.GetAssembly(dependentAssemblyFileName);
                        }
                        catch (Exception exception)
                        {
                            _Log.Write(Log.Level.ERROR, "Failed to load: {0}", dependentAssemblyFileName);
                            _Log.Write(Log.Level.ERROR, exception);
                        }
                    }
                    _Log.Write(Log.Level.INFORMATION, "Dependent assemblies loaded.");
                }
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Failed to load dependent assemblies:");
                _Log.Write(Log.Level.ERROR, exception);
            }


            // load program assembly
            string programAssemblyFileName = null;
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Looking for program assembly name...");
                // A manifest without a program assembly entry is fatal, because there is no type
                // to look for.
                programAssemblyFileName = programPackage.GetInfo(
                    "/package/program/assembly");

                if (programAssemblyFileName == null)
                {
                    _Log.Write(Log.Level.CRITICAL, "Program assembly name not found, aborting.");
                    ReportProblem(Path.GetFileNameWithoutExtension(programPackage.PackagePath), programPackage.PackageInfo);
                    return;
                }

                _Log.Write(Log.Level.INFORMATION, "Program assembly file name: {0}", programAssemblyFileName);
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.CRITICAL, "Failed to find program assembly name, aborting:");
                _Log.Write(Log.Level.CRITICAL, exception);
                ReportProblem(Path.GetFileNameWithoutExtension(programPackage.PackagePath), programPackage.PackageInfo);
                return;
            }

            Assembly programAssembly = null;
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Loading program assembly...");
                // This assembly is later scanned for the Program subclass, and its file name is
                // used to build the resource pattern below.
                programAssembly = programPackage.GetAssembly(programAssemblyFileName);
                _Log.Write(Log.Level.INFORMATION, "Program assembly loaded.");
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.CRITICAL, "Program assembly couldn not be loaded, aborting:");
                _Log.Write(Log.Level.CRITICAL, exception);
                ReportProblem(Path.GetFileNameWithoutExtension(programPackage.PackagePath), programPackage.PackageInfo);
                return;
            }


            // extract resources to disk
            _Log.Write(Log.Level.INFORMATION, "Extracting resource assemblies to disk...");
            // Matches satellite resource assemblies in a two-letter or letter-pair culture folder.
            // For "Editor.exe", the pattern matches "de\Editor.resources.exe" or
            // "en-US\Editor.resources.exe". After formatting, every dot in the pattern is escaped,
            // including dots inside the assembly name. The match is unanchored and ignores case.
            Regex resourceMatch = new Regex(
                string.Format(@"(([a-zA-Z][a-zA-Z])|([a-zA-Z][a-zA-Z]-[a-zA-Z][a-zA-Z]))\\{0}.resources{1}",
                    Path.GetFileNameWithoutExtension(programAssemblyFileName),
                    Path.GetExtension(programAssemblyFileName)).Replace(".", @"\."),
                RegexOptions.IgnoreCase);
            List<string> extractedResourceFileNames = new List<string>();
            foreach (string fileName in programPackage.FileNames)
            {
                if (resourceMatch.Match(fileName).Success)
                {
                    try
                    {
                        _Log.Write(Log.Level.INFORMATION, "Extracting: {0}", fileName);
                        // The runtime probes for satellite assemblies in culture folders on disk,
                        // so these are written under the current directory instead of being served
                        // from the package.
                        programPackage.SaveToFolder(".", fileName);
                        // Only files that were written successfully are recorded. The cleanup at
                        // the end of Main walks this list.
                        extractedResourceFileNames.Add(fileName);
                    }
                    catch (Exception exception)
                    {
                        _Log.Write(Log.Level.ERROR, "Resource assembly could not be saved to disk:");
                        _Log.Write(Log.Level.ERROR, exception);
                    }
                }
            }
            _Log.Write(Log.Level.INFORMATION, "Extracting resource assemblies done.");



            // load plugin packages in configuration
            _Log.Write(Log.Level.INFORMATION, "Loading plugin packages...");
            // Selects every package element under any plugin element, in document order. Plugins
            // load before the program object is constructed, so its constructor can already query
            // them through GetPlugins.
            XmlNodeList pluginPackageNodes = _Configuration.DocumentElement.SelectNodes("/configuration/plugins//plugin/package");
            foreach (XmlNode packageNode in pluginPackageNodes)
            {
                LoadPlugin(packageNode, splashScreenForm);
            }



            // look for program class
            _Log.Write(Log.Level.INFORMATION, "Looking for program class...");
            // Takes the first type, in GetTypes order, that derives from Program directly or
            // indirectly.
            Type programType = null;
            foreach (Type type in programAssembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(Program)))
                {
                    programType = type;
                    break;
                }
            }
            if (programType == null)
            {
                _Log.Write(Log.Level.CRITICAL, "Program class not found, aborting.");
                ReportProblem(Path.GetFileNameWithoutExtension(programPackage.PackagePath), programPackage.PackageInfo);
                return;
            }
            _Log.Write(Log.Level.INFORMATION, "Program class found: {0}", programType.Name);



            // construct program object using the package
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Constructing program object...");
                // Only a public instance constructor that takes exactly one Package qualifies.
                ConstructorInfo constructor = programType.GetConstructor(new Type[] { typeof(Package) });
                if (constructor == null)
                {
                    _Log.Write(Log.Level.CRITICAL, "Appropriate constructor for the program not found, aborting.");
                    ReportProblem(Path.GetFileNameWithoutExtension(programPackage.PackagePath), programPackage.PackageInfo);
                    return;
                }
                // Exceptions thrown inside the constructor arrive wrapped by Invoke and are
                // handled by the catch below.
                _Program = constructor.Invoke(new object[] { programPackage }) as Program;
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.CRITICAL, "An error ocurred while constructing program object, aborting:");
                _Log.Write(Log.Level.CRITICAL, exception);
                ReportProblem(Path.GetFileNameWithoutExtension(programPackage.PackagePath), programPackage.PackageInfo);
                return;
            }
            _Log.Write(Log.Level.INFORMATION, "Program object constructed.");

            // The program package joins the cache list last, after all plugin packages.
            _ProgramPackage = programPackage;
            _Log.Write(Log.Level.INFORMATION, "Adding program package to the cache.");
            _PackagesToCache.Add(_ProgramPackage);

            _Log.Write(Log.Level.INFORMATION, "Hiding splash screen.");
            // Hidden only now, so it covers the whole load, including plugin loading and
            // construction.
            splashScreenForm.HideSplashScreen();

            try
            {
                _Log.Write(Log.Level.INFORMATION, "Running program.");
                // With a main form, the loop ends when that form closes. Otherwise the program
                // object itself is handed to Application.Run. In both cases Restart's
                // Application.Exit also ends the loop.
                if (_Program.MainForm != null)
                {
                    _Program.MainForm.Show();
                    Application.Run(_Program.MainForm);
                }
                else
                {
                    Application.Run(_Program);
                }
                _Log.Write(Log.Level.INFORMATION, "Program has ended.");
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.CRITICAL, "Program has ended unexpectedly:");
                _Log.Write(Log.Level.CRITICAL, exception);
            }

            // report the problem if one has ocurred
            ReportProblem(Path.GetFileNameWithoutExtension(programPackage.PackagePath), programPackage.PackageInfo);



            // construct new package with all packages we want to cache
            Package cachePackage = null;
            // Combines every package in the cache list into one new package. If this fails, the
            // cache file from the previous run is left as it is.
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Constructing cache package...");
                cachePackage = Package.Load(_PackagesToCache.ToArray());
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "An error ocurred while constructing cache package:");
                _Log.Write(Log.Level.ERROR, exception);
            }

            if (cachePackage != null)
            {
                if (programSplashScreenFileName != null)
                {
                    try
                    {
                        _Log.Write(Log.Level.INFORMATION, "Adding program splash screen image to the cache: {0}", programSplashScreenFileName);

                        // The image is stored under a fixed base name with its original extension.
                        // For example, "images/splash.png" becomes "splashScreen.png", which the
                        // next start finds by trying its list of extensions.
                        cachePackage.AddFile(
                            Path.ChangeExtension("splashScreen", Path.GetExtension(programSplashScreenFileName)),
                            Program.Package.GetStream(programSplashScreenFileName));

                        _Log.Write(Log.Level.INFORMATION, "Splash screen image added to the cache.");
                    }
                    catch (Exception exception)
                    {
                        _Log.Write(Log.Level.ERROR, "An error ocurred while adding splash screen to the cache package:");
                        _Log.Write(Log.Level.ERROR, exception);
                    }
                }

                if (programIconFileName != null)
                {
                    try
                    {
                        _Log.Write(Log.Level.INFORMATION, "Adding program icon to the cache: {0}", programIconFileName);

                        // The icon is stored under one fixed name, whatever its name inside the
                        // program package.
                        cachePackage.AddFile(
                            "Icon.ico",
                            Program.Package.GetStream(programIconFileName));

                        _Log.Write(Log.Level.INFORMATION, "Icon added to the cache.");
                    }
                    catch (Exception exception)
                    {
                        _Log.Write(Log.Level.ERROR, "An error ocurred while adding icon to the cache package:");
                        _Log.Write(Log.Level.ERROR, exception);
                    }
                }

                try
                {
                    _Log.Write(Log.Level.INFORMATION, "Saving cache to disk: {0}", CachePackagePath);
                    // Written to the same path that the next start reads at the top of Main.
                    cachePackage.SaveToFile(CachePackagePath);
                    _Log.Write(Log.Level.INFORMATION, "Cache saved.");
                }
                catch (Exception exception)
                {
                    _Log.Write(Log.Level.ERROR, "An error ocurred while writing cache package to disk:");
                    _Log.Write(Log.Level.ERROR, exception);
                }
            }


            // clean up extracted resource files on disk
            _Log.Write(Log.Level.INFORMATION, "Attempting to clean up resource files...");
            // Each extracted file is deleted, then its whole culture folder is deleted
            // recursively, including any other files in it. For "de\Editor.resources.exe", the
            // "de" folder is removed. A name without a folder gives an empty directory name, which
            // Directory.Exists reports as missing.
            foreach (string fileName in extractedResourceFileNames)
            {
                if (File.Exists(fileName))
                {
                    try
                    {
                        _Log.Write(Log.Level.INFORMATION, "Trying to delete: {0}", fileName);
                        File.Delete(fileName);
                    }
                    catch (Exception exception)
                    {
                        _Log.Write(Log.Level.ERROR, "Error:");
                        _Log.Write(Log.Level.ERROR, exception);
                    }
                }

                if (Directory.Exists(Path.GetDirectoryName(fileName)))
                {
                    try
                    {
                        _Log.Write(Log.Level.INFORMATION, "Trying to delete resource folder: {0}", Path.GetDirectoryName(fileName));
                        Directory.Delete(Path.GetDirectoryName(fileName), true);
                    }
                    catch (Exception exception)
                    {
                        _Log.Write(Log.Level.ERROR, "Error:");
                        _Log.Write(Log.Level.ERROR, exception);
                    }
                }
            }

            // all done
            _Log.Write(Log.Level.INFORMATION, "Finished.");


            // Comes last, so the new instance starts only after this one has saved its cache and
            // cleaned up.
            if (_Restarting)
                Application.Restart();
        }
        #endregion

        #region Plugin methods
        /// <summary>
        /// Overload without a splash screen, used by AddPlugin when plugins are added while the
        /// program is running.
        /// </summary>
        private static PluginInfo LoadPlugin(
            XmlNode packageNode)
        {
            return LoadPlugin(packageNode, null);
        }


        /// <summary>
        /// Loads one plugin package, its splash image and its dependencies, then records it in the
        /// plugin list and the cache list. It returns null only when the package itself cannot be
        /// loaded. All later failures are logged and still return.
        /// </summary>
        private static PluginInfo LoadPlugin(
            XmlNode packageNode,
            SplashScreenForm splashScreenForm)
        {
            string packagePath = packageNode.InnerText;

            // load plugin package given the path
            Package package = null;
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Loading: {0}", packagePath);
                package = Package.Load(packagePath);
                _Log.Write(Log.Level.INFORMATION, "Plugin loaded from: {0}", package.Location.ToString());
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Error ocurred while loaded plugin package:");
                _Log.Write(Log.Level.ERROR, exception);
                // Returning early leaves _Plugins and the cache list untouched. AddPlugin relies
                // on this null to undo its configuration change.
                return null;
            }


            // set new splash screen image if one was provided
            if (splashScreenForm != null)
            {
                try
                {
                    string packageSplashScreenFileName = package.GetInfo(
                        "/package/plugin/splashScreen");

                    // A plugin splash entry is optional. Without one, the current image stays.
                    if (packageSplashScreenFileName != null)
                    {
                        _Log.Write(Log.Level.INFORMATION, "Showing package splash screen: {0}", packageSplashScreenFileName);
                        splashScreenForm.SetImage(package.GetImage(packageSplashScreenFileName));
                    }
                }
                catch (Exception exception)
                {
                    _Log.Write(Log.Level.ERROR, "Error ocurred while showing plugin splash screen:");
                    _Log.Write(Log.Level.ERROR, exception);
                }
            }

            // load dependent assemblies
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Loading plugin dependent assemblies...");
                // Same scheme as the program's dependencies, but read from the plugin section of
                // the manifest. Failures never stop the plugin from loading.
                string[] dependentAssemblies = package.GetMultipleInfo("/package/plugin/dependencies/assembly");
                if (dependentAssemblies == null || dependentAssemblies.Length == 0)
                {
                    _Log.Write(Log.Level.INFORMATION, "No plugin dependent assemblies.");
                }
                else
                {
                    foreach (string dependentAssemblyFileName in dependentAssemblies)
                    {
                        try
                        {
                            _Log.Write(Log.Level.INFORMATION, "Loading: {0}", dependentAssemblyFileName);
                            package.GetAssembly(dependentAssemblyFileName);
                        }
                        catch (Exception exception)
                        {
                            _Log.Write(Log.Level.ERROR, "Failed to load: {0}", dependentAssemblyFileName);
                            _Log.Write(Log.Level.ERROR, exception);
                        }
                    }
                    _Log.Write(Log.Level.INFORMATION, "Dependent assemblies loaded.");
                }
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Failed to load dependent assemblies:");
                _Log.Write(Log.Level.ERROR, exception);
            }

            // add plugin to the list
            PluginInfo pluginInfo = null;
            try
            {
                _Log.Write(Log.Level.INFORMATION, "Adding plugin package to the cache...");

                bool active = true;
                // A missing attribute leaves the plugin active. An unparsable value makes TryParse
                // set active to false, so "yes" disables the plugin.
                if (packageNode.Attributes["active"] != null)
                    bool.TryParse(packageNode.Attributes["active"].Value, out active);

                // The type comes from the parent plugin element's type attribute. If that
                // attribute is missing, this throws, pluginInfo stays null, and the package is
                // still cached and the event still raised.
                pluginInfo = new PluginInfo(package, packageNode.ParentNode.Attributes["type"].Value, active);
                // When the path is already listed, the existing record stays in the list and the
                // new one is only returned.
                if (!_Plugins.Exists(plugin => plugin.Package.PackagePath == package.PackagePath))
                    _Plugins.Add(pluginInfo);
            }
            catch (Exception exception)
            {
                _Log.Write(Log.Level.ERROR, "Could not add plugin package to the cache:");
                _Log.Write(Log.Level.ERROR, exception);
            }

            // Every package that loaded successfully is cached, even if building its record
            // failed.
            _PackagesToCache.Add(package);

            _Log.Write(Log.Level.INFORMATION, "Plugin package {0} loaded.", packagePath);

            RaisePluginEvent(pluginInfo, PluginEventType.PluginLoaded);

            return pluginInfo;
        }


        /// <summary>
        /// Returns false and leaves the configuration unchanged when no plugin element has exactly
        /// this type, or when the package fails to load.
        /// </summary>
        public static bool AddPlugin(string packagePath, string type)
        {
            // load the plugin by creating a 'package' node as a child of the specified type node

            // get type node
            XmlNode typeNode = _Configuration.SelectSingleNode(string.Format("/configuration/plugins/plugin[@type=\"{0}\"]", type));
            if (typeNode == null)
                return false;

            // create 'package' node
            XmlNode packageNode = _Configuration.CreateElement("package");
            packageNode.InnerText = packagePath;
            // The node must be attached before LoadPlugin runs, because LoadPlugin reads the type
            // from the node's parent.
            typeNode.AppendChild(packageNode);

            // load it
            PluginInfo pluginInfo = LoadPlugin(packageNode);
            if (pluginInfo == null)
            {
                // Undoes the append, so a failed load leaves no package entry in the
                // configuration.
                typeNode.RemoveChild(packageNode);
                return false;
            }

            // Raised after the PluginLoaded event from LoadPlugin, so handlers see Loaded first
            // and then Added.
            RaisePluginEvent(pluginInfo, PluginEventType.PluginAdded);
            return true;
        }
        #endregion
        
        #region Configuration methods
        /// <summary>
        /// Writes by bare file name, so it goes to the current directory, the same place Main read
        /// the configuration from.
        /// </summary>
        public static void UpdateConfiguration()
        {
            _Configuration.Save("lanvoRo.Component.Loader.configuration");
        }
        #endregion
    }
}
