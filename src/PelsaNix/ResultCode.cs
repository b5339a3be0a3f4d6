namespace PelsaNix
{
    /// <summary>
    /// Result of an operation, and the exit code of the brivetor process. Parents cast a child's
    /// exit code back to this type, so the numbers must not change.
    /// </summary>
    public enum ResultCode
    {
        OK = 0,
        Error,
        Exception,
        Unknown,
        InvalidSyntax,
        NotImplemented,
        BadInput,
        BadFile,
        FileNotFound,
        ReadError,
        WriteError,
        PermissionError,
        NoConnection,
        LoginFail,
        CatalogError,
        CatalogReadError,
        DownloadError,
        UnknownComponent,
        WrongVersion,
        NotInstalled,
        AlreadyInstalled,
        NewVersionAvailable,
        NoApplicablePackages,
        InstallationError,
        UninstallationError,
        CannotUninstallSharedComponent,
        ErrorUninstallingRequiredComponents,
        ErrorInInstallingEmbeddedPackages,
        ErrorInUninstallingEmbeddedPackages,
        ErrorInUnregisteringAssembly,
        ErrorInUnregisteringDLL,
        UnableToFindRegAsm,
        ErrorCopyingPackage,
        ScriptRunError,
        LicenceError,
        LicenseNotFound,
        LicenseNotActive,
        LicenseExpired,
        LicenseDeactivated,
        SetLockStateFailed,
        SigningFailed,
        PublishError,
        UploadError
    }
}
