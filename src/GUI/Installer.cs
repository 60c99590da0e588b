using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LorleVik.GUI
{
    /// <summary>
    /// Main window: sets the build root, lists the detected installations, checked where a
    /// plugin of the build fits, and installs into the checked ones or uninstalls everything.
    /// </summary>
    class Installer : Form, IInstallView
    {
        private TextBox m_rootPath = new TextBox();
        private CheckedListBox m_installs = new CheckedListBox();
        private Button m_uninstall;
        private Label m_status = new Label();
        private ProgressBar m_progress = new ProgressBar();
        private List<VersionEntry> m_versions = new List<VersionEntry>();

        public bool Failed { get; set; }

        public Installer()
        {
            Text = "LorleVik";
            ClientSize = new System.Drawing.Size(520, 400);

            string rootPath = string.Empty;
            // rootPath starts empty so the box gets a string even if the ref is left untouched.
            SettingsManager.GetSettingsManager().GetRootPath(ref rootPath);
            m_rootPath.Text = rootPath;
            m_rootPath.SetBounds(10, 12, 400, 24);
            m_installs.SetBounds(10, 45, 500, 230);
            m_installs.CheckOnClick = true;
            m_status.SetBounds(10, 285, 500, 20);
            m_progress.SetBounds(10, 310, 500, 22);
            // Each IncrementProgress advances one unit; Maximum is set per run, to the selected
            // entries on install and to the plugins on uninstall.
            m_progress.Step = 1;

            Controls.AddRange(new Control[] { m_rootPath, m_installs, m_status, m_progress });
            AddButton("Set root", 420, 10, SetRootClicked);
            AddButton("Install", 10, 350, InstallClicked);
            m_uninstall = AddButton("Uninstall", 110, 350, UninstallClicked);
            AddButton("View log", 410, 350, delegate { Logger.GetLogger().ViewLog(); });
            FormClosed += delegate { Logger.GetLogger().WriteLogs(string.Empty); };

            // Supported versions must be known before RefreshInstalls, which ticks each
            // installation against them.
            foreach (IPackageInstallerInterface plugin in PluginManager.GetPlugins())
            {
                plugin.DetectSupportedVersions();
            }
            RefreshInstalls();
        }

        private Button AddButton(string text, int x, int y, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(x, y, 90, 28);
            button.Click += click;
            Controls.Add(button);
            return button;
        }

        public void SetPackage(string package)
        {
            m_status.Text = package;
            m_status.Refresh();
        }

        public void IncrementProgress()
        {
            m_progress.PerformStep();
        }

        private void RefreshInstalls()
        {
            // A new list each refresh; plugins append to it in order, so an index into m_versions
            // is the same row in m_installs, which InstallClicked relies on.
            m_versions = new List<VersionEntry>();
            foreach (IPackageInstallerInterface plugin in PluginManager.GetPlugins())
            {
                plugin.DetectInstalledPackages(ref m_versions);
            }

            m_installs.Items.Clear();
            foreach (VersionEntry entry in m_versions)
            {
                IPackageInstallerInterface plugin = PluginManager.GetPlugin(entry.package);
                // An installation with no plugin for its package, or with no supported version the
                // plugin accepts, is listed unchecked.
                bool compatible = plugin != null && plugin.SupportedVersions.Exists(supported => plugin.CheckCompatibleVersion(entry, supported));
                m_installs.Items.Add(entry.package + " " + entry.text, compatible);
            }
            // Enabled only while a previous installation is on record.
            m_uninstall.Enabled = Logger.GetLogger().HasPreviousInstallation();
        }

        private void SetRootClicked(object sender, EventArgs e)
        {
            SettingsManager.GetSettingsManager().SetRootPath(m_rootPath.Text);
            foreach (IPackageInstallerInterface plugin in PluginManager.GetPlugins())
            {
                // Paths are emptied so SetupPaths works them out again from the new root, and
                // supported versions are cleared so the old build's are not kept beside the new
                // ones.
                plugin.RootPath = string.Empty;
                plugin.ToolsPath = string.Empty;
                SettingsManager.GetSettingsManager().SetupPaths(plugin);
                plugin.SupportedVersions.Clear();
                plugin.DetectSupportedVersions();
            }
            RefreshInstalls();
        }

        private void InstallClicked(object sender, EventArgs e)
        {
            List<VersionEntry> selected = new List<VersionEntry>();
            // CheckedIndices index m_versions directly because the rows were added in the same
            // order.
            foreach (int index in m_installs.CheckedIndices)
            {
                selected.Add(m_versions[index]);
            }

            DetectedOpenPackages openPackages = new DetectedOpenPackages(selected);
            // Cancel abandons the whole install; nothing is installed.
            if (openPackages.RequiresWait && openPackages.ShowDialog(this) == DialogResult.Cancel)
            {
                return;
            }

            Failed = false;
            m_progress.Value = 0;
            // With nothing checked the bar still gets a maximum of 1 rather than 0.
            m_progress.Maximum = Math.Max(1, selected.Count);
            foreach (IPackageInstallerInterface plugin in PluginManager.GetPlugins())
            {
                // Every plugin gets the whole selection.
                plugin.InstallContent(selected, this);
            }

            // Each selected row is relabelled with its result and ticked again, whether it
            // succeeded or not.
            foreach (VersionEntry entry in selected)
            {
                int index = m_versions.IndexOf(entry);
                m_installs.Items[index] = entry.package + " " + entry.text + (entry.success ? " - installed" : " - failed");
                m_installs.SetItemChecked(index, true);
            }
            // A plugin can set Failed through the view, and each entry reports success; either one
            // makes the run fail. An empty selection counts as success.
            bool allWell = !Failed && selected.TrueForAll(entry => entry.success);
            MessageBox.Show(this, allWell ? "Installation completed successfully." : "Installation failed, see the log for details.", Text);
            m_uninstall.Enabled = Logger.GetLogger().HasPreviousInstallation();
        }

        private void UninstallClicked(object sender, EventArgs e)
        {
            List<string> failedPackages = new List<string>();
            m_progress.Value = 0;
            // One step per plugin, not per installation.
            m_progress.Maximum = PluginManager.GetPlugins().Count;
            foreach (IPackageInstallerInterface plugin in PluginManager.GetPlugins())
            {
                if (!plugin.UninstallContent(this))
                {
                    failedPackages.Add(plugin.PackageName);
                }
            }

            MessageBox.Show(this, failedPackages.Count == 0 ? "Uninstall completed successfully." : "Uninstall failed for: " + string.Join(", ", failedPackages), Text);
            // Rebuilding the rows drops the installed and failed labels and restores the default
            // ticks.
            RefreshInstalls();
        }
    }
}
