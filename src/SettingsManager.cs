/*
 * Holds run-wide settings in one lazily created instance: the command-line flags, the packages to
 * skip, and the build root stored in the current user's registry. Installers call SetupPaths from
 * their constructors to get RootPath and ToolsPath, and Program reads the flags after
 * ParseCommandLine.
 */
using System.IO;
using System.Collections.Generic;
namespace LorleVik
{
    class SettingsManager
    {
        #region vars & props

        /// <summary>
        /// Created on the first call to GetSettingsManager and shared by every caller after that.
        /// </summary>
        private static SettingsManager    s_SettingManager;
        public static SettingsManager GetSettingsManager()
        {
            if (s_SettingManager == null)
            {
                s_SettingManager = new SettingsManager();
            }
            return s_SettingManager;
        }
        public bool         Quiet { get; set; }
        public bool         EmailLog { get; set; }
        public string       EmailAddress { get; set; }

        #endregion

        #region ignoring packages
        /// <summary>
        /// Filled by '-no' switches; Program checks installers against it with Contains.
        /// </summary>
        private List<IPackageInstallerInterface> m_ignorePackages = new List<IPackageInstallerInterface>();
        public List<IPackageInstallerInterface> IgnorePackages
        {
            get { return m_ignorePackages; }
        }
        #endregion

        #region ToolRoot
        /// <summary>
        /// Registry path, under HKEY_CURRENT_USER, of the key that holds the build root value.
        /// </summary>
        private string m_vellazoSettings = string.Empty;


        private SettingsManager()
        {
            m_vellazoSettings = "Software\\Vellazo\\Settings";
            Quiet = false;
            EmailLog = false;
            EmailAddress = "";
        }

        /// <summary>
        /// Reads one value whose name matches key exactly, case included, and returns it as a
        /// string. If the key or the name is missing, value is left unchanged, the miss is logged
        /// and false is returned.
        /// </summary>
        private bool Get(string key, ref string value)
        {
            Microsoft.Win32.RegistryKey vellazoKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_vellazoSettings);
            if (vellazoKey == null)
            {
                Logger.GetLogger().AddLogMessage("Failed to open registry key '" + m_vellazoSettings + "' in the CurrentUser's registry.");
                return false;
            }
            string[] values = vellazoKey.GetValueNames();
            if (values == null)
            {
                vellazoKey.Close();
                Logger.GetLogger().AddLogMessage("Failed to get a list of sub keys for '" + m_vellazoSettings + "' in the CurrentUser's registry.");
                return false;
            }
            foreach (string valKey in values)
            {
                if(valKey != key)
                {
                    continue;
                }
                value = (string)vellazoKey.GetValue(valKey);
                vellazoKey.Close();
                return true;
            }
            vellazoKey.Close();
            Logger.GetLogger().AddLogMessage("Failed to find build root key '" + key + "' in '" + m_vellazoSettings + "' in the CurrentUser's registry.");
            return false;
        }

        /// <summary>
        /// The build root is stored under the value name ENG_RootPath, which SetRootPath writes
        /// too.
        /// </summary>
        public bool GetRootPath(ref string root)
        {
            return Get("ENG_RootPath", ref root);            
        }

        public void SetRootPath(string root)
        {
            // Opened writable, and created when absent, so the first save also works on an account
            // that has no settings yet.
            Microsoft.Win32.RegistryKey vellazoKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_vellazoSettings, true);
            if (vellazoKey == null)
            {
                vellazoKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_vellazoSettings);
                
            }
            if (vellazoKey == null)
            {
                Logger.GetLogger().AddLogMessage("Couldn't create registry key '" + m_vellazoSettings + "'.");
                return;
            }
            if (vellazoKey != null)
            {
                vellazoKey.SetValue("ENG_RootPath", root);
                vellazoKey.Close();
            }
        }

        /// <summary>
        /// RootPath is set as soon as a root is found, but ToolsPath only when &lt;root&gt;\Tools
        /// exists. A package can therefore end up with a root and an empty tools path, and then
        /// DetectSupportedVersions skips its scan.
        /// </summary>
        public void SetupPaths(IPackageInstallerInterface package)
        {
            string rootPath = string.Empty;
            if (!GetRootPath(ref rootPath))
            {
                Logger.GetLogger().AddLogMessage("No build root has been set in the registry.");
                return;
            }

            package.RootPath = rootPath;
            string toolsPath = System.IO.Path.Combine(rootPath, "Tools");
            if (!System.IO.Directory.Exists(toolsPath))
            {
                Logger.GetLogger().AddLogMessage("Build root specified '" + rootPath + "' does not contain a 'Tools' directory.");
                return;
            }
            package.ToolsPath = toolsPath;
        }
        #endregion
        /// <summary>
        /// Flags may come in any order. -q turns on quiet mode, and -email=&lt;address&gt; keeps
        /// the text after '=', with a later one replacing an earlier one. -no&lt;process&gt;,
        /// case-insensitive, as in -nomaya, adds every installer whose ProcessName matches to the
        /// ignore list. Other arguments are ignored.
        /// </summary>
        public void ParseCommandLine(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg == "-q")
                {
                    Quiet = true;
                }
                if (arg.StartsWith("-email="))
                {
                    EmailLog = true;
                    EmailAddress = arg.Substring("-email=".Length);
                }
                if (arg.StartsWith("-no"))
                {
                    List<VersionEntry> versions = new List<VersionEntry>();
                    // The plugin list is fetched for each '-no' argument, and the whole argument
                    // must match, so "-nomayax" matches nothing.
                    List<IPackageInstallerInterface> installers = PluginManager.GetPlugins();
                    foreach (IPackageInstallerInterface installer in installers)
                    {
                        string key = "-no" + installer.ProcessName;
                        if (arg.Equals(key, System.StringComparison.OrdinalIgnoreCase))
                        {
                            m_ignorePackages.Add(installer);
                        }
                    }
                }
            }
        }
    }
}
