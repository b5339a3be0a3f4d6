using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading;
using PelsaNix.RestClient;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net;

namespace PelsaNix
{
    /// <summary>
    /// Keeps product and suite icons in a local folder. It fetches at most one missing icon per
    /// timer tick, once a randomized due time has passed, and it validates and uploads new icons
    /// through URLs that the session hands out.
    /// </summary>
    public class ProductIconHelper
    {
        #region Members
        private PelsaNix.RestClient.Session _session;
        private PelsaNix.RestClient.Catalog _catalog;
        private TaskTimer _iconsDownloadTaskTimer;
        private int _nextCheckIntervalMinutes;
        private DateTime _nextIconDownload;

        #endregion
        #region Properties

        /// <summary>
        /// The product icons dictionary that maintains the list of logo names and it's corresponding App Type for each Product Id. It is
        /// populated from the catalog because the ProductIconHelper Class needs this information to be able to download icons.
        /// </summary>
        /// <remarks>
        /// The Key for each item is the Product ID
        /// The Value for each item will be a Tuple whose Value will have the Logo name entry  from interface definition and second item will have the corresponding App type for the product
        /// For Example:
        /// ProductIconsDict["10fd18bd-88d1-4c07-9ca5-a3c33bafcb5f"] = new Tuple<string, AppType>("SumoLogic_48x48.png",AppType.soloProduct);
        /// App Type can either be  AppType.soloProduct (OR) AppType.suiteHeader
        /// </remarks>
        private Dictionary<string, Tuple<string, AppType>> ProductIconsDict { get; set; }
        #endregion
        #region Constructors
        /// <summary>
        /// A product icon object that will manage the icons associated with products/suites.
        /// </summary>
        /// <param name="session">User's Session</param>
        /// <param name="catalog">Catalog containing the list products/suites</param>
        public ProductIconHelper(Session session, Catalog catalog)
        {
            this._session = session;
            this._catalog = catalog;
            PopulateProductIconsDict(this._catalog);
        }
        /// <summary>
        /// A product icon object that will manage the icons associated with products/suites. User has an additional option to enable/diable the logos fetching for products 
        /// that has empty logo names in the catalog.
        /// </summary>
        /// <param name="session">User's Session</param>
        /// <param name="catalog">Catalog containing the list products/suites</param>
        /// <param name="considerProductsWithEmptyLogos">Flag to tells if products with empty logos to be shown or not</param>
        public ProductIconHelper(Session session, Catalog catalog, bool considerProductsWithEmptyLogos)
        {
            this._session = session;
            this._catalog = catalog;
            PopulateProductIconsDict(this._catalog, considerProductsWithEmptyLogos);
        }
        #endregion
        #region Task Methods
        /// <summary>
        /// Starts the icons download thread.
        /// </summary>
        public void StartIconsDownload()
        {
            // The first download is due a random 0 to IconDownloadSpreadMinutes-1 minutes from
            // now, because Random.Next excludes the upper bound. This keeps many clients from all
            // starting at once.
            _nextCheckIntervalMinutes = new Random().Next(0, Constants.IconDownloadSpreadMinutes);
            _nextIconDownload = DateTime.Now.AddMinutes(_nextCheckIntervalMinutes);
            
            if(_iconsDownloadTaskTimer == null)
            {
                // The timer fires every TaskTimerIntervalMinutes, but a tick does nothing until
                // _nextIconDownload has passed, so the real schedule is set by the due time.
                _iconsDownloadTaskTimer = new TaskTimer(new TimerCallback(DownloadIconsThread), TimeSpan.FromMinutes(Constants.TaskTimerIntervalMinutes), startTimerNow: true);
            }
            else
            {
                // Reusing the existing timer on a restart avoids having two timers drive the same
                // callback.
                _iconsDownloadTaskTimer.Start(true);
            }
           
        }

        /// <summary>
        /// Stops the icons download thread.
        /// </summary>
        public void StopIconsDownload()
        {
            if (_iconsDownloadTaskTimer != null)
            {
                _iconsDownloadTaskTimer.Stop();
            }
        }

        /// <summary>
        /// Background Task to download icon files
        /// </summary>
        /// <param name="state">state object</param>
        private void DownloadIconsThread(object state)
        {
            // Ticks that arrive before the due time return at once and leave the schedule as it
            // is.
            if (DateTime.Now > _nextIconDownload)
            {
                try
                {
                    // Work on a copy, because PopulateProductIconsDict clears and refills the
                    // shared dictionary, and enumerating it while a refresh runs would throw.
                    var ProductIconsDictClone = new Dictionary<string, Tuple<string, AppType>>(ProductIconsDict);
                    var rand = new Random();
                    // Shuffling the entries keeps one icon that always fails from blocking all the
                    // others in later runs.
                    ProductIconsDictClone = ProductIconsDictClone.OrderBy(x => rand.Next()).ToDictionary(item => item.Key, item => item.Value);

                    foreach (var item in ProductIconsDictClone)
                    {

                        // Icons that already exist on disk are skipped. Nothing is fetched while
                        // the session is logged out.
                        if(_session.isLoggedIn && !IsProductIconDownloaded(item.Value.Item1))
                            {

                                // If both the primary and the backup source fail, this run stops
                                // and the next try waits for the next due time.
                                if(!DownloadandSaveIcon(item.Key,item.Value.Item1,item.Value.Item2))
                                    break;

                            QLogger.Log("Icon downloaded for productID - "+item.Key+ " with filename " + item.Value.Item1+" ");
                            
                                // At most one icon is fetched per run, so a full cache fills in
                                // gradually over many runs.
                                break; //We only need to download one icon per run!
                            }
                        
                        
                    }

                }
                catch (Exception ex)
                {
                    QLogger.Log(ex, "Exception in DownloadIconsThread");
                }

                // The next run is IconDownloadIntervalMinutes plus a random offset in [-spread,
                // spread). For example, an interval of 60 and a spread of 10 gives a delay of 50
                // to 69 minutes. This is rescheduled even after an exception.
                _nextCheckIntervalMinutes = Constants.IconDownloadIntervalMinutes + new Random().Next(-Constants.IconDownloadSpreadMinutes, Constants.IconDownloadSpreadMinutes);
                _nextIconDownload = DateTime.Now.AddMinutes(_nextCheckIntervalMinutes);
                // The tolerance shown in the log is the tick interval, because the due time is
                // only checked when the timer fires.
                QLogger.Log(string.Format("Next Icon Download: {0} +/- {1} minutes", _nextIconDownload.ToShortTimeString(), Constants.TaskTimerIntervalMinutes));
            }
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Method to populate ProductIconsDict which in turn contains the logo names	
        /// </summary>
        /// <param name="catalog">Catalog Object</param>
        private void PopulateProductIconsDict(Catalog catalog)
        {
            // A null catalog or product list leaves the current dictionary untouched.
            if (catalog == null || catalog.products == null)
                return;

            if (ProductIconsDict == null)
                ProductIconsDict = new Dictionary<string, Tuple<string, AppType>>();

            // Clearing before refilling drops entries for products that are no longer in the
            // catalog.
            ProductIconsDict.Clear();

            // We will only add the products that have logo names specified in the catalog. If a product misses logo entry, then we won't spawn a logo task for that.
            foreach (var product in catalog.products)
            {
                // Entries without a logo are left out here. Ids must be unique across products and
                // suites, because Add throws on a duplicate key.
                if(!string.IsNullOrEmpty(product.logo))
                    ProductIconsDict.Add(product.id, new Tuple<string, AppType>(product.logo, AppType.soloProduct));
            }

            // Suites are tagged suiteHeader, and that tag selects the suite form of the download
            // and upload requests.
            foreach (var productSuite in catalog.productSuites)
            {
                if (!string.IsNullOrEmpty(productSuite.logo))
                    ProductIconsDict.Add(productSuite.id, new Tuple<string, AppType>(productSuite.logo, AppType.suiteHeader));
            }

        }

        /// <summary>
        /// Method to populate ProductIconsDict which in turn contains the logo names. Users have an option to enable/diable the logos download 
        /// for products that has missing logos in the catalog. If considerProductsWithEmptyLogos is false, this function works identical to PopulateProductIconsDict(Catalog catalog) -- the defult behaviour
        /// There fore, for reasons that are more about visual consistency, we want to include all products, even if icons are not available
        /// </summary>
        /// <param name="catalog">Catalog Object</param>
        private void PopulateProductIconsDict(Catalog catalog, bool considerProductsWithEmptyLogos)
        {
            // When the flag is false, this behaves exactly like the one-argument overload.
            if (!considerProductsWithEmptyLogos)
            {
                PopulateProductIconsDict(catalog);
                return;
            }
            if (catalog == null || catalog.products == null)
                return;

            if (ProductIconsDict == null)
                ProductIconsDict = new Dictionary<string, Tuple<string, AppType>>();

            ProductIconsDict.Clear();
            catalog.products.ForEach(product =>
            {
                // This path also keeps entries whose logo is null or empty. DownloadProductIcon
                // returns false for those, so no file is ever requested for them.
                ProductIconsDict.Add(product.id, new Tuple<string, AppType>(product.logo, AppType.soloProduct));
            });
            catalog.productSuites.ForEach(productSuite =>
            {
                ProductIconsDict.Add(productSuite.id, new Tuple<string, AppType>(productSuite.logo, AppType.suiteHeader));
            });
        }
        #endregion
        /// <summary>
        /// Method to facilitate the refresh product/icon information with an updated catalog
        /// </summary>
        /// <param name="catalog"> Updated catalog object</param>
        public void RefreshProductCache(Catalog catalog)
        {
            _catalog = catalog;
            // A refresh always uses the overload that drops empty logos, whichever constructor
            // built this object.
            PopulateProductIconsDict(catalog);
        }
        /// <summary>
        /// Method to retrieve the product icon for a given product ID. 
        /// </summary>
        /// <param name="productId">Product ID</param>
        /// <returns>Product Icon as an Image object. Image would be null, if not available locally</returns>
        public Bitmap GetProductIconById(string productId)
        {
            Tuple<string, AppType> result;

            // True means the file is on disk, either from before or just downloaded.
            if (DownloadProductIcon(productId, forceDownload: false))
            {
                ProductIconsDict.TryGetValue(productId, out result);
                // The file is read fully into memory so that no handle stays open on the cached
                // icon file.
                // The bitmap is copied from the decoded image, so it does not need the stream.
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(GetFileNameWithPathForProduct(result.Item1))))
                using (Image image = Image.FromStream(ms))
                {
                    return new Bitmap(image);
                }
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Method to construct the filename with path for The product icons
        /// </summary>
        /// <param name="logoName">LogoName</param>
        /// <returns>Product Icon filename with folder path</returns>
        private string GetFileNameWithPathForProduct(string logoName)
        {
            var fileName = Constants.ProductIconPath + logoName;
            // Appending "_" makes GetDirectoryName return the icon folder itself, whether or not
            // ProductIconPath ends in a separator. For example, "icons\" gives "icons\_" and then
            // the full path of "icons".
            var baseDir = Path.GetDirectoryName(Path.GetFullPath(Constants.ProductIconPath + "_"));
            // The trailing separator keeps a sibling folder such as "icons2" from passing the
            // prefix test for "icons".
            var basePrefix = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A logo name that resolves outside the icon folder, such as "..\x.png" or a rooted
            // path, is rejected before any read or write.
            if (!Path.GetFullPath(fileName).StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("Logo name \"{0}\" does not resolve to a location inside the product icon folder", logoName));
            }
            return fileName;
        }

        /// <summary>
        /// Method to verify if the product icon is already downloaded
        /// </summary>
        /// <param name="logoName">Logo Name</param>
        /// <returns>Boolean indicating the download status of the product icon</returns>
        public bool IsProductIconDownloaded(string logoName)
        {
            // This throws ArgumentException for a logo name that would escape the icon folder.
            return File.Exists(GetFileNameWithPathForProduct(logoName));
        }

        /// <summary>
        /// Downloads the specified icon from the usage service
        /// </summary>
        /// <param name="productId">Product ID</param>
        /// <param name="forceDownload">Attribute to determine if a download is needed even if the icon is already available locally</param>
        /// <returns>Boolean - Download Success or Failure</returns>
        public bool DownloadProductIcon(string productId, bool forceDownload = false)
        {

            Tuple<string, AppType> logoDetails;
            if (ProductIconsDict.TryGetValue(productId, out logoDetails))
            {
                if (!string.IsNullOrEmpty(logoDetails.Item1))
                {
                    // With forceDownload, a file that is already cached is fetched again and
                    // overwritten.
                    if (!forceDownload && IsProductIconDownloaded(logoDetails.Item1))
                    {
                        return true;
                    }
                    return DownloadandSaveIcon(productId, logoDetails.Item1, logoDetails.Item2);
                }
            }

            // An unknown product id or an empty logo name gives false without any network call.
            return false;
        }

        /// <summary>
        /// Downloads the specified icon from the usage service
        /// </summary>
        /// <param name="productId">Product ID</param>
        /// <param name="destFilename">Destination filename - needs to be the "Logo Name" string from Interface ID for the product.</param>
        /// <param name="appType">Type of App, solo product or suite header.</param>
        /// <returns>Boolean - Download Success or Failure</returns>
        private bool DownloadandSaveIcon(string productId, string destFilename, AppType appType)
        {
            // The backup source is only tried when the primary one fails at any step.
            if (DownloadUsingCloudFrontUrl(productId, destFilename, appType) || DownloadUsingVordelUrl(productId, destFilename, appType))
                return true;

            return false;
            
        }

        private bool DownloadUsingCloudFrontUrl(string productId, string destFilename, AppType appType)
        {
            try
            {
                // The final true flag asks the session for the primary URL. Reading .Result blocks
                // the caller, and a failure arrives as an AggregateException that the catch below
                // logs.
                var getUrl_Task = Task.Run(() => { return _session.GetIconDownloadURL(productId, appType, true); });

                var response = JsonConvert.DeserializeObject<IconResponseDTO>(getUrl_Task.Result);
                // An unsuccessful or empty response counts as a failure, so the backup source is
                // tried next.
                if (response != null && response.success)
                {
                    return DownloadandSaveFile(response.response, destFilename);
                }
            }
            catch(Exception ex)
            {
                QLogger.LogException(ex, "Error getting icon download url from primary");
            }

            return false;
        }

        private bool DownloadUsingVordelUrl(string productId, string destFilename, AppType appType)
        {
            try
            {
                // The false flag asks the session for the backup URL.
                var getUrl_Task = Task.Run(() => { return _session.GetIconDownloadURL(productId, appType,false); });

                var response = JsonConvert.DeserializeObject<IconResponseDTO>(getUrl_Task.Result);
                if (response != null && response.success)
                {
                    return DownloadandSaveFile(response.response, destFilename);
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Error getting icon download url from backup");
            }

            return false;
        }

        private bool DownloadandSaveFile(string url, string destFilename)
        {
            try
            {
                using (var web = new WebClient())
                {
                    // CreateDirectory does nothing if the folder already exists, so it is safe to
                    // call on every download.
                    var icon_response_dir = Directory.CreateDirectory(Constants.ProductIconPath);
                    // The destination path goes through the same folder check, so a name that
                    // escapes the folder throws here and is logged as a failed download.
                    web.DownloadFile(new System.Uri(url), GetFileNameWithPathForProduct(destFilename));
                    return true;
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "error downloading from url {0}", url);
            }

            return false;
        }
        /// <summary>
        /// This method will removes the icon (if present) that is associated with the supplied product.
        /// </summary>
        /// <param name="productId"> The product ID for which the icon needs to be removed. This product need to present it the catalog</param>
        /// <returns> Status of the operation</returns>
        /// <remarks> To IconUpload V3 with header auth</remarks>
        public bool RemoveIcon(string productId)
        {
            Tuple<string, AppType> logoDetails;
            if (ProductIconsDict.TryGetValue(productId, out logoDetails))
            {
                return RemoveIcon(productId, logoDetails.Item2);
            }
            else{
                QLogger.Log("Logo is not present in catalog for "+productId);
                return false;
            }
        }

        private bool RemoveIcon(string productId, AppType appType)
        {
            try
            {
                // The service expects the suite flag as the text "true" or "false", not as a
                // boolean.
                var deleteUrlHandle = Task.Run(() => { return _session.RemoveIcon(new IconDeleteDTO() { uuid = productId, suite = appType.Equals(AppType.suiteHeader) ? "true" : "false" }); });
                // Any failure, including a response that does not deserialize, ends in the catch
                // below and returns false.
                return JsonConvert.DeserializeObject<IconResponseDTO>(deleteUrlHandle.Result).success;
            }
            catch(Exception)
            {
                QLogger.Log("Exception occured in remove icon for "+productId);
            }
            
            return false;
        }
        /// <summary>
        /// This method will try to validate the supplied icon file. The icon file must be of certain format, size and resolution.
        /// This function verifies the following
        ///     1. File format is png
        ///     2. File size is less than max allowed size
        ///     3. File is not corrupted? (We verify by comparing header)
        ///     4. Resolution of the icon is 48x48
        /// </summary>
        /// <param name="iconPath">Path of the Icon file to be validated</param>
        /// <returns>Returns the result of validation</returns>
        public bool validateIconFile(string iconPath)
        {
            try
            {
                var file_extn = Path.GetExtension(iconPath);
                // The extension test ignores case, so ".PNG" is accepted.
                if (file_extn.ToLower().CompareTo(".png") != 0)
                {
                    QLogger.LogError("Icon file Must be PNG format");
                    return false;
                }
                long icon_size = FileHelper.GetFileSize(iconPath);
                // An empty file is rejected before its bytes are read.
                if(icon_size <= 0)
                {
                    QLogger.LogError("Icon file seems to be empty");
                    return false;
                }
                if(icon_size > Constants.ProductIconsMaxFileSize)
                {
                    QLogger.LogError("Icon file is biggeer than max size(15KB)");
                    return false;
                }

                var file_signature = File.ReadAllBytes(iconPath);

                // Only the leading bytes are compared with the PNG signature. A file shorter than
                // the signature yields a shorter sequence and fails.
                if (!Constants.PNGFileHeader.SequenceEqual(file_signature.Take(Constants.PNGFileHeader.Length)))
                {
                    QLogger.LogError("Icon file is corrupted ");
                    return false;
                }

                // The size must be exactly 48 by 48. Any image that cannot be decoded throws and
                // is caught below.
                var icon_image =  Image.FromFile(iconPath);
                
                if (icon_image.Width != 48 || icon_image.Height != 48)
                {
                    QLogger.LogError("Icon file must be 48x48 resolution");
                    return false;
                }

                return true;

            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception occured while validating the Icon File");
                return false;
            }
        }
        /// <summary>
        /// This method will upload the icon for the specified product/product suite. The user must have respective permissions for the function to succeed.
        /// </summary>
        /// <param name="srcFile">This is the icon file to be uploaded. The file must be of certain format, size and resolution. Specifically speaking.
        ///     1. File format is png
        ///     2. File size is less than max allowed size
        ///     3. File is not corrupted? (We verify by comparing header)
        ///     4. Resolution of the icon is 48x48
        ///</param>
        ///<param name="upload_filename">Specify the name of the file to be uploaded. This name will be used as logo file name. The file ext also becomes a part of the file name. For example: for product xyz, 
        /// if srcFile is "./ICONS/xyz.png", upload_filename could = "xy_activatution.png"</param>
        /// <param name="productId">The ID of the product/product suite for which you want to upload the icon. The product must be available in the loaded catalog/product suite structure.</param>
        /// <returns>Returns the operation status</returns>
        public bool UploadIcon(string srcFile, string upload_filename, string productId)
        {
            Tuple<string, AppType> logoDetails;

                
            if (!File.Exists(srcFile))
            {
                QLogger.Log("Specified File does not exist");
                return false;
            }

            if (!validateIconFile(srcFile))
            {
                QLogger.LogDebug("Icon File Validation Failed");
                return false;
            }



            // The product must be in the catalog, because its entry supplies the suite flag for
            // the upload request.
            if (!ProductIconsDict.TryGetValue(productId, out logoDetails))
            {
                QLogger.Log("The specified product id is not present in the catalog");
                return false;
            }

            var getupload_url_handle = Task.Run(()=>{ return _session.GetIconUploadURL(new IconUploadDTO() { uuid = productId, suite = logoDetails.Item2.Equals(AppType.suiteHeader) ? "true" : "false", fileName = upload_filename }); });
            var response = JsonConvert.DeserializeObject<IconResponseV3DTO>(getupload_url_handle.Result);
            if(response !=null && response.success)
            {
                // The same file goes to two URLs in turn. The second upload is only tried after
                // the first one succeeds.
                var res1 = UploadObject(response.response, srcFile);
                if (res1 != ResultCode.OK)
                {
                    QLogger.LogError("Icon upload failed!");
                    return false;
                }

                var res2 = UploadObject(response.responseV3, srcFile);

                if (res2 != ResultCode.OK)
                {
                    QLogger.LogError("E2E Icon upload failed!");
                    return false;
                }
            }
            return response != null && response.success;
        }

        /// <summary>
        /// Unlike UploadIcon, this does no catalog lookup. The caller passes the suite flag text
        /// directly.
        /// </summary>
        public bool UploadIconV3(string srcFile, string upload_filename, string productId, string suite)
        {
            if (!File.Exists(srcFile))
            {
                QLogger.Log("Specified File does not exist");
                return false;
            }

            if (!validateIconFile(srcFile))
            {
                QLogger.LogDebug("Icon File Validation Failed");
                return false;
            }
            var getupload_url_handle = Task.Run(() => { return _session.GetIconUploadURLV3(new IconUploadDTO() { uuid = productId, suite = suite, fileName = upload_filename }); });
            var response = JsonConvert.DeserializeObject<IconResponseV3DTO>(getupload_url_handle.Result);
            if (response != null && response.success)
            {
                var res1 = UploadObject(response.response, srcFile);
                if (res1 != ResultCode.OK)
                {
                    QLogger.LogError("Icon upload failed!");
                    return false;
                }

                var res2 = UploadObject(response.responseV3, srcFile);

                if (res2 != ResultCode.OK)
                {
                    QLogger.LogError("E2E Icon upload failed!");
                    return false;
                }
            }
            return response != null && response.success;
        }

        /// <summary>
        /// This function is designed to upload the supplied file to the specified URL. The file is supposed to be the product icon
        /// </summary>
        /// <param name="url">HTTP PUT URL BLOB. This URL is generally from the REST API - getUploadIconUrl</param>
        /// <param name="filePath">Path to the icon file to be uploaded</param>
        /// <returns>Operation status</returns>
        private ResultCode UploadObject(string url, string filePath)
        {
            
            try
            {
                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "PUT";
                request.KeepAlive = true;
                // A timeout of -1 means the request waits without limit.
                request.Timeout = -1;
                
                

                using (var requestStream = request.GetRequestStream())
                {
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        int read;
                        long total = 0;
                        // The file is sent in 1 MiB chunks. Icons are capped far below that, so
                        // one pass is usual.
                        const int batchLength = 1024 * 1024;

                        var buffer = new byte[batchLength];
                        var lastpct = -1;
                        while ((read = fileStream.Read(buffer, 0, batchLength)) > 0)
                        {
                            requestStream.Write(buffer, 0, read);
                            total += read;
                            // The file length is above zero here, because validation rejects empty
                            // files, so the division is defined.
                            var pct = (int)(total * 100 / fileStream.Length);
                            if (pct != lastpct)
                            {
                                lastpct = pct;
                                // The carriage return makes each progress update overwrite the
                                // same console line.
                                Console.Write($"{lastpct}% uploaded\r");
                            }
                        }
                    }
                }
                var resp = request.GetResponse() as HttpWebResponse;

                // Only 200 counts as success. HttpWebRequest throws on error statuses, and the
                // catch below turns that into PublishError.
                if (resp.StatusCode == HttpStatusCode.OK)
                    return ResultCode.OK;
                else
                    QLogger.Log(string.Format("Icon Upload Failed. Server Returned {0} - {1}", (int)resp.StatusCode, resp.StatusCode));
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Icon Upload: Exception occured during file upload to storage");
            }

            return ResultCode.PublishError;
        }
    }
}
