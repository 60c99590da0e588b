using System.IO;
using System.Linq;
using Xunit;

namespace LorleVik.Tests
{
    /// <summary>
    /// The quiet command line, run as a process on its own stand-in machine.
    /// </summary>
    public class QuietTests
    {
        private static readonly string[] AppFiles =
        {
            "3dsMax/Scripts/CryTools.ms", "3dsMax/Scripts/Startup/LoadCryMaxTools.ms", "3dsMax/plugins/CryExport15.0_64.dlu",
            "MotionBuilder/bin/x64/plugins/MBCryExport2014_64.dll", "Photoshop/Plug-ins/File Formats/CryTIFPlugin_1.2_64.8bi",
            "xNormal/x64/plugins/xNormal_3_17_5_CryMesh_64.dll", "xNormal/x64/plugins/xNormal_3_17_5_CryTIFF_64.dll",
        };

        private static readonly string[] MayaFiles =
        {
            "Cinebox/LiveSync/LiveSync.py", "Cinebox/LiveSync/lib/sync.py", "maya/2012-x64/Maya.env",
            "maya/2012-x64/prefs/icons/vellazo.xpm", "maya/2012-x64/prefs/shelves/shelf_Vellazo.mel",
            "maya/2012-x64/scripts/userSetup.mel", "maya/2012-x64/scripts/vellazoSetup.mel",
        };

        [Fact]
        public void QuietInstallPutsEveryPackagesFilesInPlaceAndRecordsThem()
        {
            var env = Machine.NewMachine(true);
            Machine.RunProgram(env, "-q");

            Assert.Equal(AppFiles, Machine.Files(env["DIR"] + "/apps"));
            // Dot files under home are left out of the comparison.
            Assert.Equal(MayaFiles, Machine.Files(env["HOME"]).Where(f => !f.StartsWith(".")));
            string mayaEnv = File.ReadAllText(env["HOME"] + "/maya/2012-x64/Maya.env");
            // The plugin path is written with a backslash before "plugins" and ends with a
            // semicolon.
            Assert.Contains("MAYA_PLUG_IN_PATH=" + env["DIR"] + "/build/Tools/maya\\plugins;", mayaEnv);
            Assert.Contains("MAYA_SCRIPT_PATH=" + env["DIR"] + "/build/Tools/melScript;", mayaEnv);
            Assert.Contains("// CryMayaTools/userSetup.mel from the fake build", File.ReadAllText(env["HOME"] + "/maya/2012-x64/scripts/userSetup.mel"));

            string[] ini = File.ReadAllLines(Machine.AppData(env["HOME"]) + "/_install.ini");
            // Maya.env and userSetup.mel are patched rather than copied, so they appear as Patch=
            // lines, two keys in Maya.env and one in userSetup.mel.
            Assert.Equal(AppFiles.Length + MayaFiles.Length - 2, ini.Count(l => l.StartsWith("File=")));
            Assert.Equal(3, ini.Count(l => l.StartsWith("Patch=")));
            Assert.Contains("Found 1 plugin(s) for 'Autodesk Maya'.", File.ReadAllText(Machine.AppData(env["HOME"]) + "/LorleVik.log"));
        }

        [Fact]
        public void NoProcessArgumentSkipsThatPackageInAnyCase()
        {
            var env = Machine.NewMachine(true);
            // -noMAYA skips detection of that package too, not just its install.
            Machine.RunProgram(env, "-q", "-noMAYA");

            Assert.Equal(AppFiles, Machine.Files(env["DIR"] + "/apps"));
            Assert.False(Directory.Exists(env["HOME"] + "/maya"));
            string log = File.ReadAllText(Machine.AppData(env["HOME"]) + "/LorleVik.log");
            Assert.DoesNotContain("DetectInstalledPackages for package 'Autodesk Maya'", log);
            Assert.Contains("DetectInstalledPackages for package 'XNormal'", log);
        }

        [Fact]
        public void QuietModeWithoutBuildRootInstallsNothing()
        {
            // Without a build root nothing is installed and no install record is written.
            var env = Machine.NewMachine(false);
            Machine.RunProgram(env, "-q");

            Assert.Empty(Machine.Files(env["DIR"] + "/apps"));
            Assert.False(File.Exists(Machine.AppData(env["HOME"]) + "/_install.ini"));
        }

        [Fact]
        public void EmailArgumentSendsInstallIniAndLog()
        {
            var env = Machine.NewMachine(true);
            using (var smtp = new SmtpListener())
            {
                // The address given to -email receives both the install record and the log as
                // attachments.
                Machine.RunProgram(env, "-q", "-email=artist@mail.example");

                string message = smtp.Single();
                Assert.Contains("RCPT TO:<artist@mail.example>", message);
                Assert.Contains("filename=_install.ini", message);
                Assert.Contains("filename=LorleVik.log", message);
            }
        }

        [Fact]
        public void ReinstallKeepsUsersLinesAndEachKeyOnce()
        {
            var env = Machine.NewMachine(true);
            Machine.RunProgram(env, "-q");
            string mayaEnv = env["HOME"] + "/maya/2012-x64/Maya.env";
            string userSetup = env["HOME"] + "/maya/2012-x64/scripts/userSetup.mel";
            // Lines the user added after the first install must survive the second, and each key
            // and added line must appear once, not once per run.
            File.AppendAllText(mayaEnv, "MY_VAR=1\n");
            File.AppendAllText(userSetup, "// my own line\n");

            Machine.RunProgram(env, "-q");

            string[] envLines = File.ReadAllLines(mayaEnv);
            Assert.Contains("MY_VAR=1", envLines);
            Assert.Single(envLines, l => l.StartsWith("MAYA_PLUG_IN_PATH"));
            Assert.Single(envLines, l => l.StartsWith("MAYA_SCRIPT_PATH"));
            string[] setupLines = File.ReadAllLines(userSetup);
            Assert.Contains("// my own line", setupLines);
            Assert.Single(setupLines, l => l.Contains("%TECHARTTOOLS%"));
            // Reinstalling overwrites the xNormal plugins rather than adding copies.
            Assert.Equal(2, Machine.Files(env["DIR"] + "/apps/xNormal/x64/plugins").Length);
            Assert.Equal(3, File.ReadAllLines(Machine.AppData(env["HOME"]) + "/_install.ini").Count(l => l.StartsWith("Patch=")));
        }
    }
}
