/*
 * Collects telematics files reported by the TelematicsApi and uploads each one with an HTTP PUT
 * through Uploader. CompressUploadTeleMaticsData drives the sequence: log the client version,
 * register the error and info callbacks, initialise, compress, then read the comma-separated list
 * of file paths and upload them on a worker task while blocking for the result. Each file's URL is
 * the configured base address plus a product id taken from its path, a random name and the file
 * name. A file is deleted only after a successful upload.
 */
using PelsaNix;
using PelsaNix.TELEMATICS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;


namespace Talvavan.BRIVETOR
{
    public static class TelematicsUpload
    {
        /// <summary>
        /// Capacity in characters of the StringBuilder that receives the id list;
        /// MAX_BUFFER_SIZE_VERSION does the same for the version text.
        /// </summary>
        static readonly int MAX_BUFFER_SIZE = 7 * 1024;
        static readonly int MAX_BUFFER_SIZE_VERSION = 1024;
        /// <summary>
        /// Upper limit of 2 MiB. Because the check is strictly less-than, a file of exactly this
        /// size or larger is skipped.
        /// </summary>
        static readonly int MAX_FILE_SIZE = 2 * 1024 * 1024;
        static readonly string telematicsBaseurl = System.Configuration.ConfigurationManager.AppSettings["TelematicsBaseUrl"] ?? "https://telematics-gateway.example/telematics/storage/telematics-prod/";
        /// <summary>
        /// The callback delegates are kept in static fields so they stay referenced after
        /// CompressUploadTeleMaticsData returns.
        /// </summary>
        static TelematicsApi.ErrorCallback tErrorHandler = null;
        static TelematicsApi.InfoCallback tInfoHandler = null;

        static List<string> GetTelematicsIdsAsList()
        {
            try
            {
                StringBuilder ids = new StringBuilder(MAX_BUFFER_SIZE);
                TelematicsApi.Telematics_GetAvailableTelematics(ids, ids.Capacity);

                string idsString = ids.ToString();
                // Returns null both when the list is empty and when the call throws, and the
                // caller treats null and an empty list alike. Splitting "a,,b" yields an empty
                // entry, which the upload loop skips by its length check.
                return !string.IsNullOrEmpty(idsString) ? idsString.Split(',').ToList() : null;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in GetTelematicsIdsAsList ");
            }
            return null;
        }

        /// <summary>
        /// Returns the path segment just before the first "CFiles" segment, or "Unknown" if there
        /// is none. For "C:\data\ProdA\CFiles\x1" the segments are C:, data, ProdA, CFiles and x1,
        /// giving ProdA. The loop starts at 1, so a leading "CFiles" has no predecessor to take.
        /// </summary>
        static string GetProductIdFromPath(string tId)
        {
            string[] subs = tId.Split('\\', Path.DirectorySeparatorChar);
            string productId = "Unknown";
            for (int i = 1; i < subs.Length; ++i)
            {
                if (subs[i].CompareTo("CFiles") == 0)
                {
                    productId = subs[i - 1];
                    break;
                }
            }
            return productId;
        }

        private static async Task<bool> UploadTeleMaticsData(List<string> telematicIdsAsList)
        {
            try
            {
                // Failures for one file are logged and the loop moves on, so the method returns
                // true even when some files were not uploaded. It returns false only for an error
                // outside the per-file handling.
                foreach (string tId in telematicIdsAsList)
                {
                    try
                    {
                        if (tId.Length > 0)
                        {
                            string productId = GetProductIdFromPath(tId);
                            string UUID = Path.GetFileName(tId);
                            string pipeId = Path.GetRandomFileName();

                            string url = telematicsBaseurl + productId + "/" + pipeId + "_" + UUID;

                            // The token is set before every file, and SetAccessToken replaces all
                            // default headers of the shared client.
                            Uploader.SetAccessToken(LimeLogin.CurrentSession.GetAccessToken());

                            long fileSize = new FileInfo(tId).Length;
                            if (MAX_FILE_SIZE > fileSize)
                            {
                                QLogger.Log("Uploading {0}", tId);
                                if (await Uploader.UploadFile(url, tId, MAX_FILE_SIZE))
                                    File.Delete(tId);
                            }
                            else
                            {
                                QLogger.LogError("File size is greater than supported {0}:{1} ", tId, fileSize);
                            }
                        }
                    }
                    catch (Exception fe)
                    {
                        QLogger.LogException(fe, "Exception occurred in UploadTelematicsResponse for Filename: " + tId);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in UploadTelematicsResponse");
            }
            return false;
        }
        public static void HandleTelematicsError(string errorString)
        {
            QLogger.LogError("Telematics error: {0}", errorString);
        }

        public static void HandleTelematicsInfo(string infoString)
        {
            QLogger.Log("Telematics info: {0}", infoString);
        }

        public static ResultCode CompressUploadTeleMaticsData()
        {
            try
            {
                StringBuilder version = new StringBuilder(MAX_BUFFER_SIZE_VERSION);
                int rt = TelematicsApi.Telematics_GetVersion(version, version.Capacity);
                if (rt == 0)
                {
                    QLogger.Log("Telematics Client Version: " + version.ToString());
                }
                else
                {
                    QLogger.Log("Unable to read Telematics Version: " + rt);
                }

                //Hookup Error , Info and Post Send Callback. Make sure callback function passed has same signature as the delegate type used.
                tErrorHandler = new TelematicsApi.ErrorCallback(HandleTelematicsError);
                tInfoHandler = new TelematicsApi.InfoCallback(HandleTelematicsInfo);
                TelematicsApi.Telematics_SetErrorCallback(tErrorHandler);
                TelematicsApi.Telematics_SetInfoCallback(tInfoHandler);

                TelematicsApi.InitializeTelematics(Constants.QPMProductID, "");

                TelematicsApi.Telematics_Compress(true);

                var telematicIdsAsList = GetTelematicsIdsAsList();
                if (telematicIdsAsList == null || telematicIdsAsList.Count() == 0)
                {
                    QLogger.Log("No Telemactics Ids to upload");
                    return ResultCode.OK;
                }

                // Reading Result blocks this thread until every file has been tried.
                var task = Task.Run(async () => { return await UploadTeleMaticsData(telematicIdsAsList); });
                if (task.Result == true)
                {
                    QLogger.Log("Telematics Data uploaded Successfully");
                    return ResultCode.OK;
                }
                QLogger.LogError("Error uploading Telematics Data");
                return ResultCode.UploadError;
            }
            catch (Exception e)
            {
                QLogger.LogException(e);
            }
            return ResultCode.UploadError;
        }
    }
}
