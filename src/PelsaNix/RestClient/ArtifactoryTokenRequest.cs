/*
 * Request body carrying a token lifetime, which Newtonsoft writes to JSON under the key
 * expires_in.
 */
using Newtonsoft.Json;

namespace PelsaNix.RestClient
{
    public class ArtifactoryTokenRequest
    {
        [JsonProperty("expires_in")]
        public int expiresIn { get; set; }
        public ArtifactoryTokenRequest(int expiresIn)
        {
            this.expiresIn = expiresIn;
        }
    }
}
