/*
 * Opens a BRIVETOR package file with a QCCReader, validates it, and reads its BRIVETORPackage
 * descriptor. It then hands both to the RuntimeInfo, assigns a random resource folder and a target
 * folder, and can extract the resource filesets into them. The reader and package live in static
 * fields shared by every method, so opening another file, including through
 * TryGetBRIVETORPackageObj, replaces the reader that later extraction reads from. ResetPackage
 * disposes the reader and clears both fields.
 */
using System;
using System.IO;
using Talvavan.BRIVETOR;
using PelsaNix;
using System.Linq;


namespace Talvavan.BRIVETOR
{
    public class PackageLoader
    {
        /// <summary>
        /// Holds the most recently opened package and reader for the whole process.
        /// </summary>
        static BRIVETORPackage Package;
        static QCCReader BRIVETORReader;

        /// <summary>
        /// Disposes the reader before dropping the reference; it does nothing to the reader when
        /// none is open.
        /// </summary>
        public static void ResetPackage()
        {
            Package = null;
            if (BRIVETORReader != null)
                BRIVETORReader.Dispose();
            BRIVETORReader = null;
        }

        /// <summary>
        /// Order matters: the file must open and verify before the descriptor is read, and the
        /// target folders are set only after both succeed. info.Package and info.BRIVETORReader are
        /// assigned even on failure, and may then be null or stale.
        /// </summary>
        public static PelsaNix.ResultCode LoadPackage(PelsaNix.RuntimeInfo info, bool extractResources=true)
        {
            //prepare environment

            QLogger.Log("Loading Package: " + info.PackageFile);

            // A null path returns InvalidSyntax without setting info.message, unlike the
            // missing-file case below.
            if (info.PackageFile == null)
                return PelsaNix.ResultCode.InvalidSyntax;
            if (!File.Exists(info.PackageFile))
            {
                QLogger.LogError("Package not found: {0}", info.PackageFile);

                info.message = "Unable to load the package. Installer package cannot be found.";
                info.messageType = ProgressMessageType.Error;
                return PelsaNix.ResultCode.FileNotFound;
            }

            //open and verify package
            PelsaNix.ResultCode result = openBRIVETORFile(info.PackageFile);
            
            if (result == PelsaNix.ResultCode.OK)
            {
                //read package descriptor
                result = readBRIVETORPackage();
            }
            else
            {
                info.message = "Unable to open the package.";
                info.messageType = ProgressMessageType.Error;
            }

            info.Package = Package;
            info.BRIVETORReader = BRIVETORReader;

            if (result == PelsaNix.ResultCode.OK)
            {
                //verify/create target folder
                info.ResourceFolder = Path.Combine(Constants.BRIVETORPackageNewCache, "BRIVETOR_" + Path.GetRandomFileName());

                // Takes the first fileset whose type is not Resource, or null when there are none
                // or Filesets is null.
                BRIVETORFileset s = Package.Filesets?.Where(f => f.SetType != BRIVETORFileType.Resource)?.FirstOrDefault();
                info.TargetFolder = BRIVETORAlias.getTargetFolder(Package, s, info.ResourceFolder, ".");

                //extract resource files
                if (extractResources)
                {
                    result = extractResourceFiles(info);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns BadFile when the reader reports an invalid file and ReadError on any exception.
        /// The static reader is assigned before the validity check, so it stays set even when
        /// BadFile is returned.
        /// </summary>
        static PelsaNix.ResultCode openBRIVETORFile(string path)
        {
            QLogger.Log("Checking BRIVETOR package");

            QCCParameters message;
            message = new QCCParameters(true, CompressMethod.GZIP)
            {
                Compression = CompressMethod.GZIP,
                Encryption = EncryptMethod.AES256,
                RSAKey = null
            };

            try
            {
                BRIVETORReader = new QCCReader(path, message);

                if (!BRIVETORReader.isQCCValid)
                {
                    QLogger.LogError("File is not a valid BRIVETOR package");
                    return PelsaNix.ResultCode.BadFile;
                }
            }
            catch (Exception e)
            {
				QLogger.Log(e, QLogOptions.SupressConsole);
				QLogger.LogError("Exception opening BRIVETOR package: {0}", e.Message);
                return PelsaNix.ResultCode.ReadError;
            }

            return PelsaNix.ResultCode.OK;
        }

        static PelsaNix.ResultCode readBRIVETORPackage()
        {
            QLogger.Log("Processing package data");

            try
            {
                //use Streaming to preserve order of filesets, install steps, etc.
                Package = BRIVETORReader.ReadObject<BRIVETORPackage>(-1);

                // A null descriptor counts as a bad file, not a read error.
                if (Package != null)
                {
                    return PelsaNix.ResultCode.OK;
                }
                else
                {
                    return PelsaNix.ResultCode.BadFile;
                }
            }
            catch (Exception e)
            {
				QLogger.Log(e, QLogOptions.SupressConsole);
				QLogger.LogError("Exception reading BRIVETORPackage data: {0}", e.Message);
                return PelsaNix.ResultCode.ReadError;
            }
        }

        /// <summary>
        /// Returns the descriptor only through the out parameter and leaves the static Package
        /// unchanged; on any failure the out value stays null.
        /// </summary>
        public static PelsaNix.ResultCode TryGetBRIVETORPackageObj(string package, out BRIVETORPackage brivetorPackage)
        {
            brivetorPackage = null;

            QLogger.Log("Processing package data");

            try
            {
                PelsaNix.ResultCode openResult = openBRIVETORFile(package);
                if(openResult != PelsaNix.ResultCode.OK)
                {
                    return openResult;
                }
                // Reuses openBRIVETORFile, so this call replaces the shared static reader that
                // LoadPackage uses.
                brivetorPackage = BRIVETORReader.ReadObject<BRIVETORPackage>(-1);
                if (brivetorPackage != null)
                {
                    return PelsaNix.ResultCode.OK;
                }
                else
                {
                    return PelsaNix.ResultCode.BadFile;
                }
            }
            catch (Exception e)
            {
				QLogger.Log(e, QLogOptions.SupressConsole);
				QLogger.LogError("Exception reading BRIVETORPackage data: {0}", e.Message);
                return PelsaNix.ResultCode.ReadError;
            }
        }

        /// <summary>
        /// Walks every fileset and extracts only resource filesets: folders are created and files
        /// are read out by ID under the resolved target path. The first file that fails to write
        /// stops extraction with WriteError. Any exception, from reading or writing, returns
        /// ReadError, and files already written stay on disk.
        /// </summary>
        static PelsaNix.ResultCode extractResourceFiles(PelsaNix.RuntimeInfo info)
        {

            QLogger.Log("Extracting setup resource files");

            PelsaNix.ResultCode result = PelsaNix.ResultCode.OK;
            int count = 0;

            try
            {
                foreach (BRIVETORFileset set in info.Package.Filesets)
                {
                    string dest = set.Settings.ItemValue("dropSetDestination");
                    // A fileset counts as a resource either by its type or by a drop destination
                    // set to the literal "[BRIVETOR Resources]".
                    if (set.SetType == BRIVETORFileType.Resource || dest == "[BRIVETOR Resources]")
                    {

                        //verify/create destination path
                        string localTargetPath = BRIVETORAlias.getTargetFolder(info.Package, set, info.ResourceFolder, info.TargetFolder, info.selectedDestinationRoot, false);

                        foreach (BRIVETORFileInfo file in set.Filelist)
                        {
                            //Combine destination with filename.
                            string localPath = Util.safePathCombine(localTargetPath, file.DestPath);

                            if (file.isFolder)
                            {
                                Directory.CreateDirectory(localPath);
                            }
                            else
                            {
                                QLogger.Log(String.Format("Extracting resource file [{0}]: {1}", file.ID, localPath));

                                // A destination that cannot be overwritten only logs a warning;
                                // the write is still attempted, and only its failure stops the
                                // loop.
                                if (!Util.CheckFileDestination(localPath, true, true))
                                {
                                    QLogger.LogError("Warning - destination file cannot be overwritten: {0}", localPath);
                                }
                                if (!BRIVETORReader.ReadToFile(localPath, file.ID))
                                {
                                    QLogger.LogError("Error extracting file: {0}", localPath);
                                    return PelsaNix.ResultCode.WriteError;
                                }
                                // Only files are counted, so folders do not appear in the logged
                                // total.
                                count++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
				QLogger.Log(e, QLogOptions.SupressConsole);
				QLogger.LogError("Exception extracting resource file: {0}", e.Message);
                return PelsaNix.ResultCode.ReadError;
            }
            QLogger.Log("{0} files extracted", count);
            return result;
        }

    }


}
