using System.Collections.Generic;
using PelsaNix.LIME;

namespace PelsaNix.RestClient
{
    /// <summary>
    /// Data contracts exchanged with the licence server. Property names are matched to the payload
    /// by name, so renaming one breaks the mapping.
    /// </summary>
    public class LicenseFeature
    {
        /// <summary>
        /// Start and end dates stay as strings and are passed on exactly as the server sent them.
        /// </summary>
        public string endd { get; set; }
        public string featureType { get; set; }
        public string id { get; set; }
        public int length { get; set; }
        public string name { get; set; }
        public string productId { get; set; }
        public string startd { get; set; }
    }

    public class License
    {
        public string activatedd { get; set; }
        public string computerKey { get; set; }
        public int daysUsed { get; set; }
        public List<LicenseFeature> features { get; set; }
        public string licenseActivationId { get; set; }
        public string licenseGroupId { get; set; }
        public string partnerId { get; set; }
        public string status { get; set; }
        public string userId { get; set; }
        public int versionId { get; set; }
    }

    /// <summary>
    /// Server reply to a verify request. The licence record is nested under activationKey.
    /// </summary>
    public class LicenseInfo
    {
        public License activationKey { get; set; }
        public string serverTimeUTC { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// The client time is sent alongside the licence so that it can be compared with the server's
    /// serverTimeUTC.
    /// </summary>
    public class VerifyLicensePayload
    {
        public string clientTimeUTC { get; set; }
        public License activationKey { get; set; }
    }

    public class VerifyRequest
    {
        public string messageType { get; set; }
        public VerifyLicensePayload messagePayload { get; set; }
    }

    /// <summary>
    /// Carries a server-side error as a LimeResponse. The message is passed to the base too, and
    /// false is given as the third base argument.
    /// </summary>
    public class LimeServerErrorRespsonse : LimeResponse
    {
        public int errorid { get; set; }
        public string errorMessage { get; set; }
        public string errorDetails { get; set; }

        public LimeServerErrorRespsonse(LimeReturnCodes code, int errID, string errMsg, string errDetails)
            : base(code, errMsg, false)
        {
            this.errorid = errID;
            this.errorMessage = errMsg;
            this.errorDetails = errDetails;
        }
    }
}
