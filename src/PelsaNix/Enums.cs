using System;

namespace PelsaNix
{
    public enum TargetOS { Undefined, Windows, Linux, OSX }

    public enum TargetArch { AnyCPU, x86, x64, ARM64 }

    /// <summary>
    /// Stored as a byte in the package container's headers.
    /// </summary>
    public enum CompressMethod : byte { None = 0, GZIP = 1 }

    /// <summary>
    /// Stored as a byte in the package container's headers.
    /// </summary>
    public enum EncryptMethod : byte { None = 0, AES256 = 1, RSA = 2, AES256RSA = RSA }

    /// <summary>
    /// Kind of a container block, stored as a byte in its header.
    /// </summary>
    public enum PayloadType : byte { Object = 1, File = 2, Custom = 3, Index = 255 }

    public enum InstallType { Install, MSI, ZIP }

    public enum UpdateLevel { NORMAL }

    public enum UpdateSchedule { Anytime }

    public enum ComponentType { Core }

    public enum AppType { soloProduct, suiteHeader, suiteProduct }

    public enum BRIVETORFileType { Content, Resource }

    public enum ProductType { GUIApp }

    public enum LinuxDistEnum { Debian }

    public enum LinuxDistEnumAll { NotApplicable }

    public enum LinuxDistPlaceholderWindows { NotApplicable }

    public enum WinSupportedArchs { x86, x64, ARM64 }

    public enum LinuxSupportedArchs { x64, ARM64 }

    public enum MacSupportedArchs { x64, ARM64 }

    public enum AllDestinationOptions { Not_Available }

    public enum PlatformOs { Windows, Linux, OSX }

    /// <summary>
    /// Which registry view and system folder to use: the process's own (Default), or the 32-bit or
    /// 64-bit one.
    /// </summary>
    public enum X86RedirectMode { Default, x86, x64 }

    /// <summary>
    /// Lock state kept by the licensing engine; UNLOCK is its default.
    /// </summary>
    public enum LockState : uint { UNLOCK = 0, LOCK = 1 }

    public enum LicenseStatus { Valid, PartExpired, Expired }

    public enum LicenseState { Inactive, Active }

    public enum ProductClassification { Clo_only }

    public enum ValidBranch { Main }

    /// <summary>
    /// Visual C++ runtimes, in the order they are searched.
    /// </summary>
    public enum VCVersion { VC2010, VC2012, VC2013, VC2014, VC2015_2022 }

    public enum VCRuntime { x86, x64 }

    public enum NetVersion { Net20, Net30, Net35, Net40, Net45 }

    public enum DotNetCoreVersion { Net4, Net5, Net6, Net7, Net8 }

    public enum DotNetCoreTypes { x86, x64 }

    public enum DotNetRuntimeVersion { Net4, Net5, Net6, Net7, Net8 }

    public enum DotNetRuntimeTypes { x86, x64 }

    public enum JavaVersion { Java6, Java7, Java8 }

    public enum QLogLevel { Debug, Info, Warning, Error, Exception }

    [Flags]
    public enum QLogOptions
    {
        None = 0,
        SupressConsole = 1,
        SupressFile = 2,
        SupressCaller = 4,
        SupressTimestamp = 8,
        MessageOnly = 16
    }
}
