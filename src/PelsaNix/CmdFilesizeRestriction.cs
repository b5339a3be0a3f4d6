/*
 * Defines the JSON shapes for a release-notes service and the data for a publish call.
 * ReleaseNotes reads a response whose success flag, status text and fileUrlMap are bound by
 * Newtonsoft.Json attributes, and fileUrlMap holds an entry array of key/value pairs read as
 * ReleaseNote names and URLs. ReleaseNotesPublishRequest carries the fields of a publish call, all
 * filled in one step by its constructor.
 */
namespace PelsaNix
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class ReleaseNotes
    {
        /// <summary>
        /// success can be "true" or "false"
        /// </summary>
        [Newtonsoft.Json.JsonProperty("success")]
        public Boolean isSuccess = false;
        /// <summary>
        /// Response status
        /// </summary>
        [Newtonsoft.Json.JsonProperty("status")]
        public string errorcode = null;
        /// <summary>
        /// File URL map. 
        /// </summary>
        [Newtonsoft.Json.JsonProperty("fileUrlMap")]
        public FileUrlMap ReleaseNoteBundle { get; set; }
    }

    public class FileUrlMap
    {
        [Newtonsoft.Json.JsonProperty("entry")]
        public ReleaseNote[] ReleaseNotesUrls { get; set; }
    }

    public class ReleaseNote
    {
        [Newtonsoft.Json.JsonProperty("key")]
        public string Name { get; set; }   

        [Newtonsoft.Json.JsonProperty("value")]
        public string Url { get; set; }   

        /// <summary>
        /// The path argument becomes Url; this is the only constructor the class declares.
        /// </summary>
        public ReleaseNote(string name, string path)
        {
            Name = name;
            Url = path;
        }
    }

    public class ReleaseNotesPublishRequest
    {
        public string componentId { get; set; }
        public string version { get; set; }
        public string targetOs { get; set; }
        public string targetArch { get; set; }
        public string productName { get; set; }
        public string componentName { get; set; }
        public string releaseBucketType { get; set; }
        /// <summary>
        /// Created here so the list exists before the constructor fills it; it is a public field,
        /// so callers can replace it afterwards.
        /// </summary>
        public List<string> fileNames = new List<string>();
        public Boolean isPublic { get; set; }

        public ReleaseNotesPublishRequest(
            string componentId,
            string version,
            string targetOs,
            List<string> releaseNotes,
            string targetArch,
            string osDistType,
            string productName,
            string componentName,
            string destination,
            Boolean isPublicRelease)
        {
            this.componentId = componentId;
            this.version = version;
            this.targetOs = targetOs;
            this.targetArch = targetArch;
            this.productName = productName;
            this.componentName = componentName;
            // The destination argument is stored as the bucket type; no separate destination field
            // exists.
            this.releaseBucketType = destination;
            this.isPublic = isPublicRelease;
            // Each name is copied into this object's own list, so later edits to the caller's list
            // do not change fileNames; a null releaseNotes throws NullReferenceException here,
            // after the other fields are already set.
            foreach (string ri in releaseNotes)
            {
                this.fileNames.Add(ri);
            }
        }
    }
}
