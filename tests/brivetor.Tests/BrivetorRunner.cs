using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Talvavan.BRIVETOR.Tests
{
    /// <summary>
    /// Runs the built brivetor.exe under Mono as a user would, one process a run, since the
    /// command line is parsed into statics once a process.
    /// </summary>
    public static class BrivetorRunner
    {
        public static readonly string Exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "brivetor.exe");

        /// <summary>
        /// The home folder of the runs: the sign-in token and the user's files live there.
        /// </summary>
        public static string Home = Path.Combine(Path.GetTempPath(), "brivetor-test-home");

        public static (int ExitCode, string Output) Run(params string[] args) => RunExe(Exe, args);

        public static (int ExitCode, string Output) RunExe(string exe, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["HOME"] = Home;
            using (var process = Process.Start(start))
            {
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>
        /// Mono splits the argument string as a shell does, where a backslash escapes.
        /// </summary>
        private static string Quote(string arg)
        {
            arg = arg.Replace("\\", "\\\\");
            return arg.Contains(" ") || arg.Length == 0 ? "\"" + arg + "\"" : arg;
        }
    }
}
