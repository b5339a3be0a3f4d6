/*
 * Request body naming a component file, its version and its target OS and architecture.
 */
namespace PelsaNix.RestClient
{
    public class UploadRequest
    {
        public string version { get; set; }
        public string targetOs { get; set; }
        public string componentUuid { get; set; }
        public string fileName { get; set; }
        public string targetArch { get; set; }
        /// <summary>
        /// Argument order differs from property order: publishVersion fills version and componentId
        /// fills componentUuid. Nothing is checked.
        /// </summary>
        public UploadRequest(string fileName, string componentId, string targetOS, string publishVersion, string targetArch)
        {
            this.fileName = fileName;
            this.componentUuid = componentId;
            this.targetOs = targetOS;
            this.version = publishVersion;
            this.targetArch = targetArch;
        }
    }
}
