/*
 * Two holders that pair a product list with a catalog timestamp. The constructors set only the
 * list, so CatalogTimestamp stays DateTime.MinValue until assigned.
 */
using PelsaNix;
using System;
using System.Collections.Generic;

namespace Talvavan.BRIVETOR
{
    public class DisplayProductInfo
    {
        public List<ProductInfo> products { get; set; }
        public DateTime CatalogTimestamp { get; set; }

        public DisplayProductInfo(List<ProductInfo> productInfoList)
        {
            products = productInfoList;
        }
    }

    public class DisplayProductInfoMultipleInstall
    {
        public List<ProductInfoMultipleInstall> products { get; set; }
        public DateTime CatalogTimestamp { get; set; }

        public DisplayProductInfoMultipleInstall(List<ProductInfoMultipleInstall> productInfoList)
        {
            products = productInfoList;
        }
    }
}
