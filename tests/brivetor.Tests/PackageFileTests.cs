using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PelsaNix;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// install, uninstall and extract of a package file, run through the built program.
    /// </summary>
    public class PackageFileTests : IDisposable
    {
        private readonly TempFolder temp = new TempFolder();
        private readonly Guid componentId = Guid.NewGuid();
        private readonly string target;
        private readonly string registryKey;
        private readonly string package;

        public PackageFileTests()
        {
            target = temp.File("target");
            registryKey = @"SOFTWARE\BrivetorTest\" + componentId;
            package = new TestPackage("File Test", "1.0.0", target, componentId)
                .AddFile(temp.File("tool.txt", "tool text"), "tool.txt")
                .AddFile(temp.File("readme.txt", "read me"), @"docs\readme.txt")
                .AddEnvironmentVariable("BRIVETOR_FILE_TEST", "$InstallDir")
                .AddRegistryValue(registryKey, "Greeting", "hello from $Name")
                .Write(temp.File("filetest.brivetor"));
        }

        public void Dispose() => temp.Dispose();

        private string ComponentKey => Constants.BRIVETORRegistryComponents + "\\" + componentId;

        private static string Read(string key, string name) => Registry.LocalMachine.OpenSubKey(key)?.GetValue(name)?.ToString();



        [Fact]
        public void InstallThenUninstallAPackageFile()
        {
            // info reads the cached catalog, where the product's core is this component.
            string productId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(Constants.QPMCatalog));
            File.WriteAllText(Constants.QPMCatalog, Newtonsoft.Json.JsonConvert.SerializeObject(new Catalog()
                .AddProduct("File Test", "Freemium", "File Test", componentId.ToString(), productId: productId).ToJson()));

            var (code, output) = BrivetorRunner.Run("install", package, "-silent");
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Equal("tool text", File.ReadAllText(Path.Combine(target, "tool.txt")));
            Assert.Equal("read me", File.ReadAllText(Path.Combine(target, "docs", "readme.txt")));
            Assert.Equal(target, Read(ComponentKey, "InstallLocation"));
            Assert.Equal("1.0.0", Read(ComponentKey, "Version"));
            Assert.Equal(productId, Read(ComponentKey, "ProductID"));
            Assert.Equal("hello from File Test", Read(registryKey, "Greeting"));
            Assert.True(File.Exists(Read(ComponentKey, "packageFile")));

            (code, output) = BrivetorRunner.Run("info", "-installed");
            Assert.Contains("v1.0.0", output.Split('\n').Single(l => l.StartsWith("File Test")));

            (code, output) = BrivetorRunner.Run("uninstall", package, "-silent");
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.False(Directory.Exists(target));
            Assert.False(MonoRegistry.KeyExists(ComponentKey));
            Assert.False(MonoRegistry.KeyExists(registryKey));
        }

        [Fact]
        public void ExtractWritesTheFilesAndAnUninstaller()
        {
            string folder = temp.File("extracted");
            var (code, output) = BrivetorRunner.Run("extract", package, folder);
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Equal("tool text", File.ReadAllText(Path.Combine(folder, "tool.txt")));
            Assert.Contains("uninstall", File.ReadAllText(Path.Combine(folder, "Uninstall", "Uninstall.bat")));
            Assert.True(File.Exists(Path.Combine(folder, "Uninstall", "filetest.brivetor")));
            Assert.False(MonoRegistry.KeyExists(ComponentKey));
        }

        [Fact]
        public void SelfExtractingPackageInstallsWhenRun()
        {
            // The extractor is brivetor itself, next to its libraries.
            string sfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filetest-" + componentId + ".exe");
            Assert.Equal(ResultCode.SigningFailed, Sfx.CreateSfx(BrivetorRunner.Exe, package, sfx, null, null));
            try
            {
                var (code, output) = BrivetorRunner.RunExe(sfx);
                Assert.True(code == (int)ResultCode.OK, output);
                Assert.Equal("tool text", File.ReadAllText(Path.Combine(target, "tool.txt")));
                Assert.Equal(target, Read(ComponentKey, "InstallLocation"));

                (code, output) = BrivetorRunner.Run("uninstall", sfx, "-silent");
                Assert.True(code == (int)ResultCode.OK, output);
                Assert.False(MonoRegistry.KeyExists(ComponentKey));
            }
            finally
            {
                File.Delete(sfx);
            }
        }

        [Fact]
        public void DamagedPackageFileIsRefused()
        {
            byte[] bytes = File.ReadAllBytes(package);
            File.WriteAllBytes(package, bytes.Take(bytes.Length / 3).ToArray());
            var (code, output) = BrivetorRunner.Run("install", package, "-silent");
            Assert.True(code == (int)ResultCode.BadFile || code == (int)ResultCode.ReadError, output);
            Assert.Contains("Unable to open the package.", output);
            Assert.False(Directory.Exists(target));
        }
    }
}
