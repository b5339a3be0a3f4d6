/*
 * Downloads a catalog component's package, release note or project file, or those of every Core
 * component of a product, for the fetch command. Fetch loads the catalog into a static field used
 * by the private helpers and turns the requested architecture into a server architecture string.
 * It looks the name up as a component first and then, unless componentsOnly is set, as a product.
 * Each successful download prints a line starting with a fixed identifier and stores its path in
 * DownloadedPackagePath or DownloadedReleaseNotePath. When several components are fetched, those
 * fields hold the latest value.
 */
namespace Talvavan.BRIVETOR
{
    using System;
    using System.IO;
    using System.Linq;
    using PelsaNix;
    using PelsaNix.RestClient;

    public static class PackageFetcher
    {
        /// <summary>
        /// Set by Fetch on each call; the private helpers read it and assume it was loaded.
        /// </summary>
        private static Catalog catalog;
        /// <summary>
        /// Each holds the path from the last successful fetch and is overwritten by later fetches
        /// in the same run.
        /// </summary>
        internal static string DownloadedPackagePath;
        internal static string DownloadedReleaseNotePath;

        /// <summary>
        /// Returns the component or product result. When isInstall is false and the package
        /// download succeeds, the release note is fetched too, plus the project file when
        /// projectfile is set; their results do not change the returned code. With releaseNote set,
        /// only release notes are fetched.
        /// </summary>
        public static ResultCode Fetch(string name, string version = null, string branch = null, bool AddToCache = true, bool forceDownload = false, bool componentsOnly = false, bool releaseNote = false, bool isInstall = true /*(Install or Upgrade or Uninstall)*/, bool projectfile = false /*export all projectfiles for product */, string requestedArch = null)
        {
            catalog = Downloader.GetCatalog();
            if (catalog == null)
            {
                Program.PrintMessage("Error downloading Product Catalog.");
                return ResultCode.DownloadError;
            }

            // A null architecture defaults to AnyCPU. The text must name a TargetArch value;
            // otherwise BadInput is returned before any download.
            requestedArch = requestedArch ?? TargetArch.AnyCPU.ToString();
            if (!Enum.TryParse(requestedArch, out TargetArch architecture))
            {
                QLogger.LogError($"Unable to Parse the targetarch Value, Must be one of: {string.Join(" , ", Constants.AcceptedTargetArch)}");
                return ResultCode.BadInput;
            }

            // Only ARM64 maps to the arm64 server string; every other architecture uses the Any
            // string.
            string targetArch = (architecture == TargetArch.ARM64) ? Constants.ServerTargetArchString_Arm64 : Constants.ServerTargetArchString_Any;

            Component component = catalog.GetComponent(name);
            if (component != null)
            {
                if (releaseNote)
                {
                    return FetchReleaseNote(component, version, branch, AddToCache, forceDownload, targetArch);
                }
                else
                {
                    // targetArch is not passed to the package download, only to the release note
                    // and project file downloads.
                    ResultCode componentResultCode = FetchComponent(component, version, branch, AddToCache, forceDownload);
                    if (!isInstall && componentResultCode == ResultCode.OK)
                    {
                        FetchReleaseNote(component, version, branch, AddToCache, forceDownload, targetArch);
                        if (projectfile)
                        {
                            FetchProjectFile(component, version, branch, targetArch);
                        }
                    }
                    return componentResultCode;
                }

            }
            else if (!componentsOnly)
            {
                Product product = catalog.GetProduct(name);
                if (product != null)
                {
                    return FetchProduct(product, version, branch, AddToCache, forceDownload, targetArch, releaseNote, projectfile, isInstall);
                }
            }

            Program.PrintMessage("Unknown product/component: '" + name + "'");
            return ResultCode.Unknown;
        }

        /// <summary>
        /// Core component ids come from the product's Core features, flattened, de-duplicated and
        /// stripped of nulls; for example, features listing [A, B] and [B] give [A, B]. A component
        /// missing from the catalog stops the loop with UnknownComponent, leaving earlier
        /// components already fetched. Otherwise the result is OK or the last failing code.
        /// </summary>
        private static ResultCode FetchProduct(Product product, string version, string branch, bool AddToCache, bool forceDownload, string targetArch, bool isReleaseNoteonly = false, bool projectfile = false, bool isInstall = false)
        {
            // get all the Core components.
            var coreComponents = product.features.Where(f => f.featureType == "Core").SelectMany(f => f.components).Distinct().ToList();
            coreComponents = coreComponents.Where(id => id != null).ToList();

            if (coreComponents.Count == 0)
            {
                Program.PrintMessage("Product '" + product.name + "' has no Core components.");
                return ResultCode.Unknown;
            }

            ResultCode returnCode = ResultCode.OK;
            foreach (var id in coreComponents)
            {
                var component = catalog.GetComponent(id);
                if (component == null)
                {
                    Program.PrintMessage("Cannot find the component for product " + product.name + " in the catalog");
                    return ResultCode.UnknownComponent;
                }

                ResultCode code = ResultCode.OK;
                if (isReleaseNoteonly)
                {
                    code = FetchReleaseNote(component, version, branch, AddToCache, forceDownload, targetArch);
                    if (code != ResultCode.OK)
                    {
                        returnCode = code;
                    }
                }
                else
                {
                    code = FetchComponent(component, version, branch, AddToCache, forceDownload);
                    if (code != ResultCode.OK)
                    {
                        returnCode = code;
                    }
                    if (!isInstall && code == ResultCode.OK)
                    {
                        FetchReleaseNote(component, version, branch, AddToCache, forceDownload, targetArch);
                        if (projectfile)
                        {
                            FetchProjectFile(component, version, branch, targetArch);
                        }
                    }

                }
            }
            return returnCode;
        }

        /// <summary>
        /// Sends the selected package's first file and version to DownloadServerReleaseNote.
        /// NotImplemented is passed back as is; any other failure, or a null path, becomes
        /// DownloadError.
        /// </summary>
        private static ResultCode FetchReleaseNote(Component component, string version, string branch, bool AddToCache, bool forceDownload, string targetArch)
        {
            SemVersion semVersion;
            var resPackage = catalog.SelectComponent(component, version, branch, out semVersion);
            // A null semVersion from SelectComponent means no package matched the version and
            // branch; the message leaves out the version when none was requested.
            if (semVersion == null)
            {
                Program.PrintMessage("No package found for component " + component.name + (version == null ? "" : $" v{version}"));
                return ResultCode.WrongVersion;
            }

            Program.PrintMessage(string.Format("Searching release Notes for {0} v{1}", component.name, semVersion));

            if (resPackage?.files == null || resPackage.files.Count == 0)
            {
                Program.PrintMessage("ERROR - Invalid file token!");
                return ResultCode.CatalogError;
            }
            string releaseNotePath = null;

            ResultCode result = Downloader.DownloadServerReleaseNote(resPackage.files[0], resPackage.componentId, out releaseNotePath, targetArch, forceDownload, true, resPackage.version /*version*/);

            if (result == ResultCode.NotImplemented)
            {
                Program.PrintMessage("Releasenote is not available!");
                return ResultCode.NotImplemented;
            }
            else if (result != ResultCode.OK || releaseNotePath == null)
            {
                Program.PrintMessage("Unable to download releasenote!");
                return ResultCode.DownloadError;
            }

            // The identifier-prefixed line carries the local release note path on standard output.
            Program.PrintMessage(Constants.releaseNoteFetcherIdentifier + releaseNotePath);
            DownloadedReleaseNotePath = releaseNotePath;
            return ResultCode.OK;
        }

        //Fetch called with -projectfile option
        private static ResultCode FetchProjectFile(Component component, string version, string branch, string targetArch)
        {
            // Only a catalog whose user party id equals 1 may fetch project files; any other value
            // returns PermissionError before selection.
            if (catalog.userDetails.partyId != 1)
            {
                Program.PrintMessage("User access denied.");
                return ResultCode.PermissionError;
            }

            SemVersion semVersion;
            var resPackage = catalog.SelectComponent(component, version, branch, out semVersion);
            if (semVersion == null)
            {
                Program.PrintMessage("No Project File found for component " + component.name + " v" + (version == null ? "" : version));
                return ResultCode.WrongVersion;
            }

            if (resPackage?.files == null || resPackage.files.Count == 0)
            {
                Program.PrintMessage("ERROR - Invalid file token!");
                return ResultCode.CatalogError;
            }
            Program.PrintMessage(string.Format("Downloading Project File for {0} v{1}", component.name, semVersion));

            string downloadedProjectFilePath = null;
            // A failed project file download is only printed; the method returns OK either way
            // once a package was selected.
            if (Downloader.DownloadProjectFile(resPackage.files[0], resPackage.componentId, resPackage.version, targetArch, out downloadedProjectFilePath) == ResultCode.OK)
            {
                Program.PrintMessage("Project file downloaded.");
            }
            else
            {
                Program.PrintMessage("Unable to download project file.");
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Uses the package cache unless forceDownload is set; otherwise it downloads the first
        /// file of the selected package and keeps LicenceError apart from other failures. With
        /// AddToCache false, the file is copied into the current directory and that copy becomes
        /// the reported path. If the copy fails, the original path is reported instead.
        /// </summary>
        private static ResultCode FetchComponent(Component component, string version, string branch, bool AddToCache, bool forceDownload)
        {
            SemVersion semVersion;
            var resPackage = catalog.SelectComponent(component, version, branch, out semVersion);
            if (semVersion == null)
            {
                Program.PrintMessage("No package found for component " + component.name + " v" + (version == null ? "" : version));
                return ResultCode.WrongVersion;
            }
            Program.PrintMessage(string.Format("Downloading {0} v{1}", component.name, semVersion));
            if (resPackage?.files == null || resPackage.files.Count == 0)
            {
                Program.PrintMessage("ERROR - Invalid file token!");
                return ResultCode.CatalogError;
            }

            string name = null;
            // The first file's tokenId and the component id identify the cached package; null
            // means it is not cached, which leads to a server download.
            if(!forceDownload)
                name = Downloader.GetCachedPackage(resPackage.files[0].tokenId, resPackage.componentId, -1);
            if (name != null)
            {
                Program.PrintMessage("Found in package cache");
            }
            else
            {
                string packagePath = null;
                ResultCode result = Downloader.DownloadServerPackage(resPackage.files[0], resPackage.componentId, out packagePath, AddToCache);
                if (result == ResultCode.LicenceError)
                {
                    Program.PrintMessage("Error downloading package due to license check failure");
                    return ResultCode.LicenceError;
                }
                else if (result != ResultCode.OK || packagePath == null)
                {
                    Program.PrintMessage("  Error downloading package!");
                    return ResultCode.DownloadError;
                }
                name = packagePath;
            }

            if (!AddToCache)
            {
                // If the package is not stored in a cache, then copy it to the current folder.
                var currFolderPath = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(name));

                if (!CopyFile(name, currFolderPath, true))
                {
                    Program.PrintMessage("  Could not copy package to current folder!");
                    currFolderPath = name;
                }
                else
                {
                    name = currFolderPath;       // Setting it to the new Path of the file if no error in copying was brought up
                }
            }
            Program.PrintMessage(Constants.packageFetcherIdentifier + name);
            DownloadedPackagePath = name;

            return ResultCode.OK;

        }

        //copy method only for this file, not verifying the source and destination path and overwrite at the destination path
        private static bool CopyFile(string source, string dest, bool overwrite = true)
        {
            // Overwrites an existing destination; any exception is swallowed and reported only as
            // false.
            try
            {
                System.IO.File.Copy(source, dest, overwrite);
                return true;
            }
            catch
            {
            }
            return false;
        }

    }
}
