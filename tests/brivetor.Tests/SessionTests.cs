/*
 * Drives brivetor's session commands as separate runs against a local GatewayServer that serves a
 * catalog of two products, and checks their exit codes and printed text. xUnit builds a new
 * instance for each test, so every test gets a fresh server with its catalog written before Start.
 * Login state outlives a run, so tests that depend on it log in or out first.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using PelsaNix;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// login, logout, refreshcatalog and info against the gateway stand-in.
    /// </summary>
    public class SessionTests : IDisposable
    {
        private readonly GatewayServer gateway = new GatewayServer();

        public SessionTests()
        {
            // One Freemium and one Licensed product, so info can be checked to list both, and
            // filtering by name can be checked to keep only one.
            gateway.WriteCatalog(new Catalog()
                .AddProduct("Hello Tools", "Freemium", "hellotool", "7d3f1c2a-5b4e-4c8d-9a6f-1e2b3c4d5e6f")
                .AddProduct("Licensed Suite", "Licensed", "lictool", "2c9e8f7a-6b5d-4e3c-8a1b-0f9e8d7c6b5a"));
            gateway.Start();
        }

        public void Dispose() => gateway.Dispose();

        [Fact]
        public void LoginIsKeptForLaterRuns()
        {
            // Passing the output as the assert message shows what brivetor printed whenever the
            // code is not OK.
            var (code, output) = BrivetorRunner.Run("login", "user1", "secret");
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Contains("QPM Login successful.", output);

            (code, output) = BrivetorRunner.Run("login");
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Contains("logged in as user 'user1'", output);
        }

        [Fact]
        public void LogoutSignsOut()
        {
            BrivetorRunner.Run("login", "user1", "secret");
            var (code, output) = BrivetorRunner.Run("logout");
            Assert.True(code == (int)ResultCode.OK, output);

            (code, output) = BrivetorRunner.Run("login");
            // After logout, the stored login is gone, so the bare login fails with LoginFail.
            Assert.Equal((int)ResultCode.LoginFail, code);
            Assert.Contains("QPM is not logged in", output);
        }

        [Fact]
        public void LoginWithoutUserNameFails()
        {
            var (code, output) = BrivetorRunner.Run("login", "", "secret");
            Assert.Equal((int)ResultCode.LoginFail, code);
            Assert.Contains("please check username and password", output);
        }

        [Fact]
        public void UserUnknownToTheDirectoryFails()
        {
            var (code, output) = BrivetorRunner.Run("login", "stranger", "secret");
            Assert.Equal((int)ResultCode.LoginFail, code);
            Assert.Contains("is not in the directory", output);
        }

        [Fact]
        public void RefreshCatalogWritesTheCatalogAndInfoReadsIt()
        {
            // The catalog file is deleted first, so the checks read the file this refreshcatalog
            // writes and not one left by an earlier run.
            File.Delete(Constants.QPMCatalog);
            BrivetorRunner.Run("login", "user1", "secret");
            var (code, output) = BrivetorRunner.Run("refreshcatalog");
            Assert.True(code == (int)ResultCode.OK, output);
            Assert.Equal(7, (int)JObject.Parse(File.ReadAllText(Constants.QPMCatalog))["version"]);

            (code, output) = BrivetorRunner.Run("info");
            // Plain info lists the catalog but ends with NotInstalled, since neither product is
            // installed here.
            Assert.True(code == (int)ResultCode.NotInstalled, output);
            Assert.Contains("Hello Tools", output);
            Assert.Contains("Licensed Suite", output);

            (code, output) = BrivetorRunner.Run("info", "Hello Tools", "-json");
            // The JSON may follow other printed text, so parsing starts at the first brace or
            // bracket.
            var product = JToken.Parse(output.Substring(output.IndexOfAny(new[] { '{', '[' })));
            Assert.Contains("Hello Tools", product.ToString());
            Assert.DoesNotContain("Licensed Suite", product.ToString());

            (code, output) = BrivetorRunner.Run("info", "nosuch");
            Assert.Equal((int)ResultCode.CatalogError, code);
            Assert.Contains("Product not found in catalog.", output);
        }

        [Fact]
        public void RefreshCatalogNeedsALogin()
        {
            BrivetorRunner.Run("logout");
            // Without a login, refreshcatalog ends with CatalogError.
            var (code, output) = BrivetorRunner.Run("refreshcatalog");
            Assert.Equal((int)ResultCode.CatalogError, code);
        }
    }
}
