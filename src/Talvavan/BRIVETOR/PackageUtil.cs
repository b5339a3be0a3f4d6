/*
 * Offers two static helpers. One tells whether a product, feature and component-type triple marks
 * a stand-alone core component. The other searches the .NET Framework tree for regasm.exe and
 * keeps the copy with the highest major file version.
 */
using PelsaNix;
using System;
using System.Diagnostics;
using System.IO;

namespace Talvavan.BRIVETOR
{
    internal class PackageUtil
    {
        public static bool IsStandAloneCoreComponent(string productName, string featureName, string componentType)
        {
            // Nulls become empty strings, so the test below cannot throw.
            string _productname = productName != null ? productName : string.Empty;
            string _featurename = featureName != null ? featureName : string.Empty;
            string _componentType = componentType != null ? componentType : string.Empty;
            // True only for a nonempty product, a feature name containing "Core" (case-sensitive)
            // and an exact component-type match.
            if (_productname != string.Empty && _featurename.Contains("Core") && _componentType == PelsaNix.Constants.CoreComponentType)
            {
                return true;
            }
            return false;
        }

        public static string GetRegasmPath(bool Is64)
        {
            String regasmpath = String.Empty;
            string[] files = Directory.GetFiles(Environment.ExpandEnvironmentVariables(Is64 ? "%windir%\\Microsoft.NET\\Framework64": "%windir%\\Microsoft.NET\\Framework"), "regasm.exe", SearchOption.AllDirectories);
            FileVersionInfo finfo = null;
            FileVersionInfo finfo_exist = null;
            foreach (var regasmFile in files)
            {
                finfo = FileVersionInfo.GetVersionInfo(regasmFile);
                if (finfo_exist == null)
                {
                    regasmpath = regasmFile;
                    finfo_exist = finfo;
                }
                else if (finfo.FileMajorPart >= finfo_exist.FileMajorPart)
                {
                    regasmpath = regasmFile;
                    finfo_exist = finfo;
                }

            }
            // Empty when no regasm.exe was found.
            return regasmpath;
        }
    }
}
