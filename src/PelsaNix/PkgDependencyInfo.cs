/*
 * Holds one package dependency's name, chosen version, type, install flag and chosen location.
 */
namespace PelsaNix
{
    public class PkgDependencyInfo
    {
        public string name { get; set; }
        public string selectedVersion { get; set; }
        public string type { get; set; }
        public bool isInstalled { get; set; }
        public string selectedLocation { get; set; }
        /// <summary>
        /// The constructor leaves type unset; the location defaults to null and isInstalled to
        /// false.
        /// </summary>
        public PkgDependencyInfo(string name, string selectedVersion, string selectedLocation = null, bool isInstalled=false)
        {
            this.name = name;
            this.selectedVersion = selectedVersion;
            this.selectedLocation = selectedLocation;
            this.isInstalled = isInstalled;
        }
    }
}
