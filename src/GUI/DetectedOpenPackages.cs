using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LorleVik.GUI
{
    /// <summary>
    /// Lists the applications that are open for the given installs, checks again every second
    /// and closes with OK once none is open; Cancel gives up.
    /// </summary>
    class DetectedOpenPackages : Form
    {
        private List<VersionEntry> m_versions;
        private ListBox m_openList = new ListBox();
        private Timer m_timer = new Timer();

        public bool RequiresWait { get; private set; }

        public DetectedOpenPackages(List<VersionEntry> versions)
        {
            m_versions = versions;
            Text = "Please close these applications";
            ClientSize = new System.Drawing.Size(360, 220);
            m_openList.SetBounds(10, 10, 340, 160);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(275, 180, 75, 28);
            CancelButton = cancel;
            Controls.AddRange(new Control[] { m_openList, cancel });

            // Checked once here so RequiresWait is known before the dialog is shown; the caller
            // only shows it when something is open.
            CheckOpenPackages(this, EventArgs.Empty);
            m_timer.Interval = 1000;
            m_timer.Tick += CheckOpenPackages;
            // The timer starts only once the form is shown, so ticks begin only while the dialog
            // is on screen.
            Shown += delegate { m_timer.Start(); };
            FormClosed += delegate { m_timer.Stop(); };
        }

        private void CheckOpenPackages(object sender, EventArgs e)
        {
            // A fresh list on every check, so an application closed since the last tick drops out
            // of the list.
            List<VersionEntry> openVersions = new List<VersionEntry>();
            foreach (IPackageInstallerInterface plugin in PluginManager.GetPlugins())
            {
                plugin.DetectOpenPackage(m_versions, ref openVersions);
            }
            RequiresWait = openVersions.Count > 0;

            m_openList.Items.Clear();
            foreach (VersionEntry entry in openVersions)
            {
                m_openList.Items.Add(entry.package + " " + entry.text);
            }
            // The first check runs from the constructor before the form is visible and only sets
            // RequiresWait; only a displayed dialog is closed with OK.
            if (!RequiresWait && Visible)
            {
                DialogResult = DialogResult.OK;
            }
        }
    }
}
