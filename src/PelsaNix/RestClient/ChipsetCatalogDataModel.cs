/*
 * Data holders for a chipset catalog. ChipsetCatalogData wraps a list of ChipsetItem entries
 * together with timestamp texts and a party id, all kept as plain settable properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace PelsaNix.RestClient
{
    public class ChipsetItem
    {
        public int chipValue { get; set; }
        public string diagChipId { get; set; }
        public string qpmdProdId { get; set; }
    }

    public class ChipsetCatalogData
    {
        public List<ChipsetItem> chipList { get; set; }
        public string lastChanged { get; set; }
        public int partyId { get; set; }
        public string serverTimeStamp { get; set; }
    }
}
