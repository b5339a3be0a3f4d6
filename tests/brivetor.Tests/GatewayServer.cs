/*
 * Runs the QpmServer executable under mono as a child process and prepares the folder it serves.
 * The constructor writes users.json with a single user, user1, before any process exists. A test
 * then adds catalog.json through WriteCatalog and other files under Data, and calls Start before
 * running brivetor. Catalog builds that catalog from anonymous objects that Newtonsoft.Json
 * serializes, and Dispose stops the process and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// The gateway stand-in (QpmServer) on its configured port, serving a data folder that the
    /// test fills: users, a catalog of products and package files.
    /// </summary>
    public sealed class GatewayServer : IDisposable
    {
        /// <summary>
        /// Passed to QpmServer as its second argument, after the data folder.
        /// </summary>
        public const int Port = 8780;
        public readonly TempFolder Data = new TempFolder();
        private Process server;

        public GatewayServer()
        {
            // user1 has empty roles and qgroups arrays; LicenseFixture signs in with this name, so
            // the two must stay in step.
            File.WriteAllText(Data.File("users.json"), JsonConvert.SerializeObject(new[]
            {
                new { username = "user1", partyId = 1, roles = new string[0], qgroups = new string[0] }
            }));
        }

        public GatewayServer Start()
        {
            // Both paths are quoted so a folder containing spaces stays one argument;
            // QpmServer.exe is expected next to the test assembly in the AppDomain base directory.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QpmServer.exe")}\" \"{Data.Path}\" {Port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            server = Process.Start(start);
            // Start blocks until the server writes its first line. A line beginning with Listening
            // counts as ready; any other line, or end of output, stops the process and removes the
            // folder before throwing.
            string line = server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Listening"))
            {
                Dispose();
                throw new InvalidOperationException("The gateway stand-in did not start: " + line);
            }
            // The rest of standard output and standard error is read in the background so the
            // redirected pipes keep draining while the server runs and a full pipe cannot stall
            // it.
            System.Threading.Tasks.Task.Run(() => server.StandardOutput.ReadToEnd());
            System.Threading.Tasks.Task.Run(() => server.StandardError.ReadToEnd());
            return this;
        }

        public void WriteCatalog(Catalog catalog)
        {
            // Replaces any earlier catalog.json with the object that ToJson builds.
            File.WriteAllText(Data.File("catalog.json"), JsonConvert.SerializeObject(catalog.ToJson()));
        }

        public void Dispose()
        {
            // Kill and WaitForExit throw InvalidOperationException once the process has exited;
            // that exception is swallowed so the data folder is still removed. Before Start,
            // server is null and only the folder is deleted.
            try { server?.Kill(); server?.WaitForExit(); } catch (InvalidOperationException) { }
            Data.Dispose();
        }
    }

    /// <summary>
    /// A catalog as the gateway serves it: products, each with one core component, and packages
    /// of those components.
    /// </summary>
    public class Catalog
    {
        /// <summary>
        /// Written as the catalog's version field; a test can change it before calling
        /// WriteCatalog.
        /// </summary>
        public int Version = 7;
        private readonly List<object> products = new List<object>();
        private readonly List<object> components = new List<object>();
        private readonly List<object> packages = new List<object>();

        /// <summary>
        /// Adds a product with a single Core feature that lists one component, and adds that
        /// component too. productId defaults to p- plus componentId, the same id AddPackage gives a
        /// package, so a package of that component belongs to a product added without an explicit
        /// id. For example, componentId abc yields product p-abc and feature f-abc.
        /// </summary>
        public Catalog AddProduct(string name, string productType, string componentName, string componentId, string installType = "Install", string productId = null)
        {
            productId = productId ?? "p-" + componentId;
            products.Add(new
            {
                id = productId, name, displayName = name, productType, description = name + " product",
                features = new[] { new { id = "f-" + componentId, name = "Core", featureType = "Core", productId, components = new[] { componentId } } }
            });
            components.Add(new { id = componentId, name = componentName, displayName = componentName, componentType = "Core", installType });
            return this;
        }

        /// <summary>
        /// A package of the component; with otherVersion it lists first another component of that
        /// version, whose file the server lacks.
        /// </summary>
        public Catalog AddPackage(string componentId, string version, string fileName, long fileSize, string otherVersion = null)
        {
            // The token links the package entry to its file: component abc at version 1.0 gets
            // token t-abc-1.0 and package id pkg-abc-1.0.
            string token = "t-" + componentId + "-" + version;
            var entries = new List<object>
            {
                new
                {
                    componentId, componentType = "Core", version, updateLevel = "NORMAL", updateSchedule = "Anytime",
                    fileTokens = new[] { token },
                    files = new[] { new { tokenId = token, filename = fileName, filesize = fileSize } }
                }
            };
            if (otherVersion != null)
            {
                // Inserting at index 0 puts the other component first in componentsV2; its entry
                // carries a token but no files list.
                entries.Insert(0, new { componentId = "other-" + componentId, componentType = "Library", version = otherVersion, fileTokens = new[] { "t-other" } });
            }
            packages.Add(new
            {
                id = "pkg-" + componentId + "-" + version, version, targetOS = "Linux", targetArch = "any", releaseBranch = "Production",
                productId = "p-" + componentId, filename = fileName, installType = "Install",
                componentsV2 = entries
            });
            return this;
        }

        public object ToJson() => new { version = Version, lastChanged = "2026-12-01T00:00:00Z", products, components, packages, productSuites = new object[0] };
    }
}
