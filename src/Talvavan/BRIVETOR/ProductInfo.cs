/*
 * Declares plain data holders for products, their components and their installed and available
 * versions, with no logic beyond assignment. ProductInfo nests one InstalledVersion, a list of
 * GuiVersionInfo and a list of ProductComponentInfo. The multiple-install family instead wraps
 * VersionInfoMultipleInstall, which pairs a list of InstalledVersionMultipleInstall with one
 * available version, inside component and product holders. Constructors store the given references
 * as they are, without copying or validating them.
 */
namespace Talvavan.BRIVETOR
{
    using System.Collections.Generic;
    using PelsaNix;
    using System;

    public class ProductComponentInfo
    {
        public string name { get; set; }
        public string displayname { get; set; }
        public string installedVersion { get; set; }
        public List<string> availableVersions { get; set; }

        /// <summary>
        /// Keeps the caller's list itself, so later changes to that list show through
        /// availableVersions.
        /// </summary>
        public ProductComponentInfo(string name, string displayName, string installedVersion, List<string> availableVersions)
        {
            this.name = name;
            this.displayname = displayName;
            this.installedVersion = installedVersion;
            this.availableVersions = availableVersions;
        }
        /// <summary>
        /// Leaves availableVersions null; readers must check before iterating.
        /// </summary>
        public ProductComponentInfo(string name, string displayName, string installedVersion)
        {
            this.name = name;
            this.displayname = displayName;
            this.installedVersion = installedVersion;
        }
    }
    public class ProductInfo
    {
        public string name { get; set; }
        public string displayname { get; set; }
        public bool isInternal { get; set; }
        public InstalledVersion installedVersion { get; set; } 
        public List<GuiVersionInfo> availableVersions { get; set; } 
        public List<ProductComponentInfo> ComponentsInfo { get; set; }

        public ProductInfo(string name, string displayName, InstalledVersion installedVersion, List<GuiVersionInfo> availableVersions, List<ProductComponentInfo> componentsinfo, bool isInternal)
        {
            this.name = name;
            this.displayname = displayName;
            this.installedVersion = installedVersion;
            this.availableVersions = availableVersions;
            ComponentsInfo = componentsinfo;
            this.isInternal = isInternal;
        }
        /// <summary>
        /// Leaves availableVersions and ComponentsInfo null.
        /// </summary>
        public ProductInfo(string name, string displayName, InstalledVersion installedVersion, bool isInternal)
        {
            this.name = name;
            this.displayname = displayName;
            this.installedVersion = installedVersion;
            this.isInternal = isInternal;
        }
    }
    /// <summary>
    /// Like ProductInfo, but holds a list of installed versions and has no component list.
    /// </summary>
    public class ProductInfoMultipleInstall
    {
        public string name { get; set; }
        public string displayname { get; set; }
        public bool isInternal { get; set; }
        public List<InstalledVersion> installedVersion { get; set; }
        public List<GuiVersionInfo> availableVersions { get; set; }

        public ProductInfoMultipleInstall(string name, string displayName, List<InstalledVersion> installedVersion, List<GuiVersionInfo> availableVersions, bool isInternal)
        {
            this.name = name;
            this.displayname = displayName;
            this.installedVersion = installedVersion;
            this.availableVersions = availableVersions;
            this.isInternal = isInternal;
        }
    }
    public class InstalledVersion
    {
        public string version { get; set; }
        public string installLocation { get; set; }
        /// <summary>
        /// Nullable, yet the constructor always sets a value; it is null only if a caller assigns
        /// null later.
        /// </summary>
        public DateTime? installDate { get; set; }

        public InstalledVersion(string version, string installLocation, DateTime installDate)
        {
            this.version = version;
            this.installLocation = installLocation;
            this.installDate = installDate;
        }
    }
    public class InstalledVersionMultipleInstall
    {
        public int index { get; set; }
        public string version { get; set; }
        public string installLocation { get; set; }

        /// <summary>
        /// Parameterless constructors in this family leave every property at its default (null or
        /// 0) until it is set.
        /// </summary>
        public InstalledVersionMultipleInstall() { }
    }
    /// <summary>
    /// Pairs every installed copy with a single available version string.
    /// </summary>
    public class VersionInfoMultipleInstall
    {
        public List<InstalledVersionMultipleInstall> installedVersions { get; set; }
        public string availableVersion { get; set; }

        public VersionInfoMultipleInstall() { }
    }

    public class ComponentInfoMultipleInstall
    {
        public string featureName { get; set; }
        public VersionInfoMultipleInstall versionInfo { get; set; }

        public ComponentInfoMultipleInstall() { }
    }
    public class ProductInfoWithComponentsMultipleInstall
    {
        /// <summary>
        /// The product entry reuses the same version shape as each component's versionInfo.
        /// </summary>
        public VersionInfoMultipleInstall product { get; set; }
        public List<ComponentInfoMultipleInstall> components { get; set; }

        public ProductInfoWithComponentsMultipleInstall() { }
    }

    public class ComponentInfo
    {
        public string componentName { get; set; }
        public PelsaNix.Constants.componentAskUserOptions askUser{ get; set; }
        public List<string> versions { get; set; } 
        
        public ComponentInfo(string name, PelsaNix.Constants.componentAskUserOptions askUser, List<string> versions)
        {
            componentName = name;
            this.askUser = askUser;
            this.versions = versions;
        }
        /// <summary>
        /// Starts versions as an empty list, unlike the shorter ProductComponentInfo constructor,
        /// so versions is not null right after construction.
        /// </summary>
        public ComponentInfo(string name, PelsaNix.Constants.componentAskUserOptions askUser)
        {
            componentName = name;
            this.askUser = askUser;
            this.versions = new List<string>();
        }
    }
}
