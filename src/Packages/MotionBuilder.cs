/*
 * Installs a DCC exporter plugin into Autodesk MotionBuilder. It looks in the tools folder for
 * plugin DLLs and in the registry for MotionBuilder installs, then copies each plugin into every
 * install whose package, platform and version match. Uninstalling deletes the files the logger
 * recorded for this package, and a process check reports which entries may be in use.
 * DetectSupportedVersions must run before InstallContent, because installing only walks the plugin
 * list that detection fills. Installed entries live in a list owned by the caller, not in this
 * object.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LorleVik.Packages
{
    class MotionBuilder : IPackageInstallerInterface
    {
        public string PackageName { get; set; }
        public string PluginPreFix
        {
            get
            {
                return "MBCryExport";
            }
        }

        public string Extension
        {
            get
            {
                return ".dll";
            }
        }

        public List<VersionEntry> SupportedVersions
        {
            get { return m_supportedVersions; }
        }

        public string RootPath { get; set; }
        public string ToolsPath { get; set; }

        public string ProcessName
        {
            get { return "motionbuilder"; }
        }

        /// <summary>
        /// Plugin DLLs found by DetectSupportedVersions. Entries are only ever appended, and
        /// nothing in this class clears the list.
        /// </summary>
        private List<VersionEntry> m_supportedVersions;

        public MotionBuilder()
        {
            PackageName = "Autodesk MotionBuilder";
            m_supportedVersions = new List<VersionEntry>();
            RootPath = string.Empty;
            ToolsPath = string.Empty;
            // Runs after the empty-string defaults above, so anything it assigns to RootPath or
            // ToolsPath is not overwritten by them.
            SettingsManager.GetSettingsManager().SetupPaths(this);
        }

        public void DetectSupportedVersions()
        {

            Logger.GetLogger().AddLogMessage("DetectSupportedVersions for package '" + PackageName + "'.");
            // Without both paths no search happens, and the plugin list keeps whatever it already
            // held.
            if (RootPath == string.Empty || ToolsPath == string.Empty)
            {
                Logger.GetLogger().AddLogMessage("No valid tools folder or build root found.");
                return;
            }

            string path = Path.Combine(ToolsPath, "motionbuilder\\plugins");
            // With the shown prefix and extension this is "MBCryExport*.dll", searched only in the
            // top level of ToolsPath plus "motionbuilder\plugins".
            string searchPattern = PluginPreFix + "*" + Extension;
            Logger.GetLogger().AddLogMessage("Searching for '" + searchPattern + "' in '" + path + "'.");
            string[] files;
            try
            {
                // Any exception from the search, such as a missing directory, leaves files null,
                // so the method logs zero matches and returns.
                files = Directory.GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
            }
            catch
            {
                files = null;
            }
            Logger.GetLogger().AddLogMessage("Found " + (files == null ? 0 : files.Length) + " matching file(s) in '" + path + "'.");
            if (files == null)
            {
                //search failed, most likely because the directory does not exist
                return;
            }

            foreach (string file in files)
            {
                string versionName = Path.GetFileName(file);
                string ext = Path.GetExtension(versionName);

                // Each name is checked again exactly, since the pattern match done by
                // Directory.GetFiles can also accept extensions that only begin with ".dll".
                if (!versionName.StartsWith(PluginPreFix) || ext != Extension)
                    continue;

                ePlatform platform = ePlatform.ePlatform_32bit;
                string truncated = versionName.Substring(PluginPreFix.Length);
                // "_64" anywhere after the prefix marks the plugin as 64-bit; every other name
                // counts as 32-bit.
                if (truncated.Contains("_64"))
                {
                    platform = ePlatform.ePlatform_64bit;
                }

                // The version ends at the extension dot for 32-bit names and at the last
                // underscore for 64-bit names. "MBCryExport2014.dll" gives index 15, and
                // "MBCryExport2014_64.dll" gives underscore index 15.
                int index = platform == ePlatform.ePlatform_32bit ? versionName.LastIndexOf(".") : versionName.LastIndexOf("_");
                // The index becomes a length measured from the end of the prefix: 15 - 11 = 4 in
                // both examples above.
                int adjustedIndex = index - PluginPreFix.Length;
                if (PluginPreFix.Length + adjustedIndex > versionName.Length)
                    continue;

                // Substring(11, 4) yields "2014" for both the 32-bit and the 64-bit example.
                string extractedVersion = versionName.Substring(PluginPreFix.Length, adjustedIndex);
                // A bare "MBCryExport.dll" gives an empty version and is skipped.
                if (extractedVersion.Length == 0)
                    continue;

                VersionEntry fileVersion = new VersionEntry();
                fileVersion.platform = platform;
                // location is the full plugin file path, and Copy later uses it as the copy
                // source.
                fileVersion.location = file;
                fileVersion.version = extractedVersion;
                fileVersion.text = "";
                fileVersion.package = PackageName;
                m_supportedVersions.Add(fileVersion);
                Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' plugin: version '" + fileVersion.version + "', file '" + fileVersion.location + "', platform '" + fileVersion.platform + "'.");
            }
            Logger.GetLogger().AddLogMessage("Found " + m_supportedVersions.Count + " plugin(s) for '" + PackageName + "'.");
            return;
        }

        /// <summary>
        /// Appends one entry per registry install whose InstallPath directory exists. Entries
        /// already in the caller's list are left untouched, and duplicates are not checked.
        /// </summary>
        public void DetectInstalledPackages(ref List<VersionEntry> versions)
        {
            Logger.GetLogger().AddLogMessage("DetectInstalledPackages for package '" + PackageName + "'.");
            int initialSize = versions.Count;
            List<string> paths = new List<string>();
            // Both the native key and the 32-bit redirected key are scanned, and each subkey name
            // under them is taken as a version.
            paths.Add("Software\\Autodesk\\MotionBuilder");
            paths.Add("Software\\Wow6432Node\\Autodesk\\MotionBuilder");
            // If this key is missing, every install found is labelled 32-bit; otherwise the key
            // path it came from decides the platform.
            RegistryKey wowRoot = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node");
            bool isWowAvailable = wowRoot != null;
            wowRoot?.Close();

            foreach (string path in paths)
            {
                RegistryKey productKey = Registry.LocalMachine.OpenSubKey(path);
                if (productKey == null)
                    continue;
                string[] installs = productKey.GetSubKeyNames();
                productKey.Close();
                foreach (string install in installs)
                {
                    RegistryKey installKey = Registry.LocalMachine.OpenSubKey(path + "\\" + install);
                    if (installKey == null)
                        continue;

                    // A missing InstallPath value yields null, and Directory.Exists(null) is
                    // false, so that install is skipped.
                    string installPath = (string)installKey.GetValue("InstallPath");
                    installKey.Close();
                    if (Directory.Exists(installPath) == false)
                        continue;

                    VersionEntry version = new VersionEntry();
                    if (!isWowAvailable)
                    {
                        version.platform = ePlatform.ePlatform_32bit;
                    }
                    else
                    {
                        // Both paths start with "Software\", so "Wow6432Node" can only be found at
                        // index 9, never 0. The check is therefore true just for the redirected
                        // key.
                        version.platform = path.IndexOf("Wow6432Node") > 0 ? ePlatform.ePlatform_32bit : ePlatform.ePlatform_64bit;
                    }
                    version.location = installPath;
                    version.version = install;
                    // The part after the underscore in the enum name is used, so version "2014" on
                    // 64-bit gives the text "2014 64bit".
                    version.text = version.version + " " + version.platform.ToString().Split('_')[1];
                    version.package = PackageName;
                    versions.Add(version);
                    Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' installation. Version '" + version.version + "' in location '" + version.location + "' for '" + version.platform.ToString() + "'.");
                }
            }
            Logger.GetLogger().AddLogMessage("Found '" + (versions.Count - initialSize) + "' installed packaged for '" + PackageName + "'.");
        }

        /// <summary>
        /// For every installed entry, each compatible plugin is copied and progress advances once
        /// per copy. The method returns false if any copy failed.
        /// </summary>
        public bool InstallContent(List<VersionEntry> versions, IInstallView view)
        {
            bool failed = false;
            Logger.GetLogger().AddLogMessage("InstallContent for package '" + PackageName + "'.");
            for (int versionIndex = 0; versionIndex < versions.Count; ++versionIndex)
            {
                VersionEntry installedPackage = versions[versionIndex];
                bool versionFailed = false;

                foreach (VersionEntry supportedPackage in m_supportedVersions)
                {
                    if (!CheckCompatibleVersion(installedPackage, supportedPackage))
                        continue;

                    if (view != null)
                    {
                        // The label looks like "Autodesk MotionBuilder.2014.64bit".
                        view.SetPackage(installedPackage.package + "." + installedPackage.version + "." + installedPackage.platform.ToString().Split('_')[1] );
                    }
                    if (!Copy(installedPackage, supportedPackage))
                    {
                        // One failed copy makes the whole call return false and marks the view
                        // as failed. Other installs are still processed.
                        failed = true;
                        versionFailed = true;
                        installedPackage.success = false;
                    }
                    else
                    {
                        // versionFailed is not reset within an entry, so after one failed copy a
                        // later successful copy cannot set success back to true.
                        installedPackage.success = !versionFailed;
                    }
                    if (view != null)
                    {
                        view.IncrementProgress();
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

        /// <summary>
        /// Deletes every file the logger lists as installed for PackageName. A missing or empty
        /// list counts as failure, and progress advances exactly once.
        /// </summary>
        public bool UninstallContent(IInstallView view)
        {
            bool failed = false;
            if (view != null)
            {
                // Clears a failure flag left by earlier work so that only this uninstall decides
                // the final state.
                view.Failed = false;
                view.SetPackage(PackageName);
            }
            Logger.GetLogger().AddLogMessage("UninstallContent for package '" + PackageName + "'.");
            // Files are deleted in log order, and a failed delete does not stop the remaining
            // deletes.
            List<string> logFiles = Logger.GetLogger().InstalledFiles(PackageName);
            if (logFiles == null)
            {
                Logger.GetLogger().AddLogMessage("Uninstall for package '" + PackageName + "' found no files installed.");
                failed = true;
            }
            if (logFiles != null)
            {
                string[] files = logFiles.ToArray();
                if (files.Length == 0)
                {
                    Logger.GetLogger().AddLogMessage("Uninstall for package '" + PackageName + "' found no files installed.");
                    failed = true;
                }
                foreach (string file in files)
                {
                    if (!LorleVik.Utilities.FileUtilities.DeleteFile(file, PackageName))
                    {
                        failed = true;
                    }
                }
            }
            if (view != null)
            {
                view.IncrementProgress();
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

        /// <summary>
        /// Package and platform must be equal. The versions then match if they are equal or if the
        /// installed version contains the plugin's version as a substring, so installed "2014.5"
        /// matches plugin "2014".
        /// </summary>
        public bool CheckCompatibleVersion(VersionEntry installedPackage, VersionEntry supportedPackage)
        {
            if (installedPackage.package != supportedPackage.package)
                return false;

            if (installedPackage.platform != supportedPackage.platform)
                return false;

            if (installedPackage.version == supportedPackage.version)
                return true;

            if (installedPackage.version.Contains(supportedPackage.version))
                return true;

            return false;
        }

        /// <summary>
        /// Adds matching entries to openVersions and skips any already in it, so several running
        /// processes or repeated calls do not add duplicates.
        /// </summary>
        public void DetectOpenPackage(List<VersionEntry> versions, ref List<VersionEntry> openVersions)
        {
            // Process names here carry no ".exe", so this matches "motionbuilder" processes.
            Process[] processes = Process.GetProcessesByName(ProcessName);
            foreach (Process p in processes)
            {
                foreach (VersionEntry e in versions)
                {
                    // Only the process name is compared, so a running MotionBuilder flags every
                    // entry of this package, once each, whichever version it actually is.
                    if (e.package == PackageName && p.ProcessName == ProcessName && !openVersions.Contains(e))
                    {
                        openVersions.Add(e);
                    }
                }
            }
        }

        private bool Copy(VersionEntry installedPackage, VersionEntry supportedPackage)
        {

            try
            {
                string destinationPath;
                // The platform of the installed entry, which CheckCompatibleVersion has already
                // made equal to the plugin's, picks the target: InstallPath\bin\plugins for 32-bit
                // and InstallPath\bin\x64\plugins for 64-bit.
                if (installedPackage.platform == ePlatform.ePlatform_32bit)
                {
                    destinationPath = "bin\\plugins";
                }
                else
                {
                    destinationPath = "bin\\x64\\plugins";
                }
                if (!LorleVik.Utilities.FileUtilities.CopyFile(supportedPackage.location, Path.Combine(installedPackage.location, destinationPath), PackageName))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Exceptions here are turned into a false result, which InstallContent records as
                // a failure for that install. The message points to a running MotionBuilder as one
                // possible cause.
                Logger.GetLogger().AddLogMessage("Failed to install files. Make sure '" + PackageName + "' is closed before running the installer. Error: " + e.Message);
                return false;
            }
            return true;
        }
    }
}
