/*
 * Holds one user's OAuth tokens; status defaults to Failed until set.
 */
using PelsaNix;

namespace SessionMgmt.LIME
{
    public class OauthTokens
    {
        public string username;
        public string accessToken;
        public string refreshToken;
        public AuthStatus status = AuthStatus.Failed;
    }
}
