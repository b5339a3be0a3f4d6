/*
 * Request body tying one component version to lists of business units, chipsets and platform OS
 * values.
 */
using System.Collections.Generic;

namespace PelsaNix.RestClient
{
    public class UpdateComponentChipsetInfoRequest
    {
        public string componentUuid { get; set; }
        public string version { get; set; }
        public List<string> bu { get; set; }
        public List<string> chipset { get; set; }
        public List<string> platformOS { get; set; }
        /// <summary>
        /// The lists are stored by reference, so the caller's later changes show here. componentId
        /// fills componentUuid and os fills platformOS.
        /// </summary>
        public UpdateComponentChipsetInfoRequest(string componentId, string version, List<string> bu, List<string> chipset, List<string> os)
        {
            this.componentUuid = componentId;
            this.version = version;
            this.bu = bu;
            this.chipset = chipset;
            this.platformOS = os;
        }
    }
}
