/*
 * Runs as the Loader's program and logs what it finds about its dependency, resources, culture and
 * Engine state. The constructor reads the mode, then either throws at once or builds an empty main
 * form. Once that form is shown, Run reports, may rewrite the plugin list or switch language and
 * restart, and otherwise closes the form so the program ends.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using lanvoRo.Component.Loader;

namespace lanvoRo.Component.Tests
{
    /// <summary>
    /// A program that writes what it sees into the run's log, then ends itself.
    /// /package/test in its package info picks what it does: "throw", "plugins" or "restart".
    /// </summary>
    public class TestProgram : Program
    {
        private static Log _Log = new Log("TestProgram");

        public TestProgram(Package package)
            : base(package)
        {
            string mode = package.GetInfo("/package/test");
            // Throwing here fails construction, which LoaderTests expects the Loader to log as a
            // critical TargetInvocationException.
            if (mode == "throw")
                throw new InvalidOperationException("Test program failed.");

            this.MainForm = new Form();
            this.MainForm.Shown += delegate
            {
                // BeginInvoke queues Run on the message loop, so it runs after the Shown handlers
                // have returned rather than inside them.
                this.MainForm.BeginInvoke(new MethodInvoker(delegate { this.Run(mode); }));
            };
        }

        private void Run(string mode)
        {
            this.Report();
            if (mode == "plugins")
                this.ChangePlugins();
            // The restarted run already has de-DE, so it skips this block and closes, which stops
            // after one restart.
            if (mode == "restart" && Engine.Language != "de-DE")
            {
                Engine.Language = "de-DE";
                Engine.UpdateConfiguration();
                Engine.Restart();
                return;
            }
            this.MainForm.Close();
        }

        private void Report()
        {
            _Log.Write(Log.Level.INFORMATION, "Dependency: {0}", Dependency.Name);
            _Log.Write(Log.Level.INFORMATION, "Resource on disk: {0}", File.Exists(Path.GetFullPath(@"de\TestProgram.resources.dll")));
            _Log.Write(Log.Level.INFORMATION, "Culture: {0}", CultureInfo.CurrentUICulture.Name);
            _Log.Write(Log.Level.INFORMATION, "State: {0} {1} {2} {3} {4} {5}",
                Engine.ApplicationDirectory, Engine.ProgramPackage == this.Package, Engine.Program == this,
                Engine.CachePackagePath, Engine.PluginsDiscoveryPath, Engine.GetInfo("/configuration/program/package"));
        }

        private void ChangePlugins()
        {
            Engine.OnPluginEvent += delegate(Engine.PluginInfo plugin, Engine.PluginEventType type)
            {
                _Log.Write(Log.Level.INFORMATION, "Plugin event: {0} {1}", type, plugin.Package.PackagePath);
            };

            Engine.PluginInfo[] plugins = Engine.GetPlugins("test");
            foreach (Engine.PluginInfo plugin in plugins)
                _Log.Write(Log.Level.INFORMATION, "Plugin: {0} {1}", plugin.Package.PackagePath, plugin.Active);
            // Changes are made only while PluginA alone is configured, so the next start, which
            // finds only PluginB, leaves the list as it is.
            if (plugins.Length != 1 || plugins[0].Package.PackagePath != "PluginA")
                return;

            Engine.AddPlugin("PluginB", "test");
            // Index 1 is PluginB, added just now after PluginA.
            Engine.SetPluginActive(Engine.GetPlugins("test")[1].Package, false);
            Engine.RemovePlugin(plugins[0].Package);
            Engine.UpdateConfiguration();
        }
    }
}
