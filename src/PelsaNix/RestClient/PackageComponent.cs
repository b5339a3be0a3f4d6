/*
 * One component inside a package, with the files it ships, its update scheduling fields and its
 * release note.
 */
using System;
using System.Collections.Generic;

namespace PelsaNix.RestClient
{
    public class PackageComponent
    {
        public string componentId { get; set; }
        public string componentType { get; set; }
        public string createdUTC { get; set; }
        public string creator { get; set; }
        /// <summary>
        /// These are plain strings, and each PackageFile also carries its own tokenId.
        /// </summary>
        public List<string> fileTokens { get; set; }
        public List<PackageFile> files { get; set; }
        public string releaseNote { get; set; }
        public string totalSize { get; set; }
        public string updateLevel { get; set; }
        public string version { get; set; }
        public string updateSchedule { get; set; }
        /// <summary>
        /// This is non-nullable, so an unset deadline reads as DateTime.MinValue, and an unset
        /// notificationDuration reads as zero.
        /// </summary>
        public DateTime updateDeadlineUTC { get; set; }
        public int notificationDuration { get; set; }
        public bool updateOfflineOnly { get; set; }
        public string installType { get; set; }
    }
}
