using System.IO;

namespace LorleVik.Utilities
{
    /// <summary>
    /// Checks, without a window, that the registry names a build root holding a Tools folder.
    /// </summary>
    class Validate
    {
        public bool RunValidation()
        {
            string rootPath = string.Empty;
            if (!SettingsManager.GetSettingsManager().GetRootPath(ref rootPath))
            {
                Logger.GetLogger().AddLogMessage("Validation failed: no build root has been set in the registry.");
                return false;
            }
            if (!Directory.Exists(Path.Combine(rootPath, "Tools")))
            {
                Logger.GetLogger().AddLogMessage("Validation failed: build root '" + rootPath + "' does not contain a 'Tools' directory.");
                return false;
            }
            return true;
        }
    }
}
