/*
 * Installs an exporter plugin and its scripts into each detected host install, and removes the
 * files again on uninstall. After the constructor lets the settings manager set RootPath and
 * ToolsPath, DetectSupportedVersions fills m_supportedVersions from plugin files whose names carry
 * a version. DetectInstalledPackages reads install folders from the registry into the caller's
 * list. InstallContent pairs installs and plugins that match by platform and version, and Copy
 * puts three groups of files in place. UninstallContent deletes the files the logger lists under
 * PackageName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using LorleVik.Utilities;
using LorleVik;
using System.Diagnostics;

namespace LorleVik.Packages
{
    /// <summary>
    /// Drives the same interface as the other packages. Unlike them, version matching and a
    /// multi-step copy decide what ends up in each install.
    /// </summary>
    class AutodeskMax : IPackageInstallerInterface
    {
        /// <summary>
        /// Plugin builds found on disk, filled by DetectSupportedVersions and read by
        /// InstallContent. Nothing here clears it, so repeated detection appends.
        /// </summary>
        private List<VersionEntry> m_supportedVersions;

        public string PackageName { get; set; }
        /// <summary>
        /// Together with Extension this forms the search pattern "CryExport*.dlu". Here the version
        /// follows the prefix directly, with no underscore between them.
        /// </summary>
        public string PluginPreFix { get { return "CryExport"; } }
        public string Extension { get { return ".dlu"; } }
        public List<VersionEntry> SupportedVersions { get { return m_supportedVersions; } }
        public string RootPath { get; set; }
        public string ToolsPath { get; set; }
        /// <summary>
        /// Bare process name, as Process.GetProcessesByName expects.
        /// </summary>
        public string ProcessName { get { return "3dsmax"; } }

        public AutodeskMax()
        {
            this.PackageName = "Autodesk 3ds Max";
            m_supportedVersions = new List<VersionEntry>();
            this.RootPath = string.Empty;
            this.ToolsPath = string.Empty;

            // Runs after the empty defaults, so paths the settings manager does not supply stay
            // empty, and detection then stops early.
            SettingsManager.GetSettingsManager().SetupPaths(this);
        }

        /// <summary>
        /// Turns a registry version key into display text. A known prefix gets its mapped label
        /// plus the original number, and anything else is shown with just the platform.
        /// </summary>
        private static string GetVersionText(string versionName, ePlatform platform)
        {
            // Check whether it's a version number or has been saved as a name
            string versionText = "";
            // Pairs of key-name prefix and label, read two at a time. The first prefix that
            // matches wins.
            string[] lkp = new string[] { "10.0", "2008", "11.0", "2009", "12.0", "2010", "13.0", "2011", "14.0", "2012", "15.0", "2013",
                                          "16.0", "2014", "17.0", "2015" };
            for (int i = 0; i < lkp.Length; i += 2)
            {
                if (versionName.StartsWith(lkp[i]))
                {
                    versionText = lkp[i + 1];
                    break;
                }
            }
            if (versionText.Length == 0)
            {
                // Unmatched, e.g. "18.0" with ePlatform_64bit, gives "18.0 64bit". The platform
                // part is the text after '_' in the enum name.
                versionText = versionName + " " + platform.ToString().Split('_')[1];
            }
            else
            {
                // Matched, e.g. "17.0" with ePlatform_64bit, gives "2015 64bit (sdk 17.0)".
                versionText = versionText + " " + platform.ToString().Split('_')[1] + " (sdk " + versionName + ")";
            }

            return versionText;
        }

        public void DetectSupportedVersions()
        {
            Logger.GetLogger().AddLogMessage("DetectSupportedVersions for package '" + PackageName + "'.");

            // Both paths are needed. If either is empty, m_supportedVersions is left as it was.
            if (this.RootPath == string.Empty || this.ToolsPath == string.Empty)
            {
                Logger.GetLogger().AddLogMessage("No valid tools folder or build root found.");
                return;
            }

            // Search "<toolsPath>\3dsMax\plugins" for the tool version
            string path = Path.Combine(this.ToolsPath, @"3dsmax\plugins");
            string fileName = PluginPreFix + "*" + this.Extension;
            Logger.GetLogger().AddLogMessage("Searching for '" + fileName + "' in '" + path + "'.");

            string[] fileNames;

            try
            {
                // Top folder only. Any exception becomes null, which is logged as zero files
                // before returning.
                fileNames = Directory.GetFiles(path, fileName, SearchOption.TopDirectoryOnly);
            }
            catch
            {
                fileNames = null;
            }

            Logger.GetLogger().AddLogMessage("Found " + ((fileNames == null) ? "0" : fileNames.Length.ToString()) + " matching file(s) in '" + path + "'.");
            if (fileNames == null)
            {
                return;
            }


            foreach (String name in fileNames)
            {
                // "<toolsPath>\3dsMax\plugins\<PluginPrefix><version>_64<extension>"
                string file = Path.GetFileName(name);
                string ext = Path.GetExtension(file);
                // Prefix and exact extension are checked again on the bare file name, because
                // GetFiles patterns can match extensions loosely.
                if (file.StartsWith(PluginPreFix) && ext == this.Extension)
                {
                    ePlatform platform = ePlatform.ePlatform_32bit;
                    string lastPart = file.Substring(PluginPreFix.Length);
                    // Only the part after the prefix is tested, and any name without "_64" there
                    // counts as 32-bit.
                    if (lastPart.Contains("_64"))
                    {
                        platform = ePlatform.ePlatform_64bit;
                    }

                    // The version ends at the last '.' for 32-bit files and at the last '_' for
                    // 64-bit ones. "CryExport2015_64.dlu" gives last 13 and len 4, so the version
                    // is "2015". "CryExport2015.dlu" also gives last 13, at the dot, and the same
                    // "2015".
                    int last = (platform == ePlatform.ePlatform_32bit) ? file.LastIndexOf(".") : file.LastIndexOf("_");
                    int len = last - PluginPreFix.Length;
                    // Only the upper bound is tested. A name with nothing between prefix and
                    // extension gives len 0, and so an empty version.
                    if (PluginPreFix.Length + len <= file.Length)
                    {
                        string version = file.Substring(PluginPreFix.Length, len);

                        VersionEntry entry = new VersionEntry();
                        entry.platform = platform;
                        entry.location = name;
                        entry.version = version;
                        // Plugin entries carry no display text. GetVersionText is used only for
                        // installed entries.
                        entry.text = "";
                        entry.package = PackageName;
                        m_supportedVersions.Add(entry);

                        Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' plugin: version '" + entry.version + "', file '" + entry.location + "', platform '" + entry.platform.ToString() + "'.");
                    }
                }
            }

            Logger.GetLogger().AddLogMessage("Found " + m_supportedVersions.Count + " plugin(s) for '" + PackageName + "'.");
        }

        public void DetectInstalledPackages(ref List<VersionEntry> versions)
        {
            Logger.GetLogger().AddLogMessage("DetectInstalledPackages for package '" + PackageName + "'.");

            // Lets the closing log count only the entries this call added.
            int start = versions.Count;

            List<string> registryKeyPaths = new List<string>();
            registryKeyPaths.Add(@"Software\Autodesk\3dsMax");
            registryKeyPaths.Add(@"Software\Wow6432Node\Autodesk\3dsMax");

            // The Wow6432Node key is present only on a 64-bit OS, so a 32-bit OS labels everything
            // 32-bit.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node");
            bool is64OSPlatform = (key != null);
            key?.Close();

            foreach (string registryKeyPath in registryKeyPaths)
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(registryKeyPath);
                if (regKey != null)
                {
                    // Names are read and the parent is closed, because each version subkey is
                    // reopened by full path.
                    string[] subKeys = regKey.GetSubKeyNames();
                    regKey.Close();
                    foreach (string verKey in subKeys)
                    {
                        // The language subkey under the version is tried first. If it is absent,
                        // the version key itself is read.
                        RegistryKey appKey = Registry.LocalMachine.OpenSubKey(registryKeyPath + @"\" + verKey + @"\MAX-1:409");
                        if (appKey == null)
                        {
                            appKey = Registry.LocalMachine.OpenSubKey(registryKeyPath + @"\" + verKey);
                        }

                        if (appKey != null)
                        {
                            // Installdir is preferred, and Location is the fallback. If both are
                            // missing, or the folder does not exist, no entry is added.
                            string installLoc = (string)appKey.GetValue("Installdir");
                            if (installLoc == null)
                            {
                                installLoc = (string)appKey.GetValue("Location");
                            }
                            appKey.Close();
                            if (installLoc != null && Directory.Exists(installLoc) == true)
                            {
                                VersionEntry entry = new VersionEntry();
                                if (is64OSPlatform == false)
                                {
                                    entry.platform = ePlatform.ePlatform_32bit;
                                }
                                else
                                {
                                    // A path containing Wow6432Node after its start, e.g. at index
                                    // 9 in "Software\Wow6432Node\...", means a 32-bit install. The
                                    // plain path means 64-bit.
                                    entry.platform = (registryKeyPath.IndexOf("Wow6432Node") > 0) ? ePlatform.ePlatform_32bit : ePlatform.ePlatform_64bit;
                                }
                                entry.location = installLoc;
                                // The registry subkey name becomes the version that
                                // CheckCompatibleVersion later compares with the plugin's parsed
                                // version.
                                entry.version = verKey;
                                entry.text = GetVersionText(entry.version, entry.platform);
                                entry.package = PackageName;
                                versions.Add(entry);

                                Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' installation: version '" + entry.version + "', folder '" + entry.location + "', platform '" + entry.platform.ToString() + "'.");
                            }
                        }
                    }
                }
            }

            Logger.GetLogger().AddLogMessage("Found " + (versions.Count - start) + " installed package(s) for '" + PackageName + "'.");
        }

        public bool InstallContent(List<VersionEntry> versions, IInstallView view)
        {
            bool failed = false;

            Logger.GetLogger().AddLogMessage("InstallContent for package '" + PackageName + "'.");

            for (int versionIndex = 0; versionIndex < versions.Count; versionIndex++)
            {
                VersionEntry installedVersion = versions[versionIndex];
                bool versionFailed = false;

                foreach (VersionEntry supportedVersion in m_supportedVersions)
                {
                    // Each install is paired with every plugin of the same platform whose version
                    // matches, so one install can receive several copies in turn.
                    if (CheckCompatibleVersion(installedVersion, supportedVersion) == true)
                    {
                        if (view != null)
                        {
                            // Label such as PackageName + ".17.0.64bit": package, version, then
                            // platform text.
                            view.SetPackage(installedVersion.package + "." + installedVersion.version + "." + installedVersion.platform.ToString().Split('_')[1]);
                        }

                        if (this.Copy(installedVersion, supportedVersion) == false)
                        {
                            failed = true;
                            versionFailed = true;
                            // After one failed copy, versionFailed keeps success false for this
                            // install even if a later copy succeeds.
                            installedVersion.success = false;
                        }
                        else
                        {
                            installedVersion.success = !versionFailed;
                        }

                        if (view != null)
                        {
                            // One progress step per compatible pair.
                            view.IncrementProgress();
                        }
                    }
                }
            }

            // Any failed pair makes the whole call return false and sets view.Failed.
            if (failed == true)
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
                // Cleared first, so a failure shown from an earlier run is not kept.
                view.Failed = false;
                view.SetPackage(PackageName);
            }

            Logger.GetLogger().AddLogMessage("UninstallContent for package '" + PackageName + "'.");

            // Removal relies only on the files the logger has for this PackageName.
            List<string> files = Logger.GetLogger().InstalledFiles(PackageName);
            if (files == null)
            {
                Logger.GetLogger().AddLogMessage("Uninstall for package '" + this.PackageName + "' found no files installed.");
                // A null list counts as a failure and skips deletion.
                failed = true;
            }

            if (files != null)
            {
                string[] fileList = files.ToArray();
                if (fileList.Length == 0)
                {
                    Logger.GetLogger().AddLogMessage("Uninstall for package '" + this.PackageName + "' found no files installed.");
                    // An empty record is treated as a failure too.
                    failed = true;
                }

                // Each recorded file is attempted. One failed delete does not stop the rest, but
                // the result becomes false.
                for (int fileIndex = 0; fileIndex < fileList.Length; ++fileIndex)
                {
                    string file = fileList[fileIndex];
                    if (FileUtilities.DeleteFile(file, PackageName) == false)
                    {
                        failed = true;
                    }
                }
            }

            if (view != null)
            {
                // Exactly one progress step, whether or not anything was deleted.
                view.IncrementProgress();
            }

            if (failed == true)
            {
                if (view != null)
                {
                    view.Failed = true;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// The package and platform must be equal. The version then matches if it is identical or
        /// contained in the installed name, e.g. installed "17.0" and plugin "17".
        /// </summary>
        public bool CheckCompatibleVersion(VersionEntry installedPackage, VersionEntry supportedPackage)
        {
            if (installedPackage.package != supportedPackage.package)
            {
                return false;
            }

            if (installedPackage.platform != supportedPackage.platform)
            {
                return false;
            }

            if (installedPackage.version == supportedPackage.version)
            {
                return true;
            }

            if (installedPackage.version.Contains(supportedPackage.version))
            {
                return true;
            }

            return false;
        }

        public void DetectOpenPackage(List<VersionEntry> versions, ref List<VersionEntry> openVersions)
        {
            // Returns only processes with this exact name, so every process in the loop passes the
            // name test.
            Process[] processes = Process.GetProcessesByName(ProcessName);

            // Check whether any of the versions to be installed are currently open
            foreach (Process process in processes)
            {
                foreach (VersionEntry version in versions)
                {
                    // Any running 3dsmax process marks all requested versions of this package as
                    // open, once each, whichever release is actually running.
                    if (version.package == PackageName && process.ProcessName == ProcessName && !openVersions.Contains(version))
                    {
                        openVersions.Add(version);
                    }
                }
            }
        }

        // non interface

        private bool Copy(VersionEntry installedPackage, VersionEntry supportedPackage)
        {
            // Three copy steps run in order, and the first failure returns false at once. Files
            // copied by earlier steps stay in place, and old plugin files are not removed first.
            try
            {
                {
                    // The plugin file goes into the install's "plugins" folder.
                    string targetFolder = Path.Combine(installedPackage.location, "plugins");
                    if (FileUtilities.CopyFile(supportedPackage.location, targetFolder, PackageName) == false)
                    {
                        return false;
                    }
                }

                {
                    string location = Path.Combine(ToolsPath, @"maxscript");
                    string targetFolder = Path.Combine(installedPackage.location, @"Scripts");

                    // Every file directly inside ToolsPath\maxscript is copied into Scripts. A
                    // missing source folder throws and lands in the catch below.
                    string[] fileNames = System.IO.Directory.GetFiles(location);
                    foreach (string fileEntry in fileNames )
                    {
                        if (FileUtilities.CopyFile(fileEntry, targetFolder, PackageName) == false)
                        {
                            return false;
                        }
                    }
                }

                {
                    // A single loader script goes into Scripts\Startup.
                    string source = Path.Combine(ToolsPath, @"CryMaxTools\LoadCryMaxTools.ms");
                    string targetFolder = Path.Combine(installedPackage.location, @"Scripts\Startup");
                    if (FileUtilities.CopyFile(source, targetFolder, PackageName) == false)
                    {
                        return false;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any exception from the three steps is logged and reported as false, like a
                // failed CopyFile.
                Logger.GetLogger().AddLogMessage("Failed to install files. Make sure '" + PackageName + "' is closed before running the installer. Error: " + e.Message);
                return false;
            }

            return true;
        }
    }
}
