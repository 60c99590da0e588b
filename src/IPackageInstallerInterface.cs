using System.Collections.Generic;

namespace LorleVik
{
    /// <summary>
    /// One installable package: finds the build's plugins and the installed applications, and
    /// installs into or uninstalls from them.
    /// </summary>
    public interface IPackageInstallerInterface
    {
        string PackageName { get; }
        string ProcessName { get; }
        string RootPath { get; set; }
        string ToolsPath { get; set; }
        List<VersionEntry> SupportedVersions { get; }

        void DetectSupportedVersions();
        void DetectInstalledPackages(ref List<VersionEntry> versions);
        bool InstallContent(List<VersionEntry> versions, IInstallView view);
        bool UninstallContent(IInstallView view);
        bool CheckCompatibleVersion(VersionEntry installedPackage, VersionEntry supportedPackage);
        void DetectOpenPackage(List<VersionEntry> versions, ref List<VersionEntry> openVersions);
    }

    /// <summary>
    /// Where a package reports its progress while it installs or uninstalls.
    /// </summary>
    public interface IInstallView
    {
        bool Failed { get; set; }
        void SetPackage(string package);
        void IncrementProgress();
    }

    public enum ePlatform
    {
        ePlatform_32bit,
        ePlatform_64bit
    }

    /// <summary>
    /// A value added under a key of a file; two patches with the same three values are equal.
    /// </summary>
    public struct Patches
    {
        public string filename;
        public string key;
        public string value;
    }
}
