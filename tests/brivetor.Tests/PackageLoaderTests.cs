/*
 * Calls PackageLoader, QCCWriter, QCCReader and Sfx directly inside the test process rather than
 * through the built program. LoadPackage fills a RuntimeInfo from the file named by its
 * PackageFile. Each test that loads calls the static ResetPackage in finally, whether or not its
 * asserts pass. The remaining tests write a raw object or stream with QCCWriter and check what can
 * be read back or written.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using PelsaNix;
using Xunit;

namespace Talvavan.BRIVETOR.Tests
{
    public class PackageLoaderTests
    {
        [Fact]
        public void WrittenPackageLoadsBackWithItsFiles()
        {
            using (var temp = new TempFolder())
            {
                string target = temp.File("target");
                string package = new TestPackage("Loader Test", "1.2.3", target)
                    .AddFile(temp.File("a.txt", "first file"), "a.txt")
                    .AddFile(temp.File("b.txt", "second file"), @"sub\b.txt")
                    .Write(temp.File("loader.brivetor"));

                // Only PackageFile is set here; LoadPackage fills Package, TargetFolder and
                // BRIVETORReader from that file.
                var info = new PelsaNix.RuntimeInfo { PackageFile = package };
                try
                {
                    Assert.Equal(ResultCode.OK, PackageLoader.LoadPackage(info));
                    Assert.Equal("Loader Test", info.Package.Properties.DisplayName);
                    Assert.Equal("1.2.3", info.Package.Properties.Version);
                    // A package built by TestPackage loads with TargetOS set to Windows.
                    Assert.Equal(TargetOS.Windows, info.Package.Properties.TargetOS);
                    Assert.Equal(target, info.TargetFolder);

                    var files = info.Package.Filesets[0].Filelist;
                    Assert.Equal(2, files.Count);
                    // DestPath keeps the backslash given to AddFile, and files appear in the order
                    // they were added.
                    Assert.Equal(@"sub\b.txt", files[1].DestPath);
                    foreach (var (file, text) in new[] { (files[0], "first file"), (files[1], "second file") })
                    {
                        // Each file is read by its ID through the loaded reader into a separate
                        // copy named after that ID, then compared with the text written to its
                        // source.
                        string copy = temp.File("copy" + file.ID);
                        Assert.True(info.BRIVETORReader.ReadToFile(copy, file.ID));
                        Assert.Equal(text, File.ReadAllText(copy));
                    }
                }
                finally
                {
                    PackageLoader.ResetPackage();
                }
            }
        }

        [Fact]
        public void DamagedPackageIsRejected()
        {
            using (var temp = new TempFolder())
            {
                string package = new TestPackage("Damaged", "1.0.0", temp.File("target"))
                    .AddFile(temp.File("a.txt", "text"), "a.txt")
                    .Write(temp.File("damaged.brivetor"));
                byte[] bytes = File.ReadAllBytes(package);
                // Cutting the file to half its length, for example 1000 bytes to 500, must make
                // loading fail with BadFile or ReadError and set the message type to Error.
                File.WriteAllBytes(package, bytes.Take(bytes.Length / 2).ToArray());

                var info = new PelsaNix.RuntimeInfo { PackageFile = package };
                try
                {
                    ResultCode result = PackageLoader.LoadPackage(info);
                    Assert.True(result == ResultCode.BadFile || result == ResultCode.ReadError, result.ToString());
                    Assert.Equal(ProgressMessageType.Error, info.messageType);
                }
                finally
                {
                    PackageLoader.ResetPackage();
                }
            }
        }

        [Fact]
        public void SelfExtractingPackageIsReadWithTheCallersKey()
        {
            using (var temp = new TempFolder())
            {
                // The same QCCParameters object is given to the writer and to the reader, so the
                // executable is read with the parameters the package was written with.
                var parameters = new QCCParameters(false);
                string package = temp.File("keyed.brivetor");
                using (var writer = new QCCWriter(package, parameters))
                {
                    Assert.True(writer.WriteObject("keyed text"));
                }
                string sfx = temp.File("keyed.exe");
                // The extractor is a text file, not a program, because the test only reads the
                // package back out of the executable; the result of CreateSfx is ignored.
                Sfx.CreateSfx(temp.File("extractor.bin", "extractor"), package, sfx, null, null);

                using (var reader = new QCCReader(sfx, parameters))
                {
                    Assert.Equal("keyed text", reader.ReadObject<string>());
                }
            }
        }

        [Fact]
        public void BlockThatCannotBeWrittenIsReported()
        {
            // GZipStream does not support Length, so WriteStream is expected to return false for
            // it rather than throw.
            using (var unsized = new GZipStream(new MemoryStream(), CompressionMode.Decompress))
            using (var writer = new QCCWriter(new MemoryStream()))
            {
                Assert.False(writer.WriteStream(unsized));
            }
        }
    }
}
