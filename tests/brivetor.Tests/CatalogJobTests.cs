using System;
using System.IO;
using System.Linq;
using PelsaNix;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// The gateway stand-in serving a Freemium product whose component has versions 1.0.0 and
    /// 1.1.0, in packages that also hold another component, and a licensed product; brivetor
    /// signed in.
    /// </summary>
    public sealed class CatalogFixture : IDisposable
    {
        public readonly GatewayServer Gateway = new GatewayServer();
        /// <summary>
        /// A fresh id on every run; the tests never use it directly and reach the component by the
        /// name hellotool.
        /// </summary>
        public readonly string ComponentId = Guid.NewGuid().ToString();
        /// <summary>
        /// The install folder named by the hellotool and lictool packages; extkit gets
        /// ExtractTarget instead, so the extract test can look at its own folder.
        /// </summary>
        public readonly string Target;
        public readonly string ExtractTarget;

        public CatalogFixture()
        {
            Target = Gateway.Data.File("installed");
            ExtractTarget = Gateway.Data.File("extracted");
            string licensedId = Guid.NewGuid().ToString();
            string extractId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Gateway.Data.File("files"));
            var catalog = new Catalog()
                .AddProduct("Hello Tools", "Freemium", "hellotool", ComponentId, productId: Guid.NewGuid().ToString())
                .AddProduct("Licensed Suite", "Licensed", "lictool", licensedId, productId: Guid.NewGuid().ToString())
                .AddProduct("Extract Kit", "Freemium", "extkit", extractId, Constants.ExtractInstallType, Guid.NewGuid().ToString());
            // Four packages in all. Each is named name.version.brivetor, for example
            // hellotool.1.1.0.brivetor, which is the file name the fetch and cleanup tests look
            // for.
            foreach (var (id, name, version) in new[] { (ComponentId, "hellotool", "1.0.0"), (ComponentId, "hellotool", "1.1.0"), (licensedId, "lictool", "1.0.0"), (extractId, "extkit", "2.0.0") })
            {
                string file = name + "." + version + ".brivetor";
                var test = new TestPackage(name, version, name == "extkit" ? ExtractTarget : Target, Guid.Parse(id));
                test.Package.Properties.InstallType = name == "extkit" ? Constants.ExtractInstallType : "Install";
                // Each package holds tool.txt with the text "<name> <version>", for example
                // "hellotool 1.0.0", so reading it back tells which version is installed. The
                // source file name depends only on the version, so lictool 1.0.0 rewrites
                // hellotool's tool-1.0.0.txt; each package is written in the same statement as its
                // text, before the next pass rewrites it.
                string package = test
                    .AddFile(Gateway.Data.File("tool-" + version + ".txt", name + " " + version), "tool.txt")
                    .Write(Gateway.Data.File(Path.Combine("files", file)));
                // The hellotool packages also hold another component: 1.0.0 beside 1.0.0, 2.0.0 beside 1.1.0.
                catalog.AddPackage(id, version, file, new FileInfo(package).Length, name != "hellotool" ? null : version == "1.0.0" ? "1.0.0" : "2.0.0");
            }
            // A component in the default application folder, which a -config file can choose.
            string configuredId = Guid.NewGuid().ToString();
            catalog.AddProduct("Config Tool", "Freemium", "cfgtool", configuredId, productId: Guid.NewGuid().ToString());
            // An empty install folder plus the "Default AppFolder" setting leave the destination
            // open, so in ConfigFileChoosesTheInstallFolder only the -config file decides where
            // the files go.
            var configured = new TestPackage("cfgtool", "1.0.0", "", Guid.Parse(configuredId));
            configured.Content.Settings["dropSetDestination"] = "Default AppFolder";
            string configuredPackage = configured.AddFile(Gateway.Data.File("cfgtool.txt", "cfgtool 1.0.0"), "tool.txt")
                .Write(Gateway.Data.File(Path.Combine("files", "cfgtool.1.0.0.brivetor")));
            catalog.AddPackage(configuredId, "1.0.0", "cfgtool.1.0.0.brivetor", new FileInfo(configuredPackage).Length);
            // Release notes and a project file exist only for hellotool 1.0.0. This is why the
            // release note fetch for 1.1.0 expects NotImplemented.
            Directory.CreateDirectory(Gateway.Data.File(Path.Combine("releasenotes", ComponentId, "1.0.0")));
            File.WriteAllText(Gateway.Data.File(Path.Combine("releasenotes", ComponentId, "1.0.0", "notes.txt")), "what is new in 1.0.0");
            Directory.CreateDirectory(Gateway.Data.File(Path.Combine("projectfiles", ComponentId, "1.0.0")));
            File.WriteAllText(Gateway.Data.File(Path.Combine("projectfiles", ComponentId, "1.0.0", "hello.QIKproj")), "<project/>");
            // The catalog is written before the gateway starts, so the first request already sees
            // it.
            Gateway.WriteCatalog(catalog);
            Gateway.Start();
            // The cached catalog is deleted so that brivetor fetches this run's catalog instead of
            // reusing one with other random ids.
            File.Delete(Constants.QPMCatalog);
            // Sign-in runs after Start so it can reach the gateway; its result is not checked
            // here.
            BrivetorRunner.Run("login", "user1", "secret");
        }

        public void Dispose()
        {
            // hellotool is removed before the gateway stops, so the next run starts without it.
            BrivetorRunner.Run("uninstall", "hellotool", "-silent");
            Gateway.Dispose();
        }
    }

    /// <summary>
    /// Jobs on components by name: check, install, upgrade, repair, uninstall, fetch.
    /// </summary>
    public class CatalogJobTests : IClassFixture<CatalogFixture>
    {
        private readonly CatalogFixture fixture;
        /// <summary>
        /// Throws if tool.txt is missing, so use it only after an install expected to succeed.
        /// </summary>
        private string InstalledTool => File.ReadAllText(Path.Combine(fixture.Target, "tool.txt"));

        public CatalogJobTests(CatalogFixture fixture)
        {
            this.fixture = fixture;
            // xUnit makes a new instance for each test, so this runs before every test. Each test
            // therefore starts with hellotool absent, whatever the previous test left.
            BrivetorRunner.Run("uninstall", "hellotool", "-silent");
        }

        private static void AssertRun(ResultCode expected, params string[] args)
        {
            var (code, output) = BrivetorRunner.Run(args);
            // The failure message names the command, the code received as a ResultCode name, and
            // the whole output.
            Assert.True(code == (int)expected, $"{string.Join(" ", args)}: {(ResultCode)code}\n{output}");
        }

        [Fact]
        public void CheckTellsWhatAnInstallWouldDo()
        {
            // With nothing installed, check reports NotInstalled. After 1.0.0 is installed, it
            // reports NewVersionAvailable, since 1.1.0 is the newest in the catalog.
            var (code, output) = BrivetorRunner.Run("check", "hellotool");
            Assert.Equal((int)ResultCode.NotInstalled, code);
            Assert.Contains("Latest available version is v1.1.0", output);

            AssertRun(ResultCode.OK, "install", "hellotool", "-version", "1.0.0");
            Assert.Equal("hellotool 1.0.0", InstalledTool);
            (code, output) = BrivetorRunner.Run("check", "hellotool");
            Assert.Equal((int)ResultCode.NewVersionAvailable, code);
            Assert.Contains("Latest available version is v1.1.0", output);
        }

        [Fact]
        public void UpgradeInstallsTheLatestVersion()
        {
            AssertRun(ResultCode.OK, "install", "hellotool", "-version", "1.0.0");
            // Without -version, upgrade goes to the newest version, 1.1.0; check then reports
            // AlreadyInstalled.
            AssertRun(ResultCode.OK, "upgrade", "hellotool");
            Assert.Equal("hellotool 1.1.0", InstalledTool);
            AssertRun(ResultCode.AlreadyInstalled, "check", "hellotool");
        }

        [Fact]
        public void RepairReinstallsTheInstalledVersion()
        {
            AssertRun(ResultCode.OK, "install", "hellotool", "-version", "1.0.0");
            // Deleting the installed file stands for damage. Repair must restore the installed
            // 1.0.0, not move to 1.1.0.
            File.Delete(Path.Combine(fixture.Target, "tool.txt"));
            AssertRun(ResultCode.OK, "repair", "hellotool");
            Assert.Equal("hellotool 1.0.0", InstalledTool);
        }

        [Fact]
        public void ConfigFileChoosesTheInstallFolder()
        {
            string folder = fixture.Gateway.Data.File("configured");
            // CustomInstallPath points into the data folder; the path is put into the JSON text as
            // it is.
            string config = fixture.Gateway.Data.File("config.json", "{ \"CustomInstallPath\": \"" + folder + "\" }");
            AssertRun(ResultCode.OK, "install", "cfgtool", "-config", config);
            Assert.Equal("cfgtool 1.0.0", File.ReadAllText(Path.Combine(folder, "tool.txt")));
            // The constructor only clears hellotool, so cfgtool is removed here.
            AssertRun(ResultCode.OK, "uninstall", "cfgtool", "-silent");
        }

        [Fact]
        public void UninstallRemovesTheComponent()
        {
            AssertRun(ResultCode.OK, "install", "hellotool");
            AssertRun(ResultCode.OK, "uninstall", "hellotool", "-silent");
            // Uninstall removes the whole Target folder, not just tool.txt.
            Assert.False(Directory.Exists(fixture.Target));
            AssertRun(ResultCode.NotInstalled, "check", "hellotool");
        }

        [Fact]
        public void FetchPrintsThePathOfTheDownload()
        {
            var (code, output) = BrivetorRunner.Run("fetch", "hellotool", "-version", "1.0.0", "-force");
            Assert.True(code == (int)ResultCode.OK, output);
            // Single requires exactly one output line with the fetcher prefix; the rest of that
            // line is the path of the downloaded package.
            string path = output.Split('\n').Single(l => l.StartsWith(Constants.packageFetcherIdentifier)).Substring(Constants.packageFetcherIdentifier.Length).Trim();
            Assert.Equal("hellotool.1.0.0.brivetor", Path.GetFileName(path));
            // The download must match the served file byte for byte.
            Assert.Equal(File.ReadAllBytes(fixture.Gateway.Data.File("files/hellotool.1.0.0.brivetor")), File.ReadAllBytes(path));
        }

        [Fact]
        public void FetchGetsReleaseNotesAndProjectFiles()
        {
            var (code, output) = BrivetorRunner.Run("fetch", "hellotool", "-version", "1.0.0", "-releasenote");
            Assert.True(code == (int)ResultCode.OK, output);
            string notes = output.Split('\n').Single(l => l.StartsWith(Constants.releaseNoteFetcherIdentifier)).Substring(Constants.releaseNoteFetcherIdentifier.Length).Trim();
            // The printed path may be a folder holding notes.txt or the note file itself; both are
            // accepted.
            Assert.Equal("what is new in 1.0.0", File.ReadAllText(Directory.Exists(notes) ? Path.Combine(notes, "notes.txt") : notes));

            (code, output) = BrivetorRunner.Run("fetch", "hellotool", "-version", "1.1.0", "-releasenote");
            // There is no notes folder for 1.1.0, so the gateway answers without success, and
            // brivetor exits with NotImplemented.
            Assert.Equal((int)ResultCode.NotImplemented, code);
            Assert.Contains("Releasenote is not available!", output);

            (code, output) = BrivetorRunner.Run("fetch", "hellotool", "-version", "1.0.0", "-projectfile");
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Contains("Project file downloaded.", output);
        }

        [Fact]
        public void CleanPackagesEmptiesTheCachesAndFetchFillsThemAgain()
        {
            AssertRun(ResultCode.OK, "fetch", "hellotool");
            AssertRun(ResultCode.OK, "cleanpackages");
            // cleanpackages must leave the cache folder empty; the second fetch, without -version,
            // must put back exactly one package anywhere below it.
            Assert.Empty(Directory.GetFileSystemEntries(Constants.BRIVETORPackageNewCache));
            AssertRun(ResultCode.OK, "fetch", "hellotool");
            Assert.Single(Directory.GetFiles(Constants.BRIVETORPackageNewCache, "*.brivetor", SearchOption.AllDirectories));
        }

        [Fact]
        public void CleanupRemovesLeftoversAndKeepsPackages()
        {
            AssertRun(ResultCode.OK, "fetch", "hellotool");
            // A folder named BRIVETOR_leftover inside the package cache stands for leftovers of an
            // earlier job.
            string leftover = Path.Combine(Constants.BRIVETORPackageNewCache, "BRIVETOR_leftover");
            Directory.CreateDirectory(leftover);
            File.WriteAllText(Path.Combine(leftover, "resource.txt"), "left behind");
            AssertRun(ResultCode.OK, "cleanup");
            Assert.False(Directory.Exists(leftover));
            // The fetch without -version took the newest package, 1.1.0, and cleanup must keep it.
            Assert.NotEmpty(Directory.GetFiles(Constants.BRIVETORPackageNewCache, "hellotool.1.1.0.brivetor", SearchOption.AllDirectories));
        }

        [Fact]
        public void ExtractWritesAnExtractOnlyComponent()
        {
            AssertRun(ResultCode.OK, "extract", "extkit");
            Assert.Equal("extkit 2.0.0", File.ReadAllText(Path.Combine(fixture.ExtractTarget, "tool.txt")));
            // Extracting also writes Uninstall\Uninstall.bat in the target folder.
            Assert.True(File.Exists(Path.Combine(fixture.ExtractTarget, "Uninstall", "Uninstall.bat")));

            var (code, output) = BrivetorRunner.Run("extract", "hellotool");
            // hellotool's install type is "Install", so extracting it must be refused as bad
            // input.
            Assert.Equal((int)ResultCode.BadInput, code);
            Assert.Contains("cannot be extracted", output);
        }

        [Fact]
        public void LicensedComponentIsNotDownloaded()
        {
            var (code, output) = BrivetorRunner.Run("install", "lictool");
            // The product's "Licensed" type is what sets lictool apart from hellotool; the test
            // only checks that install fails with this message.
            Assert.NotEqual((int)ResultCode.OK, code);
            Assert.Contains("Valid license not found for component lictool", output);
        }

        [Fact]
        public void VersionOrBranchTheCatalogLacksIsReported()
        {
            var (code, output) = BrivetorRunner.Run("install", "hellotool", "-version", "9.9.9", "-silent");
            Assert.Equal((int)ResultCode.WrongVersion, code);
            Assert.Contains("No package found for component hellotool v9.9.9", output);
            // A version missing from the catalog must leave nothing installed.
            Assert.False(Directory.Exists(fixture.Target));

            (code, output) = BrivetorRunner.Run("install", "hellotool", "-branch", "Beta", "-silent");
            // A branch must fail with the same code, and the branch must be named in the message.
            Assert.Equal((int)ResultCode.WrongVersion, code);
            Assert.Contains("on branch Beta", output);
        }

        [Fact]
        public void UnknownNameIsReported()
        {
            var (code, output) = BrivetorRunner.Run("install", "nosuch");
            // A name that matches no product or component gives ResultCode.Unknown and quotes the
            // name back.
            Assert.Equal((int)ResultCode.Unknown, code);
            Assert.Contains("Unknown product/component: 'nosuch'", output);
        }
    }
}
