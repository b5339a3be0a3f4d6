/*
 * Installs or extracts a package that is already loaded into a RuntimeInfo. InstallPackage stores
 * the package and runtime info in static fields that every private step reads, so each call
 * overwrites the previous state. It then runs the steps in the order of the block comment below,
 * each only while the result is still OK. copyFiles also collects written .exe paths, which the
 * PATH and file-association steps use afterwards. Extract-only packages stop after the files and
 * an optional uninstaller copy. The resource folder is deleted whatever the outcome.
 */
namespace Talvavan.BRIVETOR
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using Microsoft.Win32;
    using Newtonsoft.Json;

    using PelsaNix;
    using PelsaNix.RestClient;
    using static PelsaNix.Constants;

    #region Comments
    /* Installs a loaded package; PackageUninstaller undoes each step.
     * 1.  Required components and embedded packages
     * 2.  Pre-install scripts, running processes that must be closed
     * 3.  Folders and files of the content filesets, DLL servers and assemblies registered
     * 4.  Registry: the default key and the package's own values
     * 5.  Shortcuts, PATH, environment variables, file associations
     * 6.  Post-install scripts
     * 7.  BRIVETOR's records: component, product and vendor keys, Add Remove programs entry
     * 8.  Add-on components
    */
    #endregion
    class PackageInstaller
    {
        /// <summary>
        /// The Add Remove programs key under HKLM, where WriteBRIVETORRegistry adds a subkey named
        /// after DisplayName.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Set at the start of InstallPackage and ExtractPackage and read by every private step in
        /// place of parameters.
        /// </summary>
        static BRIVETORPackage package;
        static PelsaNix.RuntimeInfo runInfo;
        /// <summary>
        /// Filled by whichever script step failed. InstallPackage shows this text instead of the
        /// numeric code when the result is ScriptRunError.
        /// </summary>
        static string scriptErrorMessage;
        /// <summary>
        /// Holds every .exe written by copyFiles, in write order. binaries[0] is the program that
        /// AddPaths and AddFileAssociations point at.
        /// </summary>
        static List<string> binaries = new List<string>();
        /// <summary>
        /// Taken from the NoCheck command-line option, which skips the dependency check.
        /// </summary>
        static bool nocheck = false;

        /// <summary>
        /// Installs the package that PackageLoader loaded into info. An extract-only package gets
        /// its files and an uninstall folder, and no records.
        /// </summary>
        public static ResultCode InstallPackage(PelsaNix.RuntimeInfo info)
        {
            runInfo = info;
            package = info.Package;
            nocheck = CmdLine.hasOption(clOptions.NoCheck);
            binaries.Clear();
            // ExtractInstallType comes from PelsaNix.Constants through the static using.
            bool extractOnly = package.Properties.InstallType == ExtractInstallType;

            QLogger.Log("Installing package: {0}", info.PackageFile);
            // This must run before copyFiles, because the config can change TargetFolder and the
            // destination root that copyFiles uses.
            ApplyConfig();

            Program.ReportProgress(runInfo, ProgressStep.Prepare, -1, "Checking dependencies", ProgressMessageType.Debug);
            // Each later step runs only while res is OK, so the first failing step's code is the
            // one returned.
            ResultCode res = InstallRequiredComponents();
            if (res == ResultCode.OK)
            {
                res = InstallEmbeddedPackages();
            }
            if (res == ResultCode.OK)
            {
                Program.ReportProgress(runInfo, ProgressStep.Prepare, -1, "Preparing system", ProgressMessageType.Debug);
                res = preInstall();
            }
            if (res == ResultCode.OK)
            {
                Program.ReportProgress(runInfo, ProgressStep.Install, -1, (extractOnly ? "Extracting" : "Installing") + " files", ProgressMessageType.Info);
                // A null target makes each fileset go to its own folder.
                res = copyFiles(null);
            }
            if (res == ResultCode.OK && extractOnly)
            {
                // An extract-only install writes no registry values, scripts or records. Without
                // an uninstall folder it ends OK once the files are written.
                res = package.isCreateUninstallFolder ? PackageExtract.CopyUninstaller(OriginalPackageFile, runInfo.TargetFolder) : ResultCode.OK;
            }
            else if (res == ResultCode.OK)
            {
                Program.ReportProgress(runInfo, ProgressStep.Install, -1, "Writing registry entries", ProgressMessageType.Debug);
                res = writeRegistry();
                if (res == ResultCode.OK)
                {
                    Program.ReportProgress(runInfo, ProgressStep.PostInstall, -1, "Setting up environment", ProgressMessageType.Debug);
                    // These four steps return nothing, so their failures do not change res. Only
                    // the post-install scripts can stop the install here.
                    CreateShortcuts();
                    AddPaths();
                    AddEnvironmentVariables();
                    AddFileAssociations();
                    res = RunAfterInstallCommands();
                }
                if (res == ResultCode.OK)
                {
                    res = WriteBRIVETORRegistry();
                }
                if (res == ResultCode.OK)
                {
                    // Add-ons are installed only after the records are written, and their outcome
                    // never reaches res.
                    InstallAddOnComponents();
                }
            }

            // This runs for every outcome, and errors deleting the folder are ignored.
            try { Directory.Delete(runInfo.ResourceFolder, true); } catch { }
            Util.UpdateProcessEnvVar();

            if (res == ResultCode.OK)
            {
                Program.ReportProgress(runInfo, ProgressStep.Done, -1, (extractOnly ? "Extract" : "Install") + " successful", ProgressMessageType.Info);
            }
            else
            {
                // A non-script failure reads, for example, "Error Code: 10=WriteError".
                string reason = res == ResultCode.ScriptRunError ? scriptErrorMessage : string.Format("Error Code: {0}={1}", (int)res, res);
                Program.ReportProgress(runInfo, ProgressStep.Done, -1, "Install failed! " + reason, ProgressMessageType.Fatal);
            }
            return res;
        }

        /// <summary>
        /// Writes the content files into target (each fileset's own folder when null), then an
        /// uninstall folder beside them.
        /// </summary>
        public static ResultCode ExtractPackage(PelsaNix.RuntimeInfo info, string target)
        {
            // Unlike InstallPackage, this path does not clear binaries or read the NoCheck option.
            runInfo = info;
            package = info.Package;
            Program.ReportProgress(runInfo, ProgressStep.Extract, -1, "Extracting files", ProgressMessageType.Info);
            ResultCode res = copyFiles(target);
            if (res == ResultCode.OK)
            {
                // With a null target, the uninstaller goes into runInfo.TargetFolder, which
                // copyFiles has set to the first fileset's folder.
                res = PackageExtract.CopyUninstaller(OriginalPackageFile, target ?? runInfo.TargetFolder);
            }
            try { Directory.Delete(runInfo.ResourceFolder, true); } catch { }
            Program.ReportProgress(runInfo, ProgressStep.Done, -1, res == ResultCode.OK ? "Extract successful" : "Extract failed!", res == ResultCode.OK ? ProgressMessageType.Info : ProgressMessageType.Fatal);
            return res;
        }

        /// <summary>
        /// Activates the licence of the product whose core the component is.
        /// </summary>
        public static bool DefaultLicenseActivate(Component component, Catalog catalog)
        {
            // A component that is not a product's core gives null here and false, without any
            // activation attempt.
            Product product = catalog.GetProductIfCoreComponent(component);
            return product != null && LicenseManager.Activate(product.name) == ResultCode.OK;
        }

        /// <summary>
        /// The package as the user gave it: the self-extracting file rather than its payload.
        /// </summary>
        static string OriginalPackageFile => runInfo.SfxFile ?? runInfo.PackageFile;

        /// <summary>
        /// A -config file chooses the install folder and the add-ons.
        /// </summary>
        static void ApplyConfig()
        {
            // With no config, or a config path that does not exist, the target folder and add-on
            // selection stay as they are.
            if (string.IsNullOrEmpty(runInfo.configFile) || !File.Exists(runInfo.configFile))
            {
                return;
            }
            string customPath = ConfigManager.GetCustomPath(runInfo.configFile);
            if (!string.IsNullOrEmpty(customPath))
            {
                // Both values are set, so fileset folders and the recorded install location follow
                // the custom path.
                runInfo.selectedDestinationRoot = customPath;
                runInfo.TargetFolder = customPath;
            }
            // A non-null list here makes InstallAddOnComponents install exactly the add-ons it
            // names.
            runInfo.selectedComponents = ConfigManager.GetComponentToInstall(runInfo.configFile);
        }

        private static ResultCode InstallRequiredComponents()
        {
            if (nocheck)
            {
                QLogger.Log("Installation has nocheck option set, skipping step check dependency");
                return ResultCode.OK;
            }
            try
            {
                // Result codes from Dependency are returned as they are. Only exceptions are
                // turned into InstallationError.
                return Dependency.CheckForInstallation(package);
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Issues in checking dependencies during installation");
                return ResultCode.InstallationError;
            }
        }

        /// <summary>
        /// Installs each package of the embedded table; they come with the package's resources.
        /// </summary>
        static ResultCode InstallEmbeddedPackages()
        {
            if (package.EmbeddedPackages == null)
            {
                return ResultCode.OK;
            }
            foreach (DataRow dr in package.EmbeddedPackages.Rows)
            {
                string embedded = Util.GetColumnValue(dr, "PackageFile");
                if (string.IsNullOrEmpty(embedded))
                {
                    continue;
                }
                // The embedded file name may hold aliases and is taken relative to the extracted
                // resource folder.
                string path = Util.safePathCombine(runInfo.ResourceFolder, BRIVETORAlias.ResolveVariables(embedded, package, runInfo.ResourceFolder, runInfo.TargetFolder, runInfo.GUIMode));
                Program.ReportProgress(runInfo, ProgressStep.Install, -1, string.Format("Installing {0}", Path.GetFileName(path)), ProgressMessageType.Info);
                bool isExe = path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                // An .exe is run directly with only the silent flags. Any other file is passed to
                // this program's own executable with "install". Quoting the command with non-null
                // args keeps CreateStartInfo from splitting it.
                if (!Shell.executeShellCommand("\"" + (isExe ? path : Util.AppLocation) + "\"", (isExe ? "" : "install \"" + path + "\" ") + "-silent -qiktriggered", out string result, out int status)
                    || (status != 0 && status != 211))
                {
                    QLogger.LogError("Embedded package {0} failed: {1}", path, result);
                    return ResultCode.ErrorInInstallingEmbeddedPackages;
                }
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Pre install tasks - run scripts, ask for processes to be closed
        /// </summary>
        private static ResultCode preInstall()
        {
            // The out parameter replaces any earlier script message.
            if (!ScriptRunner.RunScripts(package.BeforeInstall, runInfo, out scriptErrorMessage))
            {
                scriptErrorMessage = "Pre Install step failed. " + scriptErrorMessage;
                return ResultCode.ScriptRunError;
            }
            // The running-process check comes after the pre-install scripts, so processes those
            // scripts end are not reported.
            if (package.StopProcesses != null && CloseProcess.IsProcessRunning(package.StopProcesses, out string running))
            {
                Program.ReportProgress(runInfo, ProgressStep.Prepare, -1, string.Format("Please close {0} before installing.", running), ProgressMessageType.Error);
                return ResultCode.InstallationError;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Writes the files of each content fileset into its folder, or all into target.
        /// </summary>
        private static ResultCode copyFiles(string target)
        {
            bool targetFolderSet = false;
            // Resource filesets hold the package's own resources and are never copied.
            foreach (BRIVETORFileset fileset in package.Filesets.Where(f => f.SetType != BRIVETORFileType.Resource))
            {
                // A non-null target overrides every fileset's folder.
                string targetFolder = target ?? BRIVETORAlias.getTargetFolder(package, fileset, runInfo.ResourceFolder, runInfo.TargetFolder, runInfo.selectedDestinationRoot, true);
                // The first content fileset's folder becomes runInfo.TargetFolder, which is later
                // recorded as the install location. With no content filesets, TargetFolder stays
                // unchanged.
                if (!targetFolderSet)
                {
                    runInfo.TargetFolder = targetFolder;
                    targetFolderSet = true;
                }
                Directory.CreateDirectory(targetFolder);
                foreach (BRIVETORFileInfo qfi in fileset.Filelist)
                {
                    // Leading backslashes are removed so that DestPath is taken relative to the
                    // fileset folder.
                    string filepath = Util.safePathCombine(targetFolder, qfi.DestPath?.TrimStart('\\'), false);
                    if (qfi.isFolder)
                    {
                        Directory.CreateDirectory(filepath);
                        continue;
                    }
                    // A kept file is not re-added to binaries and not registered again.
                    if (qfi.NoOverwrite && File.Exists(filepath))
                    {
                        QLogger.Log("File {0} marked as No Overwrite. Keeping it!", qfi.DestPath);
                        continue;
                    }
                    QLogger.Log("Writing file [{0}]: {1}", qfi.ID, filepath);
                    // One failed file stops the whole copy with WriteError. Files written before
                    // it remain on disk.
                    if (!Util.CheckFileDestination(filepath, true, true) || !runInfo.BRIVETORReader.ReadToFile(filepath, qfi.ID))
                    {
                        Program.ReportProgress(runInfo, ProgressStep.Install, -1, "Cannot write " + filepath, ProgressMessageType.Error);
                        return ResultCode.WriteError;
                    }
                    if (filepath.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                    {
                        binaries.Add(filepath);
                    }
                    if (qfi.DLLRegister)
                    {
                        // The registration results are ignored, so a failed DLL or assembly
                        // registration is only logged and the install continues.
                        RegisterDLLServerActiveX(filepath);
                    }
                    if (qfi.AssemblyRegister)
                    {
                        RegisterAssembly(filepath);
                    }
                }
            }
            return ResultCode.OK;
        }

        private static ResultCode RegisterDLLServerActiveX(string filePath)
        {
            string result;
            bool success;
            // An .exe COM server registers itself with /RegServer, while DLLs go through regsvr32.
            if (filePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                success = Shell.executeShellCommand(filePath, "/RegServer", out result);
            }
            else
            {
                // A 32-bit package on a 64-bit Windows uses the SysWOW64 regsvr32, so it registers
                // in the 32-bit view.
                string wow64String = (package.is32BitApp && Environment.Is64BitOperatingSystem) ? "%windir%\\syswow64" : "%windir%\\system32";
                success = Shell.executeShellCommand(Environment.ExpandEnvironmentVariables(wow64String) + "\\regsvr32.exe", "/s \"" + filePath + "\"", out result);
            }
            // success only means the program was started. Its exit code is not checked.
            if (!success)
            {
                QLogger.LogError("Cannot register {0}: {1}", filePath, result);
                return ResultCode.InstallationError;
            }
            return ResultCode.OK;
        }

        private static ResultCode RegisterAssembly(string filePath)
        {
            // The flag asks for the 32-bit regasm under the same condition as the regsvr32 choice.
            string regasmPath = PackageUtil.GetRegasmPath(package.is32BitApp && Environment.Is64BitOperatingSystem);
            if (string.IsNullOrEmpty(regasmPath))
            {
                return ResultCode.UnableToFindRegAsm;
            }
            if (!Shell.executeShellCommand(regasmPath, "/codebase \"" + filePath + "\"", out string result))
            {
                QLogger.LogError("Cannot register assembly {0}: {1}", filePath, result);
                return ResultCode.InstallationError;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// The default key SOFTWARE\Company\DisplayName and the rows of RegistryCreate.
        /// </summary>
        private static ResultCode writeRegistry()
        {
            // The setting only has to contain "True", unlike the exact match used for
            // chkAddToPATH.
            if ((package.Settings.ItemValue("CreateDefaultReg") ?? "").Contains("True"))
            {
                string key = "SOFTWARE\\" + package.Properties.Company + "\\" + package.Properties.DisplayName;
                RegistryHelper.HKLMwriteValue(key, "InstallLocation", runInfo.TargetFolder);
                RegistryHelper.HKLMwriteValue(key, "Version", package.Properties.Version);
            }
            if (package.RegistryCreate == null)
            {
                return ResultCode.OK;
            }
            foreach (DataRow dr in package.RegistryCreate.Rows)
            {
                string hive = Util.GetColumnValue(dr, "Hive");
                string keyPath = Util.GetColumnValue(dr, "KeyPath");
                // Rows without a hive or key path are skipped silently.
                if (string.IsNullOrEmpty(hive) || string.IsNullOrWhiteSpace(keyPath))
                {
                    continue;
                }
                // A missing or unparseable CanFail counts as false, so that row's failure stops
                // the step.
                bool.TryParse(Util.GetColumnValue(dr, "CanFail"), out bool canFail);
                try
                {
                    string data = BRIVETORAlias.ResolveVariables(Util.GetColumnValue(dr, "ValueData"), package, runInfo.ResourceFolder, runInfo.TargetFolder, runInfo.GUIMode);
                    // An unparseable Type leaves kind at RegistryValueKind.Unknown, and the value
                    // is then written as a String.
                    Enum.TryParse(Util.GetColumnValue(dr, "Type"), true, out RegistryValueKind kind);
                    // The 64-bit view is used whatever the bitness of this process.
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHelper.FindRegistryHive(hive), RegistryView.Registry64))
                    using (RegistryKey key = baseKey.CreateSubKey(keyPath))
                    {
                        // A null ValueName writes the key's default value.
                        key.SetValue(Util.GetColumnValue(dr, "ValueName") ?? "", RegistryData(data, kind), kind == RegistryValueKind.Unknown ? RegistryValueKind.String : kind);
                    }
                }
                catch (Exception exp)
                {
                    QLogger.LogException(exp, "Cannot write registry value {0}\\{1}", hive, keyPath);
                    if (!canFail)
                    {
                        return ResultCode.WriteError;
                    }
                }
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Registry data from its text: numbers for DWord and QWord, lines for MultiString, hex for
        /// Binary.
        /// </summary>
        static object RegistryData(string data, RegistryValueKind kind)
        {
            switch (kind)
            {
                // Parse errors throw into writeRegistry's catch, where the row is then handled by
                // its CanFail value.
                case RegistryValueKind.DWord: return int.Parse(data);
                case RegistryValueKind.QWord: return long.Parse(data);
                // Lines may end with CRLF or LF, and empty lines are kept as empty strings.
                case RegistryValueKind.MultiString: return data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                // Hex pairs become bytes, for example "0A1F" gives 0x0A, 0x1F. An odd trailing
                // character is dropped because Length / 2 rounds down.
                case RegistryValueKind.Binary: return Enumerable.Range(0, data.Length / 2).Select(i => Convert.ToByte(data.Substring(2 * i, 2), 16)).ToArray();
                default: return data ?? "";
            }
        }

        /// <summary>
        /// Shortcuts as listed in the package: on the desktop, in the program menu, or at start-up.
        /// </summary>
        private static void CreateShortcuts()
        {
            if (package.Shortcuts == null)
            {
                return;
            }
            foreach (DataRow dr in package.Shortcuts.Rows)
            {
                string targetFile = Util.GetColumnValue(dr, "File");
                if (string.IsNullOrEmpty(targetFile))
                {
                    continue;
                }
                // Shortcut targets are always resolved with UIMode.Reduced, not the run's own GUI
                // mode.
                targetFile = BRIVETORAlias.ResolveVariables(targetFile, package, runInfo.ResourceFolder, runInfo.TargetFolder, UIMode.Reduced);
                string linkName = Util.GetColumnValue(dr, "ShortcutName");
                if (string.IsNullOrEmpty(linkName))
                {
                    linkName = Path.GetFileNameWithoutExtension(targetFile);
                }
                string icon = Util.GetColumnValue(dr, "Icon");
                // The Target value is matched case-insensitively. A row with any other target
                // creates nothing.
                switch ((Util.GetColumnValue(dr, "Target") ?? "").ToLower())
                {
                    case "desktop":
                        Shortcuts.CreateShortcut(targetFile, null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), linkName + ".lnk"), icon);
                        break;
                    case "program menu":
                        // The program-menu folder is named after PackageName, or "Talvavan" when
                        // that is null.
                        string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), package.PackageName ?? "Talvavan");
                        Directory.CreateDirectory(startMenuDir);
                        Shortcuts.CreateShortcut(targetFile, null, Path.Combine(startMenuDir, linkName + ".lnk"), icon);
                        break;
                    case "startup":
                        // A startup item is a registry Run entry, not a shortcut file.
                        Shortcuts.AddRegistryRun(linkName, targetFile);
                        break;
                }
            }
        }

        private static void AddPaths()
        {
            // Nothing is added when the setting is not exactly "True" or no .exe was written.
            if (package.Settings["chkAddToPATH"] == "True" && binaries.Count > 0)
            {
                // Multi-folder installs add MultiInstallDir; otherwise the folder of the first
                // written .exe is used.
                EnvironmentVars.AddToPath(runInfo.isMultifolder && !string.IsNullOrEmpty(runInfo.MultiInstallDir) ? runInfo.MultiInstallDir : Path.GetDirectoryName(binaries[0]));
            }
        }

        /// <summary>
        /// A variable whose write fails is logged, and the install goes on, as its removal does.
        /// </summary>
        private static void AddEnvironmentVariables()
        {
            if (package.EnvironmentVariables == null)
            {
                return;
            }
            foreach (DataRow dr in package.EnvironmentVariables.Rows)
            {
                string name = Util.GetColumnValue(dr, "Name");
                string value = BRIVETORAlias.ResolveVariables(Util.GetColumnValue(dr, "Value"), package, runInfo.ResourceFolder, runInfo.TargetFolder, runInfo.GUIMode);
                // The value is resolved before this check, so rows without a name still have their
                // value resolved.
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                QLogger.Log("Adding Environment Variable: {0}", name);
                EnvironmentVars.CleanInput(ref name, ref value);
                // The variable is machine-wide only when Profile is exactly "Machine".
                if (!EnvironmentVars.AddEnvironmentVariable(name, value, true, Util.GetColumnValue(dr, "Profile") == "Machine"))
                {
                    QLogger.LogWarning("Environment variable {0} may not be set", name);
                }
            }
        }

        /// <summary>
        /// Each extension opens with the package's first program.
        /// </summary>
        private static void AddFileAssociations()
        {
            // Associations need at least one written .exe to open files with.
            if (package.FileAssociations == null || binaries.Count == 0)
            {
                return;
            }
            foreach (DataRow dr in package.FileAssociations.Rows)
            {
                string fileType = Util.GetColumnValue(dr, "Extension");
                if (string.IsNullOrEmpty(fileType))
                {
                    continue;
                }
                // The ProgID is the sanitized name followed by the extension. For example,
                // "Viewer" and ".abc" give "Viewer.abc" when sanitizing leaves the name unchanged.
                string appName = Util.SanitizeRegistryString(package.PackageName ?? package.Name) + fileType;
                // The extension's default value names the ProgID, whose open command passes the
                // file as "%1". Write results are not checked.
                RegistryHelper.writeValue(RegistryHive.ClassesRoot, fileType, "", appName, RegistryView.Registry64);
                RegistryHelper.writeValue(RegistryHive.ClassesRoot, appName + @"\shell\open\command", "", "\"" + binaries[0] + "\" \"%1\"", RegistryView.Registry64);
            }
        }

        private static ResultCode RunAfterInstallCommands()
        {
            if (!ScriptRunner.RunScripts(package.AfterInstall, runInfo, out scriptErrorMessage))
            {
                scriptErrorMessage = "Post Install step failed. " + scriptErrorMessage;
                return ResultCode.ScriptRunError;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// The records that the uninstaller, the component reader, start and info read back. The
        /// package file is kept in the repository, for uninstall by name.
        /// </summary>
        private static ResultCode WriteBRIVETORRegistry()
        {
            string componentId = package.Properties.ComponentID.ToString();
            // The kept copy goes to the repository's folder for the component id, under the
            // original file name.
            string keptPackage = Path.Combine(BRIVETORPackageRepository, componentId, Path.GetFileName(OriginalPackageFile));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(keptPackage));
                // Copying is skipped when the package already is the kept file, such as on an
                // install from the repository.
                if (!string.Equals(Path.GetFullPath(OriginalPackageFile), Path.GetFullPath(keptPackage)))
                {
                    File.Copy(OriginalPackageFile, keptPackage, true);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Cannot keep the package file");
                return ResultCode.WriteError;
            }

            // The product and feature the catalog puts the component in, for info and licence checks.
            Catalog catalog = Downloader.GetOfflineCatalog(true);
            Component component = catalog?.GetComponentFromId(componentId);
            // Without a catalog or a matching component, product stays null and ProductID and
            // FeatureID are written as "".
            Product product = component?.componentType == null ? null : catalog.GetProductIfCoreComponent(component);

            string productName = package.Settings.ItemValue("txtProductName");
            string componentName = package.Settings.ItemValue("txtComponentName");
            // "s" is the sortable yyyy-MM-ddTHH:mm:ss form.
            string date = DateTime.Now.ToString("s", ISO8601Culture);
            string key = BRIVETORRegistryComponents + "\\" + componentId;
            var values = new Dictionary<string, object>
            {
                { "ComponentID", componentId },
                { "GUID", package.GUID.ToString() },
                { "ComponentName", componentName },
                { "ProductName", productName },
                { "DisplayName", package.Properties.DisplayName },
                { "Description", package.Properties.Description ?? package.Description ?? "" },
                { "Publisher", package.Properties.Company ?? "" },
                { "Version", package.Properties.Version },
                { "InstallLocation", runInfo.TargetFolder },
                { "InstallLocationRoot", runInfo.MultiInstallDir ?? runInfo.TargetFolder },
                { "packageFile", keptPackage },
                { "ProductID", product?.id ?? "" },
                { "FeatureID", product?.features?.FirstOrDefault(f => f.components?.Contains(componentId) == true)?.id ?? "" },
                { "DateInstalledOn", date }
            };
            // Earlier installations of other versions are kept, and an entry for the same version
            // is replaced by this one. The list is stored as JSON in InstalledVersions.
            if (package.Settings.ItemValue("PreviousVersions") == "optMultipleVersions")
            {
                var installations = MultipleInstallationregistry.ReadInstallations(key).Where(i => i.version != package.Properties.Version).ToList();
                installations.Add(new Installation { version = package.Properties.Version, InstallationDate = date, GUID = package.GUID, packageFile = keptPackage, InstallLocation = runInfo.TargetFolder, InstallLocationRoot = values["InstallLocationRoot"].ToString() });
                values["MultipleInstall"] = "1";
                values["MultipleVersions"] = "1";
                values["InstalledVersions"] = JsonConvert.SerializeObject(installations);
            }
            // All stops at the first failed write, so the values after it are not written.
            bool written = values.All(v => RegistryHelper.HKLMwriteValue(key, v.Key, v.Value ?? ""));

            string uninstallKey = UninstallKey + "\\" + package.Properties.DisplayName;
            // The && chain likewise skips the remaining uninstall values after a failure, and &=
            // keeps any earlier failure.
            written &= RegistryHelper.HKLMwriteValue(uninstallKey, "DisplayName", package.Properties.DisplayName)
                && RegistryHelper.HKLMwriteValue(uninstallKey, "DisplayVersion", package.Properties.Version)
                && RegistryHelper.HKLMwriteValue(uninstallKey, "Publisher", package.Properties.Company ?? "")
                && RegistryHelper.HKLMwriteValue(uninstallKey, "InstallLocation", runInfo.TargetFolder)
                && RegistryHelper.HKLMwriteValue(uninstallKey, "UninstallString", string.Format("\"{0}\" uninstall \"{1}\"", BRIVETORInstallationPath, keptPackage));

            // A null setting converts to false. Shared components and packages without both names
            // get no product key.
            if (!Convert.ToBoolean(package.Settings.ItemValue("chkBoxSharedComponent")) && !string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(componentName))
            {
                written &= RegistryHelper.HKLMwriteValue(BRIVETORRegistryProducts + "\\" + productName + "\\" + componentName, "Version", package.Properties.Version);
            }
            written &= RegistryHelper.HKLMwriteValue(OBVIRORegistryRoot + "\\" + package.Properties.Company + "\\" + package.Properties.DisplayName, "InstallLocation", runInfo.TargetFolder);
            // Any failed write gives WriteError, and values that were already written stay in the
            // registry.
            return written ? ResultCode.OK : ResultCode.WriteError;
        }

        /// <summary>
        /// Add-ons the -config file selects, else those not left unchecked; their exit status is
        /// not checked, as on uninstall.
        /// </summary>
        private static void InstallAddOnComponents()
        {
            if (package.AddOnComponents == null)
            {
                return;
            }
            ComponentSelector.GetAskedComponents(package, out var askedComponents);
            foreach (DataRow dr in package.AddOnComponents.Rows)
            {
                string name = Util.GetColumnValue(dr, "ComponentName");
                // A config list is matched exactly. Without one, every add-on is installed except
                // those the user left Unchecked.
                bool selected = runInfo.selectedComponents != null ? runInfo.selectedComponents.Contains(name)
                    : !(askedComponents.TryGetValue(name ?? "", out var ask) && ask == componentAskUserOptions.Unchecked);
                // The component named QPMComponentName is never installed as an add-on.
                if (string.IsNullOrEmpty(name) || !selected || name.Equals(QPMComponentName))
                {
                    continue;
                }
                Program.ReportProgress(runInfo, ProgressStep.Install, -1, string.Format("Installing {0}", name), ProgressMessageType.Info);
                // Quotes are removed from the name so it stays a single quoted argument.
                Shell.executeShellCommand("\"" + Util.AppLocation + "\"", "install \"" + name.Replace("\"", "") + "\" -silent -qiktriggered", out string result, out int status);
            }
        }
    }
}
