/*
 * Builds packages and scratch state for the tests. TestPackage fills a BRIVETORPackage with fixed
 * properties and one Content fileset installed to a custom folder, lets callers chain files and
 * one-row tables onto it, and Write packs it with QCCWriter, descriptor first, then each file in
 * the order added. TempFolder gives each test a uniquely named folder removed on dispose.
 * MonoRegistry reads and writes Mono's file-based registry directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PelsaNix;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// Writes a small package with the project's own QCCWriter: the descriptor, then each content
    /// file as its own block, installed into a custom folder.
    /// </summary>
    public class TestPackage
    {
        /// <summary>
        /// Public, so tests can set further fields before Write.
        /// </summary>
        public BRIVETORPackage Package = new BRIVETORPackage();
        public BRIVETORFileset Content = new BRIVETORFileset("Content") { SetType = BRIVETORFileType.Content };
        private readonly List<string> sources = new List<string>();

        public TestPackage(string name, string version, string targetFolder, Guid? componentId = null)
        {
            Package.Name = name;
            Package.Properties.DisplayName = name;
            Package.Properties.Company = "Talvavan";
            Package.Properties.Version = version;
            // A given componentId lets a caller use a known id, as the service fixture does;
            // otherwise a new one is generated.
            Package.Properties.ComponentID = componentId ?? Guid.NewGuid();
            Package.Properties.TargetOS = TargetOS.Windows;
            Package.Properties.TargetArch = TargetArch.x64;
            Package.Settings["txtProductName"] = name;
            Package.Settings["txtComponentName"] = name;
            Package.Settings["chkBoxSharedComponent"] = "False";
            Package.Settings["CreateDefaultReg"] = "False";
            // A Custom destination puts files under targetFolder; for example, eol.txt ends up at
            // <targetFolder>/eol.txt.
            Content.Settings["dropSetDestination"] = "Custom";
            Content.Settings["txtSetDestination"] = targetFolder;
            Package.Filesets.Add(Content);
        }

        public TestPackage AddEnvironmentVariable(string name, string value)
        {
            // Each call replaces the whole table, so only the last variable added is kept. The
            // same holds for the two methods below.
            Package.EnvironmentVariables = Table(new[] { "Profile", "Name", "Value", "NoUninstall" }, "Machine", name, value, "False");
            return this;
        }

        public TestPackage AddRegistryValue(string keyPath, string valueName, string data)
        {
            Package.RegistryCreate = Table(new[] { "Hive", "KeyPath", "ValueName", "Type", "ValueData", "CanFail", "NoUninstall" },
                "HKLM", keyPath, valueName, "String", data, "False", "False");
            return this;
        }

        public TestPackage AddRequiredComponent(string name, string minVersion)
        {
            Package.RequiredComponents = Table(new[] { "ComponentName", "Embed", "MinVersion", "MaxVersion", "Condition", "Uninstall" },
                name, "False", minVersion, "", "", "False");
            return this;
        }

        /// <summary>
        /// Builds a table with the given columns and a single row whose values follow the columns
        /// in order.
        /// </summary>
        private static SerializableTable Table(string[] columns, params object[] row)
        {
            var table = new SerializableTable();
            foreach (string column in columns)
            {
                table.Columns.Add(column);
            }
            table.Rows.Add(row);
            return table;
        }

        public TestPackage AddFile(string sourcePath, string destPath)
        {
            // The order of sources is also the order in which Write writes the blocks: the first
            // file added is block 2, the second is block 3.
            sources.Add(sourcePath);
            // Block 1 is the descriptor, so file n is block n + 1.
            Content.Filelist.Add(new BRIVETORFileInfo(sources.Count + 1, BRIVETORFileType.Content, new FileInfo(sourcePath), destPath));
            return this;
        }

        public string Write(string path)
        {
            // The writer is disposed before the path is returned, so the package is complete when
            // the caller uses it.
            using (var writer = new QCCWriter(path, new QCCParameters(true, CompressMethod.GZIP)))
            {
                writer.WriteObject(Package);
                foreach (string source in sources)
                {
                    writer.WriteFile(source);
                }
            }
            return path;
        }
    }

    /// <summary>
    /// A folder that is removed with the test.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// The N format gives 32 hex digits with no hyphens, so each instance gets a new folder
        /// name.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brivetor-test-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        /// <summary>
        /// Returns the path in every case but writes a file only when text is given, so the path
        /// can also serve as a destination or target folder.
        /// </summary>
        public string File(string name, string text = null)
        {
            string path = System.IO.Path.Combine(Path, name);
            if (text != null)
            {
                System.IO.File.WriteAllText(path, text);
            }
            return path;
        }

        public void Dispose()
        {
            // An IOException during deletion is ignored, so cleanup cannot fail a test; other
            // exceptions still propagate.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    public static class MonoRegistry
    {
        /// <summary>
        /// Mono keeps the registry in folders, and a process does not see keys that another one
        /// deleted once it has read them, so this looks at the key's folder.
        /// </summary>
        public static bool KeyExists(string hklmKey) => Directory.Exists(KeyFolder(hklmKey));

        /// <summary>
        /// For example, SOFTWARE\X becomes &lt;root&gt;/LocalMachine/software/x. The root is
        /// MONO_REGISTRY_PATH when it is set, otherwise /etc/mono/registry.
        /// </summary>
        private static string KeyFolder(string hklmKey) => Path.Combine(
            Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine", hklmKey.ToLowerInvariant().Replace('\\', '/'));

        /// <summary>
        /// A value of a key, read from the key's file for the same reason.
        /// </summary>
        public static string ReadValue(string hklmKey, string name) =>
            XElement.Load(Path.Combine(KeyFolder(hklmKey), "values.xml")).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value;

        /// <summary>
        /// The machine environment key. The path of its values file is computed once, when the
        /// class is initialised.
        /// </summary>
        public const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>
        /// The file of the machine's environment variables, written as a file too.
        /// </summary>
        public static readonly string EnvironmentFile = Path.Combine(KeyFolder(EnvironmentKey), "values.xml");

        /// <summary>
        /// Creates the key's folder if needed, then overwrites values.xml so that it holds exactly
        /// the given variables, each with type expand.
        /// </summary>
        public static void WriteEnvironment(params (string Name, string Value)[] values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(EnvironmentFile));
            new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v.Name), new XAttribute("type", "expand"), v.Value))).Save(EnvironmentFile);
        }
    }
}
