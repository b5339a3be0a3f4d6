/*
 * Compares GuiVersionInfo items solely by their version field, using FullEquals for equality and
 * the FullVersion() text for hashing, so other fields are ignored.
 */
using System.Collections.Generic;

namespace PelsaNix
{
    public class SemVersionInfoComparer : IEqualityComparer<GuiVersionInfo>
    {
        public bool Equals(GuiVersionInfo v1, GuiVersionInfo v2)
        {
            return v1.version.FullEquals(v2.version);
        }

        public int GetHashCode(GuiVersionInfo v)
        {
            return v.version.FullVersion().GetHashCode();
        }
    }
}
