/*
 * Upgrades every installed component of a named product. UpgradeProduct filters the installed
 * packages by name, logs in, fetches the catalog and pairs each outdated component with its newest
 * catalog entry. UpgradePackage then takes each pair through DownloadFile, which reuses a cached
 * file or downloads one, and through InstallPackage. InstallPackage runs the installer directly
 * when elevated and through the service otherwise. NewerVersion, set on each PackageInfo during
 * the version check, is later used in messages and file names, so upgrades must go through
 * UpgradeProduct.
 */
using PelsaNix;
using PelsaNix.RestClient;
using Talvavan.BRIVETOR.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Talvavan.BRIVETOR
{
    class PackageUpgrader
    {
        public static ResultCode UpgradeProduct(string productName)
        {
            var installedPackages = ProductHelper.GetInstalledPackages(true);
            // Lower-casing both sides makes the match case-insensitive; entries with a null
            // productName never match.
            installedPackages = installedPackages?.Where(p => p.productName?.ToLower() == productName.ToLower()).ToList();

            if(installedPackages==null || installedPackages.Count==0)
            {
                Console.WriteLine($"Product/Component '{productName}' is not installed.");
                return ResultCode.NotInstalled;
            }

            // The trailing carriage return lets the next status overwrite this line; the blank
            // write after the catalog fetch clears it.
            Console.Write("connecting...\r");
            
            // The login must succeed before CurrentSession is used for the catalog and, later, for
            // signed download URLs; any non-OK code is returned as it is.
            var login = LimeLogin.CheckLogin(true);
            if (login != ResultCode.OK)
                return login;

            Console.Write("Fetching catalog...\r");

            var updater = new CatalogUpdater(LimeLogin.CurrentSession, Constants.QPMCatalog, false);
            updater.CheckForUpdate();
            
            var catalog = updater.currentCatalog;
            Console.Write("                   \r");

            if(catalog==null)
            {
                Console.WriteLine("Error downloading product Catalog.");
                return ResultCode.DownloadError;
            }
            
            var upgrades = new List<Tuple<PackageInfo, PackageComponent>>();
            
            foreach(var component in installedPackages)
            {
                Version currentVersion = new Version(component.Version);

                Console.Write($"{component.componentName} v{currentVersion.FullVersion()}  : ");

                // Catalog components are matched by the installed component's GUID in string form;
                // if none matches, the package and entry stay null and the component is reported
                // as unknown.
                var catalogComponent = catalog.components.Where(c => c.id == component.ComponentGUID.ToString()).FirstOrDefault();

                var package = catalogComponent == null ? null : catalog.GetLatestPackageForComponent(catalogComponent.id);

                // A package can list several entries for one component, so the entry with the
                // highest version wins.
                var theComponent = package?.componentsV2.Where(c => c.componentId == catalogComponent.id).OrderByDescending(c => new Version(c.version).FullVersion()).FirstOrDefault();

                if (theComponent != null)
                {
                    Version newVersion = new Version( theComponent.version);
                    // The comparison is strict, so an equal version counts as current; for
                    // example, installed 2.1 against catalog 2.3 queues an upgrade.
                    if (newVersion.FullVersion() > currentVersion.FullVersion())
                    {
                        component.NewerVersion = newVersion.FullVersion().ToString();
                        Console.WriteLine($"v{newVersion.FullVersion()} available");
                        upgrades.Add(Tuple.Create(component,theComponent));
                    }
                    else
                    {
                        Console.WriteLine("current");
                    }
                }
                else
                {
                    Console.WriteLine("Unknown component");
                }
            }

            if(upgrades.Count==0)
            {
                Console.WriteLine("No upgrade required");
                return ResultCode.OK;
            }

            // Every queued upgrade is attempted even after a failure, and the last non-OK code is
            // kept; a DownloadError followed by a success still returns DownloadError.
            ResultCode result = ResultCode.OK;
            foreach(var upgrade in upgrades)
            {
                ResultCode upgradeResult = UpgradePackage(upgrade.Item1, upgrade.Item2);
                if (upgradeResult != ResultCode.OK)
                {
                    result = upgradeResult;
                }
            }

            return result;
        }

        private static ResultCode UpgradePackage(PackageInfo Info, PackageComponent package)
        {
            Console.WriteLine($"Upgrading {Info.componentName} to v{Info.NewerVersion}");

            // Only the first file token is used for the download.
            if(package.fileTokens == null || package.fileTokens.Count == 0)
            {
                Console.WriteLine($"  Invalid file token for {Info.componentName}, skipping");
                return ResultCode.CatalogError;
            }

            var packageFile = DownloadFile(Info, package.fileTokens[0]);

            if (packageFile == null)
            {
                Console.WriteLine("  Error downloading package!");
                return ResultCode.DownloadError;
            }

            return PackageUpgrader.InstallPackage(packageFile);
        }

        private static string DownloadFile(PackageInfo Info, string fToken)
        {
            // The cache path is the cache root, then the component GUID, then the token; a
            // .brivetor or .exe file already there is reused without downloading, with the first
            // match taken (case-sensitive suffix check).
            var folder = System.IO.Path.Combine(Constants.BRIVETORPackageCache, Info.ComponentGUID.ToString(), fToken);

            if(System.IO.Directory.Exists(folder))
            {
                var brivetorFiles = System.IO.Directory.GetFiles(folder, "*.*").Where(s => s.EndsWith(".brivetor") || s.EndsWith(".exe")).ToList();

                if(brivetorFiles.Count>0)
                {
                    return brivetorFiles[0];
                }
            }

            // Download from server

            return DownloadPackageFromServer(folder, fToken, Info.componentName, Info.NewerVersion);
        }

        private static string DownloadPackageFromServer(string targetDir, string fToken, string productName, string productVersion)
        {
            try
            {
                // Create target directory
                System.IO.Directory.CreateDirectory(targetDir);
                
                // Fetch token based URL from server
                var session = LimeLogin.CurrentSession;
                // Runs the signed-URL request on the thread pool and blocks until it yields the
                // URL.
                var url = Task.Run(() => session.GetSignedURL(fToken)).Result;
                var filename = System.IO.Path.Combine(targetDir, productName + "_" + productVersion + ".brivetor");

                // The file is saved as .brivetor unless the URL's extension begins with .exe;
                // StartsWith still accepts extra characters after ".exe".
                if(System.IO.Path.GetExtension(url).ToLower().StartsWith(".exe"))
                {
                    filename = System.IO.Path.ChangeExtension(filename, ".exe");
                }

                Console.WriteLine("  Downloading package: " + System.IO.Path.GetFileName(filename) );

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(new Uri(url), filename);
                    return filename;
                }

            }
            catch (Exception x)
            {
                // Any failure is logged and null is returned, which the caller reports as a
                // download error; the created directory is left in place.
                QLogger.Log($"  Exception occured: {x.Message}");
            }
            return null;
        }

        private static ResultCode InstallPackage(string packageFile)
        {
            // By default this application is launched with the install verb on the package, but an
            // .exe package is run on its own with just -silent.
            var AppName = Util.AppLocation;
            var args = $"install -silent \"{packageFile}\"";

            if (packageFile.ToLower().EndsWith(".exe"))
            {
                AppName = packageFile;
                args = $"-silent";
            }

            int ExitCode = 0;

            Console.WriteLine($"  Installing...");

            // An elevated process runs the installer itself; otherwise the command goes to the
            // BRIVETOR service, and failing to reach it is reported as a permission error.
            if (UACElevation.IsRunAsAdmin())
            {
                string consoleOut;
                if (!Shell.executeShellCommand(AppName, args, out consoleOut, out ExitCode, null, 60000))
                {
                    Console.WriteLine("  Could not start installation!");
                    return ResultCode.InstallationError;
                }
            }
            else
            {
                if(!RunBRIVETORServiceCommand(AppName, args, out ExitCode))
                {
                    Console.WriteLine("  Could not start installation, please run as Administrator");
                    return ResultCode.PermissionError;
                }
            }

            // The installer's exit code is read as a ResultCode and becomes this method's result.
            Console.WriteLine(ExitCode == (int)ResultCode.OK ? $"  Done!" : $"  Installation failed! Error {ExitCode} - {(ResultCode)ExitCode}");
            
            return (ResultCode)ExitCode;
        }

        private static bool RunBRIVETORServiceCommand(string command, string args, out int exitcode)
        {
            // exitcode is preset so it has a value on every return path, including connection
            // failure and exceptions.
            exitcode = 198;

            try
            {
                var service = new BRIVETORServiceClient(true);
                if (!service.Connected)
                    return false;

                QLogger.Log("Running command using BRIVETORService: {0} {1}", command, args);

                // The timeout is converted from minutes to seconds, so 10 minutes becomes 600; a
                // false return from Execute falls through to return false.
                if (service.Execute(command, args, out exitcode, true, Constants.InstallTimeoutMinutes * 60))
                    return true;
            }
            catch (Exception x)
            {
                QLogger.LogException(x, "RunBRIVETORServiceCommand");
            }

            return false;
        }

    }
}
