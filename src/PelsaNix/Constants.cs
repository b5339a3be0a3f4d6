using System;
using System.Globalization;
using System.IO;

namespace PelsaNix
{
    /// <summary>
    /// Identifiers, locations, registry keys, names and timings shared by the installer, the
    /// service and the tools. Folders are built from the machine's special folders, so they resolve
    /// on every runtime.
    /// </summary>
    public static class Constants
    {
        public enum componentAskUserOptions { Checked, Unchecked, DontAsk }

        public enum componentInstallOptions { InstallSet, Always, CheckOnly }

        #region Identifiers
        public const string BRIVETORProductID = "6f1d3c52-8a4e-4b7e-9d21-3c5a0e7b9f10";
        public const string QPMProductID = "0b7f2e94-5c1a-4d38-a6e9-7f3b2c1d8e45";
        public const string QPMComponentID = "a41c7d2e-93b8-4f05-8e6c-2d9f1b3a7c60";
        public const string QPMComponentName = "QPM";
        public const string BRIVETORToolComponentID = "d2e8b1f7-4c39-4a6d-b0e5-9f7c3a1d2e84";
        public const string BRIVETORPublisherComponentID = "5e9a3c1b-7d2f-4e80-9b4a-1c6d8f0e3a27";
        public const string SemanticVersionFeatureID = "SemanticVersion";
        public const string QPM_CLO_USERNAME = "qpmclo";
        public const string BRIVETORIdentity = "BRIVETOR";
        public const string FigureHeadIdentity = "BRIVETORFigureHead";
        /// <summary>Shared components that may still be uninstalled.</summary>
        public static readonly string[] FreemiumComponentsIDList = { };
        /// <summary>Components that are no longer sold; the service removes them when unlicensed.</summary>
        public static readonly string[] EoLComponentIds = { "3c8e5a7f-1b2d-4f96-a0c4-e7d9b2f6a138" };
        #endregion

        #region Server strings
        public const string CatalogV3Endpoint = "catalog/v3";
        public const string ServerTargetArchString_Any = "any";
        public const string ServerTargetArchString_Arm64 = "arm64";
        public static readonly string[] AcceptedTargetArch = Enum.GetNames(typeof(TargetArch));
        public const string CoreComponentType = "Core";
        public const string ExtractInstallType = "Extract";
        public const string ZIP_TYPE = "ZIP";
        public const string DotNetURL = "https://download.example/dotnet/ndp48-x86-x64-allos-enu.exe";
        public const string VC2015_2022 = "https://download.example/vc/vc_redist.x64.exe";
        public const string RequiredDotNetVersion = "4.8";
        #endregion

        #region Folders and files
        private static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talvavan", "BRIVETOR");
        public static readonly string BRIVETORPackageNewCache = Path.Combine(DataRoot, "PackageCache");
        public static readonly string BRIVETORPackageCache = Path.Combine(DataRoot, "Packages");
        public static readonly string BRIVETORPackageRepository = Path.Combine(DataRoot, "Repository");
        public static readonly string QPMCatalog = Path.Combine(DataRoot, "catalog.json");
        public static readonly string EditorWindowsCatalog = Path.Combine(DataRoot, "catalog.Windows.json");
        public static readonly string EditorLinuxCatalog = Path.Combine(DataRoot, "catalog.Linux.json");
        public static readonly string EditorOSXCatalog = Path.Combine(DataRoot, "catalog.OSX.json");
        public static readonly string LIMELicenseRoot = Path.Combine(DataRoot, "Licenses");
        public static readonly string LIMEVerifyMarker = Path.Combine(LIMELicenseRoot, "verify.marker");
        public static readonly string ProductIconPath = Path.Combine(DataRoot, "Icons") + Path.DirectorySeparatorChar;
        public static readonly string BrivetorQscUpdatesFolder = Path.Combine(DataRoot, "Updates");
        public static readonly string BrivetorQscUpdatesFile = Path.Combine(BrivetorQscUpdatesFolder, "BrivetorQscUpdates.txt");
        public static readonly string AndroidNDKPath = Path.Combine(DataRoot, "AndroidNDK");
        /// <summary>The brivetor executable that installs and uninstalls dependencies.</summary>
        public static string BRIVETORInstallationPath => Util.AppLocation;
        #endregion

        #region Registry
        private const string BRIVETORRegistryRoot = @"SOFTWARE\Talvavan\BRIVETOR";
        public const string BRIVETORRegistryComponents = BRIVETORRegistryRoot + @"\Components";
        public const string BRIVETORRegistryPackages = BRIVETORRegistryRoot + @"\Packages";
        public const string BRIVETORRegistryProducts = BRIVETORRegistryRoot + @"\Products";
        public const string BRIVETORRegistryDependencies = BRIVETORRegistryRoot + @"\Dependencies";
        public const string BRIVETORAndroidNDK = BRIVETORRegistryRoot + @"\AndroidNDK";
        public const string OBVIRORegistryRoot = @"SOFTWARE\OBVIRO";
        public const string HKCUFileAssociation = @"Software\Classes\";
        #endregion

        #region Names shared between processes
        public const string InterprocessStr = "BRIVETOR_QPM_Sync";
        public const string LicenseMutexName = @"Global\BRIVETOR_License";
        public const string QPM3_IPC_ChannelName = "QPM3_IPC_Channel";
        public const string QPM3_IPC_Login_Msg = "Login";
        public const string QPM3_IPC_Logout_Msg = "Logout";
        public const string packageFetcherIdentifier = "PACKAGE_PATH:";
        public const string releaseNoteFetcherIdentifier = "RELEASE_NOTE:";
        #endregion

        #region Timings
        public const int TaskTimerIntervalMinutes = 5;
        public const int LicenseVerifyIntervalMinutes = 24 * 60;
        public const int LicenseVerifySpreadMinutes = 60;
        public const int IconDownloadIntervalMinutes = 24 * 60;
        public const int IconDownloadSpreadMinutes = 60;
        public const int InstallTimeoutMinutes = 60;
        public const int UninstallTimeoutMinutes = 30;
        /// <summary>Days a licence stays valid without a server verify.</summary>
        public const int VerifyGracePeriod = 30;
        #endregion

        #region Formats and limits
        public static readonly CultureInfo ISO8601Culture = CultureInfo.InvariantCulture;
        /// <summary>major.minor[.patch[.spin]][-prerelease][+buildtag], also found at the end of a path.</summary>
        public const string SemanticVersionRegexPattern = @"(?<![^\\/])(?<major>\d+)\.(?<minor>\d+)(\.(?<patch>\d+))?(\.(?<spin>\d+))?(-(?<prerelease>[0-9A-Za-z\-\.]+))?(\+(?<buildtag>[0-9A-Za-z\-\.]+))?$";
        public const int MaxVersionstringLength = 256;
        /// <summary>$Env{NAME} followed by a comparison and the value to compare with.</summary>
        public const string EnvVarConditionPattern = @"\$Env\{([^\}]+)\}\s*(<>|<=|>=|=|<|>)\s*(.+)";
        public const string SpecialCharsRegexPattern = @"[\\/:*?""<>|]";
        public static readonly byte[] PNGFileHeader = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        public const long ProductIconsMaxFileSize = 15 * 1024;
        #endregion
    }
}
