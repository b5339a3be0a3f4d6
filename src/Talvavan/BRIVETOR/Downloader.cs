/*
 * Finds the package catalog and downloads packages, release notes and project files into a local
 * cache folder or the temp folder. GetCatalog and GetOfflineCatalog fill the shared static
 * _currCatalog. CheckLicense, DownloadServerReleaseNote and DownloadServerPackage then read it, so
 * one of the two catalog getters has to run first. Each download checks the login, gets a URL from
 * LimeLogin's session and has DownLoadFile write it to a temp file. If that fails, or in
 * interactive mode, a backup URL is fetched with a bearer token. Finished files are moved to their
 * final folder only after IsWithinDirectory confirms the name resolves inside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SessionMgmt.LIME;
using QIKLIB = PelsaNix;
using Talvavan.BRIVETOR;
using System.IO.Compression;


namespace Talvavan.BRIVETOR
{
    public static class Downloader
    {
        /// <summary>
        /// Catalog shared by every method here. It stays null until a getter loads one, and
        /// GetOfflineCatalog sets it back to null when the stored catalog is expired.
        /// </summary>
        private static QIKLIB.RestClient.Catalog _currCatalog;

        /// <summary>
        /// Returns the cached catalog unless reload is set. Otherwise it reads the stored catalog
        /// file without contacting the server. An expired catalog gives null unless
        /// loadExpiredCatalog is true.
        /// </summary>
        public static QIKLIB.RestClient.Catalog GetOfflineCatalog(bool loadExpiredCatalog = false, bool reload = false)
        {
            if (_currCatalog != null && !reload)
            {
                return _currCatalog;
            }

            var updater= new QIKLIB.CatalogUpdater(QIKLIB.Constants.QPMCatalog);
            // Clearing the field means the next call reads the file again instead of returning the
            // expired catalog.
            if(!loadExpiredCatalog && updater != null && updater.isExpired)
            {
                _currCatalog = null;
            }
            else {
                _currCatalog = updater?.currentCatalog;
            }
            return _currCatalog;
        }

        /// <summary>
        /// Compares the saved login name with the user the catalog was built for. Any exception,
        /// such as a catalog without user details, is caught and reported as unchanged (false).
        /// </summary>
        public static bool HasCatalogUserChanged(QIKLIB.RestClient.Catalog catalog)
        {
            try
            {
                QIKLIB.Credentials.LoadLoginCredentials(out string LoggedInUser, out string password);
                QLogger.Log("Logged In User: "+ LoggedInUser + ". Catalog User: " + catalog?.userDetails?.username);
                // string.Equals is case-sensitive, so names that differ only in letter case count
                // as a change of user.
                return !LoggedInUser.Equals(catalog.userDetails.username);
            }
            catch 
            { }
            return false;
        }
        /// <summary>
        /// Loads the catalog once; later calls return the cached field and ignore the flags. The
        /// stored catalog is used when tryOnline is false and the catalog exists, is not expired
        /// and belongs to the logged-in user. Otherwise the login is checked and a fresh catalog is
        /// fetched through the session.
        /// </summary>
        public static QIKLIB.RestClient.Catalog GetCatalog( bool tryOnline = false, bool silent = false, bool fallBackToCache = false)
        {
            if (_currCatalog == null)
            {
                // With tryOnline no disk updater is built, so the condition below goes straight to
                // the online branch.
                var updater = tryOnline ? null : new QIKLIB.CatalogUpdater(QIKLIB.Constants.QPMCatalog);
                
               if (tryOnline || updater?.currentCatalog == null || updater.isExpired || HasCatalogUserChanged(updater.currentCatalog))
                {
                    // CheckLogin(false, ...) returns OK at once for a session that is already
                    // signed in. On failure, fallBackToCache returns the stored catalog without
                    // saving it in _currCatalog, so the next call tries the online path again.
                    if (LimeLogin.CheckLogin(false, silent) != QIKLIB.ResultCode.OK)
                    {
                        if (fallBackToCache)
                        {
                            QLogger.LogWarning("Check login failed so trying to fall back to cached catalog. Please login using brivetor login <username> <password> command or via QPM UI");
                            updater = new QIKLIB.CatalogUpdater(QIKLIB.Constants.QPMCatalog);
                            return updater?.currentCatalog;
                        }
                        return null;
                    }
                    if (!silent)
                    {
                        Program.PrintMessage("Updating catalog...", true);
                    }
                    QLogger.Log("Updating catalog..");
                    // This constructor takes the session, so CheckForUpdate can fetch a newer
                    // catalog. currentCatalog is read only after that call.
                    updater = new QIKLIB.CatalogUpdater(LimeLogin.CurrentSession, QIKLIB.Constants.QPMCatalog);
                    updater.CheckForUpdate();
                    
                }
                _currCatalog = updater.currentCatalog;
                
            }
            // Logs the catalog version together with the modification time of the stored catalog
            // file.
            QLogger.Log("Catalog version is {0} and last modified: {1} (local time)", _currCatalog.version, QIKLIB.Util.GetModifiedTimestamp(QIKLIB.Constants.QPMCatalog));
            return _currCatalog;
        }

        /// <summary>
        /// Looks in the cache first, matching the expected file size. It downloads on a miss unless
        /// cacheOnly is set, and byForce downloads even after a hit. res is overwritten by the out
        /// parameter, so a forced download that fails can replace a cached hit with null. The
        /// download's result code is not checked.
        /// </summary>
        public static string GetPackage (string ComponentGUID, QIKLIB.RestClient.PackageFile package, bool cacheOnly = false, bool byForce = false)
        {
            string res = GetCachedPackage(package.tokenId, ComponentGUID, package.filesize);
            if ((!cacheOnly && res == null) || byForce )
            {
                DownloadServerPackage(package, ComponentGUID, out res);
            }

            return res;
        }

        /// <summary>
        /// Cache layout is &lt;cache&gt;/&lt;componentGUID&gt;/&lt;tokenId&gt;/. Only the first
        /// .brivetor or .exe file is checked. A size of -1 skips the length check, so a cached file of
        /// the wrong length counts as a miss.
        /// </summary>
        public static string GetCachedPackage (string fToken, string componentGUID, long size = -1)
        {
            var dir = Path.Combine(QIKLIB.Constants.BRIVETORPackageNewCache, componentGUID, fToken);
            if (Directory.Exists(dir))
            {
                // EndsWith is case-sensitive here, so a name ending in .EXE is not matched. The
                // order that GetFiles returns decides which file counts as first.
                var files = Directory.GetFiles(dir, "*.*").Where(s => s.EndsWith(".brivetor") || s.EndsWith(".exe")).ToList();
                if (files.Count > 0)
                {
                    var fi = new FileInfo(files[0]);
                    if (size == -1 || fi.Length == size)
                    {
                        return files[0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true as soon as any product feature the component depends on has a license
        /// according to the license manager. It returns false without a message when no catalog is
        /// loaded or the GUID is not in it.
        /// </summary>
        public static bool CheckLicense(string componentGUID)
        {
            if (_currCatalog != null)
            {
                var comp = _currCatalog.GetComponentFromId(componentGUID);
                if (comp != null)
                {
                    var pfList = _currCatalog.GetDependentProductFeatures(comp.name);
                    foreach (var pf in pfList)
                    {
                        if (LicenseManager.CheckLicenseInLime( pf.productId, pf.featureId) == QIKLIB.LIME.LimeReturnCodes.LIME_SUCCESS)
                        {
                            QLogger.Log(string.Format("Valid license found for product {0}, feature {1}", pf.productName, pf.featureName));
                            return true;
                        }
                    }
                    QLogger.Log(string.Format("Valid license not found for component {0}", comp.name));
                    Program.PrintMessage(string.Format("Valid license not found for component {0}", comp.name));
                    return false;
                }
            }
            return false;
        }


        /// <summary>
        /// Downloads the release notes for a component version and target OS into the folder
        /// &lt;cache&gt;/&lt;GUID&gt;_&lt;version&gt;_&lt;os&gt;. Unless forceDownload is set, a
        /// non-empty folder there counts as a cache hit. Notes are first fetched from the primary
        /// URL list. The backup list is then used in interactive mode, when the first reply had no
        /// error code, or for the names that failed. Downloaded temp files are moved into the
        /// folder at the end.
        /// </summary>
        public static PelsaNix.ResultCode DownloadServerReleaseNote(QIKLIB.RestClient.PackageFile package, string componentGUID, out string path, string targetArch, bool forceDownload = false,
             bool isReleaseNote = false, string version = null)
        {
            path = null;
            var prod = _currCatalog.products.Where(p => p.features.Any(f => f.components.Any(c => c.Equals(componentGUID)))).FirstOrDefault();

            var os = _currCatalog.GetTargetOsForComponent(componentGUID, version);

            if (string.IsNullOrEmpty( os))
            {
                QLogger.Log("Error downloading file, Unable to find the target OS");
                return QIKLIB.ResultCode.DownloadError;
            }


            if (!forceDownload)
            {
                // Example: GUID abc, version 1.2 and OS Windows give the folder abc_1.2_Windows. A
                // null version leaves an empty segment: abc__Windows.
                var pdir = Path.Combine(QIKLIB.Constants.BRIVETORPackageNewCache, componentGUID + "_" + version + "_" + os);
                if (Directory.Exists(pdir))
                {
                    if (Directory.EnumerateFileSystemEntries(pdir).Any())
                    {
                        Program.PrintMessage("  ReleaseNote Found in cache");
                        path = pdir;
                        return QIKLIB.ResultCode.OK;
                    }
                }
            }

            List<QIKLIB.ReleaseNote> releaseNoteList = new List<QIKLIB.ReleaseNote>();

            try
            {
                var result = LimeLogin.CheckLogin();
                if (result != QIKLIB.ResultCode.OK)
                    return result;

                var session = LimeLogin.CurrentSession;

                // true asks for the primary URL list; the later call passes false to get the
                // backup list.
                var releaseNotes = session.RequestParseReleasenoteURL(componentGUID, version, os, true, targetArch);

                if (!releaseNotes.isSuccess && string.IsNullOrEmpty(releaseNotes.errorcode))
                {
                    Program.PrintMessage("Unable to retrive download URL");
                }


               List<string> names = new List<string>();
               string localPath = null;
                // The primary list is used only outside interactive mode and only when the reply
                // carries an error code. A reply with an empty error code skips this block and
                // goes to the backup pass.
                if (!CmdLine.hasOption(clOptions.Interactive) && !string.IsNullOrEmpty(releaseNotes.errorcode))
                {
                    if (!releaseNotes.isSuccess)
                    {
                        // A reply saying no files exist returns NotImplemented rather than
                        // DownloadError. This test compares the exact text.
                        if (string.Compare(releaseNotes.errorcode, "No files found for given component, version, targetos details") == 0)
                        {
                            return PelsaNix.ResultCode.NotImplemented;
                        }
                        else
                        {
                            QLogger.LogError(string.Format("Unable to Download ReleaseNotes, Error:{0}", releaseNotes.errorcode));
                            return PelsaNix.ResultCode.DownloadError;
                        }                       
                    }

                    foreach (var release in releaseNotes.ReleaseNoteBundle.ReleaseNotesUrls)
                    {
                        // Each note gets its own temp file. Its path is stored in the
                        // ReleaseNote's Url field, which the move loop and the finally cleanup
                        // read later.
                        localPath = Path.GetTempFileName();
                        Program.PrintMessage(string.Format("Downloading ReleaseNote: {0}", release.Name));
                        bool Success = DownLoadFile(release.Url, localPath);
                        if (Success)
                            releaseNoteList.Add(new QIKLIB.ReleaseNote(release.Name, localPath));
                        else
                        {
                            Program.PrintMessage(string.Format("Error downloading file:{0}", release.Name));
                            // Failed names are kept so the backup pass downloads only those again.
                            names.Add(release.Name);
                            File.Delete(localPath);
                        }
                    }
                }
                //retry with backup link
                if(CmdLine.hasOption(clOptions.Interactive) || string.IsNullOrEmpty(releaseNotes.errorcode)|| names.Count > 0)
                {
                    // Runs in interactive mode, when the first reply had no error code, or when
                    // any primary download failed. The access token is sent as a bearer header on
                    // each backup download.
                    Program.PrintMessage("Using backup download link");
                    string accessToken = session.GetAccessToken();

                    releaseNotes = session.RequestParseReleasenoteURL(componentGUID, version, os, false, targetArch);

                    if (!releaseNotes.isSuccess && string.IsNullOrEmpty(releaseNotes.errorcode))
                    {
                        Program.PrintMessage("Unable to retrive download URL using backup Link");
                        // If notes already arrived from the primary pass, a failed backup request
                        // falls through and keeps them.
                        if(releaseNoteList.Count == 0)
                            return QIKLIB.ResultCode.DownloadError;
                    }
                    
                    if (!releaseNotes.isSuccess && !string.IsNullOrEmpty(releaseNotes.errorcode)) 
                    {
                        if(string.Compare(releaseNotes.errorcode,"No files found for given component, version, targetos details") == 0)
                        {
                            return PelsaNix.ResultCode.NotImplemented;
                        }
                        else
                        {
                            QLogger.LogError(string.Format("Unable to Download ReleaseNotes, Error:{0}", releaseNotes.errorcode));
                            return PelsaNix.ResultCode.DownloadError;
                        }
                    }

                    foreach (var release in releaseNotes.ReleaseNoteBundle.ReleaseNotesUrls)
                    {
                        // An empty names list here means the primary pass did not run, so every
                        // listed note is fetched. Otherwise only the names that failed there are
                        // fetched.
                        if(names.Count == 0 || (names.Any(i => i == release.Name)))
                        {
                            Program.PrintMessage(string.Format("Downloading ReleaseNote: {0}", release.Name));
                            localPath = Path.GetTempFileName();
                            bool Success2 = DownLoadFile(release.Url, localPath, accessToken);
                            if (Success2)
                                releaseNoteList.Add(new QIKLIB.ReleaseNote(release.Name, localPath));
                            else
                            {
                                    Program.PrintMessage(string.Format("Error downloading ReleaseNote :{0}", release.Name));
                                    File.Delete(localPath);
                            }
                        }
                    }
                }

                
                // The destination folder is created only once at least one note is available. With
                // none, the method returns DownloadError.
                if (releaseNoteList.Count > 0)
                {
                    path = Path.Combine(QIKLIB.Constants.BRIVETORPackageNewCache, componentGUID + "_" + version + "_" + os);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                else
                {
                    QLogger.Log("Unable to download any ReleaseNotes!");
                    return QIKLIB.ResultCode.DownloadError;
                }
                
                for (int i = 0; i < releaseNoteList.Count; i++)
                {
                    // Url holds the temp file path at this point; a note with an empty path is
                    // skipped.
                    if (string.IsNullOrEmpty(releaseNoteList[i].Url))
                    {
                        Program.PrintMessage(string.Format("File size is null :{0}", releaseNoteList[i].Name)); ;
                        continue;
                    }

                    string extractFileName = Path.Combine(path, releaseNoteList[i].Name);

                    // Note names come from the server reply. A name with .. or a rooted path that
                    // resolves outside the folder is skipped.
                    if (!IsWithinDirectory(path, extractFileName))
                    {
                        Program.PrintMessage(string.Format("Invalid ReleaseNote name :{0}", releaseNoteList[i].Name));
                        continue;
                    }

                    if (File.Exists(extractFileName))
                    {
                        // File.Move does not overwrite an existing file, so any older copy is
                        // deleted first.
                        File.Delete(extractFileName);
                    }
                    File.Move(releaseNoteList[i].Url, extractFileName);
                    // Clearing Url marks the temp file as moved, so the finally block skips it.
                    releaseNoteList[i].Url = null;
                }
                return PelsaNix.ResultCode.OK;

            }
            catch (Exception ex)
            {
                QLogger.Log(ex, "Download ReleaseNote Exception");
            }
            finally
            {
                // Runs on every exit, including the early returns, and deletes the temp files of
                // notes that were not moved. Delete errors are ignored.
                try
                {
                    for (int i = 0; i < releaseNoteList.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(releaseNoteList[i].Url))
                        {
                            File.Delete(releaseNoteList[i].Url);
                        }
                    }
                }
                catch
                { }
            }
            // Reached only after the catch has logged an exception, because every path in the try
            // block returns.
            return PelsaNix.ResultCode.DownloadError;
        }

        /// <summary>
        /// Downloads a component's Windows project file and names it after the file name found in
        /// the URL. The file goes beside the temp file in the temp folder, and the path is returned
        /// through path.
        /// </summary>
        public static QIKLIB.ResultCode DownloadProjectFile(QIKLIB.RestClient.PackageFile package, string componentGUID, string version,  string targetArch, out string path)
        {

            var tempFile = Path.GetTempFileName();
            var targetDir = Path.Combine(QIKLIB.Constants.BRIVETORPackageNewCache, componentGUID, package.tokenId);
            path = null;
            try
            {
                var result = LimeLogin.CheckLogin();
                if (result != QIKLIB.ResultCode.OK)
                    return result;

                var session = LimeLogin.CurrentSession;

                // Task.Run(...).Result blocks until the session call finishes. An exception
                // arrives wrapped in an AggregateException and is logged by the catch.
                var url = Task.Run(() => session.GetProjFileDownloadURL(componentGUID, version, "Windows", targetArch)).Result;
                
                    bool Success = DownLoadFile(url, tempFile);

                    if (!Success)
                    {
                        Program.PrintMessage("  Error downloading project file!");
                        return QIKLIB.ResultCode.DownloadError;
                    }

                    string sStart = "cloudfront.net/qikprojfiles/";
                    string sEnd = ".QIKproj";
                    // Example: for .../qikprojfiles/MyProj.QIKproj?sig=1 the start is just after
                    // the marker and the end is at ".QIKproj?". That gives MyProj, then
                    // MyProj.QIKproj.
                    int intStartPos = url.IndexOf(sStart) + sStart.Length;
                    int intEndPos = url.IndexOf(sEnd + "?");
                    string projFileNameWithoutExtension = url.Substring(intStartPos, intEndPos - intStartPos);
                    string projFileName = projFileNameWithoutExtension + sEnd;

                    if (string.IsNullOrEmpty(projFileNameWithoutExtension))
                    {
                        Program.PrintMessage("Project Filename is null!");
                        return QIKLIB.ResultCode.DownloadError;
                    }

                    path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(tempFile), projFileName);

                    // Rejects a name whose resolved path leaves the temp folder, and clears path
                    // before returning.
                    if (!IsWithinDirectory(System.IO.Path.GetDirectoryName(tempFile), path))
                    {
                        Program.PrintMessage("Project Filename is invalid!");
                        path = null;
                        return QIKLIB.ResultCode.DownloadError;
                    }

                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    // After the move, the delete in the finally block has no file left to remove.
                    File.Move(tempFile, path);
                    Program.PrintMessage(string.Format("Project File Download Path: {0}", path));

                    return QIKLIB.ResultCode.OK;

            }
            catch (Exception ex)
            {
                QLogger.Log(ex, "DownloadProjectFile Exception");
            }
            finally
            {
                try
                {
                    File.Delete(tempFile);
                }
                catch {}
            }
            return PelsaNix.ResultCode.DownloadError;
        }

        /// <summary>
        /// Downloads one package file after a license check. The file is moved to
        /// &lt;cache&gt;/&lt;GUID&gt;/&lt;tokenId&gt;/&lt;filename&gt;, or beside the temp file
        /// when addToCache is false. The license check is skipped for Freemium products and for
        /// components of the extract install type. The primary signed URL is tried first; in
        /// interactive mode or on failure, a backup URL is downloaded with a bearer token.
        /// </summary>
        public static QIKLIB.ResultCode DownloadServerPackage(QIKLIB.RestClient.PackageFile package, string componentGUID,  out string path, bool addToCache = true)
        {
            path = null;
            QIKLIB.RestClient.Component component = null;

            // Finds the product whose features list the component. prod.productType is read below,
            // so the component must be listed in the catalog.
            QIKLIB.RestClient.Product prod = _currCatalog.products.Where(p => p.features.Any(f => f.components.Any(c => c.Equals(componentGUID)))).FirstOrDefault();

            if (componentGUID != null)
            {
                component = _currCatalog.GetComponent(componentGUID);
            }
            if (!prod.productType.Equals("Freemium") && component != null && component.installType != PelsaNix.Constants.ExtractInstallType  && !CheckLicense(componentGUID))
            {
                QLogger.Log("Licence check failed");
                return QIKLIB.ResultCode.LicenceError;
            }

            var tempFile = Path.GetTempFileName();
            var targetDir = Path.Combine(QIKLIB.Constants.BRIVETORPackageNewCache, componentGUID, package.tokenId);
            try
            {
                var result = LimeLogin.CheckLogin();
                if (result != QIKLIB.ResultCode.OK)
                    return result;

                // Shows the size as filesize shifted right by 10 plus one: 5000 bytes gives 4 + 1
                // = 5 KB, and 2048 gives 3 KB. A size of zero or less shows no size.
                var fsize = package.filesize <= 0? "" : string.Format(" [{0} KB]", (package.filesize >> 10) + 1);
                Program.PrintMessage("  Downloading package" + fsize+ ": " + package.filename, true);

                var session = LimeLogin.CurrentSession;

                var url = Task.Run(() => session.GetSignedURL(package.tokenId, true)).Result;
                var sw = Stopwatch.StartNew();
                // Because || short-circuits, in interactive mode the primary URL is never
                // downloaded.
                if(CmdLine.hasOption(clOptions.Interactive) || !DownLoadFile(url, tempFile))
                {
                    Program.PrintMessage("  Using backup download link", true);
                    string accessToken = session.GetAccessToken();
                    url = Task.Run(() => session.GetSignedURL(package.tokenId, false)).Result;
                    // Restarting the stopwatch times only the backup download.
                    sw.Restart();
                    if (!DownLoadFile(url, tempFile, accessToken))
                    {
                        Program.PrintMessage("  Error downloading file!");
                        return QIKLIB.ResultCode.DownloadError;
                    }
                }
                sw.Stop();
                var fi = new FileInfo(tempFile);
                // Divides whole KB by elapsed seconds, with 1 ms added so zero elapsed time cannot
                // divide by zero. Example: 10240 bytes in 1999 ms gives 10 / 2.0 = 5.00 KB/sec.
                Program.PrintMessage(string.Format("  Downloaded in {0}, {1:f2} KB/sec", sw.Elapsed.ToString(@"mm\:ss"), (package.filesize >> 10) / ((sw.ElapsedMilliseconds+1)/1000.0)), true);

                if (string.IsNullOrEmpty(package.filename))
                {
                    Program.PrintMessage(" Package filename is null!");
                    return QIKLIB.ResultCode.DownloadError;
                }
                if (addToCache)
                {

                    if (string.IsNullOrEmpty(targetDir))
                    {
                        Program.PrintMessage(" targetDir path is null!");
                        return QIKLIB.ResultCode.DownloadError;
                    }
                    Directory.CreateDirectory(targetDir);

                    path = System.IO.Path.Combine(targetDir, package.filename);
                }
                else
                {
                    if (string.IsNullOrEmpty(tempFile))
                    {
                        Program.PrintMessage(" tempFile path is null!");
                        return QIKLIB.ResultCode.DownloadError;
                    }
                    path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(tempFile), package.filename);
                }
                // Checks against whichever folder was chosen above; a package filename that
                // resolves outside it is rejected and path is cleared.
                if (!IsWithinDirectory(addToCache ? targetDir : System.IO.Path.GetDirectoryName(tempFile), path))
                {
                    Program.PrintMessage(" Package filename is invalid!");
                    path = null;
                    return QIKLIB.ResultCode.DownloadError;
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tempFile, path);

                return QIKLIB.ResultCode.OK;

            }
            catch (Exception ex)
            {
                QLogger.Log(ex, "DownloadServerPackage Exception");
            }
            finally 
            {
                try
                {
                    File.Delete(tempFile);
                } catch {}
            }
            return QIKLIB.ResultCode.DownloadError;
        }

        /// <summary>
        /// Resolves both paths and compares them by prefix, ignoring case. The base gets exactly
        /// one trailing separator, so C:\cache does not match C:\cache2\x. Example: base C:\c with
        /// candidate C:\c\..\d resolves to C:\d and is rejected.
        /// </summary>
        private static bool IsWithinDirectory(string baseDir, string candidate)
        {
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(candidate);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false without a request for an empty URL or for either of two fixed error texts,
        /// which are compared literally.
        /// </summary>
        private static bool DownLoadFile(string url, string path, string accessToken = null)
        {
            if (string.IsNullOrEmpty(url) || (url=="NoConnection") || (url =="Unable to get brivetorProjFile"))
            {
                return false;
            }
            try
            {
                using (WebClient client = new WebClient())
                {
                    if(!string.IsNullOrEmpty( accessToken))
                        client.Headers.Set("Authorization", "Bearer " + accessToken);

                    // Deleting the target first means the File.Exists result reflects this
                    // download only.
                    PelsaNix.Util.safeFileDelete(path);
                    client.DownloadFile(url, path);
                   
                    return File.Exists(path);
                }
            }
            catch (Exception ex)
            {
                QLogger.Log(ex, "DownLoadFile exception");
            }
            QLogger.Log("Error downloading file: " + url);
            return false;
        }

    }
}
