/*
 * Data contract types for license data: a LicenseInfo pairs a status and a server UTC time with a
 * License in activationKey, and each License carries a list of LicenseFeature entries with their
 * own start and end times. No DataMember sets a Name, so each serialized key is the property name
 * exactly as written, and renaming a property changes the contract. LimeServerError holds an error
 * code, an ID, a message and details.
 */
using System.Collections.Generic;
using System;
using System.Runtime.Serialization;

namespace PelsaNix.LIME.Model
{
    [DataContract]
    public class License
    {
        [DataMember]
        public string computerKey { get; set; }
        [DataMember]
        public int daysUsed { get; set; }
        [DataMember]
        public List<LicenseFeature> features { get; set; }
        [DataMember]
        public string licenseActivationId { get; set; }
        [DataMember]
        public string licenseGroupId { get; set; }
        [DataMember]
        public string partnerId { get; set; }
        [DataMember]
        public string status { get; set; }
        [DataMember]
        public string userId { get; set; }
        [DataMember]
        public string licenseType { get; set; }
        [DataMember]
        public int versionId { get; set; }
        /// <summary>
        /// The serialized key is activatedd exactly as spelled here.
        /// </summary>
        [DataMember]
        public DateTime activatedd { get; set; }
    }

    [DataContract]
    public class LicenseFeature
    {
        [DataMember]
        public string featureType { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string productId { get; set; }
        [DataMember]
        public int length { get; set; }
        [DataMember]
        public DateTime startd { get; set; }
        [DataMember]
        public DateTime endd { get; set; }
        [DataMember]
        public string productName { get; set; }
    }

    [DataContract]
    public class LicenseInfo
    {
        /// <summary>
        /// Despite its name, this holds a whole License object, not a key string.
        /// </summary>
        [DataMember]
        public License activationKey { get; set; }
        [DataMember]
        public String status { get; set; }
        [DataMember]
        public DateTime serverTimeUTC { get; set; }
    }

    /// <summary>
    /// Unlike the other types here, this has no DataContract or DataMember attributes.
    /// </summary>
    public class LimeServerError
    {
        public int errorCode { get; set; }
        public int errorId { get; set; }    // error ID, if any, fail-chain enabled
        public string errorMessage { get; set; }
        public string errorDetails { get; set; } // more detailed description of the error.
    }
}
