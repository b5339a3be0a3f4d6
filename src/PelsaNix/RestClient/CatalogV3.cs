/*
 * Holds a catalog of product suites, products and subsuites and answers lookups over them by
 * identifier string. Each single lookup scans one list and returns the first exact match, or null
 * when nothing matches. The two list queries scan every product and collect those whose suite or
 * subsuite collection contains the identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaNix.RestClient
{
    public class CatalogV3
    {
        public List<CatalogV3ProductSuite> productSuites { get; set; }
        public List<CatalogV3Product> products { get; set; }
        public List<CatalogV3Subsuite> subSuites { get; set; }

        public CatalogV3Product GetProductFromProductID(string uuid)
        {
            // The comparison is case-sensitive and ordinal, and when IDs repeat the earliest entry
            // wins.
            var result = products.Where(item => item.productUUID.Equals(uuid)).FirstOrDefault();
            return result;
        }

        public CatalogV3ProductSuite GetProductSuiteFromSuiteID(string uuid)
        {
            var result = productSuites.Where(item => item.id.Equals(uuid)).FirstOrDefault();
            return result;
        }

        public CatalogV3Subsuite GetSubsuiteFromSuiteID(string uuid)
        {
            var result = subSuites.Where(item => item.uuid.Equals(uuid)).FirstOrDefault();
            return result;
        }

        public List<CatalogV3Product> GetProductsFromProductSuiteID(string uuid)
        {
            var list = new List<CatalogV3Product>();
            foreach (var product in products)
            {
                // Returns a new list in the same order as products, and the list is empty when
                // nothing matches.
                if (product.productSuites.Contains(uuid))
                {
                    list.Add(product);
                }
            }
            return list;
        }

        public List<CatalogV3Product> GetProductsFromSubSuiteID(string uuid)
        {
            var list = new List<CatalogV3Product>();
            foreach (var product in products)
            {
                // This is the same scan as the suite query, run over subSuiteUuids.
                if (product.subSuiteUuids.Contains(uuid))
                {
                    list.Add(product);
                }
            }
            return list;
        }
    }

}
