/*
 * Uninstalls a package by running a fixed chain of steps from UninstallPackage. The chain checks
 * shared, embedded and required components, runs pre-uninstall scripts and stops processes, then
 * deletes files, folders, registry keys, shortcuts, PATH entries, environment variables and file
 * associations. It then runs after-uninstall scripts, drops the product's own registration and
 * removes add-on components. Each step returns a ResultCode, and the next step runs only while
 * that code is OK or the force option is set. All state is static: UninstallPackage fills package,
 * runInfo and the option flags, which every step reads. cleanFiles collects executable paths into
 * binaries for CleanPaths, and steps that swallow an error add to forceErrorCount, which picks the
 * final message in forced mode.
 */
namespace Talvavan.BRIVETOR
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Management;
    using Microsoft.CSharp;
    using Microsoft.Win32;
    using System.Text.RegularExpressions;

    using PelsaNix;
    using static PelsaNix.Constants;
    using static System.Net.Mime.MediaTypeNames;
    using System.Runtime.InteropServices;
    using System.Net.NetworkInformation;
    #region Comments
    /* This file is used for all the cleanup which was done by installer.
     * 1.  Binary file in "Path/PATH" variable
     * 2.  Registry
     * 3.  Folder & file which was copied during installation
     * 4.  Library and Server DLL which was register during installation. Let’s first unregister these things.
     * 5.  Environment variable entry (add the code to check before deleting the entry)
     * 6.  Remove entry from the Add Remove program window.
     * 7.  Remove Shortcut“C:\Users\Public\Desktop”
     * 8.  Remove Start Menu “C:\ProgramData\Microsoft\Windows\Start Menu\Programs”
     * 9.  Stop the Process if multiple process are running.
    */
    #endregion
    class PackageUninstaller
    {
        /// <summary>
        /// These fields are copied from the RuntimeInfo at the start of UninstallPackage; the step
        /// methods read package and runInfo from here, so they can only run after that assignment.
        /// </summary>
        static QCCReader BRIVETORReader;
        static BRIVETORPackage package;
        static string packageFile;
        static PelsaNix.RuntimeInfo runInfo;

        /// <summary>
        /// Set by preUninstall or RunAfterUnInstallCommands when a script fails, with the step name
        /// prefixed; CheckAndReportUninstallResults puts it in the final error message.
        /// </summary>
        static string scriptErrorMessage;
        /// <summary>
        /// Holds the CleanBRIVETORRegistry result; in forced mode a non-OK value turns the final
        /// message into "Force uninstall failed".
        /// </summary>
        static ResultCode cleanupResult;
        /// <summary>
        /// Filled when a required or embedded component fails to uninstall; shown by
        /// CheckAndReportUninstallResults for ErrorUninstallingRequiredComponents.
        /// </summary>
        static string componentUninstallationErrorMessage = null;
        /// <summary>
        /// Counts errors that steps logged and either swallowed or returned; reset to 0 per run,
        /// and in forced mode any value above 0 yields the "completed with some errors" message.
        /// </summary>
        private static int forceErrorCount;

        /// <summary>
        /// Full paths of each .exe listed in non-resource filesets, appended by cleanFiles even for
        /// files marked NoUninstall; CleanPaths removes the folder of the first entry from PATH.
        /// </summary>
        static List<string> binaries = new List<string>();

        /// <summary>
        /// From the NoCheck command-line option.
        /// </summary>
        static bool nocheck = false;
        /// <summary>
        /// From the Force option: when set, every step runs regardless of the previous result, the
        /// shared-component check is skipped, child uninstalls get -force and UninstallPackage
        /// returns OK.
        /// </summary>
        static bool byForce = false;
        /// <summary>
        /// True only when the component's MultipleInstall registry value is exactly "1"; it selects
        /// the multi-install registry paths in CheckCustomPath and CleanBRIVETORRegistry.
        /// </summary>
        static bool isMultipleInstall = false;
        /// <summary>
        /// Component ID as a string, used to build the component registry key and for the
        /// multi-install root lookup.
        /// </summary>
        static string componentGUID = null;

        /// <summary>
        /// Windows shell notification API; DeleteFileAssociations calls it with SHCNE_ASSOCCHANGED
        /// after removing a per-user association so the shell drops cached associations.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Uninstall the package
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ResultCode UninstallPackage(PelsaNix.RuntimeInfo info)
        {
            // The static fields must be set first because every step below reads them instead of
            // taking parameters.
            runInfo = info;
            package = info.Package;
            BRIVETORReader = info.BRIVETORReader;
            packageFile = info.PackageFile;
            nocheck = CmdLine.hasOption(clOptions.NoCheck) ? true : false;
            byForce = CmdLine.hasOption(clOptions.Force)? true : false;
            // cleanupResult starts as OK. If CleanBRIVETORRegistry is skipped because an earlier step
            // failed, it stays OK, and the check below does not report a registry failure.
            cleanupResult = ResultCode.OK;
            forceErrorCount = 0;

            // componentGUID and isMultipleInstall must be set before CheckCustomPath, which uses
            // both to find the install location.
            componentGUID = runInfo.Package.Properties.ComponentID.ToString();
            string componrntRegistryKey = PelsaNix.Constants.BRIVETORRegistryComponents + "\\" + componentGUID;
            // Flags come from HKLM under the component key, e.g.
            // BRIVETORRegistryComponents\{ComponentID}; only the exact string "1" turns a flag on,
            // so a missing value leaves it off.
            isMultipleInstall = RegistryHelper.HKLMreadValue(componrntRegistryKey, "MultipleInstall") == "1" ? true : false;
            runInfo.isMultifolder = RegistryHelper.HKLMreadValue(componrntRegistryKey, "MultipleVersions") == "1" ? true : false;
            // Root folder of multi-version installs; CleanPaths removes it from PATH and cleanup
            // can scan it for version folders.
            runInfo.MultiInstallDir = RegistryHelper.HKLMreadValue(componrntRegistryKey, "InstallLocationRoot");

            // Replaces TargetFolder with the config-file path or the recorded install location;
            // null here means the config file is missing or no location was recorded, and the
            // uninstall stops before anything is removed.
            runInfo.TargetFolder = CheckCustomPath(runInfo.TargetFolder, runInfo.Package.Properties.Version);
            if (runInfo.TargetFolder == null)
            {
                QLogger.Log("Target folder is null when checking for custom path");
                return ResultCode.UninstallationError;
            }


            QLogger.Log("Removing package: {0}", packageFile);
            // res carries the chain: each block tests res == OK || byForce, so in normal mode the
            // first failure skips every later step and progress message and res keeps that first
            // failing code, while in forced mode each step overwrites res.
            ResultCode res = PelsaNix.ResultCode.OK;

            // Shared components can only be removed with -force.
            if (!byForce)
            {
                res = CheckForSharedComponent();
            }

            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                Program.ReportProgress(runInfo, ProgressStep.Prepare, -1, "Checking environment", ProgressMessageType.Debug);
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                res = checkEnvironment();
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                Program.ReportProgress(runInfo, ProgressStep.Download, -1, "Checking Dependencies", ProgressMessageType.Debug);
            }

            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Always returns OK; failures inside only raise forceErrorCount.
                res = CheckingEmbeddedPackages();
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Can return ErrorUninstallingRequiredComponents, which in normal mode ends the
                // chain before any file of this package is touched.
                res = UninstallRequiredComponents();
            }

            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                Program.ReportProgress(runInfo, ProgressStep.Prepare, -1, "Preparing system", ProgressMessageType.Debug);
            }

            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Run pre install commands, e.g. stop services, kill processes
                // this can also include saving pre-existing files
                res = preUninstall();
            }

            // Files
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Show UI
                Program.ReportProgress(runInfo, ProgressStep.Uninstall, -1, "Removing files", ProgressMessageType.Info);
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Returns OK even when files or folders could not be deleted; those failures only
                // raise forceErrorCount.
                res = cleanFiles();
            }

            // Registry
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Show UI
                Program.ReportProgress(runInfo, ProgressStep.Uninstall, -1, "Removing registry entries", ProgressMessageType.Debug);
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Returns Exception if a registry delete throws, which stops later steps in normal
                // mode.
                res = cleanRegistry();
            }

            // Shortcuts and environment variables
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Show UI
                Program.ReportProgress(runInfo, ProgressStep.Uninstall, -1, "Cleaning environment", ProgressMessageType.Debug);
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                res = CleanShortcuts();
            }

            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Reads binaries, which cleanFiles filled, so it must stay after cleanFiles.
                res = CleanPaths();
            }

            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                res = DeleteEnvironmentVariables();
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                res = DeleteFileAssociations();
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // A failure here keeps CleanBRIVETORRegistry below from running in normal mode,
                // leaving the product registered.
                res = RunAfterUnInstallCommands();
            }
            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                cleanupResult = CleanBRIVETORRegistry();
            }
            // This failure is reported but does not change res, so in normal mode the return value
            // still comes from res.
            if (cleanupResult != ResultCode.OK)
            {
                QLogger.LogError("Unable to clean the BRIVETOR registry, uninstall failed");
                Program.ReportProgress(runInfo, ProgressStep.Done, -1, "Uninstall failed!", ProgressMessageType.Fatal);
            }

            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                Program.ReportProgress(runInfo, ProgressStep.PostInstall, -1, "Finishing", ProgressMessageType.Debug);
            }


            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                // Add-ons are removed after this package's own registry records are gone.
                res = UninstallAddOnComponents();
            }

            if (res == PelsaNix.ResultCode.OK || byForce)
            {
                res = postUninstall();
            }

            // Runs whether the steps succeeded or not; false skips deleting old version folders,
            // so only the resource folder is removed.
            cleanup(false);
            Util.UpdateProcessEnvVar();
            // Forced mode returns OK whatever happened; the message checks cleanupResult first,
            // then forceErrorCount, e.g. three undeletable files in cleanFiles raise the count by
            // one and give "completed with some errors".
            if (byForce)
            {
                string msg = string.Empty;

                if (cleanupResult != ResultCode.OK)
                {
                    msg = "Force uninstall failed";
                }
                else if (forceErrorCount > 0)
                {
                    msg = "Force uninstall completed with some errors, please check the log.";
                }
                else
                {
                    msg = "Force uninstall completed";
                }
                QLogger.Log(msg);
                Program.ReportProgress(runInfo, ProgressStep.Done, -1, msg, ProgressMessageType.Info);

                return ResultCode.OK;
            }
            else if (res == PelsaNix.ResultCode.OK)
            {
                QLogger.Log("Uninstall successful");
                Program.ReportProgress(runInfo, ProgressStep.Done, -1, "Uninstall successful", ProgressMessageType.Info);
                return ResultCode.OK;
            }
            // Normal-mode failure: the first failing code is reported with a message chosen by
            // code and returned to the caller.
            return CheckAndReportUninstallResults(res);

        }

        private static ResultCode CheckForSharedComponent()
        {
            QLogger.Log("Checking shared components");
            // The shared flag comes from the package settings written at packaging time.
            bool sharedComponent = Convert.ToBoolean(package.Settings.ItemValue("chkBoxSharedComponent"));

            // A shared component is blocked unless its ComponentID is in FreemiumComponentsIDList;
            // the Fatal progress message is sent here, before the chain stops.
            if (sharedComponent && !PelsaNix.Constants.FreemiumComponentsIDList.Contains(runInfo.Package?.Properties?.ComponentID.ToString()))
            {
                Program.ReportProgress(runInfo, ProgressStep.Done, -1, "Shared components cannot be uninstalled. Aborting Uninstall!", ProgressMessageType.Fatal);
                return ResultCode.CannotUninstallSharedComponent;
            }

            return ResultCode.OK;
        }
        /// <summary>
        /// Check if the current enviroment is good for uninstalling the package
        /// </summary>
        private static ResultCode checkEnvironment()
        {
            QLogger.Log("Checking environment");
            return ResultCode.OK;
        }

        static ResultCode CheckingEmbeddedPackages()
        {
            try
            {
                if (package.EmbeddedPackages != null)
                {
                    // Each row with a non-empty PackageFile is uninstalled unless its Uninstall
                    // column is explicitly false; an empty Uninstall column counts as true.
                    foreach (DataRow dr in package.EmbeddedPackages.Rows)
                    {
                        if (!string.IsNullOrEmpty(dr["PackageFile"].ToString()))
                        {
                            string embeddedPackageFile = dr["PackageFile"].ToString();
                            bool uninstallChkOption = string.IsNullOrEmpty(dr["Uninstall"].ToString()) ? true : Convert.ToBoolean(dr["Uninstall"].ToString());
                            bool fileExists = true;
                            if (uninstallChkOption && fileExists)
                            {
                                // The returned code is not checked, and byForce is not passed, so
                                // embedded packages are uninstalled without -force even in forced
                                // mode.
                                UninstallEmbeddedPackageFile(embeddedPackageFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so later rows are not processed, yet the step still
                // returns OK.
                QLogger.LogException(ex, "Exception occurred in uninstalling embedded packages");
                forceErrorCount++;
            }
            return ResultCode.OK;
        }

        static ResultCode UninstallRequiredComponents()
        {
            List<PackageInfo> installedPackages = null;
            string componentInstallOptions;
            bool isEmbedded;
            string embeddedComponent;
            try
            {
                if (package.RequiredComponents != null)
                {
                    QLogger.Log("Trying uninstallation of required components");

                    // Obtaining list of installed applications.
                    installedPackages = ProductHelper.GetInstalledPackages(true);

                    foreach (DataRow dr in package.RequiredComponents.Rows)
                    {
                        string componentName = dr["ComponentName"].ToString();

                        // Install option of the row, compared below with the InstallSet option
                        // name.
                        componentInstallOptions = Util.GetColumnValue(dr, "Install");

                        // QPM is handled during the update of Talvavan Possibility Manager

                        if (!string.IsNullOrEmpty(componentName) && !componentName.Equals(PelsaNix.Constants.QPMComponentName))
                        {
                            isEmbedded = Util.GetColumnValue(dr, "Embed", false);

                            if (Util.GetColumnValue(dr, "Uninstall", false))
                            {
                                if (isEmbedded) // embedded
                                {
                                    // Embedded components are removed from their file in the
                                    // resource folder instead of through the brivetor command.
                                    embeddedComponent = dr["EmbedFileName"].ToString();
                                    if (string.IsNullOrEmpty(embeddedComponent))
                                    {
                                        QLogger.LogWarning("Unable to get file information for embedded component {0}", componentName);
                                        continue;
                                    }
                                    else
                                    {
                                        // The first embedded component that fails ends the loop
                                        // with ErrorUninstallingRequiredComponents and leaves
                                        // later rows untouched.
                                        if (UninstallEmbeddedPackageFile(embeddedComponent, byForce) != ResultCode.OK)
                                        {
                                            forceErrorCount++;
                                            return ResultCode.ErrorUninstallingRequiredComponents;
                                        }
                                    }
                                }
                                else
                                {
                                    // InstallSet components may never have been installed, so they
                                    // are only uninstalled when found in the installed list.
                                    if (componentInstallOptions.Equals(PelsaNix.Constants.componentInstallOptions.InstallSet.ToString())){

                                        // Checking if the component in the installSet list is installed previously or not.
                                        if(installedPackages?.Where(p => p.componentName == componentName)?.FirstOrDefault() == null)
                                        {
                                            QLogger.Log("{0} belongs to installSet and its not installed, Skipping the uninstall", componentName);
                                            continue;
                                        }
                                    }

                                    string result = string.Empty;
                                    int status = -1;
                                    string exe = @"brivetor";
                                    // Quotes are stripped so the name stays one quoted argument,
                                    // e.g. My "Tool" becomes uninstall "My Tool" -silent
                                    // -qiktriggered.
                                    string args = "uninstall \"" + componentName.Replace("\"", "") + "\" -silent -qiktriggered";
                                    if (byForce)
                                    {
                                        args += " -force";
                                    }
                                    Program.ReportProgress(runInfo, ProgressStep.Uninstall, -1, string.Format("Uninstalling {0}", componentName), ProgressMessageType.Info);

                                    // A child brivetor process uninstalls the component; it counts
                                    // as removed when the command runs and exits with 0 or
                                    // NoApplicablePackages, the latter meaning nothing was there
                                    // to remove.
                                    if (Shell.executeShellCommand("\"" + exe + "\"", args, out result, out status))
                                    {
                                        if (status == 0 || status == (int)PelsaNix.ResultCode.NoApplicablePackages)
                                        {
                                            // Success.
                                            continue;
                                        }
                                    }

                                    // Dependency Installation Failure
                                    forceErrorCount++;
                                    // Enum.GetName gives null for a status that is no ResultCode
                                    // value, which leaves the reason text empty.
                                    componentUninstallationErrorMessage = "Unable to install " + componentName + ". Reason: " + Enum.GetName(typeof(ResultCode), status);
                                    QLogger.LogError(componentUninstallationErrorMessage);

                                    // The first failing component ends the loop, so later required
                                    // components stay installed.
                                    return ResultCode.ErrorUninstallingRequiredComponents;
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and counted, but the step still returns OK.
                forceErrorCount++;
                QLogger.LogException(ex, "Exception occurred in uninstalling embedded components");
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// The byForce parameter hides the static flag, so callers that omit it get false even in
        /// forced mode.
        /// </summary>
        public static ResultCode UninstallEmbeddedPackageFile(string packageFile, bool byForce = false)
        {
            try
            {
                // The extension test is an exact, case-sensitive match, so ".EXE" matches neither
                // branch and the method returns OK without doing anything.
                if (Path.GetExtension(packageFile).Equals(".exe"))
                {
                    // Only the file name of the row value is kept, and it is resolved inside the
                    // resource folder.
                    string packageFilePath = Util.safePathCombine(runInfo.ResourceFolder, Path.GetFileName(packageFile), false);
                    string arguments = @"uninstall -silent";
                    Program.ReportProgress(runInfo, ProgressStep.Uninstall, -1, string.Format("Uninstalling package {0}", Path.GetFileName(packageFile)), ProgressMessageType.Info);

                    if (byForce)
                    {
                        arguments += " -force";
                    }

                    // The timeout is converted from minutes to milliseconds, e.g. 5 minutes gives
                    // 300000; a failed launch or any non-zero exit code counts as failure.
                    if (!Shell.executeShellCommand("\"" + packageFilePath + "\"", arguments, out string stdout, out int returnCode, timeoutInMilliseconds:Constants.UninstallTimeoutMinutes*60*1000) || returnCode != 0)
                    {
                        forceErrorCount++;
                        QLogger.LogError("Error uninstalling embedded package {0}: {1}", packageFilePath, stdout);
                        // The exit code is shown by its ResultCode name when it matches one.
                        componentUninstallationErrorMessage = "Unable to uninstall " + Path.GetFileName(packageFile) + ". Reason: " + Enum.GetName(typeof(ResultCode), returnCode);
                        Program.ReportProgress(runInfo, ProgressStep.Uninstall, -1, componentUninstallationErrorMessage, ProgressMessageType.Warning);
                        return ResultCode.ErrorInInstallingEmbeddedPackages;
                    }
                }

                if (Path.GetExtension(packageFile).Equals(".brivetor"))
                {
                    QLogger.Log(" Uninstalling embedded package {0}", packageFile);

                    if (!UninstallEmbeddedComponentPackage(packageFile))
                    {
                        return ResultCode.ErrorInUninstallingEmbeddedPackages;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and counted, and OK is returned, so callers treat the
                // package as removed.
                QLogger.LogException(ex, "Exception occurred in uninstallation of embedded package file {0}", packageFile);
                forceErrorCount++;
            }
            return ResultCode.OK;
        }

        static bool UninstallEmbeddedComponentEXE(string embeddedPackageFile)
        {
            string packageFysPath = Util.safePathCombine(runInfo.ResourceFolder, Path.GetFileName(embeddedPackageFile), false);
            Program.ReportProgress(runInfo, ProgressStep.Uninstall, -1, string.Format("Uninstalling embedded package {0}", Path.GetFileName(embeddedPackageFile)), ProgressMessageType.Info);

            if (!Shell.executeShellCommand("\"" + packageFysPath + "\"", "Uninstall -Silent", out string stdout, out int returnCode, timeoutInMilliseconds: Constants.UninstallTimeoutMinutes*60*1000) || returnCode != 0)
            {
                QLogger.LogError("Error uninstalling embedded package {0}: {1}", packageFysPath, stdout);
                return false;
            }
            return true;
        }

        static bool UninstallEmbeddedComponentPackage(string embeddedPackageFile)
        {
            return false;
        }

        /// <summary>
        /// Check dependencies of this package
        /// </summary>
        private static ResultCode checkDependencies()
        {
            if (!nocheck)
            {
                QLogger.Log("Checking Package Dependency in Uninstall");

                try
                {
                    Dependency.CheckForUnInstallation(package);
                }
                catch (Exception ex)
                {
                    QLogger.LogException(ex, "Issues in checking dependencies during uninstallation");
                }
            }
            else
            {
                QLogger.Log("Un-Installation has nocheck option set, skipping step check dependency");
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Pre uninstall tasks - e.g. run scripts, kill processes
        /// </summary>
        private static ResultCode preUninstall()
        {
            QLogger.Log("Running pre-uninstall tasks");

            // check if pre-install ran as sub-task of uninstall
            bool doPreInstall = Convert.ToBoolean(package.Settings.ItemValue("chkUninstallDoPreInstall"));
            QLogger.Log(string.Format("Run pre-install steps is set to: {0}", doPreInstall));

            // run before uninstall script 
            if (doPreInstall == false)
            {
                scriptErrorMessage = string.Empty;
                // A failing script returns ScriptRunError before any process is stopped.
                if (!ScriptRunner.RunScripts(package.BeforeUninstall, runInfo, out scriptErrorMessage))
                {
                    forceErrorCount++;
                    scriptErrorMessage = "Pre Uninstall step failed. " + scriptErrorMessage;
                    return ResultCode.ScriptRunError;
                }
            }

            // stop processes
            PackageUninstaller.KillProcesses(doPreInstall);

            return ResultCode.OK;

        }


        /// <summary>
        /// Delete installed files
        /// </summary>
        private static ResultCode cleanFiles()
        {
            QLogger.Log("Removing files");

            // Only the first non-resource fileset goes through CheckCustomPath; later filesets use
            // the location from getTargetFolder as is.
            bool targetFolderSet = false;
            int errcount = 0;
            foreach (BRIVETORFileset fileset in package.Filesets)
            {
                // Resource filesets are not deleted here; cleanup removes the resource folder at
                // the end.
                if (fileset.SetType == BRIVETORFileType.Resource)
                {
                    continue;
                }
                string fileSetLocation = BRIVETORAlias.getTargetFolder(package, fileset, runInfo.ResourceFolder, runInfo.TargetFolder, runInfo.selectedDestinationRoot, true);

                string targetFolder = null;

                //remove application if empty folder
                if (!targetFolderSet)
                {
                    targetFolder = CheckCustomPath(fileSetLocation, package.Properties.Version);
                    targetFolderSet = true;
                }
                else
                {
                    targetFolder = fileSetLocation;
                }

                // folders starts with the target folder and collects folder entries in file-list
                // order; it is processed in reverse after the files.
                List<string> folders = new List<string>() { targetFolder };

                List<string> emptyFolders = new List<string>();
                foreach (BRIVETORFileInfo qfi in fileset.Filelist)
                {
                    // Leading backslashes are trimmed so DestPath is joined under targetFolder as
                    // a relative path, e.g. \bin\tool.exe under C:\Apps\X gives
                    // C:\Apps\X\bin\tool.exe.
                    string filepath = Util.safePathCombine(targetFolder, qfi.DestPath?.TrimStart('\\'), false);
                    // check if this is a folder
                    if (qfi.isFolder == true)
                    {
                        // add to folder list to check
                        folders.Add(filepath);
                        continue;
                    }

                    // server exe and library file
                    if (qfi.DLLRegister)
                    {
                        UnRegisterDLLServerActiveX(filepath);
                    }

                    //assembly
                    if (qfi.AssemblyRegister)
                    {
                        UnRegisterAssembly(filepath);
                    }

                    // Recorded before the NoUninstall check, so an executable kept on disk still
                    // reaches binaries.
                    if (filepath.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                    {
                        binaries.Add(filepath);
                    }

                    // Skipped files do not queue their parent folder for the empty-folder sweep.
                    if (qfi.NoUninstall)
                    {
                        QLogger.Log("File {0} marked as No Uninstall. Skipping it!", qfi.DestPath);
                        continue;
                    }

                    try
                    {
                        if (File.Exists(filepath))
                        {
                            QLogger.Log("Removing file: {0}", filepath);
                            // Clearing attributes lets read-only files be deleted.
                            File.SetAttributes(filepath, FileAttributes.Normal);
                            File.Delete(filepath);
                        }
                    }
                    catch
                    {
                        // ignore access denied exception
                        QLogger.LogWarning("Error deleting file: {0}", filepath);
                        // Each file that cannot be deleted adds one to the local error count.
                        errcount++;
                    }

                    // add parent directory to list of folders to check
                    string dir = Path.GetDirectoryName(filepath);

                    // check if they already exist or not
                    if (!emptyFolders.Contains(dir))
                    {
                        // The parent of every processed file is queued once, whether the file was
                        // deleted, missing or locked.
                        emptyFolders.Add(dir);
                    }
                }

                // remove all empty directories cleaning up from bottom up
                while (emptyFolders.Count > 0)
                {
                    // remove empty folder
                    // ignore errors to support rollback
                    RemoveDirectory(emptyFolders[0]);

                    // add parent folders to potential empty folder for checking
                    string parentDir = Directory.GetParent(emptyFolders[0]).FullName;
                    // Parents are queued only if empty right after the child was removed and
                    // inside the target folder by string prefix.
                    if (PackageUninstaller.IsDirectoryEmpty(parentDir) && parentDir.StartsWith(targetFolder))
                    {
                        emptyFolders.Add(parentDir);
                    }

                    // remove folder from list
                    emptyFolders.RemoveAt(0);
                }

                // remove any remaining empty folders
                foreach (string folder in emptyFolders)
                {
                    errcount += PackageUninstaller.RemoveDirectory(folder);
                }

                //despending on the order, folders containing other files/folders deleted firstly
                folders.Reverse();
                foreach (string folder in folders)
                {
                    errcount += PackageUninstaller.RemoveDirectory(folder);
                }
            }            // end folderset loop
            // All failed deletions together raise forceErrorCount by one, and the step still
            // returns OK.
            if (errcount > 0)
            {
                forceErrorCount++;
                QLogger.LogError("Failed to remove {0} files/folders", errcount);
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Unregister DLL Server and ActiveX component
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static ResultCode UnRegisterDLLServerActiveX(string filePath)
        {
            string result = string.Empty;
            ResultCode res = ResultCode.OK;

            bool success = true;
            // The extension is lowercased, so .DLL and .dll are handled alike.
            switch (Path.GetExtension(filePath).ToLower())
            {
                case ".ocx":
                case ".dll":
                    // A 32-bit app on a 64-bit OS uses the SysWOW64 regsvr32 so the 32-bit
                    // registration is removed; /u unregisters and /s suppresses dialogs.
                    string wow64String = (package.is32BitApp && Environment.Is64BitOperatingSystem)? "%windir%\\syswow64" : "%windir%\\system32";
                    string command = Environment.ExpandEnvironmentVariables(wow64String) + "\\regsvr32.exe";
                    success = Shell.executeShellCommand(command, "/u /s \"" + filePath + "\"", out result);
                    break;
                case ".exe":
                    // COM server executables unregister themselves when run with /UnregServer, so
                    // this starts the installed executable.
                    success = Shell.executeShellCommand(filePath, "/UnregServer", out result);
                    break;
                default:
                    // Cannot unregister anything anyother filetype
                    QLogger.LogError("Cannot unregister anyother filetype");
                    success = false;
                    break;
            }

            // success only reflects whether the shell command reported success; cleanFiles does
            // not check the returned code.
            if (!success)
            {
                QLogger.LogError(result);
                return ResultCode.ErrorInUnregisteringDLL;
            }

            QLogger.Log("Successfully unregistered " + filePath);
            return res;
        }

        /// <summary>
        /// Unregister the Assemblies and all the dependent files
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static ResultCode UnRegisterAssembly(string filePath)
        {
            bool bIsSuccess;
            string sResult;
            ResultCode res = ResultCode.OK;
            // sTemp is "1" exactly when a 32-bit app runs on a 64-bit OS, and is64Bit mirrors it
            // as the flag passed to GetRegasmPath.
            string sTemp = package.is32BitApp && Environment.Is64BitOperatingSystem ? "1" : "0";

            bool is64Bit = (sTemp == "1");
            string regasmPath = PackageUtil.GetRegasmPath(is64Bit);

            // Without a regasm path nothing is run and UnableToFindRegAsm is returned.
            if (string.IsNullOrEmpty(regasmPath))
            {
                return ResultCode.UnableToFindRegAsm;
            }

            // regasm /u removes the COM registration of the assembly.
            bIsSuccess = Shell.executeShellCommand(regasmPath, "/u \"" + filePath + "\"", out sResult);

            if (!bIsSuccess)
            {
                QLogger.LogError(sResult);
                return ResultCode.ErrorInUnregisteringAssembly;
            }

            QLogger.Log("Successfully unregistered assembly " + filePath);
            return res;
        }

        /// <summary>
        /// Clean up BRIVETOR registries
        /// </summary>
        private static ResultCode cleanRegistry()
        {
            QLogger.Log("Cleaning registry");

            // The default registry
            if (package.Settings.ItemValue("CreateDefaultReg").Contains("True"))
            {
                try
                {
                    // Delete the Company subkey from SOFTWARE hive
                    string key = package.Properties.Company;
                    string value = package.Properties.DisplayName;
                    // Deletes HKLM SOFTWARE\{Company}\{DisplayName}; an exception returns
                    // Exception and, in normal mode, stops the chain.
                    RegistryHelper.HKLMdeleteSubKey("SOFTWARE\\" + key, value, true);
                }
                catch (Exception exp)
                {
                    forceErrorCount++;
                    QLogger.LogException(exp);
                    return ResultCode.Exception;
                }
            }

            //custom reg key
            if (package.RegistryCreate != null)
            {
                foreach (DataRow dr in package.RegistryCreate.Rows)
                {
                    string Hive = dr["Hive"].ToString();
                    string KeyPath = dr["KeyPath"].ToString();
                    string ValueName = dr["ValueName"].ToString();
                    string Type = dr["Type"].ToString();
                    string ValueData = dr["ValueData"].ToString();
                    string ValueType = dr["Type"].ToString();

                    // Rows without a hive or with a blank key path are skipped.
                    if (!String.IsNullOrEmpty(Hive) && !String.IsNullOrWhiteSpace(KeyPath))
                    {
                        bool canFailValue = false;
                        bool.TryParse(dr["CanFail"].ToString(), out canFailValue);
                        // An empty NoUninstall cell counts as false, so the key is removed.
                        bool noUninstall = string.IsNullOrEmpty(dr["NoUninstall"].ToString()) ? false : Convert.ToBoolean(dr["NoUninstall"].ToString());

                        try
                        {
                            if (!noUninstall)
                            {
                                RegistryHive regHive = RegistryHelper.FindRegistryHive(Hive);

                                // Only the 64-bit registry view is checked, and the whole KeyPath
                                // key is deleted, not just ValueName.
                                if (RegistryHelper.keyExists(regHive, KeyPath, RegistryView.Registry64))
                                {
                                    RegistryHelper.deleteSubKey(regHive, "", KeyPath, true, RegistryView.Registry64);
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            // The first failing row ends the loop, so later keys stay.
                            forceErrorCount++;
                            QLogger.LogException(exp);
                            return ResultCode.Exception;
                        }
                    }
                }
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Cleanup environment, Remove shortcut from the desktop and remove it from the environment Path
        /// </summary>
        private static ResultCode cleanEnvironment()
        {
            QLogger.Log("Cleaning environment and shortcuts");

            // CleanShortcuts
            bool createDesktopShortcut = (package.Settings["chkDesktopShortcut"] == "True") ? true : false;
            bool createProgramGroup = (package.Settings["chkProgramGroup"] == "True") ? true : false;
            bool addPATH = (package.Settings["chkAddToPATH"] == "True") ? true : false;
            string appname = package.Settings["txtComponentName"] ?? "app";

            // Show begins with "brivetor" in Applications, e.g. qikmkpkg.exe
            if (!appname.ToLower().StartsWith("brivetor")) // assume brivetor if not specified
            {
                // only allow installed applications
                binaries = binaries.Where(bin => appname.ToLower().Contains(Path.GetFileNameWithoutExtension(bin).ToLower())).ToList();
            }

            bool multiple = (binaries.Count > 1);

            foreach (string bin in binaries)
            {
                string destination = multiple ? Path.GetFileNameWithoutExtension(bin) : appname;
                // Desktop shrotcut
                if (createDesktopShortcut == true)
                {
                    destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), destination) + ".lnk";
                    try
                    {
                        if (File.Exists(destination))
                            File.Delete(destination);
                    }
                    catch { }
                }

                // Start menu shortcut
                if (createProgramGroup == true)
                {
                    destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), appname, destination) + ".lnk";
                    try
                    {
                        if (File.Exists(destination))
                            File.Delete(destination);
                    }
                    catch { }
                }
            }

            // Remove from PATH
            if (addPATH == true && binaries.Count > 0)
            {
                EnvironmentVars.RemoveFromPath(Path.GetDirectoryName(binaries[0]));
            }

            // Notify the OS that File Association Registry has been changed
            WinUtil.RefreshDesktop();
            return ResultCode.OK;
        }

        /// <summary>
        /// Cleanup environment, Remove shortcut from the desktop and remove it from the environment Path
        /// </summary>
        private static ResultCode CleanShortcuts()
        {
            QLogger.Log("Creating shortcuts");
            ResultCode shortcutResult = ResultCode.OK;
            try
            {
                // Creates Shortcuts as specified in the component definition file
                if (package.Shortcuts != null)
                {
                    // Each Shortcuts row is resolved as on install so the same link name is found.
                    foreach (DataRow dr in package.Shortcuts.Rows)
                    {
                        // Shortcut target                   
                        string targetFile = dr["File"]?.ToString();
                        // Name of the shortcut file
                        string linkName = dr["ShortcutName"]?.ToString();
                        // Target directory where to create the shortcut
                        string targetDir = dr["Target"]?.ToString();

                        string iconFile = dr["Icon"]?.ToString();

                        if (!string.IsNullOrEmpty(targetFile))
                        {
                            // Aliases are resolved against the resource and target folders so the
                            // default link name below matches the installed file.
                            targetFile = BRIVETORAlias.ResolveVariables(targetFile, package, runInfo.ResourceFolder, runInfo.TargetFolder, UIMode.Reduced);
                            if (string.IsNullOrEmpty(linkName))
                            {
                                // With no ShortcutName the link is named after the target file,
                                // e.g. ...\bin\tool.exe gives tool.lnk.
                                linkName = Path.GetFileNameWithoutExtension(targetFile);
                            }

                            // Only desktop, program menu and startup targets are handled; any
                            // other value removes nothing.
                            switch (targetDir.ToLower())
                            {
                                // Delete shortcut icon from Desktop
                                case "desktop":
                                    try
                                    {
                                        // Uses the all-users desktop; File.Delete does not fail on
                                        // a missing file, and other errors are ignored.
                                        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), linkName + ".lnk"));
                                    }
                                    catch { }
                                    break;

                                // Delete shortcut icon from Start Menu Programs
                                case "program menu":
                                    // The start menu folder is named after PackageName, or
                                    // Talvavan when that is null.
                                    string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), package.PackageName ?? "Talvavan");
                                    try
                                    {
                                        File.Delete(Path.Combine(startMenuDir, linkName + ".lnk"));
                                        // The non-recursive delete removes the folder only if
                                        // nothing else is left in it; a failure is ignored.
                                        Directory.Delete(startMenuDir);
                                    }
                                    catch { }
                                    break;

                                // Delete registry entry from Registry Run Root
                                case "startup":
                                    // Startup shortcuts were registry Run entries, removed by the
                                    // link name.
                                    Shortcuts.RemoveRegistryRun(linkName);
                                    break;
                            }
                        }
                    }
                }
                WinUtil.RefreshDesktop();

            }

            catch (Exception ex)
            {
                // An exception ends the loop, is counted, and the step still returns OK.
                forceErrorCount++;
                QLogger.LogException(ex, "Exception occured while cleaning shortcuts");
            }

            return shortcutResult;
        }


        private static ResultCode CleanPaths(bool byProductName = false)
        {
            // PATH is changed only when the package added itself to PATH and at least one
            // executable was recorded by cleanFiles.
            if (package.Settings["chkAddToPATH"] == "True" && binaries.Count > 0)
            {
                if (runInfo.isMultifolder && !string.IsNullOrEmpty(runInfo.MultiInstallDir))
                {
                    // Multi-folder installs added the shared root, so that root is removed instead
                    // of a version folder.
                    EnvironmentVars.RemoveFromPath(runInfo.MultiInstallDir);
                }
                else
                {
                    // Otherwise the folder of the first executable is removed, e.g.
                    // C:\App\bin\tool.exe removes C:\App\bin.
                    EnvironmentVars.RemoveFromPath(Path.GetDirectoryName(binaries[0]));
                }

                //emoving on ProductName to aviod any missing in the path
                if (byProductName)
                {
                    EnvironmentVars.RemoveFromPath(runInfo.Package.PackageName);
                }
            }

            // Notify the OS that File Association Registry has been changed
            WinUtil.RefreshDesktop();
            return ResultCode.OK;
        }



        /// <summary>
        /// Delete environment variables
        /// </summary>
        private static ResultCode DeleteEnvironmentVariables()
        {
            try
            {
                if (package.EnvironmentVariables != null)
                {
                    // Each variable row is removed unless its NoUninstall column is true.
                    foreach (DataRow dr in package.EnvironmentVariables.Rows)
                    {
                        string Profile = dr["Profile"].ToString();
                        string Name = dr["Name"].ToString();
                        // Resolved as on install, so the removal finds the item that was written.
                        string Value = BRIVETORAlias.ResolveVariables(dr["Value"].ToString(), package, runInfo.ResourceFolder, runInfo.TargetFolder, UIMode.Reduced);
                        string noUninstall = dr["NoUninstall"].ToString();
                        // An empty NoUninstall cell means the variable is removed.
                        bool addEnv = (string.IsNullOrEmpty(noUninstall) || !Convert.ToBoolean(noUninstall));
                        // Only the Profile value Machine targets a system variable; any other
                        // value targets the user.
                        bool systemVar = (Profile == "Machine") ? true : false;

                        if (addEnv)
                        {
                            QLogger.Log("Removing Environment Variables: {0}", Name);
                            // Name and Value are normalised in place before removal.
                            EnvironmentVars.CleanInput(ref Name, ref Value);
                            EnvironmentVars.RemoveEnvironmentVariable(Name, Value, systemVar);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, is counted, and OK is returned.
                forceErrorCount++;
                QLogger.LogException(ex, "Exception occured while deleting environment variable");
            }
            return ResultCode.OK;
        }

        private static ResultCode DeleteFileAssociations()
        {
            QLogger.Log("Remove file assocation");
            try
            {
                //Delete File Association registries those were created during QPM installation
                foreach (var row in package.FileAssociations.Rows)
                {
                    // Obtaining extension for the file type.
                    string fileType = (row as DataRow)["Extension"].ToString();

                    if (!string.IsNullOrEmpty(fileType) && RegistryHelper.keyExists(RegistryHive.ClassesRoot, fileType, RegistryView.Registry64))
                    {
                        // Returning App class name.
                        string appName = RegistryHelper.readValue(RegistryHive.ClassesRoot, fileType, "", RegistryView.Registry64);

                        // Delete App file type association, if exists.
                        if (RegistryHelper.keyExists(RegistryHive.ClassesRoot, appName, RegistryView.Registry64))
                        {
                            Registry.ClassesRoot.DeleteSubKeyTree(appName);
                        }

                        // Delete file type association.
                        Registry.ClassesRoot.DeleteSubKeyTree(fileType);
                    }

                    // The per-user association under HKCU is checked separately from
                    // HKEY_CLASSES_ROOT.
                    if (RegistryHelper.keyExists(RegistryHive.CurrentUser, PelsaNix.Constants.HKCUFileAssociation + fileType, RegistryView.Registry64))
                    {
                        // Delete per-user file type association, if exists.
                        RegistryHelper.HKCUdeleteSubKey(PelsaNix.Constants.HKCUFileAssociation, fileType);

                        // Force System to send a WM_SETTINGCHANGE message to all top level windows telling them that
                        // file type assciations in user's registry hive has been dissociated.
                        SHChangeNotify((uint)SHCNE.SHCNE_ASSOCCHANGED, (uint)SHCNF.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                    }
                }


            }
            catch (Exception ex)
            {
                // An exception ends the loop, is counted, and OK is returned.
                forceErrorCount++;
                QLogger.LogException(ex, "Exception occured while deleting file assocaition");
            }
            return ResultCode.OK;
        }

        private static ResultCode RunAfterUnInstallCommands()
        {
            scriptErrorMessage = string.Empty;
            // A failure here returns ScriptRunError. CleanBRIVETORRegistry then does not run unless
            // forced mode is on.
            if (!ScriptRunner.RunScripts(package.AfterUninstall, runInfo, out scriptErrorMessage))
            {
                // The count and prefixed message are read by UninstallPackage and
                // CheckAndReportUninstallResults.
                forceErrorCount++;
                scriptErrorMessage = "Post Uninstall step failed. " + scriptErrorMessage;
                return ResultCode.ScriptRunError;
            }
            return ResultCode.OK;
        }
        /// <summary>
        /// Post uninstall tasks
        /// </summary>
        private static ResultCode postUninstall()
        {
            QLogger.Log("Running post-uninstall tasks");
            return ResultCode.OK;
        }


        private static ResultCode CleanBRIVETORRegistry()
        {
            // Extract-only installs return OK without touching the registry.
            if (package?.Properties?.InstallType == PelsaNix.Constants.ExtractInstallType)
            {
                QLogger.Log("Skipping UpdateRegistry, Installtype is ExtractOnly");
                return ResultCode.OK;
            }

            if (isMultipleInstall == true)
            {
               // Multi-install entries are removed by component ID and version through the shared
               // multi-install registry helper.
               MultipleInstallationregistry.DeleteComponentEntry(runInfo.Package.Properties.ComponentID.ToString(),
                   package.Properties.Version,
                   Convert.ToBoolean(package.Settings.ItemValue("chkBoxSharedComponent")),
                   package.Properties.DisplayName,
                   package.Settings.ItemValue("txtProductName"),
                   package.Settings.ItemValue("txtComponentName"),
                   package.Properties.Company);

            }
            else
            {
                //Delete the QPM uninstaller registry
                string key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                string value = key + "\\" + package.Properties.DisplayName;
                if (RegistryHelper.keyExists(RegistryHive.LocalMachine, value, RegistryView.Registry64))
                {
                    RegistryHelper.HKLMdeleteSubKey(key, package.Properties.DisplayName);
                }
                if (RegistryHelper.keyExists(RegistryHive.CurrentUser, value, RegistryView.Registry64))
                {
                    RegistryHelper.HKCUdeleteSubKey(key, package.Properties.DisplayName);
                }

                value = key + "\\" + Util.SanitizeRegistryString(package.Properties.DisplayName);
                if (RegistryHelper.keyExists(RegistryHive.LocalMachine, value, RegistryView.Registry64))
                {
                    RegistryHelper.HKLMdeleteSubKey(key, Util.SanitizeRegistryString(package.Properties.DisplayName));
                }

                //Delete the component and package from the component, and packages registries
                RegistryHelper.deleteSubKey(RegistryHive.LocalMachine, PelsaNix.Constants.BRIVETORRegistryComponents, package.Properties.ComponentID.ToString(), true);
                RegistryHelper.deleteSubKey(RegistryHive.LocalMachine, PelsaNix.Constants.BRIVETORRegistryPackages, package.Properties.ComponentID.ToString(), true);

                string packageShared = package.Settings.ItemValue("chkBoxSharedComponent");
                string packageProductName = package.Settings.ItemValue("txtProductName");
                string packageComponentName = package.Settings.ItemValue("txtComponentName");


                // Delete the packages\ID if not a shared package
                if (!string.IsNullOrEmpty(packageShared) && !string.IsNullOrEmpty(packageProductName)
                    && !string.IsNullOrEmpty(packageComponentName) && !Convert.ToBoolean(packageShared))
                {
                    string title = PelsaNix.Constants.BRIVETORRegistryProducts + "\\" + packageProductName;
                    // Now delete the root product folder, if possible.
                    RegistryHelper.deleteSubKey(RegistryHive.LocalMachine, title, packageComponentName, true);
                    RegistryHelper.deleteSubKey(RegistryHive.LocalMachine, PelsaNix.Constants.BRIVETORRegistryProducts, packageProductName, true);
                }

                //Delete the company subkey only when it is empty
                string company = package.Properties.Company;
                string product = package.Properties.DisplayName;
                // Both the raw and the sanitized product name are tried under the company key, as
                // with the uninstall entry above.
                RegistryHelper.deleteSubKey(RegistryHive.LocalMachine, PelsaNix.Constants.OBVIRORegistryRoot + "\\" + company, product, true);
                RegistryHelper.deleteSubKey(RegistryHive.LocalMachine, PelsaNix.Constants.OBVIRORegistryRoot + "\\" + company, Util.SanitizeRegistryString(product), true);
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Cleanup files allocated by process
        /// </summary>
        private static ResultCode cleanup(bool previousVersions = false)
        {
            QLogger.Log("Cleaning up");
            // The resource folder is removed recursively; any error is ignored.
            try { Directory.Delete(runInfo.ResourceFolder, true); } catch { }
            try {
                // cleanup temp files from previous versions
                if (previousVersions && runInfo.isMultifolder && Directory.Exists(runInfo.MultiInstallDir))
                {
                    // The regex is matched against full subfolder paths of the multi-install root,
                    // and each match is deleted recursively.
                    var versions = Directory.GetDirectories(runInfo.MultiInstallDir).Where(d => Regex.IsMatch(d, PelsaNix.Constants.SemanticVersionRegexPattern)).ToList();
                    foreach (var oldversion in versions)
                    {
                        QLogger.Log("Deleting installed version: " + oldversion);

                        try
                        {
                            Directory.Delete(oldversion, true);
                        }
                        catch
                        {
                            QLogger.Log("Failed to delete folder!");
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // An enumeration error is logged and the method still returns OK.
                QLogger.LogException(ex, "Exception enumerating version folders");
            }

            return ResultCode.OK;
        }

        #region Helper methods

        private static void KillProcesses(bool killPreInstallProcess)
        {
            var processList = new List<System.Diagnostics.Process>();
            // The current process is excluded below so the uninstaller does not stop itself.
            int currentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
            // check if pre-install ran as sub-task of uninstall
            SerializableTable stopProcesses;
            // The list of processes to stop follows the chkUninstallDoPreInstall setting read in
            // preUninstall.
            if (killPreInstallProcess == true)
            {
                stopProcesses = package.StopProcesses;
            }
            else
            {
                stopProcesses = package.StopProcessesBeforeUninstall;
            }

            if (stopProcesses != null)
            {
                foreach (DataRow dr in stopProcesses.Rows)
                {
                    // GetProcessesByName needs the name without extension, e.g. tool.exe becomes
                    // tool.
                    foreach (var process in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(dr["ProcessName"].ToString())))
                    {
                        if (process.Id == currentProcessId)
                        {
                            // BRIVETOR cannot kill itself
                            continue;
                        }
                        QLogger.Log("Closing process {0} - {1}", process.Id, process.ProcessName);
                        try
                        {
                            // Added before closing so the wait loop below can check it even if
                            // closing throws.
                            processList.Add(process);
                            // CloseMainWindow asks the process to close; when it returns false,
                            // e.g. with no main window, the process is killed at once.
                            if (!process.CloseMainWindow())
                            {
                                process.Kill();
                            }
                        }
                        catch (Exception ex)
                        {
                            forceErrorCount++;
                            QLogger.LogException(ex, "Failed to kill process");
                        }
                    }
                }
                if (processList.Count > 0)
                {
                    try
                    {
                        // Waits up to 10 seconds, killing any process still running on each pass
                        // and sleeping 1 second between passes.
                        var startTime = System.DateTime.Now;
                        var timeout = startTime.AddSeconds(10);

                        // Wait for all processes to close or timeout
                        bool allClosed = false;
                        while (!allClosed && System.DateTime.Now < timeout)
                        {
                            allClosed = true;
                            foreach (var process in processList)
                            {
                                if (!process.HasExited)
                                {
                                    allClosed = false;
                                    process.Kill();
                                }
                            }
                            if (!allClosed)
                            {
                                // Wait a bit before checking again to avoid high CPU utilization.
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        // Closed once no round needs them any more.
                        foreach (var process in processList)
                        {
                            // Close releases the Process handles after the wait; it does not stop
                            // the processes.
                            process.Close();
                        }
                        // Processes still running after the timeout only produce a warning.
                        if (!allClosed)
                        {
                            QLogger.LogWarning("Could not kill process");
                        }
                    }
                    catch (Exception ex)
                    {
                        forceErrorCount++;
                        QLogger.LogException(ex, "Exception in killing process");
                    }

                }
            }
            
        }
        /// <summary>
        /// Delete specified directory
        /// </summary>
        static int RemoveDirectory(string dir)
        {
            int errcount = 0;
            try
            {
                // Only an existing, empty folder is deleted; a missing or non-empty folder returns
                // 0 without logging.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    QLogger.Log("Removing directory: {0}", dir);
                    Directory.Delete(dir, true);
                }
            }
            catch
            {
                // ignore access denied exception
                QLogger.LogWarning("Error deleting folder: {0}", dir);
                // Returns 1 on failure so callers can add the result to their error count.
                errcount++;
            }
            return errcount;
        }

        static bool IsDirectoryEmpty(string dir)
        {
            // A missing folder counts as not empty, so cleanFiles never queues a parent that does
            // not exist.
            if (Directory.Exists(dir) == false)
            {
                return false;
            }
            return (!Directory.EnumerateFileSystemEntries(dir).Any());
        }

        private static ResultCode CheckAndReportUninstallResults(ResultCode res)
        {
            if (res == ResultCode.OK)
            {
                Program.ReportProgress(runInfo, ProgressStep.Done, -1, "Uninstall successful", ProgressMessageType.Info);
                return PelsaNix.ResultCode.OK;

            }
            else
            {
                // Each failure code picks its own message; UninstallPackage calls this only for
                // normal-mode failures.
                switch (res)
                {
                    case ResultCode.ScriptRunError:
                        Program.ReportProgress(runInfo, ProgressStep.Done, -1, scriptErrorMessage + " Aborting Uninstallation. ", ProgressMessageType.Error);
                        break;
                    case ResultCode.CannotUninstallSharedComponent:
                        // The message starts with scriptErrorMessage, which is empty unless a
                        // script step failed earlier in the process.
                        Program.ReportProgress(runInfo, ProgressStep.Done, -1, scriptErrorMessage + " Aborting Uninstallation. Cannot uninstall shared components", ProgressMessageType.Error);
                        break;
                    case ResultCode.ErrorUninstallingRequiredComponents:
                        // Reports the stored component error under the Install step.
                        Program.ReportProgress(runInfo, ProgressStep.Install, -1, componentUninstallationErrorMessage, ProgressMessageType.Error);
                        break;
                    default:
                        // Unlisted codes show the numeric value and the name, as in Error Code:
                        // {number}={name}.
                        Program.ReportProgress(runInfo, ProgressStep.Done, -1, string.Format("Uninstall failed!\nError Code: {0}={1}", (int)res, res.ToString()), ProgressMessageType.Fatal);
                        break;
                }


            }
            return res;
        }

        private static ResultCode UninstallAddOnComponents()
        {
            try
            {
                if (package.AddOnComponents != null)
                {
                    QLogger.Log("Trying uninstallation of AddOn components");
                    foreach (DataRow dr in package.AddOnComponents.Rows)
                    {
                        string componentName = dr["ComponentName"].ToString();

                        // Uses the same filter as required components: non-empty name, not QPM,
                        // and Uninstall set to true.
                        if (!string.IsNullOrEmpty(componentName) && !componentName.Equals(PelsaNix.Constants.QPMComponentName) && Util.GetColumnValue(dr, "Uninstall", false))
                        {
                            string result = string.Empty;
                            int status = -1;
                            string exe = @"brivetor";
                            string args = "uninstall \"" + componentName.Replace("\"", "") + "\" -silent -qiktriggered";
                            if (byForce)
                            {
                                args += " -force";
                            }
                            Program.ReportProgress(runInfo, ProgressStep.Uninstall, -1, string.Format("Uninstalling {0}", componentName), ProgressMessageType.Info);
                            // The exit status is not checked, so every matching add-on is
                            // attempted and the step returns OK.
                            Shell.executeShellCommand("\"" + exe + "\"", args, out result, out status);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, is counted, and OK is returned.
                forceErrorCount++;
                QLogger.LogException(ex, "Exception occurred in uninstalling AddOn components");
            }
            return ResultCode.OK;

        }

        private static string CheckCustomPath(string dest, string packageVersion)
        {
            string packageInstallLocation;
            // A config file given at run time takes priority over the registry.
            if (!string.IsNullOrEmpty(runInfo.configFile))
            {
                if (File.Exists(runInfo.configFile))
                {
                    QLogger.Log("uninstall root path is {0}", runInfo.configFile);
                    return ConfigManager.GetCustomPath(runInfo.configFile);

                }
                else
                {
                    // A config file that was named but is missing returns null, which makes
                    // UninstallPackage abort.
                    QLogger.Log("Uninstall config file {0} doesnot exists", runInfo.configFile);
                    return null;
                }
            }

            // The registry source depends on isMultipleInstall, so that flag must be read before
            // this is called.
            if(isMultipleInstall)
            {
                packageInstallLocation = MultipleInstallationregistry.GetInstallationRoot(componentGUID, packageVersion);
            }
            else
            {
                packageInstallLocation = RegistryHelper.HKLMreadValue(PelsaNix.Constants.BRIVETORRegistryComponents + "\\" + package.Properties?.ComponentID.ToString(), "InstallLocation");
            }

            // null means no location was recorded and is passed on to the caller; an empty string
            // instead falls through and returns dest.
            if (packageInstallLocation == null)
            {
                return null;
            }
            // A recorded location that differs from dest wins, e.g. recorded D:\Tools\X and dest
            // C:\Program Files\X gives D:\Tools\X; an equal or empty value returns dest.
            if (!string.IsNullOrEmpty(packageInstallLocation) && packageInstallLocation != dest)
            {
                QLogger.Log("uninstall root path is {0}", packageInstallLocation);
                return packageInstallLocation;

            }
            else 
            {
                QLogger.Log("uninstall root path is {0}", dest);
                return dest;

            }

        }
        #endregion Helper methods

    }

}
