/*
 * Plain data classes that describe products, suites and versions. GuiRowInfo points at either a
 * product or a suite header. GuiProductInfo gathers installed and available GuiVersionInfo lists,
 * and InstallVersionInfo adds an install location and date to a version. Two computed members read
 * the lists at each call: hasUpgrade hands them to ProductHelper.IsUpgradeAvailable, and
 * currentVersion picks which version to report.
 */
using PelsaNix.LIME.Model;
using PelsaNix.RestClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaNix
{

    public class GuiRowInfo
    {
        public AppType Type;
        public string Name;
        public GuiProductInfo productInfo;
        public GuiSuiteHeaderInfo suiteInfo;
    }

    public class GuiProductInfo
    {
        public string Name;
        public string ProductID;
        public string ProductType;
        public string Icon;
        public string About;

        public SemVersion selectedVersion;

        public GuiVersionInfo InstalledVersion;
        public GuiVersionInfo NewestVersion;
        public DateTime InstallDate;
        public InstallType installType;
        public bool IsMultipleInstall;

        public bool isInstalled => InstalledVersions != null && InstalledVersions.Count > 0;
        /// <summary>
        /// Compares NewestVersion against the InstalledVersions list, not against the single
        /// InstalledVersion field.
        /// </summary>
        public bool hasUpgrade => ProductHelper.IsUpgradeAvailable(this.NewestVersion, this.InstalledVersions);

        public List<InstallVersionInfo> InstalledVersions;
        public List<GuiVersionInfo> AvailableVersions;
        public List<GuiLicenseInfo> Licenses;
        public string OwnerTeam; 

        public GuiProductInfo()
        {
            // Sets the version to 0.0 with -1 parts, so selectedVersion is non-null from
            // construction.
            selectedVersion = new SemVersion(0, 0, -1, -1, "", "");
        }

        public GuiVersionInfo currentVersion
        {
            // An installed product returns InstalledVersion as is; otherwise the result is the
            // highest AvailableVersions entry, or null when that list is null or empty.
            get { return isInstalled ? InstalledVersion : AvailableVersions?.Count == 0 ? null : AvailableVersions?.OrderBy(v => v.version)?.Last(); }
        }
    }

    public class GuiSuiteHeaderInfo
    {
        public string ProductId;
        public string Name;
        public string Description;
        public string Subtitle;
        public string Icon;
        public List<string> AllProducts;
        public List<string> InstalledProducts = new List<string>();

        public bool isExpanded;

        public int availableProductCount;
    }

    public class GuiVersionInfo
    {
        public SemVersion version;
        public string branch;
        public string ReleaseNotes;

        public long Size;

        public bool IsAutoUpdateEnabled;
        public bool IsAutoUpdateOptional;
        public UpdateLevel updateLevel;
        public UpdateSchedule updateSchedule;
        public DateTime updateDeadlineUTC;
        public int notificationDuration;
        public bool updateOfflineOnly;
        public DateTime publishDateUTC;
        public InstallType installType;

        public GuiVersionInfo()
        {
            version = new SemVersion(0, 0, -1, -1, "", "");
        }

        public override bool Equals(object v)
        {
            // Equality and hashing look only at the version, so two entries on different branches
            // with the same version count as equal.
            return v is GuiVersionInfo && this.version.FullEquals(((GuiVersionInfo)v).version);
        }

        public override int GetHashCode()
        {
            return version.GetHashCode();
        }

        public override string ToString()
        {
            return version.ToString();
        }

    }

    public class InstallVersionInfo : GuiVersionInfo
    {
        public string InstallLocation { get; set; }
        public DateTime InstallationDate { get; set; }
    }
}
