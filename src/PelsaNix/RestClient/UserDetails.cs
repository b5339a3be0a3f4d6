/*
 * Holds a user's party id, name, roles and groups. A new instance starts with its status set to
 * ReauthStatus.SuccessfulConnection.
 */
using System.Collections.Generic;

namespace PelsaNix.RestClient
{
    public class UserDetails
    {
        public int partyId { get; set; }
        public List<string> roles { get; set; }
        public List<string> qgroups { get; set; }
        public string username { get; set; }
        public ReauthStatus status { get; set; }

        public UserDetails()
        {
            status = ReauthStatus.SuccessfulConnection;
        }
    }
}
