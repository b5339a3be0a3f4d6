/*
 * Prints product information from the local catalog, either as fixed-width console text or as
 * serialized objects (JSON output mode). ShowPackageInfo stores its three flags in static fields
 * and then picks a path: an existing package file goes to ShowBRIVETORPackageInfo, and anything
 * else goes to ShowProductInfo. ShowProductInfo loads the catalog and filters products by name.
 * When a single name is given, it first lets TryShowProductInfoMultipleInstall handle a
 * multiple-install package; that method in turn uses GetVersionsInfoMultipleInstall and
 * DisplayProductWithComponentsInfoMultipleInstall. All helpers read the static flags, so
 * ShowPackageInfo must set them before any of the helpers run.
 */
using System;
using System.Collections.Generic;
using PelsaNix;
using PelsaNix.RestClient;
using System.Linq;

namespace Talvavan.BRIVETOR
{
    internal class PackageInfoDumper
    {
        /// <summary>
        /// Static switches shared by every method in the class; each ShowPackageInfo call
        /// overwrites them, and they keep their values between calls.
        /// </summary>
        static bool isJsonOutput;
        static bool isAddonDetailOutput;
        static bool showOnlyInstalled;

        /// <summary>
        /// The isc argument sets isAddonDetailOutput, which turns on the per-component breakdown;
        /// showInstalledInfo limits output to installed products.
        /// </summary>
        public static PelsaNix.ResultCode ShowPackageInfo(PelsaNix.RuntimeInfo info, bool isJson = false, bool isc = false, bool showInstalledInfo = false)
        {
            isJsonOutput = isJson;
            showOnlyInstalled = showInstalledInfo;
            isAddonDetailOutput = isc;

            // A null or nonexistent package file falls through to the catalog view, using
            // info.ComponentName as the product filter; a null name lists every product.
            if (info.PackageFile != null && System.IO.File.Exists(info.PackageFile))
            {
                return ShowBRIVETORPackageInfo(info);
            }
            else
            {
                return ShowProductInfo(info.ComponentName);
            }
        }

        static PelsaNix.ResultCode ShowBRIVETORPackageInfo(PelsaNix.RuntimeInfo info)
        {
            return ResultCode.NotImplemented;
        }

        /// <summary>
        /// Builds the version summary for one product: the catalog's newest version plus one entry
        /// per installation, numbered from 1 in list order. For example, two installations give
        /// indices 1 and 2. A null or empty list gives an empty installedVersions list, not null,
        /// and availableVersion is null when newestVersion or its version is null.
        /// </summary>
        private static VersionInfoMultipleInstall GetVersionsInfoMultipleInstall(List<InstallVersionInfo> installations,
            GuiVersionInfo newestVersion)
        {
            VersionInfoMultipleInstall versionMultipleInstall = new VersionInfoMultipleInstall
            {
                installedVersions = new List<InstalledVersionMultipleInstall>(),
                availableVersion = newestVersion?.version?.ToString() 
            };

            // For a null list, the lifted comparison null > 0 is false, so the loop is skipped.
            if (installations?.Count > 0)
                {
                    int index = 1;
                    foreach (var ver in installations)
                    {
                        versionMultipleInstall.installedVersions.Add(new InstalledVersionMultipleInstall
                        {
                            index = index,
                            installLocation = ver.InstallLocation,
                            version = ver.version.ToString()
                        });
                        index++;
                    }
            }
             return versionMultipleInstall;
        }

        /// <summary>
        /// Returns true only when the installed package is flagged as multiple-install; by then
        /// output has been printed and resultCode holds the outcome. Otherwise it prints nothing
        /// and returns false with resultCode OK, and the caller falls back to the normal table. The
        /// catalog and installation lookups run even when the result is false.
        /// </summary>
        private static bool TryShowProductInfoMultipleInstall(Catalog catalog,
            Product product, bool isJsonOutput, out ResultCode resultCode)
        {
            resultCode = ResultCode.OK;
            bool isMultipleInstall = false;
            List<ProductInfoMultipleInstall> products = new List<ProductInfoMultipleInstall>();
            GuiVersionInfo newestVersion;
            List<GuiVersionInfo> availableVersions = ProductHelper.
                GetAvailableVersionsForProduct(catalog,false, product, out newestVersion);
            DateTime installDate;
            List<InstallVersionInfo> installations = ProductHelper.
                GetInstalledVersionForProduct(product?.id, out installDate);
            // Uses a null-safe id lookup, so a null product gives a null id here rather than an
            // exception.
            var installedPackage = ProductHelper.GetInstalledPackage(product?.id);

            if (installedPackage != null && installedPackage.isMultipleInstall)
            {
                isMultipleInstall = true;
                if (!isJsonOutput)
                {
                    // Even in text mode, both branches print serialized objects rather than a
                    // table: either the per-component breakdown or the version summary alone.
                    if (isAddonDetailOutput)
                    {
                        resultCode = DisplayProductWithComponentsInfoMultipleInstall(
                            catalog,product, installations, newestVersion);
                    }
                    else{ 
                            // Without the addon detail flag, only the product-level summary is
                            // printed, and resultCode stays OK.
                            var version = GetVersionsInfoMultipleInstall(installations, newestVersion);
                            Console.WriteLine(Util.SerialzeObject<VersionInfoMultipleInstall>(version));
                    }
                }
                else
                {
                    // JSON mode keeps each installation's install date, which the text summary
                    // leaves out.
                    List<InstalledVersion> installedVersions = new List<InstalledVersion>();
                    foreach (var ver in installations)
                    {
                        installedVersions.Add(new InstalledVersion(ver.version.ToString(), ver.InstallLocation,ver.InstallationDate));
                    }

                    ProductInfoMultipleInstall productInfo;
                    // With showOnlyInstalled, null is passed for the available-version list, and
                    // the object is printed through the null-ignoring serializer.
                    if (showOnlyInstalled)
                    {
                        productInfo = new ProductInfoMultipleInstall(product.name, product.displayName,
                          installedVersions, null, product.isInternal);
                    }
                    else
                    {
                        // Available versions are listed newest first.
                        productInfo = new ProductInfoMultipleInstall(product.name, product.displayName,
                                                                  installedVersions, availableVersions?.OrderByDescending(x => x.version).ToList(), product.isInternal);
                    }
                    products.Add(productInfo);
                    // Wraps the single product in a list, stamped with the catalog's lastChanged
                    // value converted to DateTime.
                    var productInfoToDisplay = new DisplayProductInfoMultipleInstall(products) 
                    { CatalogTimestamp = Convert.ToDateTime(catalog.lastChanged) };

                    Console.WriteLine(Util.SerialzeObjectIgnoringNull(productInfoToDisplay));
                }
            }
            return isMultipleInstall;
        }

        /// <summary>
        /// Treats as core components the ids listed by features with a non-null featureType, with
        /// duplicates and nulls removed. If there are none, it reports Unknown. Each component is
        /// resolved in the catalog and paired with its installed versions and latest catalog
        /// version. A component missing from the catalog prints what has been gathered so far and
        /// then returns UnknownComponent.
        /// </summary>
        private static ResultCode DisplayProductWithComponentsInfoMultipleInstall(Catalog catalog, 
            Product product, List<InstallVersionInfo> installedVersions,
            GuiVersionInfo newestVersion)
        {
            // Distinct runs before the null filter, so at most one null survives here and the next
            // line removes it.
            var coreComponents = product.features.Where(f => f.featureType != null).SelectMany(f => f.components).Distinct().ToList();
            coreComponents = coreComponents.Where(id => id != null).ToList();
            if (coreComponents.Count == 0)
            {
                Program.PrintMessage("Product '" + product.name + "' has no Core components.", true);
                return ResultCode.Unknown;
            }

            ProductInfoWithComponentsMultipleInstall productInfoWithComponents =
                new ProductInfoWithComponentsMultipleInstall();

            // The product-level entry reuses the same numbering as the plain summary.
            productInfoWithComponents.product = GetVersionsInfoMultipleInstall(installedVersions, newestVersion);
            productInfoWithComponents.components = new List<ComponentInfoMultipleInstall>();


            // Installed packages are fetched once with excludeBRIVETOR set, and reused for every
            // component.
            var componentsInfo = ProductHelper.GetInstalledPackages(excludeBRIVETOR: true);
            foreach (var componentId in coreComponents)
            {
                var comp = catalog.GetComponent(componentId);
                if (comp == null)
                {
                    // Prints the partial result, with the components resolved so far, before
                    // reporting the error.
                    Console.WriteLine(Util.SerialzeObject(productInfoWithComponents));
                    Program.PrintMessage("Cannot find some of the components for product " + product.name + " in the catalog", true);
                    return ResultCode.UnknownComponent;
                }
                // Matches by comparing Guid.ToString(), which is lowercase with hyphens, to the
                // catalog id as a plain string, so an id in any other form finds no installation.
                var installation = componentsInfo.Where(C => C.ComponentGUID.ToString() == comp.id).FirstOrDefault()?.
                    Installations;

                VersionInfoMultipleInstall versionInfo = new VersionInfoMultipleInstall();

                versionInfo.installedVersions = new List<InstalledVersionMultipleInstall>();
                // availableVersion is null when the catalog has no version for the component name.
                versionInfo.availableVersion = catalog.GetLatestVersionForComponent(comp.name)?.ToString();

                // Numbering restarts at 1 for each component.
                int index = 1;

                if (installation != null && installation.Count > 0)
                {
                    foreach (var ver in installation)
                    {
                        versionInfo.installedVersions.Add(new InstalledVersionMultipleInstall
                        {
                            index = index,
                            installLocation = ver.InstallLocation,
                            version = ver.version.ToString()
                        });
                        index++;
                    }
                }

                ComponentInfoMultipleInstall componentInfo = new ComponentInfoMultipleInstall()
                {
                    featureName = comp.displayName,
                    versionInfo = versionInfo
                };
                productInfoWithComponents.components.Add(componentInfo);
            }
            Console.WriteLine(Util.SerialzeObject(productInfoWithComponents));
            return ResultCode.OK;
        }

        /// <summary>
        /// Lists catalog products matching productName, or all products when it is null, and
        /// chooses the exit code. The codes are CatalogReadError when the catalog cannot be read,
        /// CatalogError when nothing matches, NotInstalled when no listed product has an installed
        /// version, NewVersionAvailable when any is upgradable, and OK otherwise. Early returns
        /// also come from the multiple-install path and from component errors.
        /// </summary>
        static PelsaNix.ResultCode ShowProductInfo(string productName)
        {
            bool newVersionAvailable = false;
            bool isInstalled = false;
            List<ProductInfo> productInfo = new List<ProductInfo>();

            CatalogUpdater updater = new CatalogUpdater(Constants.QPMCatalog, true);
            Catalog catalog = updater?.currentCatalog;
            if (catalog != null)
            {
                if (!isJsonOutput)
                {
                    // The catalog header is printed only in text mode, where it would otherwise
                    // corrupt JSON output, but it is always logged.
                    Console.WriteLine(string.Format("Catalog version is {0}, last modified at {1} (local time)", catalog.version, updater.lastUpdated));
                }
                QLogger.Log("Catalog version is {0}, last modified at {1} (local time)", catalog.version, updater.lastUpdated);

                // Matching is case-insensitive because both sides are lowercased, and results are
                // sorted by name. ToList never returns null, so only the count check matters.
                var products = catalog.products.Where(p => productName == null || productName.ToLower() == p.name.ToLower()).OrderBy(p => p.name).ToList();
                if (products != null && products.Count > 0)
                {
                    ResultCode result;
                    // The multiple-install path is tried only for an explicit name, and only for
                    // the first match; listing all products always uses the table.
                    if (!string.IsNullOrEmpty(productName) && TryShowProductInfoMultipleInstall(catalog, products[0], isJsonOutput, out result))
                    {
                        return result;
                    }
                    if (!isJsonOutput)
                    {
                        // Each column is 35 wide; the separator is 33 dashes plus 2 spaces per
                        // column, which also totals 35.
                        Console.WriteLine(string.Format("{0,-35}{1,-35}{2,-35}", "Product", "Installed", "Available"));
                        Console.WriteLine(new string('-', 33) + new string(' ', 2) + new string('-', 33) + new string(' ', 2) + new string('-', 33) + new string(' ', 2));
                    }

                    foreach (var product in products)
                    {
                        DateTime instDate;
                        List<GuiVersionInfo> availableVersions = ProductHelper.GetAvailableVersionsForProduct(catalog,false, product, out GuiVersionInfo newestVersion);
                        var installedVersions = ProductHelper.GetInstalledVersionForProduct(product.id, out instDate);
                        // The highest installed version is used for display.
                        var installedVersion = installedVersions?.OrderByDescending(i => i.version).FirstOrDefault();
                        var package = ProductHelper.GetInstalledPackage(product.id);

                        // One installed product is enough to avoid the NotInstalled result at the
                        // end.
                        if (installedVersion != null)
                        {
                            isInstalled = true;
                        }

                        // Shows as, for example, "v2.1.0", or as an empty column when nothing is
                        // installed.
                        string installedString = installedVersion == null ? "" : $"v{installedVersion.version}";

                        // Accumulates across products: any single upgradable product makes the
                        // final result NewVersionAvailable.
                        bool isUpgradable = ProductHelper.IsUpgradeAvailable(newestVersion, installedVersions);
                        if (isUpgradable)
                            newVersionAvailable = true;
                        string newString = isUpgradable ? " [upgrade]" : "";

                        List<ProductComponentInfo> components = null;
                        // Without addon detail, components stays null in the JSON ProductInfo.
                        // With addon detail but several matching products, it stays an empty list.
                        if (isAddonDetailOutput)
                        {
                            components = new List<ProductComponentInfo>();
                        }
                        // The component breakdown is produced only when exactly one product
                        // matched.
                        if (isAddonDetailOutput && products.Count == 1)
                        {

                            var coreComponents = product.features.Where(f => f.featureType != null)
                                                                 .SelectMany(f => f.components)
                                                                 .Distinct().ToList();
                            coreComponents = coreComponents.Where(id => id != null).ToList();
                            if (coreComponents.Count == 0)
                            {
                                // Returns before any product row or JSON document is printed.
                                Program.PrintMessage("Product '" + product.name + "' has no Core components.", true);
                                return ResultCode.Unknown;
                            }


                            var componentsInfo = ProductHelper.GetInstalledPackages(excludeBRIVETOR: true);
                            foreach (var componentId in coreComponents)
                            {
                                var comp = catalog.GetComponent(componentId);
                                if (comp == null)
                                {
                                    Program.PrintMessage("Cannot find the component for product " + product.name + " in the catalog", true);
                                    return ResultCode.UnknownComponent;
                                }
                                // Uses the same GUID-string match against the catalog id as the
                                // multiple-install breakdown.
                                var installedComp = componentsInfo.Where(C => C.ComponentGUID.ToString() == comp.id).FirstOrDefault();

                                SemVersion installedCompVersion = installedComp == null ? null : new SemVersion(installedComp?.Version);

                                var installedCompInfo = installedCompVersion == null ? "" : $"v{installedCompVersion}";
                                var availableCompInfo = catalog.GetLatestVersionForComponent(comp.name);
                                if (isJsonOutput)
                                {
                                    if (isAddonDetailOutput)
                                    {
                                        // JSON lists up to the 15 newest catalog versions of the
                                        // component, ordered by semantic version rather than as
                                        // text.
                                        var allVersions = catalog.GetAllVersionForComponent(comp.name).OrderByDescending(c => new SemVersion(c)).
                                            Take(15).ToList();
                                        components.Add(new ProductComponentInfo(comp.name, comp.displayName, installedCompInfo, allVersions));
                                    }
                                }
                                else
                                {
                                    // In text mode, component rows are printed before their
                                    // product's row, which comes below.
                                    Console.WriteLine(string.Format("{0,-35}{1,-35}v{2,-34}", comp.name, installedCompInfo, availableCompInfo));
                                }
                            }
                        }
                        if (!isJsonOutput)
                        {
                            // With showOnlyInstalled, every product gets its own "Feature" header,
                            // but its row appears only when an installed package exists.
                            if (showOnlyInstalled)
                            {
                                Console.WriteLine(string.Format("\n{0,-35}{1,-35}{2,-35}", "Feature", "Installed", "Available"));
                                Console.WriteLine(new string('-', 33) + new string(' ', 2) + new string('-', 33) + new string(' ', 2) + new string('-', 33) + new string(' ', 2));
                                if (package != null)
                                {
                                    Console.WriteLine(
                                        string.Format("{0,-35}{1,-35}v{2,-34} {3}", product.name, installedString, newestVersion?.version, newString));
                                }
                            }
                            else
                            {
                                // Without the filter, every matching product gets a row, with the
                                // installed column empty when nothing is installed.
                                Console.WriteLine(
                                  string.Format("{0,-35}{1,-35}v{2,-34} {3}", product.name, installedString, newestVersion?.version, newString));
                            }
                        }
                        else
                        {
                            // In JSON mode, each product is added unless showOnlyInstalled is set
                            // and no package is installed. Installed data comes from the package
                            // record, so its fields may be null.
                            ProductInfo pInfo = null;
                            if (!showOnlyInstalled)
                            {
                                pInfo = new ProductInfo(product.name, product.displayName, new InstalledVersion(package?.Version, package?.installLocation, instDate),
                                                                              availableVersions.OrderByDescending(x => x.version).ToList(),
                                                                              components, product.isInternal);
                            }
                            else
                            {
                                if (package != null)
                                {
                                    pInfo = new ProductInfo(product.name, product.displayName, new InstalledVersion(package?.Version, package?.installLocation, instDate),
                                      product.isInternal);
                                }
                            }
                            if(pInfo != null)
                            { 
                                productInfo.Add(pInfo);
                            }
                        }
                    }
                    // All products are serialized together as one document, after the loop.
                    if (isJsonOutput)
                    {
                        var prodInfoToDisplay = new DisplayProductInfo(productInfo)
                        { CatalogTimestamp = Convert.ToDateTime(catalog.lastChanged) };
                        Console.WriteLine(Util.SerialzeObjectIgnoringNull(prodInfoToDisplay));
                    }
                }
                else
                {
                    string err = "Product not found in catalog.";
                    if (!isJsonOutput)
                    {
                        Console.WriteLine(err);
                    }
                    else
                    {
                        // In JSON mode, the error goes out as a serialized DisplayError instead of
                        // plain text; it is logged in both modes.
                        Console.WriteLine(Util.SerialzeObject(new DisplayError(errorCode: 203, errorMessage: err)));
                    }
                    QLogger.LogError(err);
                    return ResultCode.CatalogError;
                }
            }
            else
            {
                string err = "Error Reading Product Catalog.";
                if (!isJsonOutput)
                {
                    Console.WriteLine(err);
                }
                else
                {
                    Console.WriteLine(Util.SerialzeObject(new DisplayError(errorCode: 202, errorMessage: err)));
                }
                QLogger.LogError(err);
                return ResultCode.CatalogReadError;
            }

            // NotInstalled takes precedence. For example, product A not installed and product B
            // installed with an upgrade sets both flags, giving NewVersionAvailable. When nothing
            // is installed, the result is NotInstalled.
            if (!isInstalled)
            {
                return ResultCode.NotInstalled;
            }
            else if (!newVersionAvailable)
            {
                return ResultCode.OK;
            }
            else
            {
                return ResultCode.NewVersionAvailable;
            }
        }
    }
}
