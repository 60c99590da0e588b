/*
 * Runs one Photoshop installer scenario, picked by an integer, from the constructor. Each scenario
 * builds its own installer, so nothing carries over between scenarios, and the outcome shows only
 * in the log written at the end of each.
 */
using System.Collections.Generic;

namespace LorleVik.BlackBoxTesting
{
    class AdobePhotoshopInstallerTests
    {
        public AdobePhotoshopInstallerTests(int test)
        {
            // Values 0 to 3 pick a scenario; any other value constructs the object and runs
            // nothing. Case 3 is the only route to the private Uninstall.
            switch (test)
            {
                case 0:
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
            Packages.AdobePhotoshop installer = new Packages.AdobePhotoshop();
            List<VersionEntry> installedVersions = new List<VersionEntry>();
            installer.DetectInstalledPackages(ref installedVersions);

            Logger.GetLogger().WriteLog();
        }

        public void DetectSupportedVersions()
        {
            Packages.AdobePhotoshop installer = new Packages.AdobePhotoshop();
            installer.DetectSupportedVersions();
            Logger.GetLogger().WriteLog();
        }

        public void FullInstall()
        {
            Packages.AdobePhotoshop installer = new Packages.AdobePhotoshop();

            List<VersionEntry> installedVersions = new List<VersionEntry>();
            installer.DetectSupportedVersions();
            // Supported versions are detected first, and the list passed by ref here is the one
            // InstallContent receives. Reordering these calls changes what gets installed.
            installer.DetectInstalledPackages(ref installedVersions);
            installer.InstallContent(installedVersions, null);
            Logger.GetLogger().WriteLog();
            // Only the install and uninstall scenarios write the install ini; the detection
            // scenarios write the log alone.
            Logger.GetLogger().WriteInstallIni();
        }


        private void Uninstall()
        {
            Packages.AdobePhotoshop installer = new Packages.AdobePhotoshop();

            installer.UninstallContent(null);
            Logger.GetLogger().WriteLog();
            Logger.GetLogger().WriteInstallIni();
        }
    }
}
