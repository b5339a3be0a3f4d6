/*
 * Keeps one CatalogUpdater per key in a static dictionary shared by all three GetCatalog
 * overloads. The first call for a key constructs the updater. Later calls with that key return the
 * same instance and ignore their session, flags and other arguments.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace PelsaNix
{
    public static class CatalogProvider
    {
        static Dictionary<string, CatalogUpdater> catalogOSPair = new Dictionary<string, CatalogUpdater>();
 
        public static CatalogUpdater GetCatalog(RestClient.Session session, TargetOS platform, bool isOffline = false, bool useFileToken = false)
        {
            string key = platform.ToString();
            if (!catalogOSPair.ContainsKey(key))
            {
                catalogOSPair[key] = new CatalogUpdater(session, platform, isOffline, useFileToken);
            }
            return catalogOSPair[key];
        }

        public static CatalogUpdater GetCatalog(RestClient.Session session, TargetOS platform, TargetArch arch, bool isOffline = false, bool useFileToken = false, bool isForceRefresh = false)
        {
            string key = platform.ToString() + arch.ToString();
            if (!catalogOSPair.ContainsKey(key))
            {
                catalogOSPair[key] = new CatalogUpdater(session, platform, arch, isOffline, useFileToken, isForceRefresh);
            }
            return catalogOSPair[key];
        }
        
        public static CatalogUpdater GetCatalog(RestClient.Session session, string filePath, bool isOffline = false, bool start = false)
        {
            PelsaNix.TargetOS platform = Util.CurrentOSPlatform();
            // The key is the current OS plus AnyCPU, the same key the architecture overload builds
            // for AnyCPU, so whichever of the two runs first decides how the cached updater is
            // built; filePath is not part of the key.
            string key = platform.ToString() + PelsaNix.TargetArch.AnyCPU.ToString();
            if (!catalogOSPair.ContainsKey(key))
            {
                catalogOSPair[key] = new CatalogUpdater(session, filePath, isOffline, start);
            }
            return catalogOSPair[key];
        }
    }
}
