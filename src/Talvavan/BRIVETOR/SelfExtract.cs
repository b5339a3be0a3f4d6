/*
 * Prepares a self-extracting package for installation by moving the working file out of its
 * original location. Both methods act only when info.isSfx is set, and otherwise return
 * ResultCode.Error. Each first records the current PackageFile as SfxFile and, on success,
 * repoints PackageFile to the new file. Calling CopyLocally before Extract therefore leaves
 * SfxFile naming the local copy rather than the first path.
 */
using System;
using System.IO;
using PelsaNix;

namespace Talvavan.BRIVETOR
{
    public static class SelfExtract
    {
        /// <summary> 
        /// Copy the package locally 
        /// </summary>        
        public static ResultCode CopyLocally(PelsaNix.RuntimeInfo info)
        {
            if (info.isSfx)
            {
                // SfxFile is set before the copy, so it keeps the new value even when the copy
                // fails and PackageFile stays unchanged.
                info.SfxFile = info.PackageFile;

                Directory.CreateDirectory(Constants.BRIVETORPackageRepository);
                String destPath = Path.Combine(Constants.BRIVETORPackageRepository, Path.GetFileName(info.PackageFile));
                try
                {
                    FileInfo source = new FileInfo(info.PackageFile);
                    FileInfo destination = new FileInfo(destPath);
                    // The overwrite flag lets a file of the same name already in the repository be
                    // replaced.
                    File.Copy(info.PackageFile, destPath, true);
                }
                //Catch the IO exceptions and dispaly appropriate message
                catch (IOException ex)
                {
                    // Any IOException, including a locked destination, is reported with this
                    // in-use message; other exceptions fall to the general handler below.
                    Program.ReportProgress(info, ProgressStep.Done, -1, String.Format("The installer is already in use. Please close it and try again", destPath), ProgressMessageType.Warning);
                    QLogger.LogException(ex, "Exception occurred while copying the package locally");
                    return ResultCode.ErrorCopyingPackage;
                }
                catch (Exception e)
                {
                    Program.ReportProgress(info, ProgressStep.Done, -1, String.Format("Package {0} cannot be copied locally", destPath), ProgressMessageType.Warning);
                    QLogger.LogException(e, "Exception occurred while copying the package locally");
                    return ResultCode.ErrorCopyingPackage;
                }
                
                // PackageFile changes only after a successful copy, so later steps read the
                // repository copy.
                info.PackageFile = destPath;
                return ResultCode.OK;
            }
            return ResultCode.Error;
        }

        /// <summary>
        /// Extract the package
        /// </summary>
        public static ResultCode Extract(PelsaNix.RuntimeInfo info)
        {
            if (info.isSfx)
            {
                info.SfxFile = info.PackageFile;                
                Directory.CreateDirectory(Constants.BRIVETORPackageNewCache);
                // A random name with the .brivetor extension gives each extraction its own file in
                // the cache.
                string destPath = Path.Combine(Constants.BRIVETORPackageNewCache, Path.ChangeExtension(Path.GetRandomFileName(), ".brivetor"));
                QLogger.Log("Extracting Sfx to: {0}", destPath);
                // On a false return, PackageFile keeps the self-extracting path, while SfxFile has
                // already been set to that same path.
                if(Sfx.Extract(info.PackageFile, destPath))
                {
                    info.PackageFile = destPath;
                    return ResultCode.OK;
                }
                QLogger.Log("Failed to extract Sfx package!");
            }
            return ResultCode.Error;
        }
    }
}
