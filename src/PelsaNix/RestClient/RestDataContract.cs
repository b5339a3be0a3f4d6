/*
 * Data shapes for a licence verification exchange: a VerifyRequest wraps a message type and a
 * VerifyLicensePayload holding the client time as text and a License, and LimeServerErrorRespsonse
 * adds server error details to a LimeResponse.
 */
using System.Collections.Generic;
using PelsaNix.LIME;
using PelsaNix.LIME.Model;

namespace PelsaNix.RestClient
{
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

    public class LimeServerErrorRespsonse : LimeResponse
    {
        public int errorid { get; set; }
        public string errorMessage { get; set; }
        public string errorDetails { get; set; }

        /// <summary>
        /// errMsg goes both to the base constructor, together with the code and false, and into
        /// errorMessage.
        /// </summary>
        public LimeServerErrorRespsonse(LimeReturnCodes code, int errID, string errMsg, string errDetails)
            : base(code, errMsg, false)
        {
            this.errorid = errID;
            this.errorMessage = errMsg;
            this.errorDetails = errDetails;
        }
    }
}
