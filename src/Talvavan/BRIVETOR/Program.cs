/*
 * Runs the brivetor command line. Main parses the arguments, sets up the log and the JSON mode,
 * hands the verb to Run, and returns the resulting ResultCode as the process exit code. Run sends
 * each verb to its handler and turns the outcome into a ResultCode. For a package file,
 * RunPackageFile builds a RuntimeInfo and passes it through self-extraction, loading and install,
 * uninstall or extract. Text for the user goes through PrintMessage, which writes to the console
 * or adds it to the JSON response. ReportProgress logs each step, records it in the shared
 * RuntimeInfo and shows it through PrintMessage.
 */
using System;
using System.IO;
using System.Linq;
using PelsaNix;

namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// The brivetor command line: parses the arguments, sets up the log and the output, runs the
    /// verb and returns its result code as the exit code.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed when parsing fails, for the help verb, and for an unknown verb or licence
        /// sub-command.
        /// </summary>
        private const string Usage =
@"Usage: brivetor <verb> [arguments] [options]

Verbs:
  install <name|package> [-version v] [-branch b] [-config file] [-activatelicense] [-passifinstalled]
  uninstall <name|package> [-version v]
  upgrade <name>               repair <name>               check <name>
  fetch <name> [-version v] [-branch b] [-nocache] [-releasenote] [-projectfile] [-targetarch a]
  extract <name|package> [target]
  info [name] [-installed] [-c] [-json]
  start [/wait] <[$product\]app> [args...]
  login [user [password]] [-usetoken]          logout
  license [print [filter]|refresh|activate <id>|deactivate <id>|refreshentitlements [filter]|purge] [-verbose]
  lock [key]                   unlock [key]               upload [-telematics]
  refreshcatalog               cleanup                    cleanpackages
  broadcast                    help                       version

Options:
  -silent (-s)  -passive (-p)  -reduced (-r)  -interactive (-i)
  -force (-f)  -nocheck (-n)  -log (-l) <file>  -console (-stdout)  -verbose (-ver)
  -json  -service (-svc)";

        public static Version AppVersion => Util.AppVersion;

        [STAThread]
        static int Main(string[] args)
        {
            ResultCode result;
            try
            {
                // Whether the running executable is itself self-extracting is passed to the
                // parser. On failure the usage goes straight to the console, because the logger
                // and JSON mode are not set up yet.
                if (!CmdLine.ParseArgs(args, Sfx.isSFX(Util.AppLocation)))
                {
                    Console.WriteLine(Usage);
                    return (int)ResultCode.InvalidSyntax;
                }
                // Must come before any QLogger.Log call; it takes the -log file, -console and
                // -verbose from the parsed options.
                QLogger.Initialize(CmdLine.optionValue(clOptions.Log), CmdLine.hasOption(clOptions.Console), CmdLine.hasOption(clOptions.Verbose));
                QLogger.Log("brivetor {0}: {1}", AppVersion, Environment.CommandLine);
                // JSON mode is set before Run, so that every PrintMessage call from a verb lands
                // in the JSON response and not on the console.
                BRIVETORJsonResponse.SetJson(CmdLine.hasOption(clOptions.Json));
                BRIVETORJsonResponse.InitializeJsonOutput();

                result = Run();
            }
            catch (Exception e)
            {
                // Any exception escaping setup or a verb becomes ResultCode.Exception; its message
                // also goes to stderr.
                QLogger.LogException(e, "brivetor failed");
                Console.Error.WriteLine(e.Message);
                result = ResultCode.Exception;
            }
            finally
            {
                // Runs on both paths, so a package loaded by RunPackageFile is reset even after an
                // exception.
                PackageLoader.ResetPackage();
            }
            // Info writes its own JSON.
            if (CmdLine.Command != clVerbs.Info)
            {
                // The response carries the final result, including Exception.
                BRIVETORJsonResponse.PrintBRIVETORJsoResponse(result);
            }
            QLogger.Log("brivetor result: {0}", result);
            return (int)result;
        }

        private static ResultCode Run()
        {
            // With -service the process runs as a Windows service, whatever the verb;
            // ServiceBase.Run blocks until the service stops.
            if (CmdLine.hasOption(clOptions.Service))
            {
                System.ServiceProcess.ServiceBase.Run(new Service.BRIVETORService());
                return ResultCode.OK;
            }
            switch (CmdLine.Command)
            {
                case clVerbs.Help:
                    PrintMessage(Usage);
                    return ResultCode.OK;
                case clVerbs.Version:
                    PrintMessage(AppVersion.ToString());
                    return ResultCode.OK;
                case clVerbs.Install:
                case clVerbs.Uninstall:
                case clVerbs.Extract:
                    // An existing file chooses the package-file path. For example, "install
                    // app.pkg" with that file present goes to RunPackageFile, while "install app"
                    // goes to the component installer. A missing first argument makes File.Exists
                    // return false.
                    if (File.Exists(CmdLine.argValue(0)))
                    {
                        return RunPackageFile();
                    }
                    // Extract is the remaining case of the three verbs that reach this line.
                    var action = CmdLine.Command == clVerbs.Install ? InstallerOptions.INSTALL
                        : CmdLine.Command == clVerbs.Uninstall ? InstallerOptions.UNINSTALL : InstallerOptions.EXTRACT;
                    return ComponentInstaller.LaunchCommandLine(CmdLine.argValue(0), action);
                case clVerbs.Upgrade:
                    return ComponentInstaller.LaunchCommandLine(CmdLine.argValue(0), InstallerOptions.UPGRADE);
                case clVerbs.Check:
                    // An upgrade that may not upgrade only tells what it would do.
                    return ComponentInstaller.LaunchCommandLine(CmdLine.argValue(0), InstallerOptions.UPGRADE, false);
                case clVerbs.Repair:
                    // The forced reinstall of the installed version.
                    CmdLine.Options[clOptions.Force] = null;
                    // Matches the installed package by name, ignoring case, and reinstalls its
                    // version. If nothing matches, or the match has no version, any version
                    // already requested is kept.
                    ComponentInstaller.requestedVersion = ProductHelper.GetInstalledPackages(true)
                        .FirstOrDefault(p => string.Equals(p.componentName, CmdLine.argValue(0), StringComparison.OrdinalIgnoreCase))?.Version ?? ComponentInstaller.requestedVersion;
                    return ComponentInstaller.LaunchCommandLine(CmdLine.argValue(0), InstallerOptions.INSTALL);
                case clVerbs.Fetch:
                    // The cache is used unless -nocache is given; -projectfile flips the two
                    // adjacent flags in opposite directions.
                    return PackageFetcher.Fetch(CmdLine.argValue(0), CmdLine.optionValue(clOptions.Version), CmdLine.optionValue(clOptions.Branch),
                        !CmdLine.hasOption(clOptions.NoCache), CmdLine.hasOption(clOptions.Force), false, CmdLine.hasOption(clOptions.ReleaseNote),
                        !CmdLine.hasOption(clOptions.ProjectFile), CmdLine.hasOption(clOptions.ProjectFile), CmdLine.optionValue(clOptions.TargetArch));
                case clVerbs.License:
                    return License(CmdLine.argValue(0), CmdLine.argValue(1), CmdLine.hasOption(clOptions.Verbose));
                case clVerbs.Lock:
                case clVerbs.Unlock:
                    // The licence layer must initialise before the lock state can be read or
                    // changed.
                    if (!LicenseManager.InitializeLIME(false))
                    {
                        return ResultCode.LicenceError;
                    }
                    // The state before the change is kept so that it can be printed next to the
                    // new one. With no key argument an empty string is passed, and the exit code
                    // is that of setLockState.
                    LockState before = Util.getLockState(out string message);
                    ResultCode locked = Util.setLockState(CmdLine.argValue(0) ?? "", CmdLine.Command == clVerbs.Lock ? LockState.LOCK : LockState.UNLOCK);
                    PrintMessage(string.Format("Lock state: {0}, was {1}", Util.getLockState(out message), before));
                    return locked;
                case clVerbs.Upload:
                    // The telematics files are all there is to upload (-telematics).
                    ResultCode login = LimeLogin.CheckLogin();
                    return login != ResultCode.OK ? login : TelematicsUpload.CompressUploadTeleMaticsData();
                case clVerbs.Start:
                    // Receives the whole argument list and the /wait flag.
                    return ApplicationStarter.Start(CmdLine.Args, CmdLine.hasOption(clOptions.Wait));
                case clVerbs.Broadcast:
                    return Broadcast();
                case clVerbs.CleanPackages:
                    // A cache folder that does not exist counts as emptied. All stops at the first
                    // failure, so if the new cache cannot be emptied the second is not tried.
                    return new[] { Constants.BRIVETORPackageNewCache, Constants.BRIVETORPackageCache }
                        .All(cache => !Directory.Exists(cache) || Util.EmptyDirRecursive(cache)) ? ResultCode.OK : ResultCode.WriteError;
                case clVerbs.Cleanup:
                    // The resource folders that package runs unpack, and the configuration files they write.
                    var leftovers = Directory.Exists(Constants.BRIVETORPackageNewCache) ? Directory.GetDirectories(Constants.BRIVETORPackageNewCache, "BRIVETOR_*") : new string[0];
                    // GetTempPath ends with a separator, so plain concatenation forms the path.
                    // ToList runs every delete before All checks them, so one failure does not
                    // skip the rest.
                    return leftovers.Append(Path.GetTempPath() + "BRIVETORConfig")
                        .Select(folder => Util.safeDirectoryDelete(folder, true)).ToList().All(deleted => deleted) ? ResultCode.OK : ResultCode.WriteError;
                case clVerbs.Login:
                    return LimeLogin.Login(CmdLine.argValue(0), CmdLine.argValue(1), true, CmdLine.hasOption(clOptions.useToken));
                case clVerbs.Logout:
                    return LimeLogin.Logout();
                case clVerbs.RefreshCatalog:
                    // A null catalog means it could not be obtained.
                    return Downloader.GetCatalog(tryOnline: true) != null ? ResultCode.OK : ResultCode.CatalogError;
                case clVerbs.Info:
                    // The first argument serves as both package file and component name; it is
                    // null for a bare "info".
                    var info = new PelsaNix.RuntimeInfo { PackageFile = CmdLine.argValue(0), ComponentName = CmdLine.argValue(0) };
                    return PackageInfoDumper.ShowPackageInfo(info, CmdLine.hasOption(clOptions.Json), CmdLine.hasOption(clOptions.c), CmdLine.hasOption(clOptions.Installed));
                // Unknown verbs print the usage and fail with InvalidSyntax.
                default:
                    PrintMessage(Usage);
                    return ResultCode.InvalidSyntax;
            }
        }

        /// <summary>
        /// Tells running programs that the environment changed; Windows only.
        /// </summary>
        private static ResultCode Broadcast()
        {
            try
            {
                // Sends WM_SETTINGCHANGE with "Environment" to all top-level windows. It skips
                // hung ones and waits at most 5000 ms for each, and returns OK once the call
                // returns.
                WinUtil.SendMessageTimeout((IntPtr)WinUtil.HWND_BROADCAST, WinUtil.WM_SETTINGCHANGE, IntPtr.Zero, "Environment", WinUtil.SMTO_ABORTIFHUNG, 5000, IntPtr.Zero);
                return ResultCode.OK;
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                QLogger.LogException(e, "Broadcast is not available here");
                PrintMessage("The environment change cannot be broadcast on this system.");
                return ResultCode.NotImplemented;
            }
        }

        /// <summary>
        /// license [sub-command [id]]: each sub-command is LicenseManager's method of that name;
        /// refresh is the recovery and verification that the licence table asks for.
        /// </summary>
        private static ResultCode License(string subCommand, string id, bool verbose)
        {
            // Lower-cased so that "Print" and "print" match. With no sub-command the licences are
            // printed unfiltered, since id is then also null. For example, "license print foo"
            // gives Print("foo", verbose).
            switch (subCommand?.ToLowerInvariant())
            {
                case null:
                case "print":
                    return LicenseManager.Print(id, verbose);
                case "refresh":
                    return LicenseManager.RecoverAndVerify();
                case "activate":
                    return LicenseManager.Activate(id);
                case "deactivate":
                    return LicenseManager.Deactivate(id);
                case "refreshentitlements":
                    return LicenseManager.RefreshEntitlements(false, id);
                case "purge":
                    return LicenseManager.Purge();
                default:
                    PrintMessage(Usage);
                    return ResultCode.InvalidSyntax;
            }
        }

        /// <summary>
        /// install, uninstall or extract of a package file (a self-extracting one is unpacked
        /// first); for extract, the second argument is the target folder.
        /// </summary>
        private static ResultCode RunPackageFile()
        {
            // Silent wins over passive, which wins over reduced. For example, -passive -reduced
            // gives UIMode.Minimal, and no flag gives Interactive.
            var info = new PelsaNix.RuntimeInfo
            {
                Command = CmdLine.Command.ToString(),
                PackageFile = Path.GetFullPath(CmdLine.argValue(0)),
                GUIMode = CmdLine.hasOption(clOptions.Silent) ? UIMode.Silent
                    : CmdLine.hasOption(clOptions.Passive) ? UIMode.Minimal
                    : CmdLine.hasOption(clOptions.Reduced) ? UIMode.Reduced : UIMode.Interactive,
                byForce = CmdLine.hasOption(clOptions.Force),
                configFile = CmdLine.optionValue(clOptions.Config),
                userArgs = CmdLine.optionValue(clOptions.UserArgs)
            };
            // Keeps the path as given, before the self-extracting step handles the file.
            info.BeforeExtractionPackageFile = info.PackageFile;
            info.isSfx = Sfx.isSFX(info.PackageFile);
            if (info.isSfx)
            {
                // Extraction runs only after a successful local copy. Either failure is reported
                // as a fatal Sfx step with percentage -1, and its code is returned.
                ResultCode copied = SelfExtract.CopyLocally(info);
                ResultCode extracted = copied == ResultCode.OK ? SelfExtract.Extract(info) : copied;
                if (extracted != ResultCode.OK)
                {
                    ReportProgress(info, ProgressStep.Sfx, -1, "Unable to unpack the package.", ProgressMessageType.Fatal);
                    return extracted;
                }
            }

            ResultCode result = PackageLoader.LoadPackage(info);
            if (result != ResultCode.OK)
            {
                // The loader's own message is preferred when it has set one in info.
                ReportProgress(info, ProgressStep.Done, -1, info.message ?? "Unable to load the package.", ProgressMessageType.Fatal);
                return result;
            }
            switch (CmdLine.Command)
            {
                case clVerbs.Install:
                    return PackageInstaller.InstallPackage(info);
                case clVerbs.Uninstall:
                    return PackageUninstaller.UninstallPackage(info);
                // Only Extract reaches here, since this method is called just for Install,
                // Uninstall and Extract.
                default:
                    string target = CmdLine.argValue(1);
                    // The target folder is made absolute; a missing one stays null.
                    return PackageInstaller.ExtractPackage(info, target == null ? null : Path.GetFullPath(target));
            }
        }

        /// <summary>
        /// Text for the user: the console, or the JSON response in -json mode.
        /// </summary>
        public static void PrintMessage(string message, bool newLine = true)
        {
            // In JSON mode newLine has no effect.
            if (CmdLine.hasOption(clOptions.Json))
            {
                BRIVETORJsonResponse.AddresultInfoMessage(message);
            }
            else if (newLine)
            {
                Console.WriteLine(message);
            }
            else
            {
                Console.Write(message);
            }
        }

        /// <summary>
        /// Records a package operation's progress in info, logs it, and shows it as far as the
        /// UI mode lets it through: silent shows errors only, passive no debug lines.
        /// </summary>
        public static void ReportProgress(PelsaNix.RuntimeInfo info, ProgressStep step, int percentage, string message, ProgressMessageType type)
        {
            // Each call overwrites these fields, so info holds only the latest step, and Reply is
            // reset to OK.
            info.step = step;
            info.percentage = percentage;
            info.message = message;
            info.messageType = type;
            info.Reply = ProgressReply.OK;

            if (type == ProgressMessageType.Error || type == ProgressMessageType.Fatal)
            {
                QLogger.LogError("[{0}] {1}", step, message);
            }
            else
            {
                QLogger.Log("[{0}] {1}", step, message);
            }

            // Errors and fatal messages always show. Other types show only outside Hidden and
            // Silent, and never Debug or None. For example, a Debug line in Interactive mode is
            // logged but not shown, while an Error in Silent mode is shown.
            bool show = type == ProgressMessageType.Error || type == ProgressMessageType.Fatal
                || (info.GUIMode != UIMode.Hidden && info.GUIMode != UIMode.Silent && type != ProgressMessageType.Debug && type != ProgressMessageType.None);
            // An empty message is logged but never printed, not even for an error.
            if (show && !string.IsNullOrEmpty(message))
            {
                // Errors get an "ERROR: " prefix, on the console and in the JSON response alike.
                PrintMessage(type == ProgressMessageType.Error || type == ProgressMessageType.Fatal ? "ERROR: " + message : message);
            }
        }
    }
}
