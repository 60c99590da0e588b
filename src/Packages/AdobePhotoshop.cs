/*
 * Installs, detects and uninstalls a file-format plugin for one host application. The constructor
 * lets the settings manager fill RootPath and ToolsPath. DetectSupportedVersions then fills
 * m_supportedVersions with plugin builds found under the tools folder. DetectInstalledPackages
 * adds host installs found in the registry to a list the caller passes in. InstallContent pairs
 * each install with each plugin build of the same platform and hands the pair to Copy, which
 * removes old plugin files and copies the new one. UninstallContent deletes whatever files the
 * logger lists under PackageName.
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
    /// Implements IPackageInstallerInterface, so callers drive it only through the detect, install
    /// and uninstall members and never call Copy or GetTargetPath directly.
    /// </summary>
    class AdobePhotoshop : IPackageInstallerInterface
    {
        /// <summary>
        /// Holds the plugin builds found on disk, filled by DetectSupportedVersions and read by
        /// InstallContent. Nothing here clears it, so each further detection call appends to it.
        /// </summary>
        private List<VersionEntry> m_supportedVersions;

        public string PackageName { get; set; }
        /// <summary>
        /// Together with Extension this forms the pattern "CryTIFPlugin*.8bi". The same pattern
        /// finds plugin builds in the tools folder and finds old copies to remove from an install.
        /// </summary>
        public string PluginPreFix { get { return "CryTIFPlugin"; } }
        public string Extension { get { return ".8bi"; } }
        public List<VersionEntry> SupportedVersions { get { return m_supportedVersions; } }
        public string RootPath { get; set; }
        public string ToolsPath { get; set; }
        /// <summary>
        /// Given without an extension because Process.GetProcessesByName matches the bare process
        /// name.
        /// </summary>
        public string ProcessName { get { return "Photoshop"; } }


        public AdobePhotoshop()
        {
            PackageName = "Adobe Photoshop";
            m_supportedVersions = new List<VersionEntry>();
            RootPath = string.Empty;
            ToolsPath = string.Empty;

            // Runs after the defaults are set, so RootPath and ToolsPath are already empty. If
            // SetupPaths leaves either one empty, DetectSupportedVersions stops early.
            SettingsManager.GetSettingsManager().SetupPaths(this);
        }

        /// <summary>
        /// Builds display text for an installed version from its registry key name and platform. A
        /// name whose start is in the table gets the mapped label plus the original number. Any
        /// other name is shown as it is.
        /// </summary>
        private static string GetVersionText(string versionName, ePlatform platform)
        {
            // Check whether it's a version number or has been saved as a name
            string versionText = "";
            // Flat table of pairs: even slots are prefixes of the key name, and the following odd
            // slot is the label. The loop steps by two and stops at the first prefix that matches.
            string[] lkp = new string[] { "10.0", "CS3", "11.0", "CS4", "12.0", "CS5", "60.0", "CS6", "70.0", "CS7" };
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
                // Unmatched name, e.g. "13.0" with ePlatform_64bit: the platform name split on '_'
                // gives "64bit", so the result is "13.0 64bit".
                versionText = versionName + " " + platform.ToString().Split('_')[1];
            }
            else
            {
                // Matched name, e.g. "12.0" with ePlatform_64bit, gives "CS5 64bit (sdk 12.0)".
                versionText = versionText + " " + platform.ToString().Split('_')[1] + " (sdk " + versionName + ")";
            }

            return versionText;
        }

        public void DetectSupportedVersions()
        {
            Logger.GetLogger().AddLogMessage("DetectSupportedVersions for package '" + PackageName + "'.");

            // Without both paths there is nowhere to search, so the list stays as it was.
            if (RootPath == string.Empty || ToolsPath == string.Empty)
            {
                Logger.GetLogger().AddLogMessage("No valid tools folder or build root found.");
                return;
            }

            // Search "<toolspath>\Photoshop\plugins" for the tool version
            string path = Path.Combine(ToolsPath, @"photoshop\plugins");
            string fileName = PluginPreFix + "*" + this.Extension;
            Logger.GetLogger().AddLogMessage("Searching for '" + fileName + "' in '" + path + "'.");

            string[] fileNames;

            try
            {
                // Only the top folder is searched. Any exception, such as a missing folder, is
                // turned into null, and the method then logs zero files and returns.
                fileNames = System.IO.Directory.GetFiles(path, fileName, SearchOption.TopDirectoryOnly);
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
                // "<toolsPath>\photoshop\plugins<PluginPrefix>_<version>_64<extension>"
                string file = Path.GetFileName(name);
                string ext = Path.GetExtension(file);
                // GetFiles can match extensions loosely, so the prefix and exact extension are
                // checked again on the bare file name.
                if (file.StartsWith(PluginPreFix) && ext == this.Extension)
                {
                    ePlatform platform = ePlatform.ePlatform_32bit;
                    // The "_64" test looks only at the part after the prefix. Any other name is
                    // treated as 32-bit.
                    string lastPart = file.Substring(PluginPreFix.Length);
                    if (lastPart.Contains("_64"))
                    {
                        platform = ePlatform.ePlatform_64bit;
                    }

                    // The version is the text between the first and the last underscore. For
                    // "CryTIFPlugin_12_64.8bi", first is 12 and becomes 13, last is 15 and len is
                    // 2, so the version is "12".
                    int last = file.LastIndexOf("_");
                    int first = file.IndexOf('_');
                    if (first != -1)
                    {
                        first++;
                        int len = last - first;

                        // A name with a single underscore gives len of zero or less, so it is
                        // skipped. At least two underscores are needed to yield a version.
                        if (first + len <= file.Length && len > 0)
                        {
                            string version = file.Substring(first, len);

                            VersionEntry entry = new VersionEntry();
                            entry.platform = platform;
                            entry.location = name;
                            entry.version = version;
                            // Plugin entries get no display text. Only installed entries get text,
                            // from GetVersionText.
                            entry.text = "";
                            entry.package = PackageName;
                            m_supportedVersions.Add(entry);

                            Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' plugin: version '" + entry.version + "', file '" + entry.location + "', platform '" + entry.platform.ToString() + "'.");
                        }
                    }
                }
            }

            Logger.GetLogger().AddLogMessage("Found " + m_supportedVersions.Count + " plugin(s) for '" + PackageName + "'.");
        }

        public void DetectInstalledPackages(ref List<VersionEntry> versions)
        {
            Logger.GetLogger().AddLogMessage("DetectInstalledPackages for package '" + PackageName + "'.");

            // Remembers the caller's count, so the final log reports only the entries this method
            // added.
            int start = versions.Count;

            List<string> registryKeyPaths = new List<string>();
            registryKeyPaths.Add(@"Software\Adobe\Photoshop");
            registryKeyPaths.Add(@"Software\Wow6432Node\Adobe\Photoshop");

            // The Wow6432Node key exists only on a 64-bit OS. Its presence decides whether the two
            // registry paths can mean different platforms.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node");
            bool is64OSPlatform = (key != null);
            key?.Close();

            foreach (string registryKeyPath in registryKeyPaths)
            {
                // Each path is read under HKEY_LOCAL_MACHINE. A missing path is skipped.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(registryKeyPath);
                if (regKey != null)
                {
                    string[] subKeys = regKey.GetSubKeyNames();
                    // Closed at once because each version subkey is reopened by its full path
                    // below.
                    regKey.Close();
                    foreach (string verKey in subKeys)
                    {
                        // This is the software section
                        RegistryKey appKey = Registry.LocalMachine.OpenSubKey(registryKeyPath + @"\" + verKey);
                        if (appKey != null)
                        {
                            // Directory.Exists returns false for a null or missing path, so a key
                            // without ApplicationPath adds no entry.
                            string installLoc = (string)appKey.GetValue("ApplicationPath");
                            appKey.Close();
                            if (System.IO.Directory.Exists(installLoc))
                            {
                                VersionEntry entry = new VersionEntry();
                                if (is64OSPlatform == false)
                                {
                                    entry.platform = ePlatform.ePlatform_32bit;
                                }
                                else
                                {
                                    // "Software\Wow6432Node\..." has the marker at index 9, giving
                                    // 32-bit. The plain path has no marker (-1), giving 64-bit.
                                    entry.platform = (registryKeyPath.IndexOf("Wow6432Node") > 0) ? ePlatform.ePlatform_32bit : ePlatform.ePlatform_64bit;
                                }
                                entry.location = installLoc;
                                entry.version = verKey;
                                entry.text = GetVersionText(entry.version, entry.platform);
                                entry.package = PackageName;
                                versions.Add(entry);

                                Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' installation. Version '" + entry.version + "' in location '" + entry.location + "' for '" + entry.platform.ToString() + "'.");
                            }
                        }
                    }
                }
            }

            Logger.GetLogger().AddLogMessage("Found '" + (versions.Count - start) + "' installed packaged for '" + PackageName + "'.");
        }

        public bool InstallContent(List<VersionEntry> versions, IInstallView view)
        {
            bool failed = false;

            Logger.GetLogger().AddLogMessage("InstallContent for package '" + PackageName + "'.");

            for (int versionIndex = 0; versionIndex < versions.Count; versionIndex++)
            {
                // Each installed entry is matched against every plugin build in turn.
                VersionEntry installedVersion = versions[versionIndex];
                bool versionFailed = false;

                foreach (VersionEntry supportedVersion in m_supportedVersions)
                {
                    // Compatibility here ignores version, so every plugin of the same platform is
                    // copied into each install. Copy first removes all matching plugin files, so
                    // the last compatible build in the list is the one left installed.
                    if (CheckCompatibleVersion(installedVersion, supportedVersion) == true)
                    {
                        if (view != null)
                        {
                            // Label such as PackageName + ".64bit", taken from the text after '_'
                            // in the platform name.
                            view.SetPackage(installedVersion.package + "." + installedVersion.platform.ToString().Split('_')[1]);
                        }

                        if (this.Copy(installedVersion, supportedVersion) == false)
                        {
                            failed = true;
                            versionFailed = true;
                            // Once one copy fails, versionFailed keeps success false for this
                            // install even if a later copy succeeds.
                            installedVersion.success = false;
                        }
                        else
                        {
                            installedVersion.success = !versionFailed;
                        }

                        // Progress advances once per compatible pair, not once per install.
                        if (view != null)
                        {
                            view.IncrementProgress();
                        }
                    }
                }
            }

            // The overall result is false if any pair failed. The view is flagged only in that
            // case.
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

            return true;
        }

        public bool UninstallContent(IInstallView view)
        {
            bool failed = false;

            if (view != null)
            {
                // Reset first, so an earlier failure shown in the view does not carry into this
                // run.
                view.Failed = false;
                view.SetPackage(PackageName);
            }

            Logger.GetLogger().AddLogMessage("UninstallContent for package '" + PackageName + "'.");

            // The files to remove come from the logger under this PackageName, not from scanning
            // the install folders.
            List<string> files = Logger.GetLogger().InstalledFiles(PackageName);
            if (files == null)
            {
                Logger.GetLogger().AddLogMessage("Uninstall for package '" + this.PackageName + "' found no files installed.");
                // Having nothing recorded is reported as a failure, not as nothing to do.
                failed = true;
            }

            if (files != null)
            {
                string[] fileList = files.ToArray();
                if (fileList.Length == 0)
                {
                    Logger.GetLogger().AddLogMessage("Uninstall for package '" + this.PackageName + "' found no files installed.");
                    failed = true;
                }

                // Deletion carries on after a failure, so as many files as possible are removed,
                // and the failure is still reported.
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
                // Exactly one progress step per uninstall, whatever the number of files.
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

        public void DetectOpenPackage(List<VersionEntry> versions, ref List<VersionEntry> openVersions)
        {
            // Only processes with this exact name are returned, so the name test below always
            // holds for them.
            Process[] processes = Process.GetProcessesByName(ProcessName);

            // Check whether any of the versions to be installed are currently open
            foreach (Process process in processes)
            {
                foreach (VersionEntry version in versions)
                {
                    // Any running process marks every requested entry of this package as open,
                    // whichever install it came from. The Contains test keeps the same entry from
                    // being added twice.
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
            // Remove old installed files with ANY version number
            string targetFile = System.IO.Path.Combine(installedPackage.location, "Plug-ins");
            // Uses the same prefix-and-extension pattern as detection, so files of any version are
            // matched.
            string targetName = PluginPreFix + "*" + Extension;

            string[] fileNames;
            try
            {
                // All subfolders of Plug-ins are searched. A missing folder becomes null, and
                // removal is skipped. Results of DeleteFile are not checked, so the copy goes
                // ahead either way.
                fileNames = System.IO.Directory.GetFiles(targetFile, targetName, SearchOption.AllDirectories);
            }
            catch
            {
                fileNames = null;
            }

            if (fileNames != null)
            {
                foreach (string file in fileNames)
                {
                    FileUtilities.DeleteFile(file, PackageName);
                }
            }

            try
            {
                {
                    // Always given ".8bi", so GetTargetPath resolves to "Plug-ins\File Formats"
                    // under the install location.
                    string targetFolder = this.GetTargetPath(installedPackage, ".8bi");
                    if (FileUtilities.CopyFile(supportedPackage.location, targetFolder, this.PackageName) == false)
                    {
                        return false;
                    }
                }
            }
            catch (System.Exception e)
            {
                // An exception during copying is logged and reported as a plain false, the same as
                // a failed CopyFile.
                Logger.GetLogger().AddLogMessage("Failed to install files. Make sure '" + PackageName + "' is closed before running the installer. Error: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a plugin extension to its subfolder. ".8bf" goes to "Plug-ins\Filters", and
        /// anything else goes to "Plug-ins\File Formats", joined onto the install location.
        /// </summary>
        private string GetTargetPath(VersionEntry installedPackage, string extension)
        {
            string programPath = @"Plug-ins\File Formats";
            if (extension == ".8bf")
            {
                programPath = @"Plug-ins\Filters";
            }
            return Path.Combine(installedPackage.location, programPath);
        }
    }
}
