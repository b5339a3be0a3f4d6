/*
 * Turns catalog entries, cached package files and registry records into GuiVersionInfo,
 * InstallVersionInfo and PackageInfo lists, and computes license day counts. GetInstalledPackages
 * merges two registry reads and feeds GetInstalledPackage and the installed-name checks. The
 * GetInstalledVersionForProduct overloads then turn the chosen Core package into
 * InstallVersionInfo entries. GetDaysLeft is the shared day-count rule behind
 * GetSoonestExpirationDate and GetCoreDaysLeft. Several methods log exceptions and return what
 * they had built so far instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using PelsaNix.LIME.Model;
using PelsaNix.RestClient;

namespace PelsaNix
{
    public class ProductHelper
    {
        /// <summary>
        /// Builds one GuiVersionInfo per catalog package and reports the highest one through
        /// newestVersion, compared with FullCompareTo.
        /// </summary>
        public static List<GuiVersionInfo> GetAvailableVersionsForProduct(Catalog CurrentCatalog, bool isOffline, Product product, out GuiVersionInfo newestVersion)
        {
            newestVersion = new GuiVersionInfo();
            List<GuiVersionInfo> guiVersionInfos = new List<GuiVersionInfo>();

            // A missing catalog or one at version 0 gives an empty list, and newestVersion holds
            // only the default version.
            if (CurrentCatalog == null || CurrentCatalog?.version == 0) return guiVersionInfos;
            List<PackageInfo> availablePackages = new List<PackageInfo>();
            // When offline, no packages are fetched, so the list stays empty.
            if (!isOffline)
                availablePackages = CurrentCatalog.GetAvailablePackages(product, true);

            foreach (var packageInfo in availablePackages)
            {
                try
                {
                    DateTime publishedDate = DateTime.Now;
                    // On a parse failure TryParse sets publishedDate to DateTime.MinValue,
                    // overwriting the DateTime.Now default, so an unparsable date shows as
                    // MinValue.
                    DateTime.TryParse(packageInfo.publishedDate, Constants.ISO8601Culture, DateTimeStyles.None, out publishedDate);

                    GuiVersionInfo guiVersion = new GuiVersionInfo
                    {
                        version = new SemVersion(packageInfo.Version),
                        branch = packageInfo.branch,
                        ReleaseNotes = packageInfo.releaseNote,
                        Size = Convert.ToInt64(packageInfo.Size),
                        IsAutoUpdateEnabled = packageInfo.isAutoUpdateEnabled,
                        IsAutoUpdateOptional = packageInfo.isAutoUpdateOptional,
                        updateLevel = packageInfo.updateLevel,
                        updateSchedule = packageInfo.updateSchedule,
                        updateDeadlineUTC = packageInfo.updateDeadlineUTC,
                        notificationDuration = packageInfo.notificationDuration,
                        updateOfflineOnly = packageInfo.updateOfflineOnly,
                        publishDateUTC = publishedDate,
                        installType = packageInfo.installType
                    };

                    if (!guiVersion.version.FullEquals(new SemVersion("0.0.0.0")))
                        guiVersionInfos.Add(guiVersion);
                    if (newestVersion.version == null || guiVersion.version.FullCompareTo(newestVersion.version) > 0)
                        newestVersion = guiVersion;
                }
                catch (Exception ex)
                {
                    // A package that fails to convert, such as one whose Size Convert.ToInt64
                    // rejects, is logged and skipped; the remaining packages are still processed.
                    QLogger.LogException(ex, "Failed to parse available product");
                }
            }
            return guiVersionInfos;
        }

        /// <summary>
        /// Reads product packages from the local cache of .brivetor files and keeps those whose package
        /// name equals product.name.
        /// </summary>
        private static List<PackageInfo> GetOfflinePackages(Product product)
        {
            List<PackageInfo> availablePackages = new List<PackageInfo>();
            string[] brivetorFiles = Directory.GetFiles(Constants.BRIVETORPackageCache, "*.brivetor");
            foreach (var brivetorFile in brivetorFiles)
            {
                // Every file is opened with the same parameters: GZIP compression and AES256
                // encryption with no RSA key.
                QCCParameters qccparams = new QCCParameters(true, CompressMethod.GZIP)
                {
                    Compression = CompressMethod.GZIP,
                    Encryption = EncryptMethod.AES256,
                    RSAKey = null
                };

                try
                {
                    QCCReader qccReader = new QCCReader(brivetorFile, qccparams);
                    // An invalid file is skipped; the later files are still read.
                    if (!qccReader.isQCCValid)
                        continue;


                    PackageInfo packageInfo = new PackageInfo();
                    BRIVETORPackage qikpackage = qccReader.ReadObject<BRIVETORPackage>(-1, true);

                    // Only the package name is matched; the version, icon path, description and
                    // release notes path come from the package's own properties and settings.
                    if (qikpackage != null && qikpackage.Name == product.name)
                    {
                        packageInfo.displayName = qikpackage.Name;
                        packageInfo.GUID = qikpackage.GUID;
                        packageInfo.Version = qikpackage.Properties.Version;
                        packageInfo.Icon = qikpackage.Settings.ItemValue("txtIconPath");
                        packageInfo.Description = qikpackage.Settings.ItemValue("txtComponentDescription");
                        packageInfo.userGuide = qikpackage.Settings.ItemValue("txtReleaseNotesPath");
                        packageInfo.publishedDate = qikpackage.Properties.BuildDate.ToString();
                        packageInfo.publisher = qikpackage.Properties.Company;

                        availablePackages.Add(packageInfo);
                    }
                }
                catch (Exception ex)
                {
                    QLogger.LogError($"Issue reading BRIVETOR file {brivetorFile}: {ex.Message}");
                    // A read error skips only the failing file.
                    continue;
                }
            }

            return availablePackages;
        }

        /// <summary>
        /// Works on a package list the caller supplies and, unlike the other overload, does not
        /// fill in empty productIDs.
        /// </summary>
        public static List<InstallVersionInfo> GetInstalledVersionForProduct(List<PackageInfo> packages, string productID, out DateTime installedDate)
        {
            installedDate = default;
            List<InstallVersionInfo> versions = new List<InstallVersionInfo>();
            try
            {
                // productID is compared with Guid.ToString(), which yields lowercase hyphenated
                // text, so the argument must be in that form to match.
                PackageInfo installedPackage = packages.Where(p => p.productID.ToString() == productID && p.componentType == ComponentType.Core).FirstOrDefault();
                if (installedPackage != null)
                {
                    // A multi-install package yields one entry per installation, with its location
                    // and date; a single install yields one entry with version, release notes and
                    // size.
                    if (installedPackage.isMultipleInstall)
                    {
                        foreach (var version in installedPackage.Installations)
                        {
                            // An unparsable installation date falls back to the current local
                            // time.
                            DateTime installationDate;
                            InstallVersionInfo info = new InstallVersionInfo
                            {
                                version = new SemVersion(version.version),
                                InstallLocation = version.InstallLocation,
                                InstallationDate = DateTime.TryParse(version.InstallationDate, Constants.ISO8601Culture, DateTimeStyles.None, out installationDate) ? installationDate : DateTime.Now
                            };
                            versions.Add(info);
                        }
                    }
                    else
                    {
                        if (!DateTime.TryParse(installedPackage.DateInstalledOn, Constants.ISO8601Culture, DateTimeStyles.None, out installedDate))
                            installedDate = DateTime.Now;

                        InstallVersionInfo info = new InstallVersionInfo
                        {
                            version = new SemVersion(installedPackage.Version),
                            ReleaseNotes = installedPackage.releaseNote,
                            Size = Convert.ToInt64(installedPackage.Size),
                            InstallationDate = installedDate
                        };

                        versions.Add(info);
                    }

                    // installedDate is re-read from DateInstalledOn here, so both branches report
                    // the package's install date, or the current time if it fails to parse.
                    if (!DateTime.TryParse(installedPackage.DateInstalledOn, Constants.ISO8601Culture, DateTimeStyles.None, out installedDate))
                        installedDate = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // An exception, such as a null Installations list or an unparsable Size, ends the
                // work early and returns the entries added so far.
                QLogger.LogException(ex, "Failed to parse Installed Product version");
            }
            return versions;
        }

        /// <summary>
        /// Does the same conversion as the overload above, but takes the package from
        /// GetInstalledPackage, which also fills in empty product ids.
        /// </summary>
        public static List<InstallVersionInfo> GetInstalledVersionForProduct(string productID, out DateTime installedDate)
        {
            installedDate = default;
            List<InstallVersionInfo> versions = new List<InstallVersionInfo>();
            try
            {
                PackageInfo installedPackage = GetInstalledPackage(productID);

                if (installedPackage != null)
                {
                    if (installedPackage.isMultipleInstall)
                    {
                        foreach (var version in installedPackage.Installations)
                        {
                            DateTime installationDate;
                            InstallVersionInfo info = new InstallVersionInfo
                            {
                                version = new SemVersion(version.version),
                                InstallLocation = version.InstallLocation,
                                InstallationDate = DateTime.TryParse(version.InstallationDate, Constants.ISO8601Culture, DateTimeStyles.None, out installationDate) ? installationDate : DateTime.Now
                            };
                            versions.Add(info);
                        }
                    }
                    else
                    {
                        if (!DateTime.TryParse(installedPackage.DateInstalledOn, Constants.ISO8601Culture, DateTimeStyles.None, out installedDate))
                            installedDate = DateTime.Now;

                        InstallVersionInfo info = new InstallVersionInfo
                        {
                            version = new SemVersion(installedPackage.Version),
                            ReleaseNotes = installedPackage.releaseNote,
                            Size = Convert.ToInt64(installedPackage.Size),
                            InstallationDate = installedDate,
                        };
                        versions.Add(info);
                    }

                    if (!DateTime.TryParse(installedPackage.DateInstalledOn, Constants.ISO8601Culture, DateTimeStyles.None, out installedDate))
                        installedDate = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Unable to get installed product");
            }
            return versions;
        }

        /// <summary>
        /// Returns the first installed Core component for productID, or null. It includes BRIVETOR
        /// entries, because it calls GetInstalledPackages(false).
        /// </summary>
        public static PackageInfo GetInstalledPackage(string productID)
        {
            List<PackageInfo> installedPackages = GetInstalledPackages(false);

            foreach (var installedPackage in installedPackages)
            {
                // An entry with no product id gets one derived from its component GUID; the
                // assignment changes the PackageInfo object in the freshly read list.
                if (installedPackage.productID == Guid.Empty)
                {
                    installedPackage.productID = TempGetProductFromComponent(installedPackage.ComponentGUID);
                }

                // The first Core component whose id text equals productID wins; the comparison is
                // case-sensitive against Guid's lowercase text.
                if (installedPackage.productID.ToString() == productID && ComponentType.Core == installedPackage.componentType)
                    return installedPackage;
            }

            return null;
        }

        /// <summary>
        /// Maps seven fixed component GUIDs to product GUIDs by comparing their lowercase string
        /// forms; any other GUID yields Guid.Empty.
        /// </summary>
        public static Guid TempGetProductFromComponent(Guid ComponentGUID)
        {
            if (ComponentGUID.ToString() == "19ebf058-27de-11e8-b548-02d1be17a85f")
                return Guid.Parse("a9ed7f15-181a-11e8-9850-005056b737a5");

            if (ComponentGUID.ToString() == "7c25f73c-20e0-4a70-af53-e03c54781c6a")
                return Guid.Parse("79cb9332-181b-11e8-9850-005056b737a5");

            if (ComponentGUID.ToString() == "c6eab51a-2717-439e-af64-ae7bb1ceef7e")
                return Guid.Parse("25cee168-181b-11e8-9850-005056b737a5");

            if (ComponentGUID.ToString() == "b0327625-7be6-11e8-b548-02d1be17a85f")
                return Guid.Parse("af0b9a73-78cb-11e8-b548-02d1be17a85f");

            if (ComponentGUID.ToString() == "9895ae1c-d6ac-4351-8751-be99abb6899b")
                return Guid.Parse("06dc83cc-1819-11e8-9850-005056b737a5");

            if (ComponentGUID.ToString() == "49719768-6489-11e8-b548-02d1be17a85f")
                return Guid.Parse("487cdf7d-6489-11e8-b548-02d1be17a85f");

            if (ComponentGUID.ToString() == "49aca507-6489-11e8-b548-02d1be17a85f")
                return Guid.Parse("48c36e4a-6489-11e8-b548-02d1be17a85f");

            return default(Guid);
        }
        /// <summary>
        /// Component records form the base list, and package records are added only for
        /// ComponentGUIDs not already present. Because the check runs against the growing list,
        /// duplicates among the package records are added only once.
        /// </summary>
        public static List<PackageInfo> GetInstalledPackages(bool excludeBRIVETOR = true)
        {
            List<PackageInfo> BRIVETORPackages = new List<PackageInfo>();
            List<PackageInfo> packages = new List<PackageInfo>();

            try
            {
                // excludeBRIVETOR is passed to both registry reads; the callers in this class pass
                // false, which includes those entries.
                RegistryHelper.GetInstalledPackageInfo(out BRIVETORPackages, excludeBRIVETOR);
                RegistryHelper.GetInstalledComponentInfo(out packages, excludeBRIVETOR);

                foreach (var info in BRIVETORPackages)
                {
                    if (packages.Count(c => c.ComponentGUID == info.ComponentGUID) == 0)
                    {
                        packages.Add(info);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, the list gathered so far is returned, which may be empty.
                QLogger.LogException(ex, "Exception in GetInstalledPackages");
            }
            return packages;
        }

        /// <summary>
        /// The search starts from null, so the first comparison depends on how SemVersion's &gt;
        /// operator treats a null right-hand side.
        /// </summary>
        private static SemVersion FindMaxInstalledSemVersion(List<InstallVersionInfo> installations)
        {
            SemVersion maxInstalled = null;
            foreach (InstallVersionInfo installedVersion in installations)
            {
                if (installedVersion.version > maxInstalled)
                    maxInstalled = installedVersion.version;
            }
            return maxInstalled;
        }

        public static bool IsUpgradeAvailable(GuiVersionInfo newestVersion, List<InstallVersionInfo> installedVersions)
        {
            // Null or empty installedVersions gives false before newestVersion is touched;
            // otherwise an upgrade exists only when the newest version is strictly greater than
            // the highest installed version.
            return (installedVersions?.Count > 0) && (newestVersion.version > FindMaxInstalledSemVersion(installedVersions));
        }

        // This function computes DaysLeft of license feature from its length and its validity date range
        public static int GetDaysLeft(LicenseFeature lfeature, int daysused, DateTime activationDate)
        {
            // Worked example: a length of 30, 5 days used and activation 10 days before today give
            // 30 − 5 − 10 = 15. If the feature's end date is 20.5 days away, the smaller value,
            // 15, wins. Fractions round up, so 14.2 becomes 15, and negative results are clamped
            // to 0.
            double lengthLeft = lfeature.length - daysused;
            DateTime utctime = DateTime.UtcNow;
            // Uses today's UTC date at midnight, so the current time of day does not count against
            // the activation date.
            TimeSpan timeUsed = utctime.Date - activationDate;
            double calDaysLeft = lengthLeft - timeUsed.TotalDays;

            double dateRangeDaysLeft = 0;

            // if today is after validity range or before validity range, set to zero days (expired or invalid)
            if (lfeature.startd > DateTime.UtcNow || lfeature.endd < DateTime.UtcNow)
                dateRangeDaysLeft = 0;
            else {
                TimeSpan timeLeft = lfeature.endd - DateTime.UtcNow;
                dateRangeDaysLeft = timeLeft.TotalDays;
            }
            // The smaller of the two counts is rounded up with Math.Ceiling and cast to int, and
            // any value below zero returns 0.
            return (int)(calDaysLeft < dateRangeDaysLeft ? Math.Ceiling(calDaysLeft) : Math.Ceiling(dateRangeDaysLeft)) >= 0 ? (int)
                (calDaysLeft < dateRangeDaysLeft ? Math.Ceiling(calDaysLeft) : Math.Ceiling(dateRangeDaysLeft)) : 0;
        }

        // This below functions computes soonest DaysLeft of an install
        public static DateTime GetSoonestExpirationDate(LicenseInfo info, out string expiredStatus)
        {
            // minValue tracks the fewest days left. isDiff turns true once a feature differs from
            // the running minimum; for example, days 10, 10, 20 set it on the third feature.
            double minValue = Int32.MaxValue;
            bool isDiff = false;
            int noOfExp = 0;
            if (info.activationKey != null)
            {
                int daysUsed = info.activationKey.daysUsed;
                foreach (var item in info.activationKey.features)
                {
                    var daysLeft = GetDaysLeft(item, daysUsed, info.activationKey.activatedd);
                    // A feature with 0 days left counts as expired, whether its length has run out
                    // or today falls outside its validity dates.
                    if (daysLeft == 0)
                    {
                        noOfExp++;
                    }
                    if (minValue != Int32.MaxValue && minValue != daysLeft)
                        isDiff = true;
                    minValue = minValue > daysLeft ? daysLeft : minValue;
                }
            }
            expiredStatus = null;
            // Every feature expired gives Expired, and some expired gives Partially Expired.
            // Differing day counts with none expired give See Details; otherwise the status stays
            // null.
            if (info.activationKey.features.Count == noOfExp)
            {
                expiredStatus = "Expired";
            }
            else if (noOfExp > 0)
            {
                expiredStatus = "Partially Expired";
            }
            else if (isDiff)
            {
                expiredStatus = "See Details";
            }
            var presentDateTime = DateTime.UtcNow.Date;

            // The date returned is today's UTC date plus the fewest days left; for example, 15
            // days left gives the date 15 days from today.
            return presentDateTime.AddDays(minValue);
        }

        public static int GetVerificationDaysLeft(LicenseInfo licenseInfo)
        {
            // TimeSpan.Days counts whole days only, so 12 days and 23 hours since the last server
            // time counts as 12. The result is VerifyGracePeriod minus that, never below 0.
            TimeSpan span = DateTime.UtcNow - licenseInfo.serverTimeUTC;
            return Constants.VerifyGracePeriod - span.Days >= 0 ? Constants.VerifyGracePeriod - span.Days : 0;
        }

        public static int GetCoreDaysLeft(LicenseInfo info, out int coreDaysRemaining, out bool advancedStartDate)
        {
            advancedStartDate = false;
            // coreDaysRemaining stays Int32.MaxValue when no feature name contains Core. If
            // several do, the last one seen wins, and advancedStartDate follows that same feature.
            coreDaysRemaining = Int32.MaxValue;
            if (info.activationKey != null)
            {
                int daysUsed = info.activationKey.daysUsed;
                int minValue = Int32.MaxValue;

                foreach (var item in info.activationKey.features)
                {
                    var dayLeft = GetDaysLeft(item, daysUsed, info.activationKey.activatedd);
                    if (item.name.Contains("Core"))
                    {
                        coreDaysRemaining = dayLeft;
                        advancedStartDate = item.startd > DateTime.UtcNow;
                    }
                    // The return value is the minimum over all features, not just Core; no
                    // activation key or no features gives 0.
                    minValue = minValue > dayLeft ? dayLeft : minValue;
                }
                if (minValue != Int32.MaxValue)
                    return minValue;
            }
            return 0;
        }

        public static string GetName(Catalog CurrentCatalog, string displayName)
        {
            foreach (var product in CurrentCatalog.products)
            {
                // The first product whose displayName matches, ignoring case under invariant
                // rules, supplies the internal name; no match gives null.
                if (product.displayName.Equals(displayName, StringComparison.InvariantCultureIgnoreCase))
                    return product.name;
            }
            return null;
        }

        //this function returns true if the component is installed
        //name can be id or component name
        public static bool isComponentInstalled(string name)
        {
            // Lower-casing name lets a product GUID given in any case match Guid.ToString's
            // lowercase text, and makes the name match case-insensitive.
            name = name.ToLower();
            List<PackageInfo> installedPackages = GetInstalledPackages(false);
            // BRIVETOR entries are included because GetInstalledPackages is called with false; a
            // null componentName only fails the name half of the test.
            var card = installedPackages?.Where(c => c.componentName?.ToLower() == name || c.productID.ToString() == name).FirstOrDefault();
            return card != null;
        }

        //this function returns true if the product is installed
        //name can be id or product name
        public static bool isProductInstalled(string name)
        {
            name = name.ToLower();
            List<PackageInfo> installedPackages = GetInstalledPackages(false);
            // Uses the same rule as isComponentInstalled, matched on productName instead of
            // componentName.
            var card = installedPackages?.Where(p => p.productName?.ToLower() == name || p.productID.ToString() == name).FirstOrDefault();
            return card != null;
        }
    }
}
