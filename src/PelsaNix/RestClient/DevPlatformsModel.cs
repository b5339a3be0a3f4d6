/*
 * Single-field data holders naming a business unit and a platform OS.
 */
namespace PelsaNix.RestClient
{
    public class BusinessUnits
    {
        public string businessUnit { get; set; }
    }

    public class PlatformOperatingSystem
    {
        public string platformOS { get; set; }
    }
}
