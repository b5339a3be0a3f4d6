/*
 * Plain data classes for icon requests and replies. Upload and delete requests identify an icon by
 * uuid and suite, with a file name on upload. Responses carry a text and a success flag, and the
 * V3 response adds a second text.
 */
namespace PelsaNix
{
    public class IconUploadDTO
    {
        public string uuid { get; set; }
        public string suite { get; set; }
        public string fileName { get; set; }
    }

    public class IconDeleteDTO
    {
        public string uuid { get; set; }
        public string suite { get; set; }
    }

    public class IconResponseDTO
    {
        public string response { get; set; }
       

        public bool success { get; set; }
        
        

    }

    public class IconResponseV3DTO
    {
        public string response { get; set; }

        public string responseV3 { get; set; }


        public bool success { get; set; }



    }
}
