/*
 * Checks the installed components of one product against the downloaded product catalog and
 * upgrades each component that has a newer version. UpgradeProduct matches installed packages by
 * name, finds each component's latest catalog package and its highest version, prints a status for
 * each component, and collects pairs of installed info and catalog entry. Only after the whole
 * list is built does it call UpgradePackage on each pair. UpgradePackage downloads the component's
 * first file and passes the local path to ComponentInstaller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelsaNix;
using PelsaNix.RestClient;

namespace Talvavan.BRIVETOR
{
    class ProductInstaller
    {
        public static ResultCode UpgradeProduct(string productName)
        {
            var currentProducts = ProductHelper.GetInstalledPackages(true);
            // Name matching ignores case by lowering both sides; a package whose productName is
            // null yields null and never matches.
            currentProducts = currentProducts?.Where(p => p.productName?.ToLower() == productName.ToLower()).ToList();
            // A null result from GetInstalledPackages also reaches this branch through the
            // null-conditional above, and is reported as not installed.
            if (currentProducts == null || currentProducts.Count == 0)
            {
                Program.PrintMessage($"Product/Component '{productName}' is not installed.", true);
                return ResultCode.NotInstalled;
            }

            var catalog = Downloader.GetCatalog(false, false, false);
            
            if (catalog == null)
            {
                Program.PrintMessage($"Error downloading Product Catalog.", true);
                return ResultCode.DownloadError;
            }
            var upgrades = new List<Tuple<PackageInfo, PackageComponent>>();
            foreach (var component in currentProducts)
            {
                SemVersion current = new SemVersion(component.Version);

                // Console.Write leaves the line open so that the status printed below finishes the
                // same line.
                Console.Write($"{component.componentName} v{current.FullVersion()}  : ");

                var catalogComponentGUID = catalog.components.
                                          Where(c => c.id == component.ComponentGUID.ToString()).
                                          FirstOrDefault();

                // A component whose GUID is absent from the catalog gets no package, so
                // newComponent stays null and the component is reported as unknown.
                Package package = (catalogComponentGUID == null) ? null : catalog.GetLatestPackageForComponent(catalogComponentGUID.id);

                // Picks the highest version of this component in the latest package. Versions are
                // compared through SemVersion.FullVersion, not as strings.
                PackageComponent newComponent = package?.componentsV2.Where(c => c.componentId == catalogComponentGUID.id).OrderByDescending(c => new SemVersion(c.version).FullVersion()).FirstOrDefault();

                if (newComponent != null)
                {
                    SemVersion available = new SemVersion(newComponent.version);

                    // Only a strictly higher version is queued; an equal or lower catalog version
                    // counts as current.
                    if (available.FullVersion() > current.FullVersion())
                    {
                        // UpgradePackage reads NewerVersion for its message, so it must be set
                        // before the pair is queued.
                        component.NewerVersion = available.FullVersion().ToString();
                        Program.PrintMessage($"v{available.FullVersion()} available", true);
                        upgrades.Add(Tuple.Create(component, newComponent));
                    }
                    else
                    {
                        Program.PrintMessage($"current", true);
                    }
                }
                else
                {
                    Program.PrintMessage($"Unknown component", true);
                }
            }

            if (upgrades.Count == 0)
            {
                Program.PrintMessage($"No upgrade required", true);
                return ResultCode.OK;
            }

            // A failed component leaves its error as the overall result.
            ResultCode result = ResultCode.OK;
            // Every queued upgrade is attempted even after one fails; when several fail, the code
            // of the last failure is returned.
            foreach (var upgrade in upgrades)
            {
                ResultCode upgradeResult = UpgradePackage(upgrade.Item1, upgrade.Item2);
                if (upgradeResult != ResultCode.OK)
                {
                    result = upgradeResult;
                }
            }
            return result;
        }

        static ResultCode UpgradePackage(PackageInfo Info, PackageComponent package)
        {
            Program.PrintMessage($"Upgrading {Info.componentName} to v{Info.NewerVersion}", true);
            // An empty token or file list is treated as a catalog fault, and the component is
            // skipped before any download.
            if (package.fileTokens == null || package.fileTokens.Count == 0 || package.files == null || package.files.Count == 0)
            {
                Program.PrintMessage($"  Invalid file token for {Info.componentName}, skipping", true);
                return ResultCode.CatalogError;
            }

            Guid componentGUID = Info.ComponentGUID;

            // Only the first entry of files is downloaded, keyed by the installed component's
            // GUID.
            string path = Downloader.GetPackage(componentGUID.ToString(), package.files[0], false, false);
            
            if (path == null)
            {
                Program.PrintMessage($"  Error downloading package!", true);
                return ResultCode.DownloadError;
            }

            // The result of ComponentInstaller.AddOrRemove becomes this component's result.
            return ComponentInstaller.AddOrRemove(path, true);
        }
    }
}
