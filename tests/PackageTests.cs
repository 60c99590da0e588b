using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorleVik.BlackBoxTesting;
using LorleVik.Packages;
using LorleVik.Utilities;
using Xunit;

namespace LorleVik.Tests
{
    /// <summary>
    /// The black-box drivers and the rules the packages rest on, in this test process.
    /// </summary>
    public class PackageTests
    {
        private static VersionEntry Entry(string package, ePlatform platform, string version)
        {
            return new VersionEntry { package = package, platform = platform, version = version };
        }

        [Fact]
        public void BlackBoxDriversInstallAndRemoveTheirPackageAndLogWhatTheyFind()
        {
            string machine = Machine.Shared;
            var drivers = new List<Tuple<Action<int>, string, string>>
            {
                Tuple.Create<Action<int>, string, string>(test => new AdobePhotoshopInstallerTests(test), "Adobe Photoshop", machine + "/apps/Photoshop/Plug-ins/File Formats/CryTIFPlugin_1.2_64.8bi"),
                Tuple.Create<Action<int>, string, string>(test => new AutodeskMaxInstallerTests(test), "Autodesk 3ds Max", machine + "/apps/3dsMax/Scripts/Startup/LoadCryMaxTools.ms"),
                Tuple.Create<Action<int>, string, string>(test => new AutodeskMayaInstallerTests(test), "Autodesk Maya", Machine.Home + "/maya/2012-x64/prefs/shelves/shelf_Vellazo.mel"),
            };
            string log = Machine.AppData(Machine.Home) + "/LorleVik.log";
            foreach (var driver in drivers)
            {
                // Going by the checks here, run 2 installs the package file, 3 removes it, 0 logs
                // the found installation and 1 the found plugin.
                driver.Item1(2);
                Assert.True(File.Exists(driver.Item3), driver.Item3);
                string[] patched = { Machine.Home + "/maya/2012-x64/Maya.env", Machine.Home + "/maya/2012-x64/scripts/userSetup.mel" };
                if (driver.Item2 == "Autodesk Maya")
                {
                    // The user deleted the patched files after the install.
                    Array.ForEach(patched, File.Delete);
                }
                // Uninstall must still clear the records and leave no patched file behind when the
                // user has already deleted them.
                driver.Item1(3);
                Assert.False(File.Exists(driver.Item3), driver.Item3);
                Assert.Empty(Logger.GetLogger().InstalledFiles(driver.Item2));
                if (driver.Item2 == "Autodesk Maya")
                {
                    Assert.Empty(Logger.GetLogger().PatchedFiles(driver.Item2));
                    Assert.DoesNotContain(patched, File.Exists);
                }

                Logger.GetLogger().LogString.Clear();
                driver.Item1(0);
                Assert.Contains("Found '" + driver.Item2 + "' installation", File.ReadAllText(log));
                driver.Item1(1);
                Assert.Contains("Found '" + driver.Item2 + "' plugin: version", File.ReadAllText(log));
            }
        }

        [Fact]
        public void EachPackageChecksCompatibilityByItsOwnRules()
        {
            string machine = Machine.Shared;
            var x64 = ePlatform.ePlatform_64bit;
            var x86 = ePlatform.ePlatform_32bit;

            var photoshop = new AdobePhotoshop();
            // For Photoshop the package and platform must match, while the application's SDK
            // version 60.0 accepts plugin version 1.2.
            Assert.True(photoshop.CheckCompatibleVersion(Entry("Adobe Photoshop", x64, "60.0"), Entry("Adobe Photoshop", x64, "1.2")));
            Assert.False(photoshop.CheckCompatibleVersion(Entry("Adobe Photoshop", x64, "60.0"), Entry("Adobe Photoshop", x86, "1.2")));
            Assert.False(photoshop.CheckCompatibleVersion(Entry("Adobe Photoshop", x64, "60.0"), Entry("XNormal", x64, "1.2")));

            foreach (IPackageInstallerInterface package in new IPackageInstallerInterface[] { new AutodeskMax(), new AutodeskMaya(), new MotionBuilder() })
            {
                string name = package.PackageName;
                Assert.True(package.CheckCompatibleVersion(Entry(name, x64, "2014"), Entry(name, x64, "2014")));
                // A service pack suffix is accepted: "2014 SP1" takes the 2014 plugin, while
                // another year or platform does not.
                Assert.True(package.CheckCompatibleVersion(Entry(name, x64, "2014 SP1"), Entry(name, x64, "2014")));
                Assert.False(package.CheckCompatibleVersion(Entry(name, x64, "2013"), Entry(name, x64, "2014")));
                Assert.False(package.CheckCompatibleVersion(Entry(name, x86, "2014"), Entry(name, x64, "2014")));
            }

            var xnormal = new XNormal();
            Assert.True(xnormal.CheckCompatibleVersion(Entry("XNormal", x64, "3.17.5"), Entry("XNormal", x64, "3.17.5")));
            Assert.False(xnormal.CheckCompatibleVersion(Entry("XNormal", x64, "3.17.5.1"), Entry("XNormal", x64, "3.17.5")));
        }

        [Fact]
        public void DetectSupportedVersionsParsesVersionAndPlatformFromFileNames()
        {
            string tools = Path.Combine(Machine.Shared, "parsing");
            // Names without a version are not listed; names without _64 count as 32bit, e.g.
            // CryExport16.0.dlu gives 16.0/32bit and MayaCryExport22013.mll gives 2013/32bit; the
            // CryMesh and CryTIFF files of 3.17.5 give one entry.
            foreach (string file in new[]
            {
                "photoshop/plugins/CryTIFPlugin_1.2_64.8bi", "photoshop/plugins/CryTIFPlugin_1.3_32.8bi", "photoshop/plugins/CryTIFPlugin_1.8bi",
                "3dsmax/plugins/CryExport16.0.dlu", "3dsmax/plugins/CryExport15.0_64.dlu", "maya/plugins/MayaCryExport22013.mll",
                "motionbuilder/plugins/MBCryExport.dll", "motionbuilder/plugins/MBCryExport2014_64.dll",
                "xNormal_3_17_5_CryMesh_64.dll", "xNormal_3_17_5_CryTIFF_64.dll", "xNormal_3_18_CryMesh_32.dll",
            })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(tools, file)));
                File.WriteAllText(Path.Combine(tools, file), file);
            }

            var found = new Dictionary<string, string>();
            foreach (IPackageInstallerInterface package in new IPackageInstallerInterface[] { new AdobePhotoshop(), new AutodeskMax(), new AutodeskMaya(), new MotionBuilder(), new XNormal() })
            {
                package.ToolsPath = tools;
                package.DetectSupportedVersions();
                // Sorted so the result does not depend on the order files are found in.
                found[package.PackageName] = string.Join(" ", package.SupportedVersions.Select(v => v.version + "/" + v.platform).OrderBy(v => v));
            }

            Assert.Equal("1.2/ePlatform_64bit 1.3/ePlatform_32bit", found["Adobe Photoshop"]);
            Assert.Equal("15.0/ePlatform_64bit 16.0/ePlatform_32bit", found["Autodesk 3ds Max"]);
            Assert.Equal("2013/ePlatform_32bit", found["Autodesk Maya"]);
            Assert.Equal("2014/ePlatform_64bit", found["Autodesk MotionBuilder"]);
            Assert.Equal("3.17.5/ePlatform_64bit 3.18/ePlatform_32bit", found["XNormal"]);
        }

        [Fact]
        public void InstallIniRoundTripsFilesPatchesAndEmptiedPackages()
        {
            string machine = Machine.Shared;
            Logger logger = Logger.GetLogger();
            var patch = new Patches { filename = "/prefs/Maya.env", key = "MAYA_SCRIPT_PATH", value = "/build/Tools/melScript" };
            logger.AddInstallIniEntryFile("Round Trip", "/apps/plugin.dll");
            // The same file twice and an equal patch twice are each recorded only once.
            logger.AddInstallIniEntryFile("Round Trip", "/apps/plugin.dll");
            logger.AddInstallIniEntryPatch("Round Trip", patch);
            logger.AddInstallIniEntryPatch("Round Trip", new Patches { filename = patch.filename, key = patch.key, value = patch.value });
            logger.AddInstallIniEntryFile("Emptied", "/apps/gone.dll");
            // A package whose last file is removed keeps its Package= line, but reads back with no
            // file list.
            logger.RemoveInstallIniEntry("Emptied", "/apps/gone.dll");
            logger.WriteInstallIni();

            // A second Logger from the non-public constructor sees what was written to disk, as
            // the next run of the program would.
            var read = (Logger)Activator.CreateInstance(typeof(Logger), true);
            Assert.Equal(new[] { "/apps/plugin.dll" }, read.InstalledFiles("Round Trip"));
            Assert.Equal(new[] { patch }, read.PatchedFiles("Round Trip"));
            Assert.Contains("Package=Emptied", File.ReadAllLines(Machine.AppData(Machine.Home) + "/_install.ini"));
            Assert.Null(read.InstalledFiles("Emptied"));

            // Removed so later tests on the shared machine find no record of this package.
            logger.RemoveInstallIniEntry("Round Trip", "/apps/plugin.dll");
            logger.RemoveInstallIniEntry("Round Trip", patch);
        }

        [Fact]
        public void UninstallWithoutRecordFailsExceptForXNormal()
        {
            string machine = Machine.Shared;
            foreach (IPackageInstallerInterface package in new IPackageInstallerInterface[] { new AdobePhotoshop(), new AutodeskMax(), new AutodeskMaya(), new MotionBuilder(), new XNormal() })
            {
                package.GetType().GetProperty("PackageName").SetValue(package, "Never Installed");
                // With no record, every package but XNormal reports failure, and no view is
                // needed.
                Assert.Equal(package is XNormal, package.UninstallContent(null));
            }

            Logger.GetLogger().AddInstallIniEntryFile("Emptied", "/apps/gone.dll");
            Logger.GetLogger().RemoveInstallIniEntry("Emptied", "/apps/gone.dll");
            var xnormal = new XNormal();
            xnormal.PackageName = "Emptied";
            // An emptied record, unlike none at all, makes XNormal fail as well.
            Assert.False(xnormal.UninstallContent(null));
        }

        [Fact]
        public void ValidationNeedsBuildRootWithToolsFolder()
        {
            string machine = Machine.Shared;
            SettingsManager settings = SettingsManager.GetSettingsManager();
            string root = null;
            settings.GetRootPath(ref root);
            // A root without a Tools folder fails validation; the original root is put back so
            // other tests keep working.
            settings.SetRootPath(machine + "/apps");
            Assert.False(new Validate().RunValidation());
            settings.SetRootPath(root);
            Assert.True(new Validate().RunValidation());
        }
    }
}
