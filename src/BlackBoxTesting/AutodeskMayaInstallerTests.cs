/*
 * Runs one Maya installer scenario, selected by an integer, from inside the constructor. Each
 * scenario constructs its own installer, so state never carries between scenarios, and each
 * reports only through the log written as its last step.
 */
using System.Collections.Generic;

namespace LorleVik.BlackBoxTesting
{
    class AutodeskMayaInstallerTests
    {
        public AutodeskMayaInstallerTests(int test)
        {
            // Cases 0 to 3 choose a scenario; anything else runs nothing. The private Uninstall
            // can only be reached through case 3.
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
            Packages.AutodeskMaya installer = new Packages.AutodeskMaya();
            List<VersionEntry> installedVersions = new List<VersionEntry>();
            installer.DetectInstalledPackages(ref installedVersions);

            Logger.GetLogger().WriteLog();
        }

        public void DetectSupportedVersions()
        {
            Packages.AutodeskMaya installer = new Packages.AutodeskMaya();
            installer.DetectSupportedVersions();
            Logger.GetLogger().WriteLog();
        }

        public void FullInstall()
        {
            Packages.AutodeskMaya installer = new Packages.AutodeskMaya();

            List<VersionEntry> installedVersions = new List<VersionEntry>();
            installer.DetectSupportedVersions();
            // InstallContent gets the list passed by ref to DetectInstalledPackages, after
            // DetectSupportedVersions has run. Moving these calls changes the input to the install
            // step.
            installer.DetectInstalledPackages(ref installedVersions);
            installer.InstallContent(installedVersions, null);
            Logger.GetLogger().WriteLog();
            Logger.GetLogger().WriteInstallIni();
        }


        private void Uninstall()
        {
            Packages.AutodeskMaya installer = new Packages.AutodeskMaya();

            installer.UninstallContent(null);
            Logger.GetLogger().WriteLog();
            // Like FullInstall, this writes the install ini after the log; the detection-only
            // scenarios skip it.
            Logger.GetLogger().WriteInstallIni();
        }
    }
}
