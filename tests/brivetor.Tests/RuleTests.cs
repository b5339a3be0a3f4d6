using System;
using System.Text;
using PelsaNix;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// Rules the jobs rest on: how versions compare, parse and pad, how a marker is patched into
    /// the self-extractor, and how a link's relative path is made.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void VersionRules()
        {
            // The listed prerelease tags rank by precedence, not alphabetically.
            Assert.True(new SemVersion("1.0.0-nightly").CompareTo(new SemVersion("1.0.0-alpha")) < 0);
            Assert.True(new SemVersion("1.0.0-rc").CompareTo(new SemVersion("1.0.0-beta")) > 0);
            Assert.False(SemVersion.TryParse("1.02.3", out _, true));
            Assert.True(SemVersion.TryParse("1.02.3", out _));
            Assert.Equal(new Version(1, 2, 3, 4), new Version(1, 2, 3, 4).Pad(2));
            Assert.Equal(new Version(1, 2, 0, 0), new Version(1, 2).Pad(4));
        }

        [Theory]
        [InlineData("[MARK]", "[MARK]", "[NEW]", "[NEW]\0")]
        [InlineData("xx[[MARK]", "[MARK]", "[MARX]", "xx[[MARX]")]
        public void MarkerIsPatchedInPlace(string text, string search, string replace, string expected)
        {
            byte[] data = Encoding.Unicode.GetBytes(text);
            Assert.True(Util.PatchString(data, search, replace));
            Assert.Equal(expected, Encoding.Unicode.GetString(data));
        }

        [Fact]
        public void RelativePathOfASiblingFolder()
        {
            Assert.Equal("../ab/file.txt", Util.GetRelativePath("/tmp/ab/file.txt", "/tmp/a/link"));
        }
    }
}
