/*
 * Runs brivetor's service as its own mono-service process and checks, through
 * BRIVETORServiceClient, what it answers and what it does unasked. RunningService starts the
 * process, polls with a client until one connects, and stops it with SIGTERM when disposed.
 * ServiceFixture installs an end-of-life component from a self-extractor before it starts the one
 * RunningService that all ServiceTests share, so the component is present when the service starts.
 * ServiceStopTests starts an instance of its own so that it can stop it and check that the
 * endpoint is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PelsaNix;
using Talvavan.BRIVETOR.Service;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// brivetor -service under mono-service, as README starts it.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// The test output folder. It is both the service's working folder (-d) and MONO_PATH, so
        /// brivetor.exe and its libraries are found there.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string lockFile = Path.Combine(Path.GetTempPath(), "brivetor-test-service.lock");
        private readonly Process service;

        public RunningService()
        {
            // With --no-daemon the service stays in the foreground, so the started process is the
            // service itself and its Id is the one Dispose signals.
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} -d:{Folder} brivetor.exe -service")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all lets Mono resolve Windows-style paths, with backslashes and any
            // letter case, on the Unix file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Packages that run themselves find brivetor's libraries here.
            start.EnvironmentVariables["MONO_PATH"] = Folder;
            // The service gets the same HOME as the brivetor runs of the tests, so both work on
            // the same per-user state.
            start.EnvironmentVariables["HOME"] = BrivetorRunner.Home;
            service = Process.Start(start);
            // Polls up to 60 times, 500 ms apart, which is about 30 seconds. If no client ever
            // connects, the constructor still returns, and the tests' own Connected asserts then
            // fail.
            for (int tries = 0; tries < 60 && !Connected(); tries++)
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Opens a new client and disposes it at once, so each call is a fresh connection attempt.
        /// The result is only whether that client connected.
        /// </summary>
        public static bool Connected()
        {
            using (var client = new BRIVETORServiceClient(true))
            {
                return client.Connected;
            }
        }

        /// <summary>
        /// Stops the service as its controller does, with SIGTERM.
        /// </summary>
        public void Dispose()
        {
            if (!service.HasExited)
            {
                // Waits only for the kill command to finish. The service then gets up to 30
                // seconds to shut down on its own before it is killed.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                if (!service.WaitForExit(30000))
                {
                    service.Kill();
                }
            }
        }
    }

    /// <summary>
    /// The service, started with an end-of-life component installed.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly TempFolder Temp = new TempFolder();
        /// <summary>
        /// The registry path of the first end-of-life component id. The uninstall test watches this
        /// key for the service to remove it.
        /// </summary>
        public readonly string EolComponentKey = Constants.BRIVETORRegistryComponents + "\\" + Constants.EoLComponentIds[0];
        public readonly RunningService Service;

        public ServiceFixture()
        {
            // The end-of-life component comes as a package that runs itself, as the service
            // uninstalls it by running it.
            string package = new TestPackage("EolTool", "1.0.0", Temp.File("eol"), Guid.Parse(Constants.EoLComponentIds[0]))
                .AddFile(Temp.File("eol.txt", "end of life"), "eol.txt")
                .Write(Temp.File("eoltool.brivetor"));
            // The self-extractor is built from the brivetor executable and the package, written
            // into the test output folder, installed silently, and deleted once the install has
            // run.
            string sfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eoltool.exe");
            Sfx.CreateSfx(BrivetorRunner.Exe, package, sfx, null, null);
            BrivetorRunner.Run("install", sfx, "-silent");
            File.Delete(sfx);
            // Started last, so the service comes up with the component already installed.
            Service = new RunningService();
        }

        public void Dispose()
        {
            // The service is stopped before the temporary folder is deleted, because the
            // component's target folder lives inside it.
            Service.Dispose();
            Temp.Dispose();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ClientGetsTheVersions()
        {
            using (var client = new BRIVETORServiceClient(true))
            {
                Assert.True(client.Connected);
                // The service must report the same assembly version as the Program type loaded by
                // the tests, and API version 1.
                Assert.Equal(typeof(Program).Assembly.GetName().Version, client.Version());
                Assert.Equal(1, client.APIVersion());
            }
        }

        [Fact]
        public void ExecuteReturnsTheExitCode()
        {
            using (var client = new BRIVETORServiceClient(true))
            {
                // Execute returns true with the program's exit code; sh exits with 3 here. It
                // returns false when the program cannot be started at all.
                Assert.True(client.Execute("sh", "-c 'exit 3'", out int exitcode));
                Assert.Equal(3, exitcode);
                Assert.False(client.Execute("/nonexistent/program", "", out exitcode));
            }
        }

        [Fact]
        public void ShellExecuteReturnsTheOutput()
        {
            using (var client = new BRIVETORServiceClient(true))
            {
                Assert.True(client.ShellExecute("echo from-the-service", out string output, out int exitcode));
                Assert.Equal(0, exitcode);
                Assert.Contains("from-the-service", output);
            }
        }

        [Fact]
        public void UnlicensedEndOfLifeComponentIsUninstalled()
        {
            // Waits up to 120 × 500 ms, about 60 seconds, for the key's folder to vanish, because
            // the service removes the component on its own and is never asked to.
            for (int tries = 0; tries < 120 && MonoRegistry.KeyExists(fixture.EolComponentKey); tries++)
            {
                Thread.Sleep(500);
            }
            Assert.False(MonoRegistry.KeyExists(fixture.EolComponentKey));
            // The uninstall must also remove the file that the package placed under the eol target
            // folder.
            Assert.False(File.Exists(Path.Combine(fixture.Temp.Path, "eol", "eol.txt")));
        }
    }

    public class ServiceStopTests
    {
        [Fact]
        public void StoppingTheServiceClosesItsEndpoint()
        {
            // Uses a fresh instance and not the fixture's, so that stopping it does not affect the
            // other tests.
            using (new RunningService())
            {
                Assert.True(RunningService.Connected());
            }
            // Dispose returns only after the service has exited or been killed, so a new client
            // must now fail to connect.
            Assert.False(RunningService.Connected());
        }
    }
}
