/*
 * Finds the plugin builds shipped under the tools tree and the Maya installs listed in the
 * local-machine registry, then installs tools into the user preference folder of each matching
 * install, and can undo that later. DetectSupportedVersions and DetectInstalledPackages must run
 * before InstallContent. The first fills a list held in a field and the second fills the caller's
 * list, and InstallContent pairs the two through CheckCompatibleVersion. Each pair patches
 * Maya.env and userSetup.mel and copies shelves, icons and scripts. The logger records every
 * copied file and patch, so UninstallContent can later delete the files and reverse the patches.
 * RootPath and ToolsPath come from the settings singleton in the constructor.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

namespace LorleVik.Packages
{
    using Utilities;

    /// <summary>
    /// Implements the installer interface for one package. An instance keeps the plugin builds it
    /// found between detection and install, so the same instance must be used for both.
    /// </summary>
    class AutodeskMaya : IPackageInstallerInterface
    {
        /// <summary>
        /// Copied into every VersionEntry this class creates and compared in
        /// CheckCompatibleVersion, DetectOpenPackage and the logger lookups, so changing it after
        /// detection stops entries from matching.
        /// </summary>
        public string                   PackageName { get;set; }
        /// <summary>
        /// File name prefix of a plugin build. The text between it and the extension, or between it
        /// and the '_' of a 64-bit suffix, becomes the version.
        /// </summary>
        public string                   PluginPreFix { get { return "MayaCryExport2"; } }
        /// <summary>
        /// Compared exactly, case included, against the extension of each file found.
        /// </summary>
        public string                   Extension {get{ return ".mll"; } }
        public List<VersionEntry>       SupportedVersions { get { return m_supportedVersions; } }
        public string                   RootPath { get;set; }
        public string                   ToolsPath { get;set; }
        /// <summary>
        /// Process name without extension. It is used to find running instances and also as the
        /// suffix of the '-no' command-line switch, so '-nomaya' skips this package.
        /// </summary>
        public string                   ProcessName {get { return "maya";  } }

        /// <summary>
        /// Filled only by DetectSupportedVersions, which appends to it, so each call adds to what
        /// earlier calls found.
        /// </summary>
        private List<VersionEntry>      m_supportedVersions;

        /// <summary>
        /// Paths start empty and SetupPaths fills them from the registry. With no stored build root
        /// both stay empty; with a root that lacks a Tools folder only RootPath is set.
        /// </summary>
        public AutodeskMaya()
        {
            PackageName         = "Autodesk Maya";
            m_supportedVersions = new List<VersionEntry>();
            RootPath            = string.Empty;
            ToolsPath           = string.Empty;

            SettingsManager.GetSettingsManager().SetupPaths(this);
        }

        /// <summary>
        /// Scans the top level of ToolsPath\maya\plugins and appends one entry per build found.
        /// Location is the full file path and text stays empty.
        /// </summary>
        public void DetectSupportedVersions()
        {
            Logger.GetLogger().AddLogMessage("DetectSupportedVersions for package '" + PackageName +"'.");
            // An empty path means SetupPaths did not finish, so no scan is made and the supported
            // list is left unchanged.
            if (RootPath == string.Empty || ToolsPath == string.Empty)
            {
                Logger.GetLogger().AddLogMessage("No valid tools folder or build root found.");
                return;
            }

            string directory    = Path.Combine(ToolsPath, "maya\\plugins");
            string filename     = PluginPreFix + "*" + Extension;
            Logger.GetLogger().AddLogMessage("Searching for '" + filename + "' in '" + directory + "'.");

            string[] fileNames;
            
            // A missing or unreadable folder throws. The catch turns that into null, so it is
            // logged as 0 files and the method returns.
            try
            {
                fileNames = Directory.GetFiles(directory, filename, SearchOption.TopDirectoryOnly);
            }
            catch
            {
                fileNames = null;
            }

            Logger.GetLogger().AddLogMessage("Found " + ( fileNames == null ? 0 : fileNames.Length) + " matching file(s) in '"+ directory + "'.");

            if (fileNames == null)
            {
                return;
            }

            foreach (var file in fileNames)
            {
                string name         = Path.GetFileName(file);
                string fileExtension= Path.GetExtension(name);


                // Re-checks the prefix and the exact extension, because a Windows search pattern
                // with a three-letter extension can also match longer extensions.
                if (!name.StartsWith(PluginPreFix) || fileExtension != Extension)
                {
                    continue;
                }
                ePlatform   platform        = ePlatform.ePlatform_32bit;
                string      remainingString = name.Substring(PluginPreFix.Length);
                // Any "_64" after the prefix marks a 64-bit build; every other name is treated as
                // 32-bit.
                if ( remainingString.Contains("_64") )
                {
                    platform = ePlatform.ePlatform_64bit;
                }
 
                // this is 32bit/_x64/_64
                int startPos = (platform == ePlatform.ePlatform_32bit) ? name.LastIndexOf(".") : name.LastIndexOf("_");
                // A 32-bit version ends at the last '.' and a 64-bit one at the last '_'. For
                // P2018_64.mll, where P is the 14-character prefix, the last '_' is at 18, so
                // length is 18 - 14 = 4 and the version is "2018". P2018.mll reaches the same
                // result through its '.' at 18.
                int length   = startPos - PluginPreFix.Length;
                // Skips a name whose computed span would run past its end.
                if (PluginPreFix.Length + length > name.Length )
                {
                    continue;
                }

                string version = name.Substring(PluginPreFix.Length, length);   

                VersionEntry entry = new VersionEntry();
                entry.platform     = platform;
                entry.location     = file;
                entry.version      = version;
                // Text stays empty for plugin builds; only installed entries get a display text.
                entry.text         = "";
                entry.package      = PackageName;
                m_supportedVersions.Add(entry);
                Logger.GetLogger().AddLogMessage("Found '" + PackageName +"' plugin: version '" + entry.version +"', file '" + entry.location + "', platform '" + entry.platform.ToString() + "'.");
            }
            Logger.GetLogger().AddLogMessage("Found " + m_supportedVersions.Count + " plugin(s) for '" + PackageName + "'."); 

        }

        /// <summary>
        /// Appends one entry for each registry version subkey whose Setup\InstallPath value
        /// MAYA_INSTALL_LOCATION names an existing folder. Entries already in the list are left
        /// alone, and the final log counts only the entries this call added.
        /// </summary>
        public void DetectInstalledPackages(ref List<VersionEntry> versions)
        {
            Logger.GetLogger().AddLogMessage("DetectInstalledPackages for package '" + PackageName + "'.");
            int startCount = versions.Count;

            List<string>registryKeyPaths = new List<string>();

            // support 32bit and 64bit registry
            registryKeyPaths.Add("Software\\Autodesk\\Maya");
            // On a 64-bit system the Wow6432Node view lists 32-bit installs. Both views are read,
            // so one version can yield both a 32-bit and a 64-bit entry.
            registryKeyPaths.Add("Software\\Wow6432Node\\Autodesk\\Maya");

            // The presence of a Wow6432Node key is taken to mean a 64-bit system. Without it,
            // every entry found is marked 32-bit.
            RegistryKey wowRoot       = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node");
            bool       is64OSPlatform = (wowRoot != null);
            wowRoot?.Close();

            foreach(string registryKeyPath in registryKeyPaths)
            {
                RegistryKey productKey = Registry.LocalMachine.OpenSubKey(registryKeyPath);
                if (productKey == null)
                {
                    continue;
                }

                // The subkey names are the version strings, for example "2018". They are matched
                // against plugin versions and also name the user's preference folder in Install.
                string[] versionList = productKey.GetSubKeyNames();
                productKey.Close();
                foreach(string version in versionList)
                {
                    RegistryKey installKey = Registry.LocalMachine.OpenSubKey(registryKeyPath + "\\" + version + "\\Setup\\InstallPath");
                    if (installKey == null)
                    {
                        continue;
                    }

                    // A missing value, or a path no longer on disk, skips this version without
                    // logging.
                    string location = (string)installKey.GetValue("MAYA_INSTALL_LOCATION");
                    installKey.Close();
                    if (location == null || !System.IO.Directory.Exists(location))
                    {
                        continue;
                    }

                    VersionEntry entry = new VersionEntry();
                    if (!is64OSPlatform)
                    {
                        entry.platform = ePlatform.ePlatform_32bit;
                    }
                    else
                    {
                        // IndexOf returns 9 for the Wow6432Node path and -1 for the other path, so
                        // only the Wow6432Node view yields 32-bit entries here.
                        entry.platform = (registryKeyPath.IndexOf("Wow6432Node") > 0) ? ePlatform.ePlatform_32bit : ePlatform.ePlatform_64bit;
                    }
                    entry.location = location;
                    entry.version = version;
                    // Keeps the part of the enum name after '_', so version 2018 on
                    // ePlatform_64bit reads "2018 64bit".
                    entry.text = entry.version + " " + entry.platform.ToString().Split('_')[1];
                    entry.package = PackageName;
                    versions.Add(entry);
                    Logger.GetLogger().AddLogMessage("Found '" + PackageName + "' installation. Version '" + entry.version + "' in location '" + entry.location + "' for '" + entry.platform.ToString() + "'.");
                }
            }
            Logger.GetLogger().AddLogMessage("Found '" + (versions.Count - startCount) + "' installed packaged for '" + PackageName + "'.");
        }

        /// <summary>
        /// Calls Install once for each pair of an installed entry and a compatible plugin build, so
        /// one installed version is installed again for every build that matches it. Entries with
        /// no match are skipped and keep their success value. The method returns false, and marks
        /// the view failed, if any pair failed.
        /// </summary>
        public bool InstallContent(List<VersionEntry> versions, IInstallView view)
        {
            bool failed = false;
            Logger.GetLogger().AddLogMessage("InstallContent for package '" + PackageName + "'.");
            for (int i = 0; i < versions.Count; i++)
            {
                VersionEntry    installedPackage = versions[i];
                bool            versionFailed = false;
                foreach (VersionEntry supportedPackage in m_supportedVersions)
                {
                    if (CheckCompatibleVersion(installedPackage, supportedPackage))
                    {
                        if (view != null)
                        {
                            // Labels the view with package, version and the part of the platform
                            // name after '_', such as "64bit".
                            view.SetPackage(installedPackage.package + "." + installedPackage.version + "." + installedPackage.platform.ToString().Split('_')[1]);
                        }
                        if (!Install(installedPackage, supportedPackage))
                        {
                            failed = true;
                            versionFailed = true;
                            installedPackage.success = false;
                        }
                        else
                        {
                            // A later match does not hide an earlier failure for the same version.
                            installedPackage.success = !versionFailed;
                        }
                        // Progress advances once per matched pair, whether it failed or not.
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
        /// <summary>
        /// Deletes every file the logger recorded, strips the recorded paths out of Maya.env lines,
        /// and then cuts the marked block out of userSetup.mel. Work continues after a failure. The
        /// result is false if any step failed, if both record lists are missing, or if either list
        /// is present but empty.
        /// </summary>
        public bool UninstallContent(IInstallView view)
        {
            // These must match the markers that PatchMayaUserSetup writes. Patch records under the
            // first key are userSetup block records; all other records are env-file entries.
            string key = "%TECHARTTOOLS%";
            string key2 = "$TECHARTTOOLS$";
            bool failed = false;

            if (view != null)
            {
                // Resets the failure flag so that only this uninstall can set it again below.
                view.Failed = false;
                view.SetPackage(this.PackageName);
            }

            // Both lists hold what the logger recorded for this package name during install, and
            // either can be null.
            List<string> fileNames = Logger.GetLogger().InstalledFiles(PackageName);
            List<Patches> patches = Logger.GetLogger().PatchedFiles(PackageName);

            Logger.GetLogger().AddLogMessage("UninstallContent for package '" + PackageName + "'.");
            if (fileNames == null && patches == null)
            {
                Logger.GetLogger().AddLogMessage("Uninstall for package '" + PackageName + "' found no files or patches installed.");
                failed = true;
            }

            if (fileNames != null)
            {
                string[] files = fileNames.ToArray();
                if (files.Length == 0)
                {
                    Logger.GetLogger().AddLogMessage("Uninstall for package '" + PackageName + "' found no files installed.");
                    failed = true;
                }

                foreach (string name in files)
                {
                    // A failed delete is recorded, but the loop goes on with the remaining files.
                    if (!FileUtilities.DeleteFile(name, PackageName))
                    {
                        failed = true;
                    }//if fail delete
                }//for each file
            }//file names

            if (patches != null)
            {
                Patches[] items = patches.ToArray();
                if (items == null || items.Length == 0)
                {
                    Logger.GetLogger().AddLogMessage("Uninstall for package '" + PackageName + "' found no patches installed.");
                    failed = true;
                }

                // Block records are only noted in this pass and are handled after every env value
                // has been removed.
                bool foundVariable = false;
                foreach (Patches patch in items)
                {
                    if (patch.key == key)
                    {
                        foundVariable = true;
                        continue;
                    }
                    // A file the user deleted holds no path, so it counts as already gone below.
                    string[] lines = File.Exists(patch.filename) ? File.ReadAllLines(patch.filename) : new string[0];
                    StringBuilder sb = new StringBuilder();
                    bool found = false;
                    // Rebuilds the file line by line. Lines that do not start with the recorded
                    // key, case included, are copied unchanged.
                    foreach (string line in lines)
                    {
                        if (!line.StartsWith(patch.key))
                        {
                            sb.AppendLine(line);
                        }
                        else
                        {
                            // PatchMayaEnv writes each path followed by ';', so the value is
                            // removed together with its ';'. With T recorded under
                            // MAYA_PLUG_IN_PATH, "MAYA_PLUG_IN_PATH=T;D;" becomes
                            // "MAYA_PLUG_IN_PATH=D;".
                            string nextString = patch.value + ';';
                            // A line without the value is kept as is; a line that has it is
                            // written once with every copy removed.
                            if (!line.Contains(nextString))
                            {
                                sb.AppendLine(line);
                                continue;
                            }

                            string output = line;
                            while (output.IndexOf(nextString) >= 0)
                            {
                                output = output.Remove(output.IndexOf(nextString), nextString.Length);
                                found = true;
                            }
                            sb.AppendLine(output);
                        }
                    }
                    // Finding nothing to remove counts as already uninstalled. The record is
                    // dropped and the file is not rewritten.
                    if (!found)
                    {
                        Logger.GetLogger().RemoveInstallIniEntry(PackageName, patch);
                        continue;
                    }
                    try
                    {
                        if (File.Exists(patch.filename))
                        {
                            // The read-only flag is cleared first, because WriteAllText fails on a
                            // read-only file.
                            FileAttributes attributes = File.GetAttributes(patch.filename);
                            attributes &= ~FileAttributes.ReadOnly;
                            File.SetAttributes(patch.filename, attributes);
                        }
                        File.WriteAllText(patch.filename, sb.ToString());
                        // The record is dropped only after a successful write, so a failed write
                        // leaves it in place for the next uninstall.
                        Logger.GetLogger().RemoveInstallIniEntry(PackageName, patch);
                        Logger.GetLogger().AddLogMessage("Successfully un-installed patch '" + patch.value + "' from key '" + patch.key + "' in file '" + patch.filename + "'.");
                    }
                    catch (Exception)
                    {
                        Logger.GetLogger().AddLogMessage("Failed to un-installed patch '" + patch.value + "' from key '" + patch.key + "' in file '" + patch.filename + "'.");
                        failed = true;
                    }
                }

                if (foundVariable)
                {
                    foreach (Patches patch in items)
                    {
                        if (patch.key != key)
                        {
                            continue;
                        }
                        // A userSetup.mel the user deleted has no block left to cut.
                        if (!File.Exists(patch.filename))
                        {
                            Logger.GetLogger().RemoveInstallIniEntry(PackageName, patch);
                            continue;
                        }
                        int lineCount = int.Parse(patch.value);

                        string[] lines = File.ReadAllLines(patch.filename);
                        StringBuilder sb = new StringBuilder();

                        int startIndex = -1;
                        int endIndex = -1;

                        // Marker lines are always dropped. Any other line is dropped only after a
                        // start marker has been seen and before an end marker has, which cuts out
                        // the installed block and keeps the text on both sides of it.
                        for (int j = 0; j < lines.Length; j++)
                        {
                            if (lines[j].IndexOf(key) > -1)
                            {
                                startIndex = j;
                            }
                            else if (lines[j].IndexOf(key2) > -1)
                            {
                                endIndex = j;
                            }
                            else
                            {
                                if (startIndex == -1 || (startIndex != -1 && endIndex != -1))
                                {
                                    sb.AppendLine(lines[j]);
                                }
                            }
                        }
                        try
                        {
                            if (File.Exists(patch.filename))
                            {
                                FileAttributes attributes = File.GetAttributes(patch.filename);
                                attributes &= ~FileAttributes.ReadOnly;
                                File.SetAttributes(patch.filename, attributes);
                            }
                            File.WriteAllText(patch.filename, sb.ToString());
                            Logger.GetLogger().RemoveInstallIniEntry(PackageName, patch);
                            Logger.GetLogger().AddLogMessage("Successfully un-installed patch '" + key + "' in file '" + patch.filename + "'.");
                        }
                        catch (Exception)
                        {
                            Logger.GetLogger().AddLogMessage("Failed to un-installed patch '" + key + "' in file '" + patch.filename + "'.");
                            failed = true;
                        }

                    }
                }
            } //patches

            // Progress advances once for the whole uninstall, not once per file.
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
        /// Package names and platforms must be equal, and the installed version must equal or
        /// contain the build's version. Installed "2018" matches build "2018", and so does
        /// installed "2018.5"; installed "2017" does not.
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
            // check minver ( exactly for now
            if ( installedPackage.version == supportedPackage.version )
            {
                return true;
            }
            if (installedPackage.version.Contains(supportedPackage.version))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any running Maya process marks every detected entry of this package as open, once each,
        /// because a process cannot be tied to one version here.
        /// </summary>
        public void DetectOpenPackage(List<VersionEntry> versions, ref List<VersionEntry> openVersions)
        {
            // Processes are looked up by name without the .exe extension.
            Process[] processlist = Process.GetProcessesByName(ProcessName);

            foreach(Process theprocess in processlist)
            {
                foreach(VersionEntry entry in versions)
                {
                    // The list holds every installer's entries, so only entries of this package
                    // are considered.
                    if (entry.package != PackageName)
                    {
                        continue;
                    }
                    if (theprocess.ProcessName != ProcessName || openVersions.Contains(entry))
                    {
                        continue;
                    }
                    openVersions.Add(entry);
                }
            }
        }

        /// <summary>
        /// Installs one pair into the user's preference folder. The steps run in order, and the
        /// first step that fails ends the install with false, leaving the changes of earlier steps
        /// in place. Any exception is logged with a request to close the application and also
        /// returns false.
        /// </summary>
        private bool Install(VersionEntry installedPackage, VersionEntry supportedPackage)
        {
            try
            {
                // 64-bit installs use a "-x64" folder suffix. Version 2018 therefore maps to
                // maya\2018-x64 under the user's Documents folder, and to maya\2018 when 32-bit.
                string platformFolder = (installedPackage.platform == ePlatform.ePlatform_64bit) ? "-x64" : string.Empty;

                string usersMayaConfig = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "maya"), installedPackage.version + platformFolder);
                if (!Directory.Exists(usersMayaConfig))
                {
                    Logger.GetLogger().AddLogMessage("Failed to find users maya settings in location '" + usersMayaConfig + "' for package '" + installedPackage.location + "' platform '" + installedPackage.platform + "' version '" + installedPackage.version + "' Creating it now.");
                    Directory.CreateDirectory(usersMayaConfig);
                }

                // The install stops if Maya.env cannot be patched.
                if (!PatchMayaEnv(usersMayaConfig))
                {
                    return false;
                }

                // A false result here does not stop the install. When the tools source folder
                // exists, this call also creates the scripts folder that CopyVellazoSetup copies
                // into.
                PatchMayaUserSetup(Path.Combine(usersMayaConfig, "scripts"));

                if (!CopyShelfsAndIcons(usersMayaConfig))
                {
                    return false;
                }
                if (!CopyCinebox())
                {
                    return false;
                }

                if (!CopyVellazoSetup(usersMayaConfig))
                {
                    return false;
                } 
            }//try
            catch (Exception e)
            {
                Logger.GetLogger().AddLogMessage("Failed to install files. Make sure '" + this.PackageName + "' is closed before running the installer. Error: " + e.Message + " stack " + e.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies an optional setup .mel script from a subfolder of ToolsPath into the user's
        /// scripts folder. A missing script or a missing scripts folder counts as success; only a
        /// failed copy returns false.
        /// </summary>
        private bool CopyVellazoSetup(string userPrefsDirectory)
        {
            string vellazoSetupMel = "vellazoSetup.mel";

            string ixriDex = Path.Combine(ToolsPath, "CryMayaTools");
            string finalSetupScript = Path.Combine(ixriDex, vellazoSetupMel);

            if (!File.Exists(finalSetupScript))
            {
                return true;
            }

            string userScriptDirectory = Path.Combine(userPrefsDirectory, "scripts");
            if (Directory.Exists(userScriptDirectory))
            {
                // copy the setup script into the scripts folder
                if (!FileUtilities.CopyFile(finalSetupScript, userScriptDirectory, PackageName))
                {
                    return false;
                }                
            }
            else
            {
                // no user scripts folder?
                return true;
            }

            return true;
        }

        /// <summary>
        /// Mirrors a LiveSync source folder under ToolsPath into a LiveSync folder under the user's
        /// Documents, but only when the source exists; a missing source counts as success. A failed
        /// file copy is turned into an exception, so the single catch logs it and returns false.
        /// </summary>
        private bool CopyCinebox()
        {
            string toolsCineboxDirectory = Path.Combine(ToolsPath, "MayaLiveSync");
            string userCineboxDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Cinebox\\LiveSync");

            try
            {
                if (Directory.Exists(toolsCineboxDirectory))
                {
                    // let's assume cinebox is installed and let's just copy the files
                    bool success = true;

                    if (!Directory.Exists(userCineboxDirectory))
                    {
                        Directory.CreateDirectory(userCineboxDirectory);
                    }

                    bool status = CopyCineboxDirectory(toolsCineboxDirectory, userCineboxDirectory);
                    if (status == false)
                    {
                        success = false;
                    }
                    if (success)
                    {
                        Logger.GetLogger().AddLogMessage("Successfully installed Cinebox tools to '" + userCineboxDirectory + "' from the builds '" + toolsCineboxDirectory + "'.");
                        return true;
                    }
                    else
                    {
                        // Thrown so that a failed copy takes the same logging path as an I/O
                        // exception.
                        throw new Exception("unknown error");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger().AddLogMessage("Failed installed Cinebox tools to '" + userCineboxDirectory + "' from the builds '" + toolsCineboxDirectory + "' message '" + e.Message + "'.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies every file, then recurses into each subfolder under the same name, creating
        /// folders as needed. It keeps going after a failed copy and returns false if any file
        /// failed. Exceptions from listing folders pass to the caller.
        /// </summary>
        private bool CopyCineboxDirectory(string source, string destination)
        {
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

            bool success = true;
            string[] files = Directory.GetFiles(source);

            foreach(string fileName in files)
            {
                bool status = FileUtilities.CopyFile(fileName, destination, PackageName);
                if (status == false)
                {
                    success = false;
                }
            }

            string[] directories = Directory.GetDirectories(source);
            foreach(string directory in directories)
            {
                // recursive!
                bool status = CopyCineboxDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
                if (status == false)
                {
                    success = false;
                }
            }

            return success;
        }

        private bool PatchMayaUserSetup(string userPrefsDirectory)
        {
            // The block is marked by these exact strings, and UninstallContent searches for the
            // same ones.
            string key = "%TECHARTTOOLS%";
            string key2 = "$TECHARTTOOLS$";

            string mayaToolsDirectory = Path.Combine(ToolsPath, "CryMayaTools");
            if (!Directory.Exists(mayaToolsDirectory))
            {
                return true;
            }

            StringBuilder toWrite = new StringBuilder();
            string existingUserSetup = Path.Combine(userPrefsDirectory, "userSetup.mel");

            if (File.Exists(existingUserSetup))
            {
                // The existing file is split on "\r\n" and on bare '\n' endings alike.
                toWrite.Append(File.ReadAllText(existingUserSetup));
            }

            // Created here so that the write below can succeed on a first install.
            if (!Directory.Exists(userPrefsDirectory))
            {
                Directory.CreateDirectory(userPrefsDirectory);
            }

            string userSetupContent = Path.Combine(mayaToolsDirectory, "userSetup.mel");
            if (!File.Exists(userSetupContent))
            {
                return false;
            }

            string[] lines = File.ReadAllLines(userSetupContent);
            if (lines.Length == 0)
            {
                return true;
            }

            // An existing user file is rebuilt without any old block. Marker lines are dropped,
            // and lines between a start and an end marker are skipped. Lines a, start, x, end, c
            // become a, c, and the new block then follows them.
            if (toWrite.Length > 0)
            {
                string[] splitModifyLines = toWrite.ToString().Split(new string[] { "\r\n", "\n" }, System.StringSplitOptions.None);

                // The builder is cleared so that only the filtered lines remain before the new
                // block is appended.
                toWrite.Remove(0, toWrite.Length);

                int startIndex = -1;
                int endIndex = -1;

                for (int i = 0; i < splitModifyLines.Length; i++)
                {
                    if (splitModifyLines[i].IndexOf(key) != -1)
                    {
                        startIndex = i;
                    }
                    else if (splitModifyLines[i].IndexOf(key2) != -1)
                    {
                        endIndex = i;
                    }
                    else
                    {
                        if (startIndex == -1 || (startIndex != -1 && endIndex != -1))
                        {
                            toWrite.AppendLine(splitModifyLines[i]);
                        }
                    }
                }
            }

            // add delimiter
            toWrite.AppendLine("/*" + key + "*/");
            foreach (string line in lines)
            {
                toWrite.AppendLine(line);
            }
            toWrite.AppendLine("/*" + key2 + "*/");
            try
            {
                if (File.Exists(existingUserSetup))
                {
                    FileAttributes attributes = File.GetAttributes(existingUserSetup);
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(existingUserSetup, attributes);
                }
                File.WriteAllText(existingUserSetup, toWrite.ToString());
                Patches  patch = new Patches();
                patch.filename = existingUserSetup;
                patch.key = key;
                // Stores the line count of the tools source file. Uninstall finds the block by its
                // markers.
                patch.value = lines.Length.ToString();
                Logger.GetLogger().AddInstallIniEntryPatch(PackageName, patch);
                Logger.GetLogger().AddLogMessage("Successfully patched usersetup '" + existingUserSetup + "' with builds usersetup '" + userSetupContent + "'.");
            }
            catch (Exception e)
            {
                Logger.GetLogger().AddLogMessage("Failed to patch usersetup '" + existingUserSetup + "' message '" + e.Message + "'.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rewrites Maya.env so that MAYA_PLUG_IN_PATH starts with the tools plugin folder and
        /// MAYA_SCRIPT_PATH starts with the tools melScript folder, keeping all other entries and
        /// lines. Each path is written with a trailing ';', which is the exact form
        /// UninstallContent later removes. Both values are recorded with the logger only after the
        /// write succeeds.
        /// </summary>
        private bool PatchMayaEnv(string userPrefsDirectory)
        {
            StringBuilder existingEnvFile = new StringBuilder();

            string mayaEnv = Path.Combine(userPrefsDirectory, "Maya.env");
            if (File.Exists(mayaEnv))
            {
                existingEnvFile.Append(File.ReadAllText(mayaEnv));
            }

            string pluginPath = "MAYA_PLUG_IN_PATH";
            string scriptPath = "MAYA_SCRIPT_PATH";

            string pluginBuildPath = Path.Combine(ToolsPath, "maya\\plugins");
            string pluginScriptPath = Path.Combine(ToolsPath, "melScript");

            bool hasPluginPath = false;
            bool hasScriptPath = false;

            if (existingEnvFile.Length > 0)
            {
                // RemoveEmptyEntries drops blank lines, so the rewritten file has none.
                string[] splitEnv = existingEnvFile.ToString().Split(new string[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);

                existingEnvFile.Remove(0, existingEnvFile.Length);
                foreach (string line in splitEnv)
                {
                    // The plugin key matches regardless of case, while the script key below must
                    // match exactly.
                    if (line.StartsWith(pluginPath, System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Takes the text after the first '=' and splits it into paths. Empty parts
                        // and any part containing the build path are dropped, and the build path
                        // goes first. With ToolsPath T, "MAYA_PLUG_IN_PATH=D:\a;T\maya\plugins;"
                        // becomes "MAYA_PLUG_IN_PATH=T\maya\plugins;D:\a;".
                        string path = line.Split('=')[1];
                        string[] preDefinedPaths = path.Split(';');
                        string nextPluginPath = "";
                        foreach (string currentPath in preDefinedPaths)
                        {
                            if (currentPath.Length > 0 && !currentPath.Contains(pluginBuildPath))
                            {
                                nextPluginPath = nextPluginPath + currentPath + ';';
                            }
                        }
                        nextPluginPath = pluginBuildPath + ';' + nextPluginPath;
                        existingEnvFile.AppendLine(pluginPath + '=' + nextPluginPath);
                        hasPluginPath = true;
                    }
                    else if (line.StartsWith(scriptPath))
                    {
                        // Applies the same rewrite to the script path, with the melScript folder
                        // put first.
                        string path = line.Split('=')[1];
                        string[] preDefinedPaths = path.Split(';');
                        string nextScriptPath = "";
                        foreach (string currentPath in preDefinedPaths)
                        {
                            if (currentPath.Length > 0 && !currentPath.Contains(pluginScriptPath))
                            {
                                nextScriptPath = nextScriptPath + currentPath + ';';
                            }
                        }
                        nextScriptPath = pluginScriptPath + ';' + nextScriptPath;
                        existingEnvFile.AppendLine(scriptPath + '=' + nextScriptPath);
                        hasScriptPath = true;
                    }
                    else
                    {
                        existingEnvFile.AppendLine(line);
                    }
                }
            }

            // A key absent from the file, or a file that does not exist, gets a new line holding
            // only the tools path.
            if (!hasPluginPath)
            {
                existingEnvFile.AppendLine(pluginPath + "=" + pluginBuildPath + ';');
                hasPluginPath = true;
            }
            if (!hasScriptPath)
            {
                existingEnvFile.AppendLine(scriptPath + "=" + pluginScriptPath + ';');
                hasScriptPath = true;
            }

            if (hasPluginPath == false)
            {
                Logger.GetLogger().AddLogMessage("Failed to patch mayaenv '" + mayaEnv + "' key '" + pluginPath + "' value '" + pluginBuildPath + "'.");
                return false;
            }
            if (hasScriptPath == false)
            {
                Logger.GetLogger().AddLogMessage("Failed to patch mayaenv '" + mayaEnv + "' key '" + scriptPath + "' value '" + pluginScriptPath + "'.");
                return false;
            }

            try
            {
                if (File.Exists(mayaEnv))
                {
                    FileAttributes attributes = File.GetAttributes(mayaEnv);
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(mayaEnv, attributes);
                }
                File.WriteAllText(mayaEnv, existingEnvFile.ToString());
                // One record per key lets UninstallContent strip each path from its own line
                // independently.
                Patches pluginPatch = new Patches();
                pluginPatch.filename = mayaEnv;
                pluginPatch.key = pluginPath;
                pluginPatch.value = pluginBuildPath;
                Logger.GetLogger().AddInstallIniEntryPatch(PackageName, pluginPatch);

                Patches scriptPatch = new Patches();
                scriptPatch.filename = mayaEnv;
                scriptPatch.key = scriptPath;
                scriptPatch.value = pluginScriptPath;
                Logger.GetLogger().AddInstallIniEntryPatch(PackageName, scriptPatch);

                Logger.GetLogger().AddLogMessage("Successfully patched mayaenv '" + mayaEnv + "' with plugin path '" + pluginBuildPath + "' and scripts path '" + pluginScriptPath + "'.");
            }
            catch (Exception e)
            {
                Logger.GetLogger().AddLogMessage("Failed to patch mayaenv '" + mayaEnv + "' message '" + e.Message + "'.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies files named shelf_* from ToolsPath\melScript into prefs\shelves and every file
        /// from melScript\icons into prefs\icons, creating both targets. The method returns false
        /// if either source folder holds no files, or at the first failed copy, which skips the
        /// remaining copies. A missing source folder throws to the catch in Install.
        /// </summary>
        private bool CopyShelfsAndIcons(string mayaUserDirectory)
        {
            string shelfOutput = Path.Combine(mayaUserDirectory, "prefs\\shelves");
            string iconOutput  = Path.Combine(mayaUserDirectory, "prefs\\icons");

            string shelfSources = Path.Combine(ToolsPath, "melScript");
            string iconSources  = Path.Combine(shelfSources, "icons");

            if (!Directory.Exists(iconOutput))
            {
                Directory.CreateDirectory(iconOutput);
            }

            if (!Directory.Exists(shelfOutput))
            {
                Directory.CreateDirectory(shelfOutput);
            }

            string[] shelfScripts = Directory.GetFiles(shelfSources);
            string[] icons         = Directory.GetFiles(iconSources);

            // This counts every file in melScript, so the check passes even when none of them is a
            // shelf_ file.
            if (shelfScripts == null || shelfScripts.Length == 0)
            {
                Logger.GetLogger().AddLogMessage("Failed to find shelf scripts in the melScript directory '" + shelfSources + "'.");
                return false;
            }

            if (icons == null || icons.Length == 0)
            {
                Logger.GetLogger().AddLogMessage("Failed to find icons in the directory '" + iconSources + "'.");
                return false;
            }

            foreach (string script in shelfScripts)
            {
                string fileName = Path.GetFileName(script);
                if (fileName.StartsWith("shelf_"))
                {
                    if (!FileUtilities.CopyFile(script, shelfOutput, PackageName))
                    {
                        return false;
                    }
                }
            }

            foreach(string icon in icons)
            {
                if (!FileUtilities.CopyFile(icon, iconOutput, PackageName))
                {
                    return false;
                }
            }

            return true;
        }
    }
}// -- namespace
