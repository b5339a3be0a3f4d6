using System;
using System.Collections.Generic;

namespace PelsaNix
{
    /// <summary>
    /// One git repository of a CLO project inside a package.
    /// </summary>
    public class CloFileSet
    {
        public string repoName;
        public string repoFullPath;
        public bool included;
        public string commitID;
        public string repoCurrentBranch;
        public string repoNewBranch;
        public CloRepoProjectSettings repoProjectSettings = new CloRepoProjectSettings();
        public PropertySet Settings = new PropertySet();
    }

    /// <summary>
    /// Where a CLO project's repositories are served from.
    /// </summary>
    public class CloRepoProjectSettings
    {
        public string server;
        public string path;
    }

    /// <summary>
    /// A repository of a CLO project, as the server lists it.
    /// </summary>
    public class CloRepoDetails
    {
    }

    public class CloRepo
    {
        public int count { get; set; }
        public List<CloRepoDetails> results { get; set; }
    }

    public class CloProductRelease
    {
        public List<CloRelease> CloProductReleaseList { get; set; }
    }

    public static class Clo
    {
        private const string ManifestRepoName = "manifest";

        public static ResultCode ExceptionLogger(Exception e, string msg)
        {
            QLogger.LogException(e, msg);
            return ResultCode.Exception;
        }

        /// <summary>
        /// The repository that holds the project's manifest, which is not itself a project entry.
        /// </summary>
        public static bool IsManifestRepo(string repoName)
        {
            return repoName != null && repoName.TrimEnd('/').EndsWith(ManifestRepoName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
