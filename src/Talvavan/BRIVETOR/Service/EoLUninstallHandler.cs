/*
 * Finds installed end-of-life components and uninstalls each one that lacks a valid license.
 * RemoveEolProducts initializes LIME and walks EoLComponentIds. For each one, CompIdIsInstalled
 * finds the matching installed package, Lime_CheckLicense checks its product and feature IDs, and
 * UninstallPackage runs the package file silently with an uninstall argument. Errors are logged
 * rather than thrown.
 */
using System;
using System.IO;
using PelsaNix.LIME;
using static PelsaNix.Constants;
using System.Windows.Forms;
using PelsaNix;

namespace Talvavan.BRIVETOR.Service
{
    public class EoLUninstallHandler
    {
        /// <summary>
        /// retrieve installed packages
        /// check licenses for each Eol Closed Source Product
        /// uninstall if license is not valid
        /// </summary>
        public static void RemoveEolProducts()
        {
            try
            {
                int cntUninstalled = 0;
                LimeApi.InitializeLime("", LIMELicenseRoot);
                SessionHandler.isLIMEInitialized = false;
                foreach (string eolComponentId in EoLComponentIds)
                {
                    PackageInfo packageInstallGUID;
                    // Each call fetches the installed package list afresh, so the list is read
                    // once per component.
                    if (CompIdIsInstalled(eolComponentId, out packageInstallGUID))
                    {
                        //Check license status, and remove if not valid
                        if (LimeApi.Lime_CheckLicense(packageInstallGUID.productID.ToString(), packageInstallGUID.FeatureGUID.ToString()) !=
                            LimeReturnCodes.LIME_SUCCESS)
                        {
                            QLogger.Log(eolComponentId + " is installed and doesn't have a valid license");
                            // The count rises only when the uninstaller run reports success, and a
                            // failed run is not retried.
                            cntUninstalled = UninstallPackage(packageInstallGUID.PackageFile) ? cntUninstalled + 1 : cntUninstalled;
                        }
                    }
                }
                QLogger.Log($" Uninstalled {cntUninstalled} EoL packages");
            }
            catch (Exception ex)
            {
                // An exception ends the whole loop, so components after the failing one are never
                // checked.
                QLogger.LogException(ex, "Exception while removing eol products");
            }
        }

        /// <summary>
        /// Run uninstaller bootstrapper in silent mode to completely remove the package from the system
        /// </summary>
        private static bool UninstallPackage(string packageFilePath)
        {
            try
            {
                // A missing package file is only logged, and the method falls through to return
                // false.
                if (File.Exists(packageFilePath))
                {
                    QLogger.Log("Uninstalling " + packageFilePath);
                    BRIVETORServiceHost taskRunner = new BRIVETORServiceHost();
                    int exitcode;
                    bool retval = taskRunner.Execute(packageFilePath ?? "", "uninstall  -silent", out exitcode, true, -1);
                    QLogger.Log($"Command Exited with exitcode: {exitcode}");
                    // Success is the runner's boolean result; the exit code is logged but not
                    // checked.
                    return retval;
                }
                else
                {
                    QLogger.Log("The package file - '" + packageFilePath + "' doesn't exist.");
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex,"Exception while removing eol products");
            }
            return false;
        }

        /// <summary>
        /// loop through all product and compare the component GUID 
        /// return the matching component with the product key
        /// </summary>
        private static bool CompIdIsInstalled(string componentId, out PackageInfo retPackageInfo)
        {
            // Assigned first so that the out value is a fresh PackageInfo when no match is found.
            retPackageInfo = new PackageInfo();
            var packageInfo = PelsaNix.ProductHelper.GetInstalledPackages(true);
            if (packageInfo != null)
            {
                foreach (var packageinfo in packageInfo)
                {
                    // This is an exact, case-sensitive match on the string form of ComponentGUID,
                    // and the first matching package wins.
                    if ((packageinfo.ComponentGUID.ToString()) == componentId)
                    {
                        retPackageInfo = packageinfo;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
