/*
 * Models an entitlement exchange. A request carries a message type and a payload of client time
 * and user ID. A response's payload lists entitlements, each holding license groups of
 * LicenseFeature entries. Constructors build the request types, while the response types rely on
 * settable properties.
 */
using System.Collections.Generic;

using PelsaNix.LIME.Model;

namespace PelsaNix.RestClient
{
    public class RequestPayload
    {
        public string clientTimeUTC { get; set; }
        public string userId { get; set; }

        public RequestPayload(string time, string user)
        {
            this.clientTimeUTC = time;
            this.userId = user;
        }
    }

    public class EntitlementRequest
    {
        public string messageType { get; set; }
        public RequestPayload messagePayload { get; set; }

        /// <summary>
        /// Builds the nested RequestPayload itself, so callers pass only three strings. The time
        /// string is stored without any format check.
        /// </summary>
        public EntitlementRequest(string type, string time, string user)
        {
            this.messageType = type;
            this.messagePayload = new RequestPayload(time, user);
        }
    }

    public class Entitlement
    {
        public string id { get; set; }
        public List<EntitlementLicenseGroup> licensegroups { get; set; }

        /// <summary>
        /// Stores the given list reference as it is.
        /// </summary>
        public Entitlement(string i, List<EntitlementLicenseGroup> g)
        {
            this.id = i;
            this.licensegroups = g;
        }
    }

    public class EntitlementLicenseGroup
    {
        public string id { get; set; }
        public string licenseType { get; set; }
        public List<LicenseFeature> features { get; set; }
    }

    public class EntitlementResponsePayload
    {
        public string serverTimeUTC { get; set; }
        public List<Entitlement> products { get; set; }

    }

    public class EntitlementResponse
    {
        public string messageType { get; set; }
        public EntitlementResponsePayload messagePayload { get; set; }
    }
    
}
