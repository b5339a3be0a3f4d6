/*
 * Publish request whose constructor copies its arguments into public properties, capping the file
 * size text and turning empty optional values into null.
 */
using System;

namespace PelsaNix.RestClient
{
    public class PublishRequest
    {
        //not required / latest fields
        public string packageId { get; set; }
        public string componentVersion { get; set; }
        public string fileName { get; set; }
        public string fileSize { get; set; }
        public string releaseNote { get; set; }
        public string requester { get; set; }
        public string isrmReviewLink { get; set; }
        public string osrReviewLink { get; set; }
        public string updateLevel { get; set; }
        public string updateSchedule { get; set; }
        public DateTime updateDeadlineUTC { get; set; }
        public int notificationDuration { get; set; }
        public bool updateOfflineOnly { get; set; }
        public string eccn { get; set; }
        public string componentsJson { get; set; }
        /// <summary>
        /// The constructor throws when fileSize is null or is not an integer, because it is parsed
        /// before use.
        /// </summary>
        public PublishRequest(string packageID, string version, string fileName, string fileSize, string releaseNote, string osrReviewLink, string username, string updateLevel, string updateSchedule, DateTime updateDeadlineUTC, int notificationDuration, bool updateOfflineOnly, string eccnValue, string componentsJson = null)
        {
            this.packageId = packageID;
            this.componentVersion = version;
            this.fileName = fileName;
            // Sizes above int.MaxValue are replaced by its text. For example, "5000000000" becomes
            // "2147483647", while "1024" and even negative values are kept as passed.
            this.fileSize = long.Parse(fileSize) > 2147483647 ? Int32.MaxValue.ToString() : fileSize;
            this.releaseNote = releaseNote;
            this.isrmReviewLink = string.Empty;//not needed, WebAPI is reading the ISRM Review
            this.osrReviewLink = osrReviewLink;
            this.requester = username;
            this.updateLevel = updateLevel;
            this.updateSchedule = updateSchedule;
            this.updateDeadlineUTC = updateDeadlineUTC;
            this.notificationDuration = notificationDuration;
            this.updateOfflineOnly = updateOfflineOnly;
            // An empty eccnValue becomes null, but whitespace is kept. componentsJson below uses
            // IsNullOrWhiteSpace, so blank text there also becomes null.
            this.eccn = !string.IsNullOrEmpty(eccnValue) ? eccnValue : null;
            this.componentsJson = !string.IsNullOrWhiteSpace(componentsJson) ? componentsJson : null;
        }
    }
}
