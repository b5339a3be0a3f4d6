#define TRACE

namespace Talvavan.BRIVETOR
{
    using PelsaNix;
    using System;
    using System.IO;

    /// <summary>
    /// Writes an uninstall script and a copy of the package into an "Uninstall" folder beside
    /// extracted files, so the extraction can later be undone without the catalog.
    /// </summary>
    public static class PackageExtract
    {

        // Generates the Uninstall bat file for Normal Extract flow
        public static ResultCode CopyUninstaller(string packageFile, string targetFolder)
        {
            // create an Uninstall dir in the target folder
            var uninstallDir = Path.Combine(targetFolder, "Uninstall");
            // Failures here are swallowed, so a missing folder only shows up when the StreamWriter
            // below throws.
            CreateUninstallDir(uninstallDir);

            var pathBatScript = Path.Combine(uninstallDir, "Uninstall.bat");

            // This is the path the package is copied to at the end, so the script can refer to it
            // before the copy exists.
            var uninstaller = uninstallDir + @"\" + Path.GetFileName(packageFile);

            // The saved config path is baked into the script, so that file must stay at this
            // location for the uninstall to pick up the same settings.
            var configFile = ConfigManager.SaveConfigFile(targetFolder);

            // Add the script text into the bat file.
            using (StreamWriter scriptWriter = new StreamWriter(pathBatScript))
            {
                scriptWriter.WriteLine("@ECHO OFF");
                // An .exe package uninstalls itself; any other package is handed to brivetor.exe, which
                // the script expects to find on the PATH or in its working folder.
                if (packageFile.ToLower().EndsWith(".exe"))
                {
                    scriptWriter.WriteLine($"\"{uninstaller}\"" + " UNINSTALL -silent -config " + $"\"{configFile}\"");
                }
                else
                {
                    scriptWriter.WriteLine("brivetor.exe uninstall " + $"\"{uninstaller}\"" + " -silent -config " + $"\"{configFile}\"");
                }
                // After uninstalling, the script deletes the package copy and then itself through
                // %0, leaving nothing in the Uninstall folder.
                scriptWriter.WriteLine($"del /q /s " + $"\"{uninstaller}\"");
                scriptWriter.WriteLine("del %0");
            }

            // copy the package into that folder; the script needs it.
            return CopyFile(packageFile, Path.Combine(uninstallDir, Path.GetFileName(packageFile))) ? ResultCode.OK : ResultCode.ErrorCopyingPackage;
        }

        private static void CreateUninstallDir(string uninstallPath)
        {
            try
            {
                if (!Directory.Exists(uninstallPath))
                {
                    QLogger.Log("Creating directory for uninstall");
                    Directory.CreateDirectory(uninstallPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites by default; logs and returns false instead of throwing.
        /// </summary>
        private static bool CopyFile(string source, string dest, bool overwrite = true)
        {
            try
            {
                System.IO.File.Copy(source, dest, overwrite);
                return true;
            }
            catch (Exception excpt)
            {
                QLogger.LogException(excpt, excpt.Message);
            }
            return false;
        }
    }
}
