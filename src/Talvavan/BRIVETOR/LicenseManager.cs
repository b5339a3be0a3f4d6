/*
 * Wraps a licensing-library (LIME) session for a command-line tool: it checks login, initializes
 * the library once per process, then lists, activates, deactivates, refreshes, purges and checks
 * licenses. Most public operations start with initialize, which verifies the login when online and
 * then calls InitializeLIME; that method sets up logging callbacks and the library for the current
 * user and license root folder. The static isLIMEInitialized flag makes later calls skip that
 * setup. Product names and IDs are resolved through GetCatalog. Async session calls are run with
 * blocking waits, and outcomes are reported both as ResultCode values and as console text via
 * Program.PrintMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using PelsaNix;
using PelsaNix.LIME;
using PelsaNix.RestClient;
using PelsaNix.LIME.Model;

namespace Talvavan.BRIVETOR
{
    public static class LicenseManager
    {
        /// <summary>
        /// Process-wide flag, set only after the library reports success. Once it is true,
        /// InitializeLIME returns at once, so the user and callbacks from the first successful call
        /// stay in effect; nothing shown resets it.
        /// </summary>
        private static bool isLIMEInitialized = false;

        /// <summary>
        /// Online mode checks the login first and passes any non-OK code through unchanged. Offline
        /// mode, used by Print, Purge and CheckLicenseInLime, skips that check. Any library setup
        /// failure becomes LicenceError.
        /// </summary>
        public static ResultCode initialize(bool isOnline = true)
        {
            if (isOnline)
            {
                ResultCode code = LimeLogin.CheckLogin(false, false);
                if (code != ResultCode.OK)
                {
                    return code;
                }
            }

            if(!LicenseManager.InitializeLIME(isOnline))
            {
                return ResultCode.LicenceError;
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Returns the flag rather than the library's return code, so repeat calls after success
        /// are a cheap true. After a failure the flag stays false and the next call repeats the
        /// whole setup, including registering the callbacks again.
        /// </summary>
        public static bool InitializeLIME(bool isOnline = true)
        {

            if (!isLIMEInitialized)
            {
                int debugLevel;
                // DebugLevel comes from the service's registry key. A missing or non-numeric value
                // falls back to 1, which forwards only errors. Levels are cumulative: 2 adds
                // warnings and 3 adds info messages, while 0 or a negative value registers no
                // callback.
                if (!Int32.TryParse(RegistryHelper.HKLMreadValue("SYSTEM\\CurrentControlSet\\Services\\BRIVETORService", "DebugLevel"), out debugLevel))
                    debugLevel = 1;

                if (debugLevel >= 1)
                    LimeApi.Lime_SetErrorCallback(msg => QLogger.LogError($"[LIME] {msg}"));
                if (debugLevel >= 2)
                    LimeApi.Lime_SetWarningCallback(msg => QLogger.LogWarning($"[LIME] {msg}"));
                if(debugLevel >= 3)
                    LimeApi.Lime_SetInfoCallback(msg => QLogger.Log($"[LIME] {msg}"));
                

                var user = LimeLogin.CurrentSession.GetLoggedInUser();

                // Only online initialization insists on a logged-in user. Offline, a null user is
                // replaced by an empty string just below and setup continues.
                if (isOnline && string.IsNullOrEmpty(user))
                {
                    QLogger.LogError($"Failed to get logged in user information for LIME initialization");
                    return false;
                }

                user = user ?? "";

                QLogger.Log("CLI LicenseManager initializing LIME");
                // A failure is only printed here. The flag stays false, so the method returns
                // false and initialize maps that to LicenceError.
                if((LimeReturnCodes)LimeApi.InitializeLime(user, Constants.LIMELicenseRoot) != LimeReturnCodes.LIME_SUCCESS)
                {
                    Program.PrintMessage("LIME initialization failed", true);
                }
                else
                {
                    isLIMEInitialized = true;
                }
            }

            return isLIMEInitialized;
        }

        /// <summary>
        /// Initializes online, runs recovery and then verification. The recovery result only
        /// produces its own warning and does not stop verification. The table is printed only when
        /// verification succeeded, and Print's return value is discarded, so the caller sees the
        /// verification result.
        /// </summary>
        public static ResultCode RecoverAndVerify(bool print = true)
        {
            ResultCode result = initialize();
            if(result != ResultCode.OK)
            {
                return result;
            }

            LicenseManager.Recover();
            result = Verify();
            if (result == ResultCode.OK && print)
                Print();

            return result;
        }

        /// <summary>
        /// Blocks the caller on the async RecoverLicense by running it on the thread pool and
        /// reading Task.Result. An exception inside the task would surface as an
        /// AggregateException.
        /// </summary>
        private static bool Recover()
        {
            QLogger.Log("CLI LicenseManager calling LIME.RecoverLicense");
            bool result = System.Threading.Tasks.Task.Run(async () => await LimeLogin.CurrentSession.RecoverLicense()).Result;
            if (!result)
            {
                Program.PrintMessage("Warning: License recovery failed!", true);
            }

            return result;
        }

        private static ResultCode Verify()
        {
            QLogger.Log("CLI LicenseManager calling LIME.VerifyLicense");

            // Printed without a line break; the next message completes the line with either
            // nothing or the failure text.
            Program.PrintMessage("Verifying and refreshing licences... ", false);
            // The integer from VerifyLicense is compared with the numeric value of ResultCode.OK.
            // Any other value becomes LicenceError, so the specific code survives only in the
            // printed message.
            int code = System.Threading.Tasks.Task.Run(async () => await LimeLogin.CurrentSession.VerifyLicense()).Result;
            Program.PrintMessage(code == (int)ResultCode.OK ? "" : $" Failed with error {code}!", true);

            if (code != (int)ResultCode.OK)
            {
                return ResultCode.LicenceError;
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// The filter is lowercased and must equal a product name, license group ID or activation
        /// ID exactly. The method collects (product, license) pairs from the licenses known
        /// offline, sorts them by product name, and prints either a table or verbose blocks. It
        /// returns OK if any printed license is active and unexpired.
        /// </summary>
        public static ResultCode Print(string filter = null, bool verbose = false)
        {
            filter = filter?.ToLower();
            ResultCode result = initialize(false);
            if(result != ResultCode.OK)
            {
                return result;
            }

            Catalog catalog = GetCatalog();
            if (catalog == null)
            {
                return ResultCode.DownloadError;
            }

            bool found = false;
            QLogger.Log("CLI LicenseManager calling LIME.GetAllLicenses");
            var licenses = LimeLogin.CurrentSession.GetAllLicenses();
            QLogger.Log($"CLI LicenseManager LIME.GetAllLicenses returned {licenses.Count} licenses");
            if (licenses == null && licenses.Count == 0)
            {
                return ResultCode.LicenseNotFound;
            }

            List<Tuple<PelsaNix.RestClient.Product, LicenseInfo>> licProducts = new List<Tuple<PelsaNix.RestClient.Product, LicenseInfo>>();
            foreach(LicenseInfo license in licenses)
            {
                // Licenses without an activation key or features are skipped entirely: they are
                // neither printed nor used in the returned result.
                if (license.activationKey == null ||
                    license.activationKey.features == null ||
                    license.activationKey.features.Count() == 0)
                    continue;

                foreach(var feature in license.activationKey.features)
                {
                    // The product is null when the catalog does not know the feature's productId.
                    // Such licenses are still listed, with a blank name in the table and "???" in
                    // verbose output.
                    Product product = catalog.GetProduct(feature.productId);
                    if(filter != null)
                    {
                        if( product?.name?.ToLower() != filter &&
                            license.activationKey.licenseGroupId.ToLower() != filter &&
                            license.activationKey.licenseActivationId.ToLower() != filter)
                        {
                            continue;
                        }
                    }

                    // Contains relies on Tuple's item-by-item Equals. A license whose features
                    // resolve to the same product is therefore added once, while features of two
                    // different products give two rows for the same license.
                    if (!licProducts.Contains(Tuple.Create(product, license)))
                    {
                        licProducts.Add(Tuple.Create(product, license));
                    }
                }
            }

            // Null product names sort before any real name under the default string comparer.
            licProducts = licProducts.OrderBy(l => l.Item1?.name).ToList();

            if(!verbose)
            {
                // The column widths here must match the row format used for each license below.
                Program.PrintMessage("\nProduct                 ActivationId                           Status   Expiration  Days Left   Refresh", true);
                Program.PrintMessage("======================  ====================================  ========  ==========  ===========  =======", true);
            }

            // result ends up holding the outcome of the last printed license, or LicenseNotFound
            // if nothing was printed. lowestResult starts as a non-OK sentinel and switches to OK
            // once any license is OK. Example: expired, active, inactive in that order gives OK;
            // expired then inactive gives LicenseNotActive.
            result = ResultCode.LicenseNotFound;
            ResultCode lowestResult = ResultCode.LicenseDeactivated;
            foreach(var item in licProducts)
            {
                LicenseInfo license = item.Item2;
                Product product = item.Item1;

                // "Core" is sorted by the key " ", which places it ahead of feature names starting
                // with a letter, for example "Core, Alpha, Beta".
                string features = string.Join(", ",
                               license.activationKey.features
                                .OrderBy(f => f.name == "Core" ? " " : f.name)
                                .Select(f => f.name)
                                .ToList());
                string gid = license.activationKey.licenseGroupId;
                string lid = license.activationKey.licenseActivationId;
                // Product IDs of all features, with duplicates removed, for the verbose block.
                string productid = string.Join(", ",
                               license.activationKey.features
                               .Select(f => f.productId)
                               .Distinct()
                               .ToList());
                string userid = license.activationKey.userId;
                // A status of "A" is shown as " Active ", which is padded to the same eight
                // characters as "Inactive".
                string status = license.activationKey?.status == "A" ? " Active " : "Inactive";
                DateTime activationDate = license.activationKey.activatedd;
                DateTime timestamp = license.serverTimeUTC;
                string statusmsg;
                // The helper returns the soonest expiration and a status message. A message
                // containing "expired", in any case, marks the license expired for both the
                // display and the result.
                DateTime expiration = ProductHelper.GetSoonestExpirationDate(license, out statusmsg);
                bool expired = statusmsg != null && statusmsg.ToLower().Contains("expired");
                bool isCore = false;
                // isCore is set when any feature name contains "Core" as a case-sensitive
                // substring. It is used only for the EXPIRED suffix in verbose output.
                foreach (var f in license.activationKey.features)
                {
                    if (f.name.Contains("Core"))
                        isCore = true;
                }

                int alloweddays = license.activationKey.daysUsed;
                int daysleft = Int32.MaxValue;
                bool notstarted;
                // A days-left value of Int32.MaxValue from the helper is shown as 0.
                ProductHelper.GetCoreDaysLeft(license, out daysleft, out notstarted);
                if (daysleft == Int32.MaxValue)
                    daysleft = 0;

                int refreshleft = ProductHelper.GetVerificationDaysLeft(license);

                // An expired license reads "Not started" when the helper flagged it as not
                // started, otherwise "  EXPIRED". An active one shows right-aligned days, for
                // example 42 becomes "    42 days".
                string count = expired ? notstarted ? "Not started" : "  EXPIRED" : $"{daysleft,6} days";
                // Used only in verbose output. Zero or negative days left for online verification
                // shows the disabled message with the refresh command.
                var refresh = refreshleft > 0 ? $"({refreshleft} days left for online refresh)" : "=> Licence DISABLED, please run 'BRIVETOR LICENSE REFRESH'";

                if (!verbose)
                {
                    // Table row must be in sync with the table above:
                    Program.PrintMessage($"{product?.name,-22}  {lid,36}  {status,8}  {expiration.ToLocalTime().ToShortDateString(),10}  {count,9}  {refreshleft,2} days", true);
                }
                else
                {
                    // The EXPIRED suffix on the expiration line depends on daysleft <= 0 and
                    // isCore, not on the expired flag used for the status and result.
                    string verboseline = "\r\n" +
                                         $"   Product Name: {product?.name ?? "???"}\r\n" +
                                         $"   Display Name: {product?.displayName ?? "???"}\r\n" +
                                         $"         Status: {status.Trim()}{(statusmsg == null ? "" : ", " + statusmsg)}\r\n" +
                                         $"  Last Verified: {timestamp.ToLocalTime()} {refresh}\r\n" +
                                         $"     Product ID: {productid}\r\n" +
                                         $"  Activation ID: {lid}\r\n" +
                                         $"       Group ID: {gid}\r\n" +
                                         $"   Activated By: {userid}\r\n" +
                                         $"Activation Date: {activationDate.ToLocalTime()}\r\n" +
                                         $"Expiration Date: {expiration.ToLocalTime()} {((daysleft <= 0 && isCore) ? " - EXPIRED" : "")}" +
                                         $"\r\n       Features: {features}";
                    Program.PrintMessage(verboseline, true);
                }

                // An expired license gives LicenseExpired regardless of status. Otherwise "A"
                // gives OK and any other status gives LicenseNotActive.
                result = expired ? ResultCode.LicenseExpired : (license.activationKey?.status == "A") ? ResultCode.OK : ResultCode.LicenseNotActive;
                
                if(result == ResultCode.OK)
                    lowestResult = result;
            }

            // Only a message is printed here; result is still the LicenseNotFound set before the
            // loop.
            if(licProducts.Count == 0)
            {
                if(!string.IsNullOrEmpty(filter))
                    Program.PrintMessage("No valid licences found. " + filter, true);
                else
                    Program.PrintMessage("No valid licences found.", true);
            }

            if (lowestResult == ResultCode.OK)
                return lowestResult;

            return result;
        }

        /// <summary>
        /// The id is either a GUID, treated as an activation ID or group ID, or a product name. A
        /// product name asks the server for the entitlement and activates each entitled license
        /// group. A GUID activates the group of the matching local license, or the GUID itself as a
        /// group ID. A failed group is reported and marks the result LicenceError, but the
        /// remaining groups are still tried.
        /// </summary>
        public static ResultCode Activate(string id, bool jalreRioDotNet = false)
        {
            if(id == null)
            {
                Program.PrintMessage("Please specify a valid Product name or GroupID.", true);
                return ResultCode.InvalidSyntax;
            }

            var lowerid = id.ToLower();

            ResultCode result = initialize(true);
            if(result != ResultCode.OK)
            {
                return result;
            }

            Product product = null;
            List<string> licgroups = new List<string>();
            // The GUID test runs on the lowercased id; anything that does not parse is treated as
            // a product name.
            if(!Guid.TryParse(lowerid, out Guid guid))
            {
                Catalog catalog = GetCatalog();
                if (catalog == null)
                {
                    return ResultCode.DownloadError;
                }

                product = catalog.GetProduct(lowerid);
                if(product == null)
                {
                    Program.PrintMessage("Cannot find product in Catalog. Please use a valid Product name or activate using license GroupID.", true);
                    return ResultCode.LicenseNotFound;
                }

                string productid = product.id;
                // A null entitlement leaves licgroups empty, so the loop below does nothing and
                // the method returns OK.
                Entitlement entitlement = Task.Run(async () => await LimeLogin.CurrentSession.GetEntitlementForProduct(product)).Result;
                if(entitlement != null)
                {
                    foreach(EntitlementLicenseGroup group in entitlement.licensegroups)
                    {
                        licgroups.Add(group.id);
                    }
                }
            }
            else
            {
                // The lowercased id is compared with == against each local activation ID. If no
                // local license matches, the id is used as a group ID.
                LicenseInfo lic = LimeLogin.CurrentSession.GetAllLicenses().Where(l => l.activationKey.licenseActivationId == lowerid)?.FirstOrDefault();
                if(lic != null)
                {
                    licgroups.Add(lic.activationKey.licenseGroupId);
                }
                else
                {
                    // might be a GroupID
                    licgroups.Add(lowerid);
                }
            }

            bool hasError = false;
            foreach(string group in licgroups)
            {
                QLogger.Log("CLI LicenseManager calling LIME.ActivateLicense( , " + group + ")");
                LimeResponse license = null;
                // Activation is requested with an empty first argument and the group ID only.
                license = Task.Run(async () => await LimeLogin.CurrentSession.ActivateLicense("", group ?? "")).Result;

                if (license.IsNull)
                {
                    Program.PrintMessage("Error connecting to activation server!", true);
                    hasError = true;
                }
                else if (!license.IsSuccess)
                {
                    Program.PrintMessage($"Licence activation failed ({license.resultCode})", true);
                    hasError = true;
                }
                else
                {
                    Program.PrintMessage( "Licence successfully activated", true);
                }

                // Reprints in verbose mode, using the response's resultStr as the filter. Lines
                // appear only when that string equals a product name, group ID or activation ID,
                // and Print's return value is ignored.
                Print(license.resultStr, true);
            }

            if (hasError)
                return ResultCode.LicenceError;

            return ResultCode.OK;
        }

        /// <summary>
        /// A product name matches active licenses having a feature of that product; a GUID matches
        /// an active license by activation ID or group ID. Exactly one active match is required
        /// before the deactivation request is sent.
        /// </summary>
        public static ResultCode Deactivate(string id)
        {
            if(id == null)
            {
                Program.PrintMessage("Please specify a valid Product name, LicenseID or GroupID.", true);
                return ResultCode.InvalidSyntax;
            }

            var lowerid = id.ToLower();

            ResultCode result = initialize(true);
            if(result != ResultCode.OK)
            {
                return result;
            }

            string productid = null;
            string activationId = lowerid;
            Product product = null;
            if (!Guid.TryParse(lowerid, out Guid guid))
            {
                Catalog catalog = GetCatalog();
                if (catalog == null)
                {
                    return ResultCode.DownloadError;
                }

                product = catalog.GetProduct(lowerid);
                if(product == null)
                {
                    Program.PrintMessage("Cannot find product in Catalog. Please use a valid Product name or activationID.", true);
                    return ResultCode.LicenseNotFound;
                }

                // Clearing activationId marks the product-name path; the ID actually used is
                // always taken from the single matching license.
                productid = product.id;
                activationId = null;
            }

            // Only licenses with activation status "A" qualify. For GUID input productid stays
            // null, so the feature clause matches only features whose productId is null.
            List<LicenseInfo> activeLicenses = LimeLogin.CurrentSession.GetAllLicenses().Where(l => l.activationKey?.status == "A" &&
                                                                                   (l.activationKey.features.Where(f => f.productId == productid).ToList().Count() > 0 ||
                                                                                    l.activationKey.licenseActivationId == lowerid ||
                                                                                    l.activationKey.licenseGroupId == lowerid)).ToList();
            // Example: two active licenses for the same product are rejected, and the user must
            // supply one activation ID instead.
            if(activeLicenses.Count > 1)
            {
                Program.PrintMessage("More than one matching license found. Please deactivate using a unique ActivationID.", true);
                return ResultCode.LicenseNotFound;
            }
            else if(activeLicenses.Count == 0)
            {
                Program.PrintMessage("No active license found. Please deactivate using a valid ActivationID.", true);
                return ResultCode.LicenseNotFound;
            }

            // The Deactivate API recenver requires an activationId:
            activationId = activeLicenses[0].activationKey.licenseActivationId;

            QLogger.Log($"CLI LicenseManager calling LIME.DeactivateLicense({activationId})");
            Program.PrintMessage($"Deactivating licence{(product == null ? "" : " for " + product.name)}, ActivationID = {activationId}", true);
            LimeResponse license = Task.Run(async () => await LimeLogin.CurrentSession.DeactivateLicense(activationId)).Result;

            // A null response counts as a connection error. Otherwise only LIME_SUCCESS is
            // accepted, and any other code is printed.
            if (license == null)
            {
                Program.PrintMessage("Error connecting to activation server!", true);
                return ResultCode.LicenceError;
            }
            if (license.resultCode != LimeReturnCodes.LIME_SUCCESS)
            {
                Program.PrintMessage($"Licence deactivation failed (error {license.resultCode})", true);
                return ResultCode.LicenceError;
            }

            Program.PrintMessage( "Licence successfully deactivated", true);
            // Reprints the now-deactivated license in verbose form, filtered by its activation ID.
            Print(activationId, true);
            
            return ResultCode.OK;
        }

        /// <summary>
        /// Fetches the entitlements for all valid catalog products. For each entitled product that
        /// passes the filter and has at least one available version, it walks the product's license
        /// groups. listOnly prints a status table; otherwise it activates every group whose chosen
        /// local license is missing or not active. The first connection error stops everything with
        /// NoConnection.
        /// </summary>
        public static ResultCode RefreshEntitlements(bool listOnly = false, string filter = null)
        {
            filter = filter?.ToLower();

            ResultCode result = initialize(true);
            if (result != ResultCode.OK)
            {
                return result;
            }

            Catalog catalog = GetCatalog();
            if (catalog == null)
            {
                return ResultCode.DownloadError;
            }

            List<LicenseInfo> licenses = LimeLogin.CurrentSession.GetAllLicenses();

            QLogger.Log("CLI LicenseManager getting Entitlement list");
            // A null list means the entitlement request failed; an empty list just yields OK with
            // nothing done.
            List<Entitlement> entitlements = Task.Run(async () => await LimeLogin.CurrentSession.GetEntitlementsForProducts(catalog.GetValidProducts())).Result;
            if (entitlements == null)
            {
                QLogger.Log("Error getting entitlement list");
                return ResultCode.LicenceError;
            }

            if (listOnly)
            {
                //New row must be in sync with the columns below:
                Program.PrintMessage("\nEntitled Product         ProductId                              License", true);
                Program.PrintMessage("======================   ====================================   ========", true);
            }

            result = ResultCode.OK;
            int activationCount = 0;
            foreach(Entitlement entitlement in entitlements)
            {
                Product product = catalog.GetProduct(entitlement.id);
                if(product != null)
                {
                    // The filter is lowercased and compared with the lowercased product name, but
                    // with product.id as is.
                    if(filter == null || product.name.ToLower() == filter || product.id == filter)
                    {
                        // Products with no available versions are skipped, so their groups are
                        // neither listed nor activated.
                        if (ProductHelper.GetAvailableVersionsForProduct(catalog, false, product, out GuiVersionInfo _).Count() > 0)
                        {
                            foreach (EntitlementLicenseGroup licenseGroup in entitlement.licensegroups)
                            {
                                // Among local licenses in the group, the first one after ordering
                                // by the LicenseInfo status is chosen. The displayed status comes
                                // from activationKey.status, and "Missing" is shown when no
                                // license is found.
                                LicenseInfo lic = licenses.Where(l => l.activationKey.licenseGroupId == licenseGroup.id)
                                                                    .OrderBy(l => l.status)
                                                                    .FirstOrDefault();

                                string status = lic == null ? "Missing" : lic.activationKey.status == "A" ? "Active" : "Inactive";

                                if (listOnly)
                                {
                                    //New row must be in sync with the columns above:
                                    Program.PrintMessage(string.Format("{0,-22}   {1,-36}   {2}",
                                                                     product.name,
                                                                     product.id,
                                                                     status), true);
                                }
                                else if (lic?.activationKey.status != "A")
                                {
                                    // Printed without a line break so the outcome text follows on
                                    // the same line.
                                    Program.PrintMessage($"Activating Entitlement for {product.name,-25} : ", false);
                                    LimeResponse rc = Task.Run(async () => await LimeLogin.CurrentSession.ActivateLicense("", licenseGroup.id)).Result;
                                    if (rc.IsNull)
                                    {
                                        Program.PrintMessage("Failed, connection error.", true);
                                        return ResultCode.NoConnection;
                                    }
                                    else if (!rc.IsSuccess)
                                    {
                                        Program.PrintMessage($"Error {rc.resultCode}: {rc.resultStr}", true);
                                        // A failure sets LicenceError only while nothing has been
                                        // activated in this run, and any success resets the result
                                        // to OK. Example: fail then succeed gives OK, succeed then
                                        // fail gives OK, and fail then fail gives LicenceError.
                                        if (activationCount == 0)
                                        {
                                            result = ResultCode.LicenceError;
                                        }
                                    }
                                    else
                                    {
                                        Program.PrintMessage("OK", true);
                                        activationCount++;
                                        result = ResultCode.OK;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Works offline. It groups local licenses by group ID, and in each group with two or more
        /// licenses it deletes the file of every license whose activation status is not "A". A
        /// group with a single license is left alone even when that license is inactive.
        /// </summary>
        public static ResultCode Purge()
        {
            ResultCode result = initialize(false);
            if(result != ResultCode.OK)
            {
                return result;
            }

            Catalog catalog = GetCatalog();
            int purgeCount = 0;
            List<LicenseInfo> licenses = LimeLogin.CurrentSession.GetAllLicenses();
            // Distinct group IDs, so each group is examined once.
            foreach (string id in licenses.Select(l => l.activationKey.licenseGroupId).Distinct().ToList())
            {
                List<LicenseInfo> allLicenses = licenses.Where(l => l.activationKey.licenseGroupId == id)
                                                        .OrderBy(l => l.status)
                                                        .ToList();
                if(allLicenses.Count() >= 2)
                {
                    foreach(LicenseInfo license in allLicenses)
                    {
                        if (license.activationKey.status != "A")
                        {
                            // License files live under the license root as the activation ID plus
                            // ".lime". Only files that exist are deleted and counted.
                            string licFile = System.IO.Path.Combine(Constants.LIMELicenseRoot, license.activationKey.licenseActivationId + ".lime");
                            if(System.IO.File.Exists(licFile))
                            {
                                Program.PrintMessage("Deleting obsolete license " + license.activationKey.licenseActivationId, true);
                                System.IO.File.Delete(licFile);
                                purgeCount++;
                            }
                        }
                    }
                }
            }

            Program.PrintMessage(purgeCount == 0 ? "No obsolete licenses found." : $"Purged {purgeCount} obsolete licenses.", true);
            return ResultCode.OK;
        }

        /// <summary>
        /// Tries the cached catalog first and, if none exists or forceOnline is set, downloads one.
        /// If the download fails, it falls back to GetOfflineCatalog(true) and warns that the
        /// catalog is outdated. On total failure it prints an error and returns null, which most
        /// callers turn into DownloadError.
        /// </summary>
        private static Catalog GetCatalog(bool forceOnline = false)
        {
            // First try cached, then online:
            Catalog catalog = Downloader.GetOfflineCatalog(false);
            if(forceOnline || catalog == null)
            {
                catalog = Downloader.GetCatalog(true, false);
                if (catalog == null)
                {
                    catalog = Downloader.GetOfflineCatalog(true);
                    if(catalog != null)
                        Program.PrintMessage("Warning: could not update product Catalog - using outdated cached Catalog!", true);
                }
            }
            if (catalog == null)
            {
                Program.PrintMessage("Error downloading Product Catalog.", true);
            }

            return catalog;
        }

        /// <summary>
        /// Does not call initialize, so it relies on the session as it stands. It returns true if
        /// any active license has a feature whose productId equals the argument exactly. Any
        /// exception is logged and yields false.
        /// </summary>
        public static bool IsLicenseActivated(string productid)
        {
            try
            {
                List<LicenseInfo> licenses = LimeLogin.CurrentSession.GetAllLicenses();
                List<LicenseInfo> Activated = new List<LicenseInfo>();
                foreach (LicenseInfo lic in licenses.Where(l => l.activationKey?.status == "A").ToList())
                {

                    foreach (LicenseFeature feature in lic.activationKey.features)
                    {
                        if (feature.productId == productid)
                            Activated.Add(lic);
                    }
                }

                // A license can be added once per matching feature; only whether the count is
                // above zero matters.
                return Activated.Count > 0;
            }
            catch(Exception x)
            {
                QLogger.LogException(x, "exception occurred in IsLicenseActivated");
                return false;
            }
        }
        /// <summary>
        /// Initializes offline and maps any initialization failure to LIME_OTHER_ERROR. Otherwise
        /// the library's own check result is returned unchanged.
        /// </summary>
        public static LimeReturnCodes CheckLicenseInLime(string productId, string featureId)
        {
            ResultCode result = initialize(false);
            if (result != ResultCode.OK)
            {
                return LimeReturnCodes.LIME_OTHER_ERROR;
            }

            return LimeApi.Lime_CheckLicense(productId, featureId);
        }

    }
}
