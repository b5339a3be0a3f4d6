/*
 * Plain data record for a feature, linked to its product by productId and to components by a list
 * of identifier strings.
 */
using System.Collections.Generic;

namespace PelsaNix.RestClient
{
    public class Feature
    {
        /// <summary>
        /// Timestamps are kept as strings.
        /// </summary>
        public string createdUTC { get; set; }
        public string creator { get; set; }
        public string description { get; set; }
        public string featureType { get; set; }
        public string id { get; set; }
        public bool isInternal { get; set; }
        public bool isLicenseOnly { get; set; }
        public bool isObsolete { get; set; }
        public string name { get; set; }
        public string productId { get; set; }
        public string subtitle { get; set; }
        public string type { get; set; }
        public string logo { get; set; }
        public string modifiedUTC { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// This holds identifier strings only, not Component objects.
        /// </summary>
        public List<string> components { get; set; }
    }
}
