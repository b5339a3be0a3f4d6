/*
 * Holds display data for one application: identity, icon, description, installed and newest
 * versions, install date, available versions and licenses, with two derived properties for install
 * state and the version to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaNix
{
    public class GuiApplicationInfo
    {
        public string Name;
        public string ProductID;
        public string ProductType;
        public System.Drawing.Bitmap Icon;
        public string About;
        public Version selectedVersion;

        public GuiVersionInfo InstalledVersion;
        public GuiVersionInfo NewestVersion;
        public DateTime InstallDate;
        public List<GuiVersionInfo> AvailableVersions;
        public List<GuiLicenseInfo> Licenses;

        /// <summary>
        /// Installed state depends only on InstalledVersion being non-null; InstallDate is not
        /// consulted.
        /// </summary>
        public bool isInstalled
        {
            get { return (InstalledVersion != null); }
        }

        public GuiVersionInfo currentVersion
        {
            get
            {
                if (isInstalled)
                    return InstalledVersion;

                // When not installed, falls back to the highest available version; the result is
                // null if AvailableVersions is null or empty.
                return AvailableVersions?.OrderBy(v => v.version).LastOrDefault();
            }
        }

        public GuiApplicationInfo()
        {
            // selectedVersion starts as 0.0 rather than null.
            selectedVersion = new Version(0, 0);
        }
    }

}
