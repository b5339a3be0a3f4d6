/*
 * Compiles a small console program at run time, packs it into a package, and installs it before
 * each test, then uninstalls it on dispose. The tests launch that program through brivetor's start
 * verb, by package and program name.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using PelsaNix;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// start runs a program of an installed package.
    /// </summary>
    public class StartTests : IDisposable
    {
        private readonly TempFolder temp = new TempFolder();
        private readonly string package;

        public StartTests()
        {
            // A small program that prints its arguments and exits with 40 plus their count.
            string tool = temp.File("tool.exe");
            // The program is compiled into the temporary folder. A compile error would leave
            // nothing valid to pack, which is why the next line checks for errors.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = tool },
                "class Tool { static int Main(string[] a) { System.Console.WriteLine(\"args:\" + string.Join(\",\", a)); return 40 + a.Length; } }");
            Assert.False(compiled.Errors.HasErrors);
            package = new TestPackage("StartTest", "1.0.0", temp.File("target"))
                .AddFile(tool, "tool.exe")
                .Write(temp.File("starttest.brivetor"));
            // The install result is not checked here; a failed install shows up as failing tests.
            BrivetorRunner.Run("install", package, "-silent");
        }

        public void Dispose()
        {
            BrivetorRunner.Run("uninstall", package, "-silent");
            temp.Dispose();
        }

        [Theory]
        [InlineData("start", "/wait")]
        [InlineData("Start", "/WAIT")]
        public void StartRunsTheProgramWithItsArguments(string verb, string wait)
        {
            // With /wait, brivetor returns the program's own exit code, so two arguments give 40 +
            // 2 = 42. The two cases use different letter case for the verb and the switch.
            var (code, output) = BrivetorRunner.Run(verb, wait, "$StartTest\\tool", "a", "b");
            Assert.True(code == 42, output);
            Assert.Contains("args:a,b", output);
        }

        [Fact]
        public void StartOfAnUnknownProgramFails()
        {
            // A name that matches no installed program ends with FileNotFound.
            var (code, output) = BrivetorRunner.Run("start", "nosuchapp");
            Assert.Equal((int)ResultCode.FileNotFound, code);
            Assert.Contains("Cannot find specified application", output);
        }
    }
}
