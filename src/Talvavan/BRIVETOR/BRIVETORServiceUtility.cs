/*
 * Names the command-line options and verbs as enums, along with the outcomes of an authentication
 * attempt.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Security.Principal;
using System.Management;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// Numbered from zero in declaration order, with None as 0, so inserting a member renumbers
    /// every member after it.
    /// </summary>
    public enum clOptions
    {
        None,
        Help,
        Version,
        Log,
        Passive,
        Silent,
        Console,
        NoCheck,
        Service,
        Sfx,
        Reduced,
        Interactive,
        Force,
        Wait,
        NoCache,
        Verbose,
        Json,
        Branch,
        useToken,
        Config,
        UserArgs,
        c,
        ReleaseNote,
        Installed,
        Qiktriggered,
        Telematics,
        ProjectFile,
        ActivateLicense,
        TargetArch,
        PassIfInstalled
    }

    /// <summary>
    /// None is 0, so a default or unset verb reads as None.
    /// </summary>
    public enum clVerbs
    {
        None,
        Help,
        Version,
        Install,
        Uninstall,
        Upgrade,
        Repair,
        Info,
        Check,
        Cleanup,
        Start,
        Fetch,
        CleanPackages,
        Login,
        Logout,
        License,
        Extract,
        Broadcast,
        Lock,
        Unlock,
        Upload,
        RefreshCatalog
    }
}

namespace SessionMgmt.LIME
{
    /// <summary>
    /// Success is 0, so an uninitialised AuthStatus reads as Success.
    /// </summary>
    public enum AuthStatus
    {
        Success,
        Failed,
        NoConnection,
        LimeServerDown,
        LDAPFailure,
        OauthServerDown,
        InvalidToken
    }
}
