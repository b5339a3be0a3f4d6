/*
 * Gives managed mirrors of Windows token types used to read elevation and integrity level, plus
 * constants for shell change notification.
 */
using System;

namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// Higher values mean higher integrity, and Unknown = 0 is the default.
    /// </summary>
    public enum ProcessIntegrityLevel
    {
        Unknown = 0,
        Untrusted = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        System = 5
    }

    /// <summary>
    /// Starts at 1 to match the Windows values, so 0 is not a named member.
    /// </summary>
    internal enum TOKEN_ELEVATION_TYPE
    {
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull,
        TokenElevationTypeLimited
    }
    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    /// <summary>
    /// The fields stay in sequential layout, so their order and types must match the native struct
    /// for marshaling to work.
    /// </summary>
    internal struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    internal struct TOKEN_ELEVATION
    {
        public int TokenIsElevated;
    }

    internal struct TOKEN_MANDATORY_LABEL
    {
        public SID_AND_ATTRIBUTES Label;
    }

    /// <summary>
    /// Shell change events for SHChangeNotify.
    /// </summary>
    public enum SHCNE : uint
    {
        SHCNE_ASSOCCHANGED = 0x08000000
    }

    /// <summary>
    /// How SHChangeNotify reads its items.
    /// </summary>
    public enum SHCNF : uint
    {
        SHCNF_IDLIST = 0x0000
    }
}
