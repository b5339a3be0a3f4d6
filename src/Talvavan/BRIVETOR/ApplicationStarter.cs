using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text.RegularExpressions;
using PelsaNix;

namespace Talvavan.BRIVETOR
{
    class ApplicationStarter
    {
        /// <summary>
        /// Start an application installed by BRIVETOR
        /// </summary>
        /// <param name="args">Applications args as list, first item is the application, including -product if necessary (args[0] would then read app.exe -product foo). See optional wait</param>
        /// <param name="wait">Might not be a feature, per say</param>
        /// <returns>OK if the app was found and the args were valid -- reutrn codes will be passed up from the spawned app</returns>
        public static ResultCode Start(List<string> args, bool wait = false)
        {
            if ((args == null) || (args.Count == 0))
            {
                Program.PrintMessage("[BRIVETOR] Missing Start args", true);
                return ResultCode.InvalidSyntax;
            }
            var appName = args[0];
            // Everything after the first item is joined with single spaces. Arguments that contain
            // spaces lose their grouping.
            var arguments = (args.Count > 1) ? string.Join(" ", args.GetRange(1, args.Count - 1)) : null;
            string product = null;
            // An optional leading "$name\" prefix selects the product. For "$foo\app.exe", group 1
            // is "$foo\" and group 2 is "app.exe"; the lazy match stops at the first backslash.
            var appRegEx = Regex.Match(appName, "^(\\$.+?\\\\)?(.+)$");
            if (appRegEx.Success)
            {
                if (!string.IsNullOrEmpty(appRegEx.Groups[1].Value))
                {
                    // Strip the trailing backslash and the leading dollar sign so that only the
                    // product name is compared.
                    product = appRegEx.Groups[1].Value.Trim('\\').Trim('$');
                }
                appName = appRegEx.Groups[2].Value;
            }
            // A name without a runnable extension gets ".exe", so "tool" resolves to "tool.exe"
            // while "setup.cmd" stays as it is.
            if (!Regex.IsMatch(appName, "\\.(exe|com|bat|cmd)$", RegexOptions.IgnoreCase))
            {
                appName += ".exe";
            }
            List<PackageInfo> products = ProductHelper.GetInstalledPackages(true);
            // Product and component names are compared case-insensitively. With no product given,
            // every installed package is searched.
            products = products?.Where(p => product == null || p.productName?.ToLower() == product.ToLower() || p.componentName?.ToLower() == product.ToLower()).ToList();
            if ((products == null) || (products.Count == 0))
            {
                Program.PrintMessage("[BRIVETOR] " + (product == null ? "No BRIVETOR products are installed." : ("Product '" + product + "' is not installed.")), true);
                return ResultCode.NotInstalled;
            }
            // The first package in list order whose install folder holds the file wins, and later
            // matches are never run.
            foreach (var productInfo in products)
            {
                var appPath = Util.safePathCombine(productInfo.installLocation, appName, false);
                if (System.IO.File.Exists(appPath))
                {
                    int exitCode = 0;
                    if (!Shell.executeShellCommand(appPath, arguments, out exitCode, wait, false))
                    {
                        Program.PrintMessage("[BRIVETOR] Failed to run application!", true);
                        return ResultCode.ScriptRunError;
                    }
                    // The spawned process's exit code is passed up as the result code.
                    return (ResultCode)exitCode;
                }
            }
            
            Program.PrintMessage("[BRIVETOR] ERROR: Cannot find specified application.", true);
            return ResultCode.FileNotFound;
        }
    }
}
