/*
 * Lets hash-based collections treat two SemVersion values as equal when FullEquals says so,
 * hashing their FullVersion() text.
 */
using System.Collections.Generic;

namespace PelsaNix
{
    public class SemVersionComparer : IEqualityComparer<SemVersion>
    {
        public bool Equals(SemVersion v1, SemVersion v2)
        {
            return v1.FullEquals(v2);
        }

        public int GetHashCode(SemVersion v)
        {
            return (v.FullVersion()).GetHashCode();
        }
    }
}
