/*
 * Carries the package, component and version that identify a component to disable, as public
 * properties set by the constructor.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace PelsaNix
{
    public class ComponentDisableRequest
    {
        public string packageId { get; set; }
        public string componentId { get; set; }
        public string componentVersion { get; set; }

        /// <summary>
        /// componentId comes before packageId here, the reverse of the property order.
        /// </summary>
        public ComponentDisableRequest(string componentId, string packageId, string version)
        {
            this.packageId = packageId;
            this.componentId = componentId;
            this.componentVersion = version;
        }
    }
}
