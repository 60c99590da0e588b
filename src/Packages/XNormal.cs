/*
 * Installs and uninstalls xNormal plug-in DLLs. It pairs the plug-in builds found in the tools
 * folder with xNormal installations found in the registry. The constructor takes RootPath and
 * ToolsPath from the settings manager. DetectSupportedVersions then fills the supported list, and
 * InstallContent needs that list to be filled first. Each installed entry is matched against each
 * supported entry by exact package, platform and version. Every match has its plug-in files copied
 * into the installation's x86 or x64 "plugins" folder, and the Logger records each copied file.
 * UninstallContent later deletes exactly those recorded files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using LorleVik.Utilities;

namespace LorleVik.Packages
{
    class XNormal : IPackageInstallerInterface
    {
        /// <summary>
        /// Filled only by DetectSupportedVersions. Nothing clears it, so each call appends its
        /// entries again.
        /// </summary>
        private List<VersionEntry> m_supportedVersions;

        public XNormal()
        {
            this.PackageName = "XNormal";
            m_supportedVersions = new List<VersionEntry>();
            this.RootPath = string.Empty;
            this.ToolsPath = string.Empty;
            // Runs after both paths are set to empty. If the settings manager assigns nothing,
            // detection logs the empty paths and stops.
            SettingsManager.GetSettingsManager().SetupPaths(this);
        }

        #region "IPackageInstallerInterface"

        public string PackageName
        {
            get;
            set;
        }

        public string PluginPreFix
        {
            get { return "xNormal_"; }
        }

        public string Extension
        {
            get { return ".dll"; }
        }

        public List<VersionEntry> SupportedVersions
        {
            get { return m_supportedVersions; }
        }

        public string RootPath
        {
            get;
            set;
        }

        public string ToolsPath
        {
            get;
            set;
        }

        public string ProcessName
        {
            get { return "xnormal"; }
        }

        /// <summary>
        /// Scans only the top level of ToolsPath. A file needs "_CryMesh" in its name to become an
        /// entry, so CryTIFF builds add none, although Install copies them later.
        /// </summary>
        public void DetectSupportedVersions()
        {
            Logger.GetLogger().AddLogMessage("DetectSupportedVersions for package '" + PackageName + "'.");

            if (RootPath == string.Empty || ToolsPath == string.Empty)
            {
                Logger.GetLogger().AddLogMessage("No valid tools folder or build root found.");
                return;
            }

            string[] files = System.IO.Directory.GetFiles(this.ToolsPath, this.PluginPreFix + "*" + this.Extension, System.IO.SearchOption.TopDirectoryOnly);
            if (files == null)
            {
                Logger.GetLogger().AddLogMessage("No files found in the tools directory '" + this.ToolsPath + "'.");
                return;
            }

            foreach (string file in files)
            {
                string filename = System.IO.Path.GetFileName(file);
                string extension = System.IO.Path.GetExtension(filename);
                if (!filename.StartsWith(this.PluginPreFix) || extension != this.Extension)
                    continue;

                // The platform defaults to 32-bit and switches only when "_64" appears after the
                // prefix. For example, "xNormal_3_17_5_CryMesh_64.dll" leaves
                // "3_17_5_CryMesh_64.dll", which marks the file as 64-bit.
                ePlatform platform = ePlatform.ePlatform_32bit;
                string versionString = filename.Substring(this.PluginPreFix.Length);
                if (versionString.Contains("_64"))
                {
                    platform = ePlatform.ePlatform_64bit;
                }

                // The greedy capture takes everything between the prefix and "_CryMesh". For the
                // name above it captures "3_17_5", which becomes "3.17.5" and so matches the
                // dotted form taken from registry key names.
                var regex = new Regex(this.PluginPreFix + "(?<word>.*)_CryMesh");
                var match = regex.Matches(filename);
                string version = null;
                if (match.Count == 1)
                {
                    version = match[0].Groups["word"].Value;
                    version = version.Replace('_', '.');

                    VersionEntry entry = new VersionEntry();
                    entry.platform = platform;
                    entry.location = file;
                    entry.version = version;
                    entry.text = "";
                    entry.package = this.PackageName;
                    m_supportedVersions.Add(entry);
                    Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' plugins. Version '" + entry.version + "' in location '" + entry.location + "' for '" + entry.platform + "'.");
                }
            }

            Logger.GetLogger().AddLogMessage("Found '" + this.m_supportedVersions.Count + "' plugins for '" + this.PackageName + "'.");
        }

        /// <summary>
        /// Each subkey under the vendor key, in both the normal and the 32-bit-redirected registry
        /// views, counts as one installation if its InstallLocation directory exists. Entries are
        /// appended to the caller's list, and every installation gives one 32-bit entry, plus a
        /// 64-bit entry on 64-bit Windows.
        /// </summary>
        public void DetectInstalledPackages(ref List<VersionEntry> versions)
        {
            Logger.GetLogger().AddLogMessage("DetectInstalledPackages for package '" + PackageName + "'.");

            List<string> registryKeyPaths = new List<string>();
            registryKeyPaths.Add(@"SOFTWARE\Example Vendor");
            registryKeyPaths.Add(@"SOFTWARE\Wow6432Node\Example Vendor");

            // The presence of the Wow6432Node key is the only test used for a 64-bit operating
            // system.
            RegistryKey reg64Root = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node");
            bool is64operatingsystem = reg64Root != null;
            reg64Root?.Close();

            foreach (string registryKeyPath in registryKeyPaths)
            {
                RegistryKey root = Registry.LocalMachine.OpenSubKey(registryKeyPath);
                if (root != null)
                {
                    string[] subkeys = root.GetSubKeyNames();
                    root.Close();
                    foreach (string subkey in subkeys)
                    {
                        RegistryKey sub = Registry.LocalMachine.OpenSubKey(registryKeyPath + "\\" + subkey);

                        if (sub != null)
                        {
                            string installLocation = (string)sub.GetValue("InstallLocation");
                            sub.Close();

                            // A missing InstallLocation value gives null, which Directory.Exists
                            // treats as false, so the subkey is skipped.
                            if (System.IO.Directory.Exists(installLocation))
                            {
                                // The version comes from the subkey name. For example, "xNormal
                                // 3.17.5" becomes "3.17.5", and that string must equal a supported
                                // version exactly.
                                string installationVersion = subkey.Replace("xNormal ", "");

                                VersionEntry entry = new VersionEntry();
                                entry.platform = ePlatform.ePlatform_32bit;
                                entry.location = installLocation;
                                entry.version = installationVersion;
                                // The enum name is split at '_', so "ePlatform_32bit" gives the
                                // display text "3.17.5 32bit".
                                entry.text = entry.version + " " + entry.platform.ToString().Split('_')[1];
                                entry.package = this.PackageName;

                                versions.Add(entry);
                                Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' installation. Version '" + entry.version + "' in location '" + entry.location + "' for '" + entry.platform + "'.");

                                if (is64operatingsystem)
                                {
                                    entry = new VersionEntry();
                                    entry.platform = ePlatform.ePlatform_64bit;
                                    entry.location = installLocation;
                                    entry.version = installationVersion;
                                    entry.text = entry.version + " " + entry.platform.ToString().Split('_')[1];
                                    entry.package = this.PackageName;

                                    versions.Add(entry);
                                    Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' installation. Version '" + entry.version + "' in location '" + entry.location + "' for '" + entry.platform + "'.");
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The nested loop runs Install once for each compatible pair and advances the progress
        /// view once per pair. Installed entries with no matching plug-in build are left as they
        /// are, and their success flag is untouched. The view's Failed flag is only ever set to
        /// true here.
        /// </summary>
        public bool InstallContent(List<VersionEntry> versions, IInstallView view)
        {
            bool failed = false;
            Logger.GetLogger().AddLogMessage("InstallContent for package '" + this.PackageName + "'.");

            for (int i = 0; i < versions.Count; i++)
            {
                VersionEntry installedPackage = versions[i];
                bool versionFailed = false;
                foreach (VersionEntry supportedPackage in m_supportedVersions)
                {
                    if (CheckCompatibleVersion(installedPackage, supportedPackage))
                    {
                        if (view != null)
                        {
                            view.SetPackage(installedPackage.package + "." + installedPackage.version + "." + installedPackage.platform.ToString().Split('_')[1]);
                        }

                        if (!this.Install(installedPackage, supportedPackage))
                        {
                            failed = true;
                            versionFailed = true;
                            installedPackage.success = false;
                        }
                        else
                        {
                            installedPackage.success = !versionFailed;
                        }

                        if (view != null)
                        {
                            view.IncrementProgress();
                        }
                    }
                }
            }

            if (failed)
            {
                if (view != null)
                {
                    view.Failed = true;
                }
                return false;
            }

            return true;
        }

        public bool UninstallContent(IInstallView view)
        {
            bool failed = false;
            if (view != null)
            {
                view.Failed = false;
                view.SetPackage(this.PackageName);
            }

            // The list comes from the Logger's install record for this package. Null means nothing
            // was ever recorded, and that counts as success.
            List<string> installedFiles = Logger.GetLogger().InstalledFiles(PackageName);
            if (installedFiles != null)
            {
                // Copying to an array is needed because DeleteFile removes each entry from this
                // same live list. Enumerating the list while it changes would throw.
                string[] fileList = installedFiles.ToArray();
                // An empty record counts as failure, yet the loop below still runs over zero
                // items.
                if (fileList.Length == 0)
                {
                    Logger.GetLogger().AddLogMessage("Uninstall for package '" + PackageName + "' found no files installed.");
                    failed = true;
                }
                foreach (var item in fileList)
                {
                    if (!FileUtilities.DeleteFile(item, this.PackageName))
                    {
                        failed = true;
                    }
                }
            }

            if (view != null)
            {
                view.IncrementProgress();
                view.Failed = failed;
            }

            return !failed;
        }

        /// <summary>
        /// Uses plain string and enum equality, so "3.17.5" and "3.17.05" do not match.
        /// </summary>
        public bool CheckCompatibleVersion(VersionEntry installedPackage, VersionEntry supportedPackage)
        {
            // check package
            if (installedPackage.package != supportedPackage.package)
            {
                return false;
            }

            // check platform
            if (installedPackage.platform != supportedPackage.platform)
            {
                return false;
            }

            // check version
            if (installedPackage.version != supportedPackage.version)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any running process named "xnormal" marks every version entry of this package as open,
        /// whichever installation it came from. Contains compares VersionEntry objects by
        /// reference, so an entry is added only once.
        /// </summary>
        public void DetectOpenPackage(List<VersionEntry> versions, ref List<VersionEntry> openVersions)
        {
            Process[] processlist = Process.GetProcessesByName(ProcessName);

            foreach (Process instance in processlist)
            {
                foreach (VersionEntry entry in versions)
                {
                    if (entry.package != this.PackageName)
                        continue;
                    if (instance.ProcessName == this.ProcessName && !openVersions.Contains(entry))
                    {
                        openVersions.Add(entry);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns false when the target plug-in folder is missing, when a copy fails, or when any
        /// exception is thrown. It stops at the first failed copy, so a CryTIFF build is not
        /// attempted after a CryMesh failure.
        /// </summary>
        private bool Install(VersionEntry installedPackage, VersionEntry supportedPackage)
        {
            try
            {
                string platform = installedPackage.platform == ePlatform.ePlatform_32bit ? "x86" : "x64";
                // check if package install location still exists
                string pluginPath = System.IO.Path.Combine(System.IO.Path.Combine(installedPackage.location, platform), "plugins");

                if (!System.IO.Directory.Exists(pluginPath))
                {
                    Logger.GetLogger().AddLogMessage("Failed to find plug-in in location for package '" + installedPackage.location + "' platform '" + installedPackage.platform + "' version '" + installedPackage.version + "' Creating it now.");
                    return false;
                }

                string bit = installedPackage.platform == ePlatform.ePlatform_32bit ? "32" : "64";
                // Turns the dotted registry version back into the underscore form used in file
                // names.
                string fixedVersion = installedPackage.version.Replace('.', '_');

                string[] pluginKeyWords = {"_CryMesh_", "_CryTIFF_" };
                foreach (var pluginKeyWord in pluginKeyWords)
                {
                    // Builds names such as "xNormal_3_17_5_CryMesh_64.dll" from the prefix that found
                    // them. A plugin missing from ToolsPath is skipped, not treated as an error.
                    string fn = this.PluginPreFix + fixedVersion + pluginKeyWord + bit + this.Extension;

                    string full = System.IO.Path.Combine(ToolsPath, fn);
                    if (System.IO.File.Exists(full))
                    {
                        if (!FileUtilities.CopyFile(full, pluginPath, this.PackageName))
                        {
                            return false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.GetLogger().AddLogMessage("Failed to install files. Make sure '" + PackageName + "' is closed before running the installer. Error: " + ex.Message + " stack " + ex.StackTrace);
                return false;
            }

            return true;
        }
    }
}
