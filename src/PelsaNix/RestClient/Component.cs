/*
 * Plain data record for one component, with no behavior.
 */
namespace PelsaNix.RestClient
{
    public class Component
    {
        public string componentType { get; set; }
        /// <summary>
        /// Timestamps stay strings, and no format is checked.
        /// </summary>
        public string createdUTC { get; set; }
        public string creator { get; set; }
        public string description { get; set; }
        public string displayName { get; set; }
        public string id { get; set; }
        public bool isObsolete { get; set; }
        public bool isThirdParty { get; set; }
        public string name { get; set; }
        public string subtitle { get; set; }
        public string downloadURL { get; set; }
        /// <summary>
        /// This is a string here, whereas Package uses the InstallType type for its installType.
        /// </summary>
        public string installType { get; set; }
        public bool isCloEnabled { get; set; }
    }
}
