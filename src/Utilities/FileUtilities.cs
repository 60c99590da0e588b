/*
 * Copies and deletes files for package installers and keeps the Logger's install record in step. A
 * successful copy adds the destination path, and a delete or a file already missing removes it.
 * Failures are logged and reported as false, which callers use to mark the whole install or
 * uninstall as failed.
 */
using System;
using System.IO;

namespace LorleVik.Utilities
{
    class FileUtilities
    {
        /// <summary>
        /// The destination is the directory plus the source file name, created if absent.
        /// Exceptions from attribute changes or File.Copy are not caught here and reach the caller.
        /// Only a successful copy is recorded under the package.
        /// </summary>
        public static bool CopyFile(string from, string to, string package)
        {
            string outputFile = Path.Combine(to, Path.GetFileName(from));

            if (!File.Exists(from))
            {
				Logger.GetLogger().AddLogMessage("Source file '" + from + "' does not exist.");
                return false;
            }

            if (!Directory.Exists(to))
            {
                Directory.CreateDirectory(to);
                if (!Directory.Exists(to))
                {
                    Logger.GetLogger().AddLogMessage("Destination directory '" + to + "' does not exist.");
                    return false;
                }
            }

            // Clearing read-only first is needed because File.Copy cannot overwrite a read-only
            // target.
            if (File.Exists(outputFile))
            {
                FileAttributes attribs = File.GetAttributes(outputFile);

                // Remove the read-only attribute, if it is set.
                attribs &= ~FileAttributes.ReadOnly;

                File.SetAttributes(outputFile, attribs);

            }
            File.Copy(from, outputFile, true);

            if (!File.Exists(outputFile))
            {
                Logger.GetLogger().AddLogMessage("Destination file '" + to + "' not present after copy!");
                return false;
            }

            Logger.GetLogger().AddLogMessage("Successfully copied '" + from + "' to '" + outputFile + "'.");
            Logger.GetLogger().AddInstallIniEntryFile(package, outputFile);
            return true;
        }

        /// <summary>
        /// A file that is already gone counts as uninstalled, and its record is dropped. If
        /// deletion throws, the record is kept, so a later uninstall tries again.
        /// </summary>
        public static bool DeleteFile(string file, string package)
        {
            if (!System.IO.File.Exists(file))
            {
                Logger.GetLogger().AddLogMessage("Uninstalling file entry found, package '" + package + "' filepath '" + file + "' does not exist.");
                Logger.GetLogger().RemoveInstallIniEntry(package, file);
                return true;
            }

            try
            {
                FileAttributes attribs = File.GetAttributes(file);

                // Remove the read-only attribute, if it is set.
                attribs &= ~FileAttributes.ReadOnly;

                File.SetAttributes(file, attribs);
                System.IO.File.Delete(file);
                Logger.GetLogger().AddLogMessage("Successfully uninstalled file '" + file + "' from package '" + package + "'.");
                Logger.GetLogger().RemoveInstallIniEntry(package, file);
            }
            catch (Exception ex)
            {
                Logger.GetLogger().AddLogMessage("Attempted delete of file '" + file + "' failed. Error:" + ex.Message);
                return false;
            }
            return true;
        }

    }
}
