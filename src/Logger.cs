/*
 * Collects log text and a record of the files and patches installed per package, and saves them to
 * an application-data folder as a log file and an "_install.ini" file. A single shared instance is
 * created on first use, and its constructor reloads the earlier "_install.ini", so records from
 * previous runs are merged with new ones. Copy and delete helpers add and remove install records,
 * and uninstall code reads them back to find what to delete. WriteLogs saves both files and then
 * may email them. The crash handlers use the same path after asking the user what happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using LorleVik.Utilities;

namespace LorleVik
{
    class Logger
    {
        /// <summary>
        /// Shared instance created on the first GetLogger call; other classes reach the log buffer
        /// and install records only through it.
        /// </summary>
        private static Logger s_Logger = null;
        /// <summary>
        /// Log text is kept in memory only; nothing reaches disk until WriteLog runs.
        /// </summary>
        private StringBuilder m_LogContainer;

        /// <summary>
        /// Maps package name to the destination paths copied for it. Uninstall deletes exactly
        /// these, and each list holds a path at most once.
        /// </summary>
        private Dictionary<string, List<string>> m_installedFiles;
        /// <summary>
        /// Maps package name to recorded patches; duplicates are filtered using the Patches type's
        /// own equality.
        /// </summary>
        private Dictionary<string, List<Patches>> m_patchedFiles;

        /// <summary>
        /// The first call also builds the folder and loads the saved install records. Later calls
        /// return the same object.
        /// </summary>
        public static Logger GetLogger()
        {
            if (s_Logger == null)
                s_Logger = new Logger();
            return s_Logger;
        }

        public StringBuilder LogString
        {
            get { return m_LogContainer; }
        }

        /// <summary>
        /// Folder under the user's roaming ApplicationData that holds both the log file and
        /// "_install.ini".
        /// </summary>
        string m_ixriDexAppDataPath = string.Empty;

        
        private Logger()
        {
            // The folder is created here, so WriteLog and WriteInstallIni can write into it
            // without checking.
            this.m_ixriDexAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Vellazo\LorleVik");
            if (!Directory.Exists(m_ixriDexAppDataPath))
                Directory.CreateDirectory(m_ixriDexAppDataPath);

            m_LogContainer = new StringBuilder();
            m_installedFiles = new Dictionary<string, List<string>>();
            m_patchedFiles = new Dictionary<string, List<Patches>>();
            // Loading the previous records here lets a new session uninstall what an earlier one
            // installed.
            ReadInstallIni();
        }

        public void UnhandledThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            UnhandledExceptionHandler(e.Exception);
        }

        /// <summary>
        /// Order matters: the user's feedback is collected first, then the exception is logged, and
        /// then email is forced on before WriteLogs. As a result, a crash is emailed even when the
        /// user had email turned off. This changes the shared settings for the rest of the process.
        /// </summary>
        public void UnhandledExceptionHandler(Exception ex)
        {
            if (MessageBox.Show("A crash occurred, please report this to the tools team by filling out the following form.",
                "Crash Handler", MessageBoxButtons.OK, MessageBoxIcon.Hand) == DialogResult.OK)
            {
                string feeback = GetLogger().ShowFeedbackForm();
                GetLogger().AddLogMessage("Unhandled exception: " + ex.Message + "' from '" + ex.StackTrace + Environment.NewLine + " fulloutput " + ex.ToString());
                SettingsManager.GetSettingsManager().EmailLog = true;
                // Supplies a default recipient only when none is configured, so WriteLogs does not
                // skip the email because the address is empty.
                if (SettingsManager.GetSettingsManager().EmailAddress == string.Empty)
                {
                    SettingsManager.GetSettingsManager().EmailAddress = "toolsteam@mail.example";
                }
                GetLogger().WriteLogs(feeback);
            }
        }

        /// <summary>
        /// Rebuilds both record maps from the saved file. A missing file leaves them empty. Lines
        /// that match none of the three prefixes are ignored.
        /// </summary>
        private void ReadInstallIni()
        {
            string installIniFile = Path.Combine(m_ixriDexAppDataPath, "_install.ini");
            if (!File.Exists(installIniFile))
                return;

            string[] lines = File.ReadAllLines(installIniFile);
            string package = string.Empty;
            // Each File or Patch line belongs to the most recent Package line. Lines that appear
            // before any Package line are filed under the empty-string package.
            foreach (string line in lines)
            {
                if (line.StartsWith("Package="))
                {
                    package = line.Substring("Package=".Length);
                }
                else if (line.StartsWith("File="))
                {
                    string file = line.Substring("File=".Length);
                    AddInstallIniEntryFile(package, file);
                }
                else if (line.StartsWith("Patch="))
                {
                    string data = line.Substring("Patch=".Length);
                    // A Patch line must hold at least three '~'-separated fields, or indexing
                    // throws; the value, last, keeps any '~' of its own.
                    string[] parts = data.Split(new char[] { '~' }, 3);
                    Patches p = new Patches();
                    p.filename = parts[0];
                    p.key = parts[1];
                    p.value = parts[2];
                    AddInstallIniEntryPatch(package, p);
                }
            }
        }

        /// <summary>
        /// Empty messages are dropped. A null message throws, because its Length is read.
        /// </summary>
        public void AddLogMessage(string message)
        {
            if (message.Length == 0)
                return;
            this.m_LogContainer.AppendLine(message);
        }

        /// <summary>
        /// Creates the package's list on first use. Adding a path that is already listed does
        /// nothing, which keeps a reinstall from recording the same file twice.
        /// </summary>
        public void AddInstallIniEntryFile(string package, string file)
        {
            List<string> items = null;
            if (!m_installedFiles.TryGetValue(package, out items))
            {
                items = new List<string>();
                m_installedFiles.Add(package, items);
            }
            if (items.Contains(file))
                return;
            items.Add(file);
        }

        /// <summary>
        /// Same pattern as the file version, applied to the patch map.
        /// </summary>
        public void AddInstallIniEntryPatch(string package,Patches patch)
        {
            List<Patches> items = null;
            if (!m_patchedFiles.TryGetValue(package, out items))
            {
                items = new List<Patches>();
                m_patchedFiles.Add(package, items);
            }
            if (items.Contains(patch))
                return;
            items.Add(patch);
        }

        /// <summary>
        /// Unknown packages or paths are ignored. An emptied list stays in the map, and
        /// WriteInstallIni then writes a bare Package line for it.
        /// </summary>
        public void RemoveInstallIniEntry(string package, string file)
        {
            List<string> items = null;
            if (m_installedFiles.TryGetValue(package, out items))
            {
                if (items.Contains(file))
                {
                    items.Remove(file);
                }
            }
        }


        public void RemoveInstallIniEntry(string package, Patches patch)
        {
            List<Patches> items = null;
            if (m_patchedFiles.TryGetValue(package, out items))
            {
                if (items.Contains(patch))
                {
                    items.Remove(patch);
                }
            }
        }


        public void WriteLog()
        {
            string src = Path.Combine(m_ixriDexAppDataPath, "LorleVik.log");
            File.WriteAllText(src, m_LogContainer.ToString());
        }

        /// <summary>
        /// Writes the exact format ReadInstallIni parses. The whole file is rewritten from memory,
        /// so the records replace the old contents.
        /// </summary>
        public void WriteInstallIni()
        {
            StringBuilder iniString = new StringBuilder();
            foreach (string key in m_installedFiles.Keys)
            {
                iniString.AppendLine("Package=" + key);
                foreach (string file in m_installedFiles[key])
                {
                    iniString.AppendLine("File=" + file);
                }
            }

            // A package with both files and patches gets two Package sections. Reading this back
            // still works, because each section only sets the current package.
            foreach (string key in m_patchedFiles.Keys)
            {
                iniString.AppendLine("Package=" + key);
                foreach (var patch in m_patchedFiles[key])
                {
                    iniString.AppendLine("Patch=" + patch.filename + "~" + patch.key + "~" + patch.value);
                }
            }

            string outputFilename = Path.Combine(m_ixriDexAppDataPath, "_install.ini");
            File.WriteAllText(outputFilename, iniString.ToString());
        }

        /// <summary>
        /// Returns the live list, not a copy, or null for a package that was never recorded.
        /// Callers that delete while walking it must copy it first.
        /// </summary>
        public List<string> InstalledFiles(string package)
        {
            List<string> items = null;
            m_installedFiles.TryGetValue(package, out items);
            return items;
        }

        public List<Patches> PatchedFiles(string PackageName)
        {
            List<Patches> items = null;
            m_patchedFiles.TryGetValue(PackageName, out items);
            return items;
        }

        /// <summary>
        /// Both files are written before emailing, because EmailLog attaches them from disk. Email
        /// is sent only when it is enabled and an address is set.
        /// </summary>
        public void WriteLogs(string feedback)
        {
            this.WriteLog();
            this.WriteInstallIni();
            if (SettingsManager.GetSettingsManager().EmailLog)
            {
                if (SettingsManager.GetSettingsManager().EmailAddress != string.Empty)
                {
                    EmailLog(feedback);
                }
            }
        }

        /// <summary>
        /// A cancelled dialog yields an empty string, so the email still goes out with an empty
        /// "What happened" section.
        /// </summary>
        public string ShowFeedbackForm()
        {
            LorleVik.GUI.EmailMessage feedback = new LorleVik.GUI.EmailMessage();
            DialogResult result = feedback.ShowDialog();
            if (result == DialogResult.Cancel)
                return string.Empty;
            return feedback.Message;
        }

        /// <summary>
        /// Sends both saved files to the configured address over SMTP on port 25. Any failure, such
        /// as a missing file, a malformed address or a send error, is caught and only added to the
        /// in-memory log. Because WriteLogs has already saved the log, that message reaches the
        /// file only on a later WriteLog.
        /// </summary>
        public void EmailLog(string feedback)
        {
            try
            {
                string to = SettingsManager.GetSettingsManager().EmailAddress;
                SmtpClient client = new SmtpClient("smtp.mail.example", 25);
                // The sender address is built from the Windows user name, and the same name signs
                // the body.
                MailAddress fromAddress = new MailAddress(Environment.UserName + "@mail.example", Environment.UserName, System.Text.Encoding.UTF8);
                MailAddress toAddress = new MailAddress(to);
                MailMessage message;
                using (client)
                using (message = new MailMessage(fromAddress, toAddress))
                {
                    message.Body = "Please find attached the LorleVik log and the resultant _install.ini" + Environment.NewLine + Environment.NewLine +
                        "What happened: " + feedback + Environment.NewLine + Environment.NewLine +
                        "Regards" + Environment.NewLine + Environment.NewLine + Environment.UserName;
                    message.BodyEncoding = System.Text.Encoding.UTF8;
                    message.Subject = "LorleVik log email";
                    message.SubjectEncoding = System.Text.Encoding.UTF8;

                    // ini file is optionally created if there were some install actions
                    string src = Path.Combine(m_ixriDexAppDataPath, "_install.ini");
                    Attachment attachmentInstallIni = new Attachment(src, MediaTypeNames.Text.Plain);
                    ContentDisposition disposition = attachmentInstallIni.ContentDisposition;
                    // The attachment's creation, modification and read dates are copied from the
                    // file on disk.
                    disposition.CreationDate = System.IO.File.GetCreationTime(src);
                    disposition.ModificationDate = System.IO.File.GetLastWriteTime(src);
                    disposition.ReadDate = System.IO.File.GetLastAccessTime(src);
                    message.Attachments.Add(attachmentInstallIni);

                    // log is always created
                    src = Path.Combine(m_ixriDexAppDataPath, "LorleVik.log");
                    Attachment attachmentLog = new Attachment(src, MediaTypeNames.Text.Plain);
                    disposition = attachmentLog.ContentDisposition;
                    disposition.CreationDate = System.IO.File.GetCreationTime(src);
                    disposition.ModificationDate = System.IO.File.GetLastWriteTime(src);
                    disposition.ReadDate = System.IO.File.GetLastAccessTime(src);
                    message.Attachments.Add(attachmentLog);

                    client.Send(message);
                }
            }
            catch (Exception ex)
            {
                GetLogger().AddLogMessage("Failed to email log due to '" + ex.Message + "'.");
            }
        }

        /// <summary>
        /// True if any package still lists at least one file or patch. Packages whose lists were
        /// emptied by removals do not count.
        /// </summary>
        public bool HasPreviousInstallation()
        {
            foreach (string key in this.m_installedFiles.Keys)
            {
                if (this.m_installedFiles[key].Count > 0)
                {
                    return true;
                }
            }

            foreach (string key in this.m_patchedFiles.Keys)
            {
                if (this.m_patchedFiles[key].Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saving first makes the opened file match the current buffer. Calling WriteLogs also
        /// rewrites "_install.ini", and it emails if email is enabled.
        /// </summary>
        public void ViewLog()
        {
            this.WriteLogs(string.Empty);
            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(m_ixriDexAppDataPath, "LorleVik.log");
            process.Start();
            process.Dispose();
        }
    }
}
