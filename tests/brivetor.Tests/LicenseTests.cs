/*
 * Exercises the license, lock, unlock and upload commands of the built program against one
 * QpmServer process that LicenseFixture sets up for the whole class. The fixture writes a catalog
 * with one Licensed product and an entitlement file named after that product's id. It then starts
 * the server, removes the cached catalog and signs in as user1, so all tests share that server and
 * that sign-in. Lock state and sign-in persist between runs, so tests that depend on them set them
 * first.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PelsaNix;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// The gateway stand-in with a licensed product that has an entitlement; brivetor signed in.
    /// </summary>
    public sealed class LicenseFixture : IDisposable
    {
        public readonly GatewayServer Gateway = new GatewayServer();

        public LicenseFixture()
        {
            // A fresh Guid is passed explicitly so the entitlement file name and the feature's
            // productId both match the catalog product.
            string productId = Guid.NewGuid().ToString();
            Gateway.WriteCatalog(new Catalog().AddProduct("Licensed Suite", "Licensed", "lictool", Guid.NewGuid().ToString(), productId: productId));
            Directory.CreateDirectory(Gateway.Data.File("entitlements"));
            // The file is entitlements/<productId>.json and holds one Subscription licence with
            // one Core feature.
            File.WriteAllText(Gateway.Data.File(Path.Combine("entitlements", productId + ".json")), JsonConvert.SerializeObject(new[]
            {
                new { id = "lg-1", licenseType = "Subscription", features = new[] { new { id = "f-1", name = "Core", featureType = "Core", productId, length = 365, startd = "2026-01-01T00:00:00Z", endd = "2027-01-01T00:00:00Z" } } }
            }));
            Gateway.Start();
            // Removes any catalog cached by an earlier run before signing in.
            File.Delete(Constants.QPMCatalog);
            BrivetorRunner.Run("login", "user1", "secret");
        }

        public void Dispose() => Gateway.Dispose();
    }

    /// <summary>
    /// license, lock, unlock and upload, with the licensing stand-in that refuses every licence.
    /// </summary>
    public class LicenseTests : IClassFixture<LicenseFixture>
    {
        private readonly LicenseFixture fixture;

        public LicenseTests(LicenseFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void LicenseListsNoLicence()
        {
            var (code, output) = BrivetorRunner.Run("license");
            // Assert.True with the output as its message shows what brivetor printed whenever the
            // exit code differs.
            Assert.True(code == (int)ResultCode.LicenseNotFound, output);
            Assert.Contains("No valid licences found.", output);
        }

        [Fact]
        public void ActivationIsRefused()
        {
            var (code, output) = BrivetorRunner.Run("license", "activate", "Licensed Suite");
            Assert.True(code == (int)ResultCode.LicenceError, output);
            Assert.Contains("Licence activation failed", output);
        }

        [Fact]
        public void RefreshIsRefused()
        {
            // Recovery is refused; with no licence held there is nothing to verify.
            var (code, output) = BrivetorRunner.Run("license", "refresh");
            // The exit code is not checked here; only both messages must appear.
            Assert.Contains("License recovery failed", output);
            Assert.Contains("No valid licences found.", output);
        }

        [Fact]
        public void UnknownSubCommandIsASyntaxError()
        {
            var (code, output) = BrivetorRunner.Run("license", "nosuchsub");
            Assert.Equal((int)ResultCode.InvalidSyntax, code);
            Assert.Contains("Usage: brivetor", output);
        }

        [Fact]
        public void LockStateIsKeptBetweenRuns()
        {
            // Unlocking first, with no key, gives a known starting state, because lock state is
            // kept across runs and another test may have left it locked.
            BrivetorRunner.Run("unlock");
            var (code, output) = BrivetorRunner.Run("lock", "key1");
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Contains("Lock state: LOCK, was UNLOCK", output);

            (code, output) = BrivetorRunner.Run("unlock", "key1");
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Contains("Lock state: UNLOCK, was LOCK", output);
        }

        [Fact]
        public void UploadSendsTheTelematicsFilesWhenSignedIn()
        {
            // Files waiting for upload go under the runner's home in
            // .local/share/Telematics/<QPMProductID>.
            string waiting = Path.Combine(BrivetorRunner.Home, ".local", "share", "Telematics", Constants.QPMProductID);
            Directory.CreateDirectory(waiting);
            File.WriteAllText(Path.Combine(waiting, "events-1.json"), "{\"event\":1}");
            File.WriteAllText(Path.Combine(waiting, "events-2.json"), "{\"event\":2}");

            // Signed out, upload fails with LoginFail and leaves both waiting files in place.
            BrivetorRunner.Run("logout");
            var (code, output) = BrivetorRunner.Run("upload", "-telematics");
            Assert.Equal((int)ResultCode.LoginFail, code);
            Assert.Equal(2, Directory.GetFiles(waiting).Length);

            BrivetorRunner.Run("login", "user1", "secret");
            (code, output) = BrivetorRunner.Run("upload", "-telematics");
            Assert.True(code == (int)ResultCode.OK, output);
            // The server stores uploads under uploads/<QPMProductID> in its data folder. Each
            // stored name ends with the original file name plus .gz, after a prefix the test does
            // not check.
            var uploaded = Directory.GetFiles(fixture.Gateway.Data.File(Path.Combine("uploads", Constants.QPMProductID))).Select(Path.GetFileName).ToList();
            Assert.Equal(2, uploaded.Count);
            Assert.Contains(uploaded, f => f.EndsWith("_events-1.json.gz"));
            Assert.Contains(uploaded, f => f.EndsWith("_events-2.json.gz"));
        }
    }
}
