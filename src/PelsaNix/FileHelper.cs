/*
 * Derives the expected package file name from a BRIVETORPackage's metadata. It uses that name to
 * check that a downloaded file both carries it and opens as a valid package or self-extracting
 * executable. getFilename holds the naming rule, so CheckFileIntegrity follows whatever name it
 * produces. GetFileSize is a separate helper that reports -1 instead of throwing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PelsaNix
{
    public class FileHelper
    {
        /// <summary>
        /// Builds the name as "&lt;name&gt;.&lt;version&gt;.&lt;os&gt;-&lt;arch&gt;.brivetor". Spaces
        /// and '+' become '_', and the characters in SpecialCharsRegexPattern are then removed.
        /// </summary>
        public static string getFilename(BRIVETORPackage package, string outputPath, bool isSFX = false)
        {
            String productName;
            // Core components take their name from the txtProductName setting and all others from
            // txtComponentName. For example, the name "My App+" with version "1.2" for Windows
            // becomes "My_App_.1.2.Windows-<arch>.brivetor" before the regex removal.
            if (package.Properties.ComponentType.Equals("Core"))
            {
                productName = package.Settings["txtProductName"];
            }
            else
            {
                productName = package.Settings["txtComponentName"];
            }
            String version = package.Properties.Version;
            String arch = package.Properties.TargetArch.ToString();
            String targetOS = package.Properties.TargetOS.ToString();
            string filename;
            filename = string.Format("{0}.{1}.{2}-{3}.brivetor",productName.Replace(' ','_'), version, targetOS, arch);
            filename = filename.Replace('+', '_');
            Regex pattern = new Regex(Constants.SpecialCharsRegexPattern);
            filename = pattern.Replace(filename, String.Empty);

            // K.I.S.S. - If outputDir is a directory, output in that directory, otherwise
            // treat as a file name and output to file.
            if (outputPath != null)
            {
                if (Directory.Exists(outputPath))
                    filename = Path.Combine(outputPath, filename);
                else
                    filename = outputPath;
            }

            //can only create single file executable if the targetOS is windows
            if (isSFX && package.Properties.TargetOS == TargetOS.Windows)
                filename = Path.ChangeExtension(filename, ".exe");

            // GetFullPath resolves a relative name against the process's current directory.
            return Path.GetFullPath(filename);
        }

        public static long GetFileSize(string filePath)
        {
            try
            {
                FileInfo fi = new FileInfo(filePath);
                return fi.Length;
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception occured while getting file size");
            }
            // Any failure, such as a missing file where FileInfo.Length throws, yields -1, so
            // callers must check for it.
            return -1;
        }

        public static bool CheckFileIntegrity(BRIVETORPackage package, string filePath, string selectedBranch)
        {
            try
            {
                string filename = " ";
                string inputFilename = Path.GetFileName(filePath);
                // The expected name is built with no output path, so only the bare file name is
                // compared, and a .exe suffix selects the SFX variant.
                filename = Path.GetFileName(getFilename(package, null, filePath.EndsWith(".exe") ? true : false));
                // Replace drops every occurrence of the branch tag, wherever it sits in the name;
                // a null selectedBranch throws here, and the catch returns false.
                if(selectedBranch.Equals("Staging"))
                {
                    inputFilename =  inputFilename.Replace("-Staging","");
                }
                if(selectedBranch.Equals("Beta"))
                {
                    inputFilename =  inputFilename.Replace("-Beta","");
                }
                // Both names are lower-cased before comparing, so case differences alone do not
                // fail the check.
                if (inputFilename.ToLower().Equals(filename.ToLower()) == false)
                {
                    QLogger.LogError("InputFile Name {0} is not matching with expected Filename {1}", inputFilename, filename);
                    return false;
                }
                else if (filePath.EndsWith(".exe"))
                {
                    return BRIVETORHelper.isBRIVETORFileSfx(filePath);
                }
                else if (filePath.EndsWith(".brivetor"))
                {
                    return BRIVETORHelper.isBRIVETORFile(filePath);
                }

            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception occured during file integrity check");
            }
            // Also reached when the extension is neither .exe nor .brivetor.
            return false;
        }
    }
}
