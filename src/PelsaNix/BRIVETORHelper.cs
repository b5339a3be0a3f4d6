/*
 * Answers questions about package files on disk by opening them with QCCReader: whether the
 * container reports itself valid, whether an executable is a self-extracting package, and which
 * version string the embedded BRIVETORPackage carries. Each reader is disposed by a using block,
 * and any exception is swallowed, so callers see false or an empty string instead of an error.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using PelsaNix;

namespace PelsaNix
{
    public static class BRIVETORHelper
    {
        public static bool isBRIVETORFile(string path)
        {
            try
            {
                if (File.Exists(path) == false)
                    return false;

                using (var qccReader = new QCCReader(path, null))
                {
                    return qccReader.isQCCValid;
                }
            }
            catch (Exception ex)
            {
                ;
            }

            return false;
        }

        public static bool isBRIVETORFileSfx(string path)
        {
            return Sfx.isSFX(path);
        }

        public static string ReadVersionOfEmbeddedPackage(string path)
        {
            string version = string.Empty;

            try
            {
                if (File.Exists(path) == false)
                    return version;

                using (var qccReader = new QCCReader(path, null))
                {
                    if (!qccReader.isQCCValid)
                        return version;
                    BRIVETORPackage qikpackage = qccReader.ReadObject<BRIVETORPackage>(-1, true);
                    if (qikpackage == null)
                        return version;
                    // The result stays empty when the file is missing, the container is invalid or
                    // no package object is read.
                    version = qikpackage.Properties.Version;
                }
            }
            catch (Exception ex)
            {
                ;
            }

            return version;
        }

    }


}
