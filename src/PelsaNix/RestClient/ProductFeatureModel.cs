/*
 * Two data holders. ProductSuite is a settable record of a suite with flags, display texts and a
 * list of product strings. ProductFeature ties one feature to one product and is set wholly by its
 * constructor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PelsaNix.RestClient
{
    public class ProductSuite
    {
        public string description { get; set; }
        public string displayName { get; set; }
        public string id { get; set; }
        public bool isInternal { get; set; }
        public bool isObsolete { get; set; }
        public string logo { get; set; }
        public string name { get; set; }
        public string ownerteam { get; set; }
        public List<string> products { get; set; }
        public string subtitle { get; set; }
    }

    public class ProductFeature
    {
        public string productName { get; set; }
        public string productId { get; set; }
        public string featureName { get; set; }
        public string featureId { get; set; }
        /// <summary>
        /// All four values are stored as given, with no check.
        /// </summary>
        public ProductFeature(string productName, string productId, string featureName, string featureId)
        {
            this.productName = productName;
            this.productId = productId;
            this.featureName = featureName;
            this.featureId = featureId;
        }
    }
}
