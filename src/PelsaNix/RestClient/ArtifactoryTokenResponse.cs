/*
 * Response body that Newtonsoft reads from JSON. The private properties are still filled because
 * they carry JsonProperty, and expiresIn is held as a string.
 */
using Newtonsoft.Json;

namespace PelsaNix.RestClient
{
    public class ArtifactoryTokenResponse
    {
        [JsonProperty("token_id")]
        private string tokenId { get; set; }
        [JsonProperty("access_token")]
        public string accessToken { get; set; }
        [JsonProperty("expires_in")]
        public string expiresIn { get; set; }
        [JsonProperty("scope")]
        private string scope { get; set; }
        [JsonProperty("token_type")]
        private string tokenType { get; set; }
    }
}
