/*
 * Plain data record for a product, with its features held as full Feature objects rather than
 * identifiers.
 */
using System.Collections.Generic;

namespace PelsaNix.RestClient
{
    public class Product
    {
        /// <summary>
        /// Timestamps stay strings.
        /// </summary>
        public string createdUTC { get; set; }
        public string creator { get; set; }
        public string description { get; set; }
        public string displayName { get; set; }
        public string id { get; set; }           
        public string eccn { get; set; }
        public bool isInternal { get; set; }
        public bool isObsolete { get; set; }
        public string name { get; set; }
        public string ownerteam { get; set; }
        public string productType { get; set; }
        public string ProductRepositoryType { get; set; }
        public string subtitle { get; set; }
        public string logo { get; set; }
        /// <summary>
        /// Each Feature carries its own productId string, and nothing here checks that it matches
        /// this product's id.
        /// </summary>
        public List<Feature> features { get; set; }
        public string classification { get; set; }
        public string qpmdId { get; set; }
    }
}
