/*
 * Starts the chipset client, then the shared session, and only then downloads the chipset catalog,
 * returning false if any step fails.
 */
using System;
using System.Threading.Tasks;

namespace Talvavan.BRIVETOR.Service
{
    /// <summary>
    /// This class manages the lifetime of Chipset Catalog Update.
    /// </summary>
    public static class ChipsetCatalogManager
    {
        internal static bool Download()
        {
            // Because of short-circuit evaluation, initialize() is never called when the chipset
            // client fails to start.
            if (!SessionHandler.InitializeChipsetClient() || !SessionHandler.initialize())
            {
                return false;
            }
            QLogger.Log("Service: calling DownloadChipsetCatalog");
            // Blocks this thread until the download finishes, and a thrown exception arrives
            // wrapped in an AggregateException.
            var result = Task.Run(async () => await SessionHandler.CurrentSession.DownloadChipsetCatalog()).Result;
            if (result == false)
            {
                QLogger.LogError("Service: Chipset Catalog Download Failed");
                return result;
            }
            QLogger.Log("Service: Downloaded the Chipset Catalog");
            return result;
        }
    }
}
