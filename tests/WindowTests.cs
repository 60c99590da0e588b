/*
 * Drives the installer's forms end to end and checks their effects on disk, in running processes
 * and in sent mail. The tests share Machine's folders, so files written by one test stay visible
 * to the others. Replies to each form the code opens are registered with Machine.Answer before the
 * action that opens it. The crash test also runs an SmtpListener and reads the single message it
 * captures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LorleVik.GUI;
using Xunit;

namespace LorleVik.Tests
{
    /// <summary>
    /// The forms, in this test process, on its stand-in machine.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void WindowInstallsCheckedRowsUninstallsAndSetsAnotherRoot()
        {
            // Seeds a user prefs folder with one Maya.env variable and one userSetup.mel line, so
            // the checks after uninstall can show that user content survives.
            string machine = Machine.Shared;
            string prefs = Machine.Home + "/maya/2012-x64";
            Directory.CreateDirectory(prefs + "/scripts");
            File.WriteAllText(prefs + "/Maya.env", "MY_VAR=1\n");
            File.WriteAllText(prefs + "/scripts/userSetup.mel", "// my own line\n");

            var window = new Installer();
            window.Show();
            var rows = window.Controls.OfType<CheckedListBox>().Single();
            // Six product rows start with five checked; unchecking Photoshop leaves four to
            // install.
            Assert.Equal(6, rows.Items.Count);
            Assert.Equal(5, rows.CheckedItems.Count);
            int photoshop = rows.Items.IndexOf("Adobe Photoshop CS6 64bit (sdk 60.0)");
            rows.SetItemChecked(photoshop, false);

            // The OK reply is registered before Install is clicked, so it is ready for the form
            // that the click brings up.
            Machine.Answer(form => Machine.Click(form, "OK"));
            Machine.Click(window, "Install");
            Assert.Contains("Autodesk Maya 2012 64bit - installed", rows.Items.Cast<string>());
            // Install renames the Maya row with an "- installed" suffix, but the unchecked
            // Photoshop row keeps its text and stays unchecked, so the count stays at four.
            Assert.Equal("Adobe Photoshop CS6 64bit (sdk 60.0)", rows.Items[photoshop]);
            Assert.Equal(4, rows.CheckedItems.Count);
            Assert.DoesNotContain(Machine.Files(machine + "/apps"), f => f.StartsWith("Photoshop"));
            // The four installed products leave six files in apps, and none of them comes from
            // Photoshop.
            Assert.Equal(6, Machine.Files(machine + "/apps").Length);
            Assert.Contains("MAYA_SCRIPT_PATH=" + machine + "/build/Tools/melScript;", File.ReadAllLines(prefs + "/Maya.env"));

            Machine.Answer(form => Machine.Click(form, "OK"));
            Machine.Click(window, "Uninstall");
            Assert.Empty(Machine.Files(machine + "/apps"));
            Assert.Empty(Machine.Files(prefs + "/prefs"));
            // Uninstall clears the values it added but keeps the keys as empty entries and keeps
            // MY_VAR.
            Assert.Equal(new[] { "MY_VAR=1", "MAYA_PLUG_IN_PATH=", "MAYA_SCRIPT_PATH=" }, File.ReadAllLines(prefs + "/Maya.env"));
            // The user's own line survives; the trailing empty string is one extra blank line left
            // behind.
            Assert.Equal(new[] { "// my own line", "" }, File.ReadAllLines(prefs + "/scripts/userSetup.mel"));
            Assert.False(window.Controls.OfType<Button>().Single(b => b.Text == "Uninstall").Enabled);

            // A copy of build gives Set root a second valid tree to point at.
            Process.Start("cp", "-r " + machine + "/build " + machine + "/build2").WaitForExit();
            window.Controls.OfType<TextBox>().Single().Text = machine + "/build2";
            Machine.Click(window, "Set root");
            string root = null;
            SettingsManager.GetSettingsManager().GetRootPath(ref root);
            Assert.Equal(machine + "/build2", root);
            // After the root moves, every plugin reports tools under the new root and exactly one
            // supported version, and five rows are checked again.
            foreach (IPackageInstallerInterface plugin in PluginManager.GetPlugins())
            {
                Assert.Equal(machine + "/build2/Tools", plugin.ToolsPath);
                Assert.Single(plugin.SupportedVersions);
            }
            Assert.Equal(5, rows.CheckedItems.Count);
            window.Close();
        }

        [Fact]
        public void OpenApplicationIsWaitedForUntilItEndsOrCancelled()
        {
            string maya = Machine.Shared + "/maya";
            // A copy of sleep named maya gives a running process with the expected name; its
            // argument is the number of seconds it stays alive.
            Process.Start("cp", "/bin/sleep " + maya).WaitForExit();
            var versions = new List<VersionEntry> { new VersionEntry { package = "Autodesk Maya", text = "2012 64bit" } };

            using (Process.Start(maya, "2"))
            {
                // The 300 ms pause lets the process start before the dialog looks for it.
                Thread.Sleep(300);
                var dialog = new DetectedOpenPackages(versions);
                Assert.True(dialog.RequiresWait);
                // With a two-second run, the dialog waits until the process exits and then returns
                // OK.
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
            }
            using (Process running = Process.Start(maya, "30"))
            {
                Thread.Sleep(300);
                Machine.Answer(form => Machine.Click(form, "Cancel"));
                // With a thirty-second run, Cancel ends the wait early, and the process is then
                // killed by hand.
                Assert.Equal(DialogResult.Cancel, new DetectedOpenPackages(versions).ShowDialog());
                running.Kill();
            }
        }

        [Fact]
        public void EachOpenApplicationIsFoundWhileOtherProcessesComeAndGo()
        {
            string machine = Machine.Shared;
            var plugins = PluginManager.GetPlugins();
            var running = plugins.Select(plugin => machine + "/" + plugin.ProcessName).ToList();
            running.ForEach(copy => Process.Start("cp", "/bin/sleep " + copy).WaitForExit());
            var apps = running.Select(copy => Process.Start(copy, "30")).ToList();
            bool churn = true;
            // Short-lived processes keep starting and ending, so the process list changes while it
            // is being scanned.
            var others = new Thread(() => { while (churn) { Process.Start("true").WaitForExit(); } });
            others.Start();
            Thread.Sleep(300);
            try
            {
                // Forty scans per plugin, each of which must find exactly one open package.
                for (int scan = 0; scan < 40; scan++)
                {
                    foreach (IPackageInstallerInterface plugin in plugins)
                    {
                        var open = new List<VersionEntry>();
                        plugin.DetectOpenPackage(new List<VersionEntry> { new VersionEntry { package = plugin.PackageName } }, ref open);
                        Assert.Single(open);
                    }
                }
            }
            finally
            {
                // Stop the churn thread before killing the apps so no new processes start during
                // cleanup.
                churn = false;
                others.Join();
                apps.ForEach(app => app.Kill());
            }
        }

        [Fact]
        public void CrashHandlerLogsTheExceptionAndMailsTheFeedbackToTheToolsTeam()
        {
            string machine = Machine.Shared;
            using (var smtp = new SmtpListener())
            {
                // Two replies: ordinary forms get OK, and the EmailMessage form gets "It broke"
                // typed into its only text box first; the `!= null` only turns the assignment into
                // a bool for the `&&`.
                Machine.Answer(form => !(form is EmailMessage) && Machine.Click(form, "OK"));
                Machine.Answer(form => form is EmailMessage && (form.Controls.OfType<TextBox>().Single().Text = "It broke") != null && Machine.Click(form, "OK"));
                Logger.GetLogger().UnhandledExceptionHandler(new InvalidOperationException("crash for the test"));

                // Mono's MailMessage.Dispose leaves its attachments' files open until they are
                // finalized, and the window writes the same log again.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Contains("Unhandled exception: crash for the test", File.ReadAllText(Machine.AppData(Machine.Home) + "/LorleVik.log"));
                string message = smtp.Single();
                Assert.Contains("RCPT TO:<toolsteam@mail.example>", message);
                // The text after the base64 header is split at the first blank line after it, and
                // the second piece is the encoded body, which is decoded once its line breaks are
                // removed.
                string body = message.Split(new[] { "content-transfer-encoding: base64" }, StringSplitOptions.None)[1].Split(new[] { "\n\n" }, StringSplitOptions.None)[1];
                Assert.Contains("What happened: It broke", Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", ""))));
            }
        }
    }
}
