/*
 * Entry point that either shows the installer window or, with -q, detects and installs every
 * package without it. In quiet mode it validates first. Each installer not on the ignore list then
 * finds its plugin builds and adds its installed versions to one shared list. A dialog is shown
 * when that form reports a wait is needed; after that, every installer installs and the logs are
 * written. Exceptions from startup go to the same logger handler used for UI-thread exceptions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace LorleVik
{
    using Packages;
    using GUI;
    using Utilities;
    using Microsoft.Win32;

    static class Program
    {
        /// <summary>
        /// Windows Forms needs the single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Registered before any form runs, so exceptions on the UI thread reach the logger.
            Application.ThreadException += Logger.GetLogger().UnhandledThreadExceptionHandler;
            try
            {
                SettingsManager manager = SettingsManager.GetSettingsManager();
                // Must run before anything reads Quiet, EmailLog or IgnorePackages.
                manager.ParseCommandLine(args);
                if (manager.Quiet == false)
                {
                    Application.Run(new Installer());
                }
                else
                {
                    Validate validation = new Validate();
                    bool     sucessful = validation.RunValidation();
                    if (sucessful == false)
                    {   
                        // A failed validation ends the quiet run without writing the logs here.
                        return;
                    }

                    List<VersionEntry> versions = new List<VersionEntry>();
                    List<IPackageInstallerInterface> installers = PluginManager.GetPlugins();
                    foreach (IPackageInstallerInterface installer in installers)
                    {
                        if (SettingsManager.GetSettingsManager().IgnorePackages.Contains(installer))
                        {
                            continue;
                        }                    
                        // Supported builds are found first, and then installs are appended to the
                        // shared list that InstallContent later matches against.
                        installer.DetectSupportedVersions();
                        installer.DetectInstalledPackages(ref versions);
                    }
                    DetectedOpenPackages detecOpenPackagesForm = new DetectedOpenPackages(versions);
                    if (detecOpenPackagesForm.RequiresWait)
                    {
                        // Cancel ends the run before any file is changed, but the logs are still
                        // written.
                        DialogResult result = detecOpenPackagesForm.ShowDialog();
                        if (result == DialogResult.Cancel)
                        {
                            Logger.GetLogger().AddLogMessage("User cancelled while waiting for package close.");
                            Logger.GetLogger().WriteLogs(string.Empty);
                            return;
                        }
                    }

                    foreach (IPackageInstallerInterface installer in installers)
                    {
                        // A null view makes InstallContent skip its progress and failure updates,
                        // so results reach only the log and the entries.
                        installer.InstallContent(versions, null);
                    }

                    Logger.GetLogger().WriteLogs(string.Empty);
                }                
            }// -- try close
            catch ( Exception e )
            {
                // A null sender is passed because no thread event is involved.
                Logger.GetLogger().UnhandledThreadExceptionHandler(null, new ThreadExceptionEventArgs(e));
            }
        }// -- function closed 
	}//-- class
}//-- namespace
