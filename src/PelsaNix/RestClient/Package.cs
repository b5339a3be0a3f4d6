/*
 * Describes one published package: publishing metadata, target platform fields, its contents as
 * lists of PackageComponent, and a Dependencies record. It has no behavior of its own.
 */
using System.Collections.Generic;

namespace PelsaNix.RestClient
{
    public class Package
    {
        public string author { get; set; }
        public string dateExpiry { get; set; }
        public string datePublished { get; set; }
        public string filename { get; set; }
        public string id { get; set; }
        public bool isAutoUpdateEnabled { get; set; }
        public bool isAutoUpdateOptional { get; set; }
        public bool isInternal { get; set; }
        public bool isObsolete { get; set; }
        public string packageType { get; set; }
        public string productId { get; set; }
        public string publishTeam { get; set; }
        public string publishUser { get; set; }
        public string releaseBranch { get; set; }
        public string repositoryPath { get; set; }
        public string osDistType { get; set; }
        public string targetArch { get; set; }
        public string targetOS { get; set; }
        public string version { get; set; }
        public InstallType installType { get; set; }
        /// <summary>
        /// components and componentsV2 share the PackageComponent element type, and nothing here
        /// relates one list to the other.
        /// </summary>
        public List<PackageComponent> components { get; set; }
        public List<PackageComponent> componentsV2 { get; set; }
        public Dependencies dependencies { get; set; }
        /// <summary>
        /// Sizes and dates are strings here, while PackageFile.filesize is a long.
        /// </summary>
        public string installSize { get; set; }
        public string packageSize { get; set; }
        public string jsonMetadata { get; set; }
    }
}
