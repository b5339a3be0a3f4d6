using System;

namespace PelsaNix
{
    /// <summary>
    /// Installation details of a particular component
    /// </summary>
    [Serializable]
    public class Installation
    {
        
        public string version { get; set; }
        public string InstallationDate { get; set; }
        public DateTime PublishedDate { get; set; }
        public string SpaceReq { get; set; }
        public Guid GUID { get; set; }
        public string packageFile { get; set; }

        /// <summary>
        /// Installs can be multi-instance, so InstallLocation need not lie under the product's root
        /// folder. InstallLocationRoot keeps that root separately for path control.
        /// </summary>
        public string InstallLocation { get; set; }
        //for path control we need to cache root installpath separately because for Multi-instance installs installpaths arent tied to product install
        //location path hence path control wouldn't work for multi-install installs,
        public string InstallLocationRoot { get; set; } 
    }
}
