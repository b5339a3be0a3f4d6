/*
 * Builds .brivetor package files with TestPackage in a temporary folder for each test. It runs
 * install, uninstall, extract and a self-extracting executable through BrivetorRunner, then checks
 * files, values under Registry.LocalMachine, and environment values through MonoRegistry. The
 * constructor writes one package with two files, an environment variable and a registry value
 * under a new componentId, so each test instance has its own component key and target folder.
 * xUnit creates a fresh instance per test and Dispose removes the folder. Tests that change the
 * environment file or the package cache save, restore or clean them in finally blocks.
 */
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
            // The key ends in componentId, so it is unique to this instance. The package's $Name
            // placeholder is expected to become the display name, which makes the Greeting value
            // hello from File Test.
            registryKey = @"SOFTWARE\BrivetorTest\" + componentId;
            package = new TestPackage("File Test", "1.0.0", target, componentId)
                .AddFile(temp.File("tool.txt", "tool text"), "tool.txt")
                .AddFile(temp.File("readme.txt", "read me"), @"docs\readme.txt")
                .AddEnvironmentVariable("BRIVETOR_FILE_TEST", "$InstallDir")
                .AddRegistryValue(registryKey, "Greeting", "hello from $Name")
                .Write(temp.File("filetest.brivetor"));
        }

        public void Dispose() => temp.Dispose();

        /// <summary>
        /// Registry path where brivetor records the installed component, holding InstallLocation,
        /// Version, ProductID and packageFile.
        /// </summary>
        private string ComponentKey => Constants.BRIVETORRegistryComponents + "\\" + componentId;

        /// <summary>
        /// Returns null when the key or the value is absent, so reads after an uninstall give null
        /// instead of throwing.
        /// </summary>
        private static string Read(string key, string name) => Registry.LocalMachine.OpenSubKey(key)?.GetValue(name)?.ToString();



        [Fact]
        public void InstallThenUninstallAPackageFile()
        {
            // info reads the cached catalog, where the product's core is this component.
            string productId = Guid.NewGuid().ToString();
            // The catalog's folder is created first in case it does not exist yet; this test
            // overwrites the cached catalog and does not restore it.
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
            // The packageFile path recorded for the component must point to an existing file.
            Assert.True(File.Exists(Read(ComponentKey, "packageFile")));

            (code, output) = BrivetorRunner.Run("info", "-installed");
            // Single requires exactly one output line that starts with File Test, and that line
            // must show v1.0.0.
            Assert.Contains("v1.0.0", output.Split('\n').Single(l => l.StartsWith("File Test")));

            (code, output) = BrivetorRunner.Run("uninstall", package, "-silent");
            Assert.True(code == (int)ResultCode.OK, output);
            // Uninstall removes the target folder, the component key and the key written by the
            // package's registry setting.
            Assert.False(Directory.Exists(target));
            Assert.False(MonoRegistry.KeyExists(ComponentKey));
            Assert.False(MonoRegistry.KeyExists(registryKey));
        }

        [Fact]
        public void VariableAndPathKeepTheirOtherItems()
        {
            var test = new TestPackage("Path Test", "1.0.0", target, componentId)
                .AddFile(temp.File("tool.exe", "tool"), "tool.exe")
                .AddEnvironmentVariable("BRIVETOR_FILE_TEST", "$InstallDir");
            // chkAddToPATH turns on adding the install folder to PATH for this package.
            test.Package.Settings["chkAddToPATH"] = "True";
            string pathPackage = test.Write(temp.File("pathtest.brivetor"));
            // The environment file is overwritten below, so its current content is kept here and
            // written back, or the file deleted, in finally.
            string saved = File.Exists(MonoRegistry.EnvironmentFile) ? File.ReadAllText(MonoRegistry.EnvironmentFile) : null;
            try
            {
                // A PATH entry that only begins with the folder, and a variable that holds an item.
                MonoRegistry.WriteEnvironment(("PATH", target + "-other"), ("BRIVETOR_FILE_TEST", "kept"));
                var (code, output) = BrivetorRunner.Run("install", pathPackage, "-silent");
                Assert.True(code == (int)ResultCode.OK, output);
                Assert.Equal(target + "-other;" + target, MonoRegistry.ReadValue(MonoRegistry.EnvironmentKey, "PATH"));
                Assert.Equal("kept;" + target, MonoRegistry.ReadValue(MonoRegistry.EnvironmentKey, "BRIVETOR_FILE_TEST"));

                // The folder as the only PATH entry.
                MonoRegistry.WriteEnvironment(("PATH", target), ("BRIVETOR_FILE_TEST", "kept;" + target));
                (code, output) = BrivetorRunner.Run("uninstall", pathPackage, "-silent");
                Assert.True(code == (int)ResultCode.OK, output);
                // Removing the only PATH entry leaves an empty string rather than deleting the
                // value, and removing the folder from kept;target leaves kept.
                Assert.Equal("", MonoRegistry.ReadValue(MonoRegistry.EnvironmentKey, "PATH"));
                Assert.Equal("kept", MonoRegistry.ReadValue(MonoRegistry.EnvironmentKey, "BRIVETOR_FILE_TEST"));
            }
            finally
            {
                if (saved == null) File.Delete(MonoRegistry.EnvironmentFile); else File.WriteAllText(MonoRegistry.EnvironmentFile, saved);
            }
        }

        [Fact]
        public void DependencyIsInstalledWhenMissingAndCounted()
        {
            // The dependency waits in the package cache under its name, and is installed already.
            Guid dependencyId = Guid.NewGuid();
            // The Guid in N form is 32 hex digits without dashes, which makes the dependency name
            // and its cache file unique to this run.
            string dependency = "DepTool" + dependencyId.ToString("N");
            string dependencyTarget = temp.File("dependency");
            // The package cache folder may not exist yet, so it is created before the dependency
            // package is written straight into it.
            Directory.CreateDirectory(Constants.BRIVETORPackageNewCache);
            string dependencyPackage = new TestPackage(dependency, "1.0.0", dependencyTarget, dependencyId)
                .AddFile(temp.File("dep.txt", "dependency"), "dep.txt")
                .Write(Path.Combine(Constants.BRIVETORPackageNewCache, dependency));
            string main = new TestPackage("Main Tool", "1.0.0", target, componentId)
                .AddFile(temp.File("main.txt", "main"), "main.txt")
                .AddRequiredComponent(dependency, "1.0.0")
                .Write(temp.File("main.brivetor"));
            try
            {
                var (code, output) = BrivetorRunner.Run("install", dependencyPackage, "-silent");
                Assert.True(code == (int)ResultCode.OK, output);
                // Deleting dep.txt marks the installed copy: a reinstall would bring the file
                // back, so its absence later shows the existing install was reused.
                File.Delete(Path.Combine(dependencyTarget, "dep.txt"));

                // In its range, the installed dependency is kept and counted.
                (code, output) = BrivetorRunner.Run("install", main, "-silent");
                Assert.True(code == (int)ResultCode.OK, output);
                Assert.False(File.Exists(Path.Combine(dependencyTarget, "dep.txt")));
                // After one dependent install, the dependency's count in the registry reads 1.
                Assert.Equal("1", MonoRegistry.ReadValue(Constants.BRIVETORRegistryDependencies, dependency));
                (code, output) = BrivetorRunner.Run("uninstall", main, "-silent");
                Assert.True(code == (int)ResultCode.OK, output);

                // Below its minimum, it is installed again from the cache.
                string newer = new TestPackage("Main Tool", "1.0.0", target, componentId)
                    .AddRequiredComponent(dependency, "2.0.0")
                    .Write(temp.File("newer.brivetor"));
                (code, output) = BrivetorRunner.Run("install", newer, "-silent");
                // Requiring 2.0.0 of a dependency installed at 1.0.0 puts it below the minimum, so
                // it is installed again from the cached 1.0.0 package and dep.txt reappears.
                Assert.True(code == (int)ResultCode.OK, output);
                Assert.True(File.Exists(Path.Combine(dependencyTarget, "dep.txt")));
                // The result is not checked; this uninstall only clears the component before the
                // next step.
                BrivetorRunner.Run("uninstall", newer, "-silent");

                // A dependency that cannot be installed stops the install.
                string needy = new TestPackage("Needy Tool", "1.0.0", target, componentId)
                    .AddRequiredComponent("NoSuchTool" + dependencyId.ToString("N"), "1.0.0")
                    .Write(temp.File("needy.brivetor"));
                (code, output) = BrivetorRunner.Run("install", needy, "-silent");
                // No package with that name exists in the cache, so the dependency cannot be
                // installed, and the main component must leave no registry key behind.
                Assert.True(code == (int)ResultCode.InstallationError, output);
                Assert.False(MonoRegistry.KeyExists(ComponentKey));
            }
            finally
            {
                // Runs even when an assertion fails: the dependency is uninstalled and its cached
                // package deleted, so later runs start without it.
                BrivetorRunner.Run("uninstall", dependencyPackage, "-silent");
                File.Delete(dependencyPackage);
            }
        }

        [Fact]
        public void ExtractWritesTheFilesAndAnUninstaller()
        {
            string folder = temp.File("extracted");
            // extract takes the package and a destination folder, and does not register the
            // component the way install does.
            var (code, output) = BrivetorRunner.Run("extract", package, folder);
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Equal("tool text", File.ReadAllText(Path.Combine(folder, "tool.txt")));
            // The destination gets an Uninstall subfolder holding a batch file that contains an
            // uninstall command, and a copy of the package under its original file name.
            Assert.Contains("uninstall", File.ReadAllText(Path.Combine(folder, "Uninstall", "Uninstall.bat")));
            Assert.True(File.Exists(Path.Combine(folder, "Uninstall", "filetest.brivetor")));
            Assert.False(MonoRegistry.KeyExists(ComponentKey));
        }

        [Fact]
        public void SelfExtractingPackageInstallsWhenRun()
        {
            // The extractor is brivetor itself, next to its libraries.
            string sfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filetest-" + componentId + ".exe");
            // With the last two arguments null, CreateSfx returns SigningFailed but still writes
            // the executable that the rest of the test runs.
            Assert.Equal(ResultCode.SigningFailed, Sfx.CreateSfx(BrivetorRunner.Exe, package, sfx, null, null));
            try
            {
                // RunExe starts the written executable directly, with no arguments, and running it
                // installs the embedded package.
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
                // The executable lies outside the temp folder that Dispose removes, so it is
                // deleted here.
                File.Delete(sfx);
            }
        }

        [Fact]
        public void DamagedPackageFileIsRefused()
        {
            byte[] bytes = File.ReadAllBytes(package);
            // Keeping only the first third of the bytes, for example 300 of 900, damages the
            // package. Either BadFile or ReadError is accepted, and the target folder must not be
            // created.
            File.WriteAllBytes(package, bytes.Take(bytes.Length / 3).ToArray());
            var (code, output) = BrivetorRunner.Run("install", package, "-silent");
            Assert.True(code == (int)ResultCode.BadFile || code == (int)ResultCode.ReadError, output);
            Assert.Contains("Unable to open the package.", output);
            Assert.False(Directory.Exists(target));
        }
    }
}
