/*
 * Runs one 3ds Max installer scenario, chosen by an integer, straight from the constructor. Every
 * scenario creates a fresh installer, so no installer state is shared between runs, and results
 * are only observable through the log written when each finishes.
 */
using System.Collections.Generic;

namespace LorleVik.BlackBoxTesting
{
    public class AutodeskMaxInstallerTests
    {
        public AutodeskMaxInstallerTests(int test)
        {
            // Tests 0 to 3 map to scenarios; other values leave the object built but idle.
            // Uninstall is private and reachable only through case 3.
            switch (test)
            {
                case 0 :
                    this.FindInstlledVersions();
                    break;

                case 1:
                    this.DetectSupportedVersions();
                    break;

                case 2:
                    this.FullInstall();
                    break;

                case 3:
                    this.Uninstall();
                    break;

                default:
                    break;
            }
        }

        public void FindInstlledVersions()
        {
            Packages.AutodeskMax installer = new Packages.AutodeskMax();
            List<VersionEntry> installedVersions = new List<VersionEntry>();
            installer.DetectInstalledPackages(ref installedVersions);

            Logger.GetLogger().WriteLog();
        }

        public void DetectSupportedVersions()
        {
            Packages.AutodeskMax installer = new Packages.AutodeskMax();
            installer.DetectSupportedVersions();
            Logger.GetLogger().WriteLog();
        }

        public void FullInstall()
        {
            Packages.AutodeskMax installer = new Packages.AutodeskMax();

            List<VersionEntry> installedVersions = new List<VersionEntry>();
            installer.DetectSupportedVersions();
            // The list passed by ref here is handed to InstallContent, and DetectSupportedVersions
            // runs before it, so changing this order changes what the install works from.
            installer.DetectInstalledPackages(ref installedVersions);
            installer.InstallContent(installedVersions, null);
            Logger.GetLogger().WriteLog();
            Logger.GetLogger().WriteInstallIni();
        }


        private void Uninstall()
        {
            Packages.AutodeskMax installer = new Packages.AutodeskMax();

            installer.UninstallContent(null);
            Logger.GetLogger().WriteLog();
            // The install ini is written only by scenarios that change the installation, not by
            // detection.
            Logger.GetLogger().WriteInstallIni();
        }
    }
}
