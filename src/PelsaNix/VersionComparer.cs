using System;
using System.Collections.Generic;
using PelsaNix;

namespace PelsaNix
{
    public class VersionComparer : IEqualityComparer<Version> {
        public bool Equals(Version v1, Version v2) {
            return v1.FullEquals(v2);
        }
        public int GetHashCode(Version v) {
            // Hashes the same zero-filled form that Equals compares, so equal versions always get
            // equal hashes.
            return v.FullVersion().GetHashCode();
        }
    }

    public class VersionInfoComparer : IEqualityComparer<GuiVersionInfo> {
        public bool Equals(GuiVersionInfo v1, GuiVersionInfo v2) {
            return v1.version.FullEquals(v2.version);
        }
        public int GetHashCode(GuiVersionInfo v) {
            return v.version.FullVersion().GetHashCode();
        }
    }
}
