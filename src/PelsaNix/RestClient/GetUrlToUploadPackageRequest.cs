/*
 * Request body naming a component file, its version and its target platform. The constructor
 * copies each argument straight into the property of the same name.
 */
namespace PelsaNix.RestClient
{
    public class GetUrlToUploadPackageRequest
    {
        public string productUuid { get; set; }
        public string productName { get; set; }
        public string componentUuid { get; set; }
        public string componentName { get; set; }
        public string fileName { get; set; }
        /// <summary>
        /// Here the version is named version rather than componentVersion, and no file size is
        /// carried.
        /// </summary>
        public string version { get; set; }
        public string targetOs { get; set; }
        public string targetArch { get; set; }
        public string osDistType { get; set; }
        public bool isPublic { get; set; }
        public string releaseBucketType { get; set; }

        /// <summary>
        /// Nothing is validated, so null arguments stay null.
        /// </summary>
        public GetUrlToUploadPackageRequest(string productUuid, string productName, string componentUuid, string componentName, string fileName, string version, string targetOs, string targetArch, string osDistType, bool isPublic, string releaseBucketType)
        {
            this.productUuid = productUuid;
            this.productName = productName;
            this.componentUuid = componentUuid;
            this.componentName = componentName;
            this.fileName = fileName;
            this.version = version;
            this.targetOs = targetOs;
            this.targetArch = targetArch;
            this.osDistType = osDistType;
            this.isPublic = isPublic;
            this.releaseBucketType = releaseBucketType;
        }
    }
}
