/*
 * Plain data holder pairing a version number with its lastChanged text.
 */
namespace PelsaNix.RestClient
{
    public class CatalogVersion
    {
        public string lastChanged { get; set; }
        public int version { get; set; }
    }
}
