/*
 * Request body describing one file of a product component, including its target OS, architecture
 * and release bucket. The constructor copies each argument into the property of the same name,
 * unchanged.
 */
namespace PelsaNix.RestClient
{
    public class FilePresentInServerRequest
    {

        public string productId { get; set; }
        public string productName { get; set; }
        public string componentId { get; set; }
        public string componentName { get; set; }
        public string filename { get; set; }
        /// <summary>
        /// The size is held as text, so no numeric check or range limit is applied here.
        /// </summary>
        public string filesize { get; set; }
        public string componentVersion { get; set; }
        public string targetOs { get; set; }
        public string targetArch { get; set; }
        public string osDistType { get; set; }
        /// <summary>
        /// isPublic is the only field that is not a string.
        /// </summary>
        public bool isPublic { get; set; }
        public string releaseBucketType { get; set; }

        /// <summary>
        /// No argument is checked or defaulted, so a null string stays null in the object.
        /// </summary>
        public FilePresentInServerRequest(string productId, string productName, string componentId, string componentName, string filename, string filesize, string componentVersion, string targetOs, string targetArch, string osDistType, bool isPublic, string releaseBucketType)
        {
            this.productId = productId;
            this.productName = productName;
            this.componentId = componentId;
            this.componentName = componentName;
            this.filename = filename;
            this.filesize = filesize;
            this.componentVersion = componentVersion;
            this.targetOs = targetOs;
            this.targetArch = targetArch;
            this.osDistType = osDistType;
            this.isPublic = isPublic;
            this.releaseBucketType = releaseBucketType;
        }
    }
}
