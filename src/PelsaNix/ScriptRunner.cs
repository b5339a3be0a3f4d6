/*
 * Runs each row of a script table as an external command through Shell, after BRIVETORAlias
 * resolves aliases in the command and arguments. A row fails when its command cannot be started or
 * exits with a nonzero code. The first failing row that may not fail stops the run. errorMessage
 * holds the message of the last failure, so it can be set even when the method returns true
 * because only CanFail rows failed.
 */
using System.Data;

namespace PelsaNix
{
    /// <summary>
    /// Runs a package's script table: one command a row (columns Command, Arguments and CanFail),
    /// with the package's aliases resolved, in row order.
    /// </summary>
    public static class ScriptRunner
    {
        public static bool RunScripts(SerializableTable scripts, RuntimeInfo info, out string errorMessage)
        {
            errorMessage = null;
            // A null table, or one without a Command column, counts as success and runs nothing.
            if (scripts == null || !scripts.Columns.Contains("Command"))
            {
                return true;
            }
            foreach (DataRow row in scripts.Rows)
            {
                string command = Resolve(Util.GetColumnValue(row, "Command"), info);
                // Rows whose command resolves to blank are skipped, not treated as failures.
                if (string.IsNullOrWhiteSpace(command))
                {
                    continue;
                }
                string arguments = Resolve(Util.GetColumnValue(row, "Arguments"), info);
                bool canFail = Util.GetColumnValue(row, "CanFail", false);
                // Standard output and standard error come back together as one text, and there is
                // no timeout. Success needs both a started process and exit code 0.
                if (Shell.executeShellCommand(command, arguments, out string output, out int exitCode) && exitCode == 0)
                {
                    QLogger.Log("Script {0} {1} done: {2}", command, arguments, output);
                    continue;
                }
                // The exit code stays -1 when the command could not be started.
                errorMessage = string.Format("Script {0} {1} failed with exit code {2}: {3}", command, arguments, exitCode, output);
                if (!canFail)
                {
                    QLogger.LogError(errorMessage);
                    return false;
                }
                QLogger.LogWarning(errorMessage);
            }
            return true;
        }

        private static string Resolve(string text, RuntimeInfo info)
        {
            // A null userArgs is passed on as an empty string.
            return BRIVETORAlias.ResolveVariables(text, info.Package, info.ResourceFolder, info.TargetFolder, info.GUIMode, info.userArgs ?? "");
        }
    }
}
