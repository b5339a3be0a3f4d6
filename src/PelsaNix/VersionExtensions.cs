using System;

namespace PelsaNix
{
public static class VersionExtensions
{
    public static int FullCompareTo(this System.Version v1, System.Version v2)
    {
        return v1.FullVersion().CompareTo(v2.FullVersion());
    }
    public static bool FullEquals(this System.Version v1, System.Version v2)
    {
        return v1.FullVersion().Equals(v2.FullVersion());
    }
    
    /// <summary>
    /// System.Version reports absent components as -1; mapping them to 0 lets 1.2 compare equal to
    /// 1.2.0.0.
    /// </summary>
    public static System.Version FullVersion(this System.Version v)
    {
        return new Version(
            v.Major == -1 ? 0 : v.Major,
            v.Minor == -1 ? 0 : v.Minor,
            v.Build == -1 ? 0 : v.Build,
            v.Revision == -1 ? 0 : v.Revision
        );
    }
    public static System.Version Trim(this System.Version v, int maxComponents = -1, bool addZeroes = false)
    {
        var majorV = v.Major == -1 ? 0 : v.Major;
        var minorV = v.Minor == -1 ? 0 : v.Minor;
        var buildV = v.Build == -1 ? 0 : v.Build;
        var revV = v.Revision == -1 ? 0 : v.Revision;

        // Caller wants more precision than we support; cap it to 4.
        if (maxComponents > 4) { maxComponents = 4; }

        // Caller wants automatic: set it to the minimum required to since the format is "1.2.3.4"
        if (maxComponents <= 0)
        {
            maxComponents = 4;
            // Reading the raw Revision and Build means both -1 (absent) and 0 count as droppable.
            if (v.Revision <= 0) { maxComponents--;}
            if (v.Revision <= 0 && v.Build <= 0) { maxComponents--; }
        }
        else if (!addZeroes) // If it's not exactly matching the expected maximum precision, reduce.
        {
            // Actual revision value is zero and caller doesn't want to add zeroes on. Reduce.
            if (maxComponents == 4 && v.Revision <= 0) { maxComponents--; }
            // The version is now 3-component but the actual revision is > 0.
            // Or actual revision value is 0. Reduce.
            if (maxComponents == 3 && v.Build <= 0) { maxComponents--; }
        }

        System.Version resultVersion;

        switch(maxComponents)
        {
            // Major and minor are always kept, so a request for fewer than 2 components still
            // yields two.
            case 0:
            case 1:
            case 2:
                resultVersion = new Version(majorV, minorV); break;
            case 3:
                resultVersion = new Version(majorV, minorV, buildV); break;
            case 4:
            default:
                resultVersion = new Version(majorV, minorV, buildV, revV); break;
        }
        return resultVersion;
    }
    /// <summary>
    /// Returns a copy with at least minComponents parts, clamped to 2..4, filling absent parts with
    /// 0; 1.2 padded to 4 gives 1.2.0.0.
    /// </summary>
    public static System.Version Pad(this System.Version v, int minComponents = 4)
    {
        var majorV = v.Major == -1 ? 0 : v.Major;
        var minorV = v.Minor == -1 ? 0 : v.Minor;
        var buildV = v.Build == -1 ? 0 : v.Build;
        var revV = v.Revision == -1 ? 0 : v.Revision;

        // Caller wants more precision than we support; cap it to 4.
        if (minComponents > 4) { minComponents = 4; }
        if (minComponents < 2) { minComponents = 2; }
        // The parts the version has are kept.
        if (v.Revision >= 0) { minComponents = 4; }
        else if (v.Build >= 0 && minComponents < 3) { minComponents = 3; }

        System.Version resultVersion;

        switch (minComponents)
        {
            case 0:
            case 1:
            case 2:
                resultVersion = new Version(majorV, minorV); break;
            case 3:
                resultVersion = new Version(majorV, minorV, buildV); break;
            case 4:
            default:
                resultVersion = new Version(majorV, minorV, buildV, revV); break;
        }
        return resultVersion;
    }


    public static int FullCompareTo(this SemVersion v1, SemVersion v2)
    {
        return v1.FullVersion().CompareTo(v2.FullVersion());
    }
    public static bool FullEquals(this SemVersion v1, SemVersion v2)
    {
        return v1.FullVersion().Equals(v2.FullVersion());
    }

    /// <summary>
    /// Absent patch and spin become 0, so 1.2 compares equal to 1.2.0.0; the tags are kept.
    /// </summary>
    public static SemVersion FullVersion(this SemVersion v)
    {
        return new SemVersion(v.Major, v.Minor, int.Parse(v.Patch) < 0 ? "0" : v.Patch, int.Parse(v.Spin) < 0 ? "0" : v.Spin, v.Prerelease, v.Buildtag);
    }

    /// <summary>
    /// Trims the numeric part as System.Version's Trim does; the tags are kept.
    /// </summary>
    public static SemVersion Trim(this SemVersion v, int maxComponents = -1, bool addZeroes = false)
    {
        SemVersion.ToVersion(v.ToString(), out var numeric);
        var trimmed = numeric.Trim(maxComponents, addZeroes);
        return new SemVersion(trimmed.Major, trimmed.Minor, trimmed.Build, trimmed.Revision, v.Prerelease, v.Buildtag);
    }

    /// <summary>
    /// The numeric part as a System.Version, trimmed as Trim(4) trims, so that it compares
    /// equal to a trimmed version; the tags are dropped. Null gives null.
    /// </summary>
    public static System.Version ToSystemVersion(this SemVersion v)
    {
        if (v == null) return null;
        SemVersion.ToVersion(v.ToString(), out var version);
        return version?.Trim(4);
    }

}
}
