using System;
using System.Diagnostics;
using System.Text;

namespace PelsaNix
{
    /// <summary>
    /// Runs external programs. Each method returns false when the program could not be started or
    /// did not finish in time; the exit code is handed back separately.
    /// </summary>
    public static class Shell
    {
        public static bool executeShellCommand(string cmd, string args, out string output)
        {
            return executeShellCommand(cmd, args, out output, out int exitCode);
        }

        /// <summary>
        /// Runs the command and waits for it, collecting what it writes to standard output and
        /// standard error. With args null, cmd holds the whole command line.
        /// </summary>
        public static bool executeShellCommand(string cmd, string args, out string output, out int exitCode,
            string standardInput = null, int timeoutInMilliseconds = -1, string workingDirectory = null)
        {
            output = null;
            exitCode = -1;
            var text = new StringBuilder();
            try
            {
                using (Process process = new Process { StartInfo = CreateStartInfo(cmd, args, workingDirectory, true) })
                {
                    process.StartInfo.RedirectStandardInput = standardInput != null;
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (standardInput != null)
                    {
                        process.StandardInput.Write(standardInput);
                        process.StandardInput.Close();
                    }
                    if (!process.WaitForExit(timeoutInMilliseconds))
                    {
                        QLogger.LogError("Command timed out after {0} ms: {1} {2}", timeoutInMilliseconds, cmd, args);
                        process.Kill();
                        return false;
                    }
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                lock (text) output = text.ToString();
                return true;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to run {0} {1}", cmd, args);
                return false;
            }
        }

        /// <summary>
        /// Starts the command with the console of this process; with wait it waits for the exit
        /// code, else the code is 0 once the program has started.
        /// </summary>
        public static bool executeShellCommand(string cmd, string args, out int exitCode, bool wait, bool hideWindow = true)
        {
            exitCode = -1;
            try
            {
                ProcessStartInfo startInfo = CreateStartInfo(cmd, args, null, false);
                startInfo.CreateNoWindow = hideWindow;
                using (Process process = Process.Start(startInfo))
                {
                    if (wait)
                    {
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }
                    else
                    {
                        exitCode = 0;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to run {0} {1}", cmd, args);
                return false;
            }
        }

        /// <summary>
        /// Runs the command and hands each line it writes to onOutput as it comes.
        /// </summary>
        public static bool executeShellCommandWithConsoleOutput(string cmd, string args, Action<string> onOutput, out int exitCode)
        {
            exitCode = -1;
            try
            {
                using (Process process = new Process { StartInfo = CreateStartInfo(cmd, args, null, true) })
                {
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) onOutput(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) onOutput(e.Data); };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                return true;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to run {0} {1}", cmd, args);
                return false;
            }
        }

        /// <summary>
        /// The program may be quoted; without args, the rest of cmd after the program is its
        /// arguments.
        /// </summary>
        private static ProcessStartInfo CreateStartInfo(string cmd, string args, string workingDirectory, bool redirect)
        {
            string file = cmd.Trim();
            if (args == null)
            {
                int end = file.StartsWith("\"") ? file.IndexOf('"', 1) + 1 : file.IndexOf(' ');
                if (end > 0 && end < file.Length)
                {
                    args = file.Substring(end).Trim();
                    file = file.Substring(0, end);
                }
            }
            QLogger.Log("Running {0} {1}", file, args);
            return new ProcessStartInfo(file.Trim('"'), args ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = redirect,
                RedirectStandardError = redirect,
                WorkingDirectory = workingDirectory ?? ""
            };
        }
    }
}
