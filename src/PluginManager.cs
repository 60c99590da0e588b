/*
 * Defines the VersionEntry record that is passed between detection, compatibility checks and
 * installation, and a lazily built registry of the five package installers. Installers are looked
 * up by exact package name.
 */
using System.Collections.Generic;
using LorleVik.Packages;

namespace LorleVik
{
    public class VersionEntry
    {
        public ePlatform platform;
        public string location;
        public string version;
        public string package;
        public string text;
        public bool success;
    }

    public class PluginManager
    {
        private static List<IPackageInstallerInterface> s_plugins = null;

        public static List<IPackageInstallerInterface> GetPlugins()
        {
            if (s_plugins == null)
            {
                s_plugins = new List<IPackageInstallerInterface>();
                s_plugins.Add(new AutodeskMax());
                s_plugins.Add(new AutodeskMaya());
                s_plugins.Add(new AdobePhotoshop());
                s_plugins.Add(new MotionBuilder());
                s_plugins.Add(new XNormal());
            }
            return s_plugins;
        }

        /// <summary>
        /// Builds the list on first use if needed. It returns the first installer whose PackageName
        /// matches exactly, or null if none does.
        /// </summary>
        public static IPackageInstallerInterface GetPlugin(string package)
        {
            if (s_plugins == null)
                GetPlugins();
            foreach (IPackageInstallerInterface p in s_plugins)
            {
                if (p.PackageName == package)
                    return p;
            }
            return null;
        }
    }
}
