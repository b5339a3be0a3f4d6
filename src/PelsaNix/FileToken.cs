/*
 * Holds a user name with its access and refresh tokens.
 */
namespace PelsaNix
{
    public class FileToken
    {
        public string username { get; set; }
        public string accesstoken { get; set; }
        public string refreshtoken { get; set; }
    }
}
