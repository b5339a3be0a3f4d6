/*
 * Runs the built brivetor program through BrivetorRunner with single verbs and with malformed
 * argument lists. Each test checks the exit code against ResultCode and searches the captured
 * output for fixed text, and none of them needs a server or a package.
 */
using PelsaNix;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsTheUsage()
        {
            var (code, output) = BrivetorRunner.Run("help");
            Assert.Equal((int)ResultCode.OK, code);
            Assert.Contains("Usage: brivetor", output);
            Assert.Contains("refreshcatalog", output);
        }

        [Fact]
        public void VersionPrintsTheProgramVersion()
        {
            var (code, output) = BrivetorRunner.Run("version");
            Assert.Equal((int)ResultCode.OK, code);
            // The printed version must equal the assembly version of Program once surrounding
            // whitespace, such as a trailing newline, is trimmed.
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), output.Trim());
        }

        [Fact]
        public void BroadcastEndsInItsErrorWhereWindowsIsMissing()
        {
            var (code, output) = BrivetorRunner.Run("broadcast");
            Assert.Equal((int)ResultCode.NotImplemented, code);
            Assert.Contains("cannot be broadcast", output);
        }

        /// <summary>
        /// Each InlineData row is one whole argument list: an unknown verb, an unknown option, an
        /// extra argument after logout, and -version given as an option. All of them must fail with
        /// InvalidSyntax and print the usage.
        /// </summary>
        [Theory]
        [InlineData("nosuchverb")]
        [InlineData("-nosuchoption")]
        [InlineData("logout", "extra")]
        [InlineData("-version")]
        public void BadSyntaxPrintsTheUsageAndFails(params string[] args)
        {
            var (code, output) = BrivetorRunner.Run(args);
            Assert.Equal((int)ResultCode.InvalidSyntax, code);
            Assert.Contains("Usage: brivetor", output);
        }
    }
}
