using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelsaNix.RestClient;

namespace PelsaNix
{
    /// <summary>
    /// Keeps the product catalog cached in a file. Without a session, or offline, it only reads
    /// the file; with a session, CheckForUpdate asks the server for a newer catalog and rewrites
    /// the file.
    /// </summary>
    public class CatalogUpdater
    {
        /// <summary>
        /// A cached catalog older than this is refreshed before use.
        /// </summary>
        private const int ExpiryHours = 24;

        private readonly Session session;
        private readonly string catalogFile;
        private readonly TargetOS platform;
        private readonly TargetArch? arch;
        private readonly bool isOffline;
        private readonly bool useFileToken;
        private readonly bool isForceRefresh;

        public Catalog currentCatalog { get; private set; }
        public DateTime lastUpdated { get; private set; }
        public bool isExpired => currentCatalog == null || DateTime.Now - lastUpdated > TimeSpan.FromHours(ExpiryHours);

        public CatalogUpdater(string catalogFile, bool isOffline = true) : this(null, catalogFile, isOffline)
        {
        }

        public CatalogUpdater(Session session, string catalogFile, bool isOffline = false, bool start = false)
        {
            this.session = session;
            this.catalogFile = catalogFile;
            this.isOffline = isOffline;
            platform = Util.CurrentOSPlatform();
            Load();
            if (start)
            {
                CheckForUpdate();
            }
        }

        public CatalogUpdater(Session session, TargetOS platform, bool isOffline, bool useFileToken)
            : this(session, Util.GetCatalogPathforOS(platform), isOffline)
        {
            this.platform = platform;
            this.useFileToken = useFileToken;
        }

        public CatalogUpdater(Session session, TargetOS platform, TargetArch arch, bool isOffline, bool useFileToken, bool isForceRefresh)
            : this(session, platform, isOffline, useFileToken)
        {
            this.arch = arch;
            this.isForceRefresh = isForceRefresh;
        }

        /// <summary>
        /// Fetches the catalog when the server holds another version than the cache, when the
        /// cache has expired or belongs to another user, or when a refresh is forced.
        /// </summary>
        public void CheckForUpdate()
        {
            if (session == null || isOffline)
            {
                Load();
                return;
            }
            try
            {
                string user = session.GetLoggedInUser();
                int serverVersion = Task.Run(() => session.GetCatalogVersion()).Result;
                bool sameUser = currentCatalog?.userDetails?.username == user;
                if (!isForceRefresh && currentCatalog != null && sameUser && currentCatalog.version == serverVersion && serverVersion != 0)
                {
                    File.SetLastWriteTime(catalogFile, DateTime.Now);
                    lastUpdated = DateTime.Now;
                    return;
                }

                Catalog catalog = arch.HasValue
                    ? Task.Run(() => session.GetCatalogForUser(platform, arch.Value)).Result
                    : Task.Run(() => session.GetCatalogForUser(platform)).Result;
                if (catalog == null)
                {
                    QLogger.LogError("Unable to get the catalog from the server");
                    return;
                }
                if (catalog.userDetails == null && user != null)
                {
                    catalog.userDetails = Task.Run(() => session.GetUserDetails(user, useFileToken)).Result;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(catalogFile));
                File.WriteAllText(catalogFile, JsonConvert.SerializeObject(catalog));
                currentCatalog = catalog;
                lastUpdated = File.GetLastWriteTime(catalogFile);
                QLogger.Log("Catalog version {0} written to {1}", catalog.version, catalogFile);
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception while updating the catalog");
            }
        }

        private void Load()
        {
            if (!File.Exists(catalogFile))
            {
                return;
            }
            try
            {
                currentCatalog = JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(catalogFile));
                lastUpdated = File.GetLastWriteTime(catalogFile);
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to read the catalog file {0}", catalogFile);
            }
        }
    }
}
