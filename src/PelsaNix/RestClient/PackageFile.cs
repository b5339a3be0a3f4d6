/*
 * One file entry, with its size kept in a 64-bit long.
 */
namespace PelsaNix.RestClient
{
    public class PackageFile
    {
        public long filesize { get; set; }
        public string tokenId { get; set; }
        public string filename { get; set; }
    }
}
