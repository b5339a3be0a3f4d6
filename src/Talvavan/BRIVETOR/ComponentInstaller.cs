/*
 * Drives install, upgrade, uninstall and extract requests from the command line for a catalog
 * component or product. LaunchCommandLine loads the catalog into a static field, and
 * UninstallProduct, InstallProduct and InstallComponent read that field later, so it must run
 * before them. A name is looked up as a component first and only then as a product. A product
 * expands into its Core component ids, and each id is handled by InstallComponent or
 * UninstallComponent. These pick a package file and hand it to AddOrRemove, which runs the package
 * tool with silent flags. Version, branch, config file and force come from CmdLine, and
 * extractOnly is a static switch set by the extract action.
 */
namespace Talvavan.BRIVETOR
{
    using PelsaNix;
    using PelsaNix.RestClient;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public static class ComponentInstaller
    {
        /// <summary>
        /// Set by LaunchCommandLine on each call; the private product and component methods read it
        /// and assume it is not null.
        /// </summary>
        private static Catalog catalog;
        /// <summary>
        /// These four values are read from the command line once, when the class's static fields
        /// are initialised, and are null when the option is absent. A null requestedVersion or
        /// requestedBranch is passed on as is to catalog selection and registry lookups.
        /// </summary>
        public static string requestedVersion = CmdLine.hasOption(clOptions.Version) ? CmdLine.optionValue(clOptions.Version) : null;
        public static string requestedBranch = CmdLine.hasOption(clOptions.Branch) ? CmdLine.optionValue(clOptions.Branch) : null;
        public static string configFile = CmdLine.hasOption(clOptions.Config) ? CmdLine.optionValue(clOptions.Config) : null;
        public static string userArgs = CmdLine.hasOption(clOptions.UserArgs) ? CmdLine.optionValue(clOptions.UserArgs) : null;

        // for extract command to force extract the packages which are set as install type : Interactive , so users can extract them.
        public static bool extractOnly = false;
         
        /// <summary>
        /// Unlike the fields above, this and IsJson query CmdLine on every read.
        /// </summary>
        public static bool byForce
        {
            get
            {
                return CmdLine.hasOption(clOptions.Force);
            }
        }

        public static bool IsJson
        {
            get
            {
                return CmdLine.hasOption(clOptions.Json);
            }
        }

        /// <summary>
        /// Returns the result of the first matching action. If a component matches but the action
        /// is outside the four cases, nothing is returned there: control falls through to a product
        /// lookup with the same name, and then to Unknown. INSTALL and EXTRACT allow a fresh
        /// install, while UPGRADE does not.
        /// </summary>
        public static ResultCode LaunchCommandLine(string name, InstallerOptions action, bool UpgradeEnabled = true)
        {
            catalog = Downloader.GetCatalog();
            if (catalog == null)
            {
                Program.PrintMessage("Error downloading Product Catalog.");
                return ResultCode.DownloadError;
            }

            Component component = catalog.GetComponent(name);
            if (component != null)
            {
                // License activation is attempted before the action, and a failure is only logged,
                // so the action still runs.
                if (CmdLine.hasOption(clOptions.ActivateLicense))
                {
                    QLogger.Log("Trying to activate license");

                    if (PackageInstaller.DefaultLicenseActivate(component, catalog))
                    {
                        QLogger.Log("Successfuly Activated License.");
                    }
                    else
                    {
                        QLogger.Log("Could not activate license");
                    }
                }

                switch (action)
                {
                    case InstallerOptions.INSTALL:
                        return InstallComponent(component, true, UpgradeEnabled, action.ToString());
                    case InstallerOptions.UPGRADE:
                        return InstallComponent(component, false, UpgradeEnabled, action.ToString());
                    case InstallerOptions.UNINSTALL:
                        return UninstallComponent(component, requestedVersion);
                    case InstallerOptions.EXTRACT:
                        // extractOnly stays true for the rest of the process and makes
                        // InstallComponent accept only components of the extract install type.
                        extractOnly = true;
                        return InstallComponent(component, true, UpgradeEnabled, action.ToString());
                    default:
                        break;
                }
            }

            Product product = catalog.GetProduct(name);

            if (product != null)
            {
                if (CmdLine.hasOption(clOptions.ActivateLicense))
                {
                    QLogger.Log("Trying to activate license");
                    // Products are activated through LicenseManager by name, while components
                    // above go through PackageInstaller together with the catalog.
                    var result = LicenseManager.Activate(name);
                    if (result != ResultCode.OK)
                    {
                        // Log
                        QLogger.Log($"Could not activate license {result}");
                    }
                    else
                    {
                        // Log
                        QLogger.Log("Successfuly Activated License.");
                    }
                }

                switch (action)
                {
                    case InstallerOptions.INSTALL:
                        return InstallProduct(product, true, UpgradeEnabled, action.ToString());
                    case InstallerOptions.UPGRADE:
                        return InstallProduct(product, false, UpgradeEnabled, action.ToString());
                    case InstallerOptions.UNINSTALL:
                        return UninstallProduct(product);
                    case InstallerOptions.EXTRACT:
                        extractOnly = true;
                        return InstallProduct(product, true, UpgradeEnabled, action.ToString());
                    default:
                        break;
                }
            }

            Program.PrintMessage("Unknown product/component: '" + name + "'");
            return ResultCode.Unknown;
        }

        /// <summary>
        /// For each catalog package of the product, collects the id of its first Core component,
        /// drops packages without one and removes repeats; for example, packages whose first Core
        /// ids are A, A and none give just [A]. Each id is uninstalled in turn. The result is OK or
        /// the code of the last component that failed, so a later failure replaces an earlier one.
        /// </summary>
        private static ResultCode UninstallProduct(Product product)
        {
            // get all the Core components.
            var coreComponents = catalog.packages
                                        .Where(p => p.productId == product.id)
                                        .ToList()
                                        .Select(p => p.componentsV2
                                                    .Where(c => c.componentType == "Core")
                                                    .Select(c => c.componentId)
                                                    .FirstOrDefault())
                                        .ToList();
            coreComponents = coreComponents.Where(id => id != null).ToList();

            coreComponents = coreComponents.Distinct().ToList();

            if (coreComponents.Count == 0)
            {
                Program.PrintMessage("Product '" + product.name + "' has no Core components.");
                return ResultCode.Unknown;
            }

            ResultCode returnCode = ResultCode.OK;
            foreach (var id in coreComponents)
            {
                // requestedVersion is the command-line field; it selects which installation to
                // remove when a component is installed several times.
                var code = UninstallComponent(catalog.GetComponent(id), requestedVersion);
                if (code != ResultCode.OK)
                {
                    returnCode = code;
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Finds the installed record whose ComponentGUID string equals component.id and resolves
        /// the package file path, either from the multiple-install registry or from the singleton
        /// path. It then runs that file through AddOrRemove with add false. Any exception inside is
        /// logged and becomes ResultCode.Error.
        /// </summary>
        private static ResultCode UninstallComponent(Component component, string requestedVersion)
        {
            try
            {
                var installation_current_state = PelsaNix.ProductHelper.GetInstalledPackages(true);
                var installed_package = installation_current_state?.Where(p => p.ComponentGUID.ToString() == component.id)
                                            .FirstOrDefault();

                if (installed_package == null)
                {
                    Program.PrintMessage("Component " + component.name + " is not installed. Bailing out");
                    return ResultCode.NotInstalled;
                }
                string binary_path = null;
                // A multiple-install record keeps one path per installation, chosen by
                // requestedVersion; a singleton record has a single path found by component GUID.
                if (installed_package.isMultipleInstall == true)
                {
                    // new multiple install case
                    binary_path = MultipleInstallationregistry.GetInstalledPackagePath(installed_package.Installations, requestedVersion);
                }
                else
                {
                    // old singleton install case
                    if (installed_package != null)
                    {
                        var installedVersion = new Version(new SemVersion(installed_package.Version).Trim(4).ToString()); //this is totally redundant
                    }

                    binary_path = Util.GetInstalledPackagePath(installed_package.ComponentGUID.ToString());
                }

                // When no usable package file is found, the component's registry entries are
                // force-cleared. The method still returns OK after printing the warning, so this
                // case does not count as a failure in UninstallProduct's combined code.
                if (string.IsNullOrEmpty(binary_path) || !File.Exists(binary_path))
                {
                    QLogger.Log("Package file for component id is either null or not present {0}, cleaning the component", component.id);
                    PelsaNix.RegistryHelper.ForceClearComponent(component.id);
                    Program.PrintMessage("Errors occurred during uninstallation. Some files/processes may remain on system");
                    return ResultCode.OK;
                }

                return AddOrRemove(binary_path);
            }
            catch (Exception ex)
            {
                QLogger.Log("Exception occured in UninstallComponent: "+ ex.Message + " ");
                return ResultCode.Error;
            }

        }

        //method to decide use of flags based on command call using uninstall or install  
        public static ResultCode AddOrRemove(string packageFile, bool add = false)  //add true for install, add fo false for Uninstall
        {
            // By default the tool at PelsaNix.Util.AppLocation runs with the package path as an
            // argument; for example, an uninstall with -force and no config gives the arguments
            // uninstall -silent -force "pkg.msi". When a config file is set, it is appended with
            // -config.
            string process = PelsaNix.Util.AppLocation;
            string flag = add == true ? "install" : "uninstall";
            // A config file is passed on, with or without force.
            string processArgs = string.IsNullOrEmpty(configFile) ? (byForce ? flag + " -silent -force \"" + packageFile + "\"" : flag + " -silent \"" + packageFile + "\"") :
                                                                    (byForce ? flag + " -silent -force \"" + packageFile + "\" -config \"" + configFile + "\" " : flag + " -silent \"" + packageFile + "\" -config \"" + configFile + "\"");

            // An .exe package is itself the process, so its path is left out of the arguments: an
            // install with force and a config gives install -silent -force -config "cfg". The
            // extension check ignores case.
            if (packageFile.ToLower().EndsWith(".exe"))
            {
                process = packageFile;
                processArgs = string.IsNullOrEmpty(configFile) ? flag + " -silent " + (byForce ? "-force" : "") :
                                                                  flag + " -silent " + (byForce ? "-force" : "") + " -config \"" + configFile + "\"";
            }
            int exitCode = 0;

            // Only proceed when running elevated
            if (UACElevation.IsRunAsAdmin())
            {
                // Output lines are streamed to the console through CommandOutputCallback while the
                // command runs. False here means the command could not be started; that is
                // reported as InstallationError and exitCode is not used.
                if (!PelsaNix.Shell.executeShellCommandWithConsoleOutput(process, processArgs, CommandOutputCallback, out exitCode))
                {
                    if (add == true)
                    {
                        Program.PrintMessage("  Could not start installation!");
                    }
                    else
                    {
                        Program.PrintMessage("  Could not start uninstallation!");
                    }
                    return ResultCode.InstallationError;
                }
            }
            else
            {
                // Without elevation nothing is run, and PermissionError is returned for both
                // install and uninstall.
                if (add == true)
                {
                    Program.PrintMessage("  Could not start installation, please run as Administrator");
                }
                else
                {
                    Program.PrintMessage("  Could not start uninstallation, please run as Administrator");
                }
                return ResultCode.PermissionError;
            }

            // Exit codes 0 and 211 print Done and any other code prints Failed. The raw exit code
            // is then cast straight to ResultCode, so the caller receives the package tool's code
            // as a result value.
            Program.PrintMessage(exitCode == 0 || exitCode == 211 ? "  Done!" : "  Failed!");
            return (ResultCode)exitCode;
        }

        /// <summary>
        /// Writes each non-empty output line; exceptions from the console are swallowed so they
        /// cannot interrupt the running command's output handling.
        /// </summary>
        private static void CommandOutputCallback(string output)
        {
            try
            {
                if (!string.IsNullOrEmpty(output))
                    Console.WriteLine(output);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Uses the same Core component query as UninstallProduct. Null ids are dropped before the
        /// empty check, and repeats are removed through a HashSet, whose iteration order need not
        /// follow catalog order. The combined result is OK or the last failing component's code.
        /// </summary>
        private static ResultCode InstallProduct(Product product, bool InstallEnabled, bool UpgradeEnabled, string action)
        {
            // get all the Core components.
            var coreComponents = catalog.packages
                                        .Where(p => p.productId == product.id)
                                        .ToList()
                                        .Select(p => p.componentsV2
                                                    .Where(c => c.componentType == "Core")
                                                    .Select(c => c.componentId)
                                                    .FirstOrDefault())
                                        .ToList();
            coreComponents = coreComponents.Where(id => id != null).ToList();

            if (coreComponents.Count == 0)
            {
                Program.PrintMessage("Product '" + product.name + "' has no Core components.");
                return ResultCode.Unknown;
            }

            // Remove duplicates.
            HashSet<string> set = new HashSet<string>(coreComponents);

            ResultCode returnCode = ResultCode.OK;
            foreach (var id in set)
            {
                var code = InstallComponent(catalog.GetComponent(id), (InstallEnabled ? true : false), UpgradeEnabled, action);
                if (code != ResultCode.OK)
                {
                    returnCode = code;
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Checks, in order, the ZIP install type, an extract/install mismatch, the installed
        /// version against the catalog's selected version, and whether install or upgrade is
        /// allowed. It then downloads the package and runs AddOrRemove with add true. Each failed
        /// check returns its own ResultCode before anything is downloaded.
        /// </summary>
        private static ResultCode InstallComponent(Component component, bool InstallEnabled, bool UpgradeEnabled, string action)
        {
            // installType is compared as text with ZIP_TYPE, ignoring case, while the extract
            // checks below use exact equality with ExtractInstallType.
            if (string.Equals(component.installType?.ToString(), Constants.ZIP_TYPE, StringComparison.OrdinalIgnoreCase))
            {
                Program.PrintMessage("[Error] : " + action + " can't be used for ZIP Type products, only download option available");
                QLogger.Log("Failing " + action + " command as user tried to use " + action + " on ZIP type product");
                return ResultCode.BadInput;
            }

            // With extractOnly set, only extract-type components pass; without it, extract-type
            // components are refused, so each component suits exactly one of the two actions.
            if (extractOnly && (component.installType != Constants.ExtractInstallType))
            {
                Program.PrintMessage($"Component '{component.displayName}' cannot be extracted. Use Install option.");
                return ResultCode.BadInput;
            }

            if (!extractOnly && (component.installType == Constants.ExtractInstallType))
            {
                Program.PrintMessage($"Component '{component.displayName}' cannot be installed. Use Extract option.");
                return ResultCode.BadInput;
            }

            var installation_current_state = PelsaNix.ProductHelper.GetInstalledPackages(true);
            var installed_package = installation_current_state?.Where(p => p.ComponentGUID.ToString() == component.id)
                                        .FirstOrDefault();

            var currSemVersion = new SemVersion();
            var currVersion = new Version();
            bool isCurrInstalled;

            // Only a singleton installation counts as current; a multiple-install record is
            // treated as not installed, so its component takes the fresh-install path.
            if (installed_package != null && installed_package.isMultipleInstall == false)
            {
                currSemVersion = new SemVersion(installed_package.Version);
                // The installed version is trimmed to four parts to give the System.Version form
                // that is compared with the selected package.
                currVersion = new Version(new SemVersion(installed_package.Version).Trim(4).ToString());
                isCurrInstalled = true;
            }
            else
            {
                isCurrInstalled = false;
                currSemVersion = null;
                currVersion = null;
            }

            SemVersion resSemVersion;
            // Selects a catalog package by the command-line version and branch; a null resVersion
            // below means none matched.
            var resPackage = catalog.SelectComponent(component, requestedVersion, requestedBranch, out resSemVersion);
            Version resVersion = resSemVersion.ToSystemVersion();

            if (resVersion == null)
            {
                Program.PrintMessage((string.IsNullOrEmpty(requestedBranch) ? "No package found for component " + component.name + " v" + requestedVersion : "No package found for component " + component.name + " v" + requestedVersion + " on branch " + requestedBranch));
                return ResultCode.WrongVersion;
            }

            // Without force, the install stops here in two cases: the installed version is higher
            // than the selected one, or the four-part versions are equal and the full semantic
            // versions also compare equal. PassIfInstalled turns that stop into OK. For example,
            // installed 3.2 against selected 3.1 reports the higher version. With force, these
            // checks are skipped.
            if ((isCurrInstalled == true) && currVersion > resVersion && !byForce)
            {
                Program.PrintMessage(string.Format("Higher version {0} of component {1} is already installed.", currSemVersion, component.name));
                return (CmdLine.hasOption(clOptions.PassIfInstalled)) ? ResultCode.OK : ResultCode.AlreadyInstalled;
            }
            else if (isCurrInstalled == true && currVersion == resVersion && !byForce && currSemVersion.FullCompareTo(resSemVersion) == 0)
            {
                Program.PrintMessage(string.Format("Component {0} v{1} is already installed", component.name, currSemVersion));
                return (CmdLine.hasOption(clOptions.PassIfInstalled)) ? ResultCode.OK : ResultCode.AlreadyInstalled;
            }

            // An UPGRADE call passes InstallEnabled false, so a component that is not yet
            // installed is reported as NotInstalled, with the latest version, instead of being
            // installed.
            if (isCurrInstalled == false && !InstallEnabled)
            {
                Program.PrintMessage(string.Format("Component {0} is not installed. Latest available version is v{1}.",
                    component.name, resSemVersion));
                return ResultCode.NotInstalled;
            }
            else if (isCurrInstalled == true && !UpgradeEnabled)
            {
                // Reached when the component is installed and UpgradeEnabled is false, which means
                // the selected version is newer or force bypassed the checks above.
                Program.PrintMessage(string.Format("Component {0} v{1} is already installed. Latest available version is v{2}.",
                    component.name, currSemVersion, resSemVersion));
                return ResultCode.NewVersionAvailable;
            }

            string operation = isCurrInstalled ? "Upgrading" : "Installing";

            // Extract takes precedence over the installed state when naming the operation.
            operation = extractOnly ? "Extracting" : operation;

            Program.PrintMessage(string.Format("{0} component {1} v{2}",
                operation, component.name, resSemVersion));
            // Only the first file of the selected package is fetched; a package with no files is a
            // catalog error.
            if (resPackage?.files == null || resPackage.files.Count == 0)
            {
                Program.PrintMessage("  Invalid file token for " + component.name);
                return ResultCode.CatalogError;
            }

            // Pull Package from Cache or Server.
            var fetchedPackagePath = Downloader.GetPackage(resPackage.componentId, resPackage.files[0], false, byForce);
            // byForce is passed to GetPackage along with the first file; a null path means the
            // package could not be obtained.
            if (fetchedPackagePath == null)
            {
                Program.PrintMessage("  Error downloading package!");
                return ResultCode.DownloadError;
            }


            // A missing config file is only logged; AddOrRemove still passes its path to the
            // package tool.
            if (!string.IsNullOrEmpty(configFile) && !File.Exists(configFile))
            {
                QLogger.Log("Config file path invalid");
            }

            // Pass the install to the binary.
            Program.PrintMessage("  " + operation + "...");
            // Extract also runs with add true, so the package tool receives the install flag for
            // it.
            var result = AddOrRemove(fetchedPackagePath, true);

            // On WriteError, the fetched package file is deleted before the code is returned.
            if (result == ResultCode.WriteError)
            {
                File.Delete(fetchedPackagePath);
            }
            return result;

        }

        // Wait for termination of the given process.
        private static bool WaitForProcessTermination(string processName, int timeout_seconds = int.MaxValue)
        {
            // Polls once a second until the named process is gone or the timeout passes, then
            // checks once more; for example, a timeout of 5 gives a 5000 ms limit and about six
            // checks. Returns true only when no process with that name is running at the end.
            Stopwatch timer = new Stopwatch();
            timer.Start();
            // A negative timeout means waiting for up to int.MaxValue milliseconds. The
            // milliseconds are counted in a long, so large timeouts do not overflow.
            while (timer.ElapsedMilliseconds < (timeout_seconds < 0 ? int.MaxValue : (long)timeout_seconds * 1000))
            {
                if (IsTheProcessRunning(processName))
                { 
                    Thread.Sleep(1000);
                }
                else
                {
                    break;
                }
            }

            if (IsTheProcessRunning(processName))
            {
                return false; // Termination Failed
            }

            return true; // Termination Successful

        }

        // Check if the process is already running or not.
        private static bool IsTheProcessRunning(string pname)
        {
            // Compares the exact, case-sensitive ProcessName, which carries no file extension, so
            // pname must be given without one. A process whose name cannot be read is logged and
            // skipped.
            var pArray = Process.GetProcesses();
            foreach (var p in pArray)
            {
                try
                {
                    if (p.ProcessName.Equals(pname))
                        return true;
                }
                catch(Exception e)
                {
                    QLogger.Log(e, "exception while iterating over processes");
                }

            }

            return false;
        }
    }
}
