/*
 * Publish request marked as a DataContract, so a data contract serializer writes every property,
 * since each one carries DataMember. The constructor maps its arguments onto these properties,
 * renaming a few and normalising the optional text values.
 */
using System;
using System.Runtime.Serialization;

namespace PelsaNix.RestClient
{
    [DataContract]
    public class NewPublishRequest
    {

        [DataMember]
        public string componentId { get; set; }
        [DataMember]
        public string packageId { get; set; }
        [DataMember]
        public string componentVersion { get; set; }
        [DataMember]
        public string fileName { get; set; }
        [DataMember]
        public string fileSize { get; set; }
        [DataMember]
        public string releaseNote { get; set; }
        [DataMember]
        public string requester { get; set; }
        [DataMember]
        public string isrmReviewLink { get; set; }
        [DataMember]
        public string osrReviewLink { get; set; }
        [DataMember]
        public string updateLevel { get; set; }
        [DataMember]
        public string updateSchedule { get; set; }
        /// <summary>
        /// This is a DateTime rather than text, so the serializer decides how it is written.
        /// </summary>
        [DataMember]
        public DateTime updateDeadlineUTC { get; set; }
        [DataMember]
        public int notificationDuration { get; set; }
        [DataMember]
        public bool updateOfflineOnly { get; set; }
        [DataMember]
        public string eccn { get; set; }
        [DataMember]
        public string componentsJson { get; set; }
        [DataMember]
        public bool isPublic { get; set; }
        [DataMember]
        public string releaseBucketType { get; set; }
        [DataMember]
        public string productUuid { get; set; }
        [DataMember]
        public string productName { get; set; }
        [DataMember]
        public string targetOs { get; set; }
        [DataMember]
        public string targetArch { get; set; }
        [DataMember]
        public string osDistType { get; set; }

        /// <summary>
        /// Parameter names differ from the properties: packageID goes to packageId, version to
        /// componentVersion, username to requester and destination to releaseBucketType.
        /// componentsJson may be omitted and then defaults to null.
        /// </summary>
        public NewPublishRequest(string componentId, string packageID, string version, String fileName, string fileSize, string releaseNote, string osrReviewLink, string username, string updateLevel, string updateSchedule, DateTime updateDeadlineUTC, int notificationDuration, bool updateOfflineOnly, string eccn, bool isPublic, string destination,
            string productUuid, string productName, string targetOs, string targetArch, string osDistType,
            string componentsJson = null)
        {
            this.componentId = componentId;
            this.packageId = packageID;
            this.componentVersion = version;
            this.fileName = fileName;
            // fileSize is copied as given, with no parse or cap, unlike PublishRequest.
            this.fileSize = fileSize;
            this.releaseNote = releaseNote;
            // No parameter feeds this field; it is set to empty whatever the caller holds.
            this.isrmReviewLink = string.Empty;//not needed, WebAPI is reading the ISRM Review
            this.osrReviewLink = osrReviewLink;
            this.requester = username;
            this.updateLevel = updateLevel;
            this.updateSchedule = updateSchedule;
            this.updateDeadlineUTC = updateDeadlineUTC;
            this.notificationDuration = notificationDuration;
            this.updateOfflineOnly = updateOfflineOnly;
            // Only IsNullOrEmpty is tested, so "" becomes null but " " is kept as passed.
            this.eccn = !string.IsNullOrEmpty(eccn) ? eccn : null;
            // The stricter IsNullOrWhiteSpace test applies here, so "  " also becomes null.
            this.componentsJson = !string.IsNullOrWhiteSpace(componentsJson) ? componentsJson : null;
            this.isPublic = isPublic;
            this.releaseBucketType = destination;
            this.productName = productName;
            this.productUuid = productUuid;
            this.targetOs = targetOs;
            this.targetArch = targetArch;
            this.osDistType = osDistType;
        }
    }
}
