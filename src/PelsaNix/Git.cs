/*
 * Runs git command lines as child processes against one remote URL and branch, using a working
 * directory held by the instance. Most operations build a command string and pass it to
 * GitShellWrapper, which calls ExecuteShellCommand and maps a run that exited in time with exit
 * code 0 to ResultCode.OK and anything else to ResultCode.Error. Exceptions thrown while building
 * a command go to Clo.ExceptionLogger. When both a user name and a token are set, AddCredentails
 * puts them into the URL used by pull, clone, ls-remote and push, and RemoveCreds strips them from
 * logged text. The update methods change the fields that later calls read.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace PelsaNix
{
    class Git
    {
        #region Constants
        /// <summary>
        /// 1800000 ms is 30 minutes. ExecuteShellCommand falls back to this value whenever it
        /// receives a timeout of zero or less, such as the -1 the callers in this class pass.
        /// </summary>
        public const int  SHELL_CMD_TIMEOUT = 1800000;
        #endregion
        private string workingDirectory;
        private string branch;
        private string gitUserName;
        private string gitToken;
        private string gitUrl;
        private bool submodulePresent;
        /// <summary>
        /// A -c option sets configuration for that single git run only. An empty credential.helper
        /// value clears the helper list, so no stored helper is consulted.
        /// </summary>
        private string credentialHelper = "-c credential.helper=\"\"";
        private string recurseSubmodule = " --recurse-submodules";

        public Git(string workingDirectory, string gitUrl, string branch, string gitUserName, string gitToken, bool submodulePresent = false)
        {
            this.workingDirectory = workingDirectory;
            this.branch = branch;
            this.gitUserName = gitUserName;
            this.gitToken = gitToken;
            this.gitUrl = gitUrl;
            this.submodulePresent = submodulePresent;
        }

        public void updateWorkingDirectory(string workingDirectory)
        {
            this.workingDirectory = workingDirectory;
        }
        public void updateGitBranch(string branch)
        {
            this.branch = branch;
        }
        public void updateGitRepoUrl(string gitUrl)
        {
            this.gitUrl = gitUrl;
        }

        public void updateCreds(string gitUserName, string gitToken)
        {
            this.gitUserName = gitUserName;
            this.gitToken = gitToken;
        }

        #region GIT API FUNCTIONS
        /// <summary>
        /// Runs through Shell.executeShellCommand rather than GitShellWrapper, but maps the outcome
        /// the same way: OK only when the command ran and exited with code 0.
        /// </summary>
        public ResultCode Pull()
        {
            try
            {
                string output = string.Empty;
                string gitCredentials = AddCredentails();
                string branchName = !string.IsNullOrEmpty(branch) ? branch : "";
                string submodule = submodulePresent ? recurseSubmodule : "";
                // With the branch "dev" and submodules on, the command ends in "pull <url> dev
                // --recurse-submodules". The URL carries the credentials when they are set.
                string cmd = "git " + credentialHelper + " pull " + gitCredentials + " " + branchName + " " + submodule;

                
                int timeout = -1; // use the default timeout
                int exitcode = -1;
                string stdOutput = null;

                bool cmdRunFlag = Shell.executeShellCommand(cmd, null, out stdOutput, out exitcode,
                    null,
                    timeout,
                    workingDirectory);

                QLogger.Log("Command execution " + (cmdRunFlag ? "OK" : "FAILED") + $", exitcode = {exitcode}");

                if (!cmdRunFlag || exitcode != 0)
                {
                    output += $"Script failed with exitcode {exitcode}: {cmd}";

                    if (!string.IsNullOrEmpty(stdOutput))
                    {
                        output += "\nScript output: " + stdOutput;
                    }
                    return ResultCode.Error;
                }
                else
                {
                    return ResultCode.OK;
                }
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing pull command");
            }
        }

        /// <summary>
        /// removes the credential helper from the local git configuration of the working directory
        /// </summary>
        public ResultCode DisableCredCaching()
        {
            // --local edits only the configuration of the repository in workingDirectory. git
            // config --unset exits non-zero when the key is not set, which maps to
            // ResultCode.Error.
            string cmd = "git config --local --unset credential.helper";
            string output; // we do not interpret, but trace it for now

            return GitShellWrapper(cmd, out output);
        }


        /// <summary>
        /// Unlike pull, push and ls-remote, clone passes no credential.helper override. The clone
        /// lands in a subfolder of workingDirectory, and --single-branch limits it to the given
        /// branch, or to the remote's default branch when none is set.
        /// </summary>
        public ResultCode Clone(bool bareClone = false)
        {
            try
            {
                string gitCredentials = AddCredentails();
                string branchName = !string.IsNullOrEmpty(branch) ? "-b " + branch : "";
                string submodule = submodulePresent ? recurseSubmodule : "";
                string bare = bareClone ? "--bare" : "";
                // With bareClone set and the branch "main", this builds "git clone --bare -b main
                // --single-branch <url> ".
                string cmd = "git clone " + bare + " " + branchName + " --single-branch " + gitCredentials + " " + submodule;

                string output; // we do not interpret, but trace it for now
                ResultCode result = GitShellWrapper(cmd, out output);
                if (result == ResultCode.OK && gitCredentials != gitUrl)
                {
                    // The clone's origin is set back to the URL without the user name and token, so
                    // its configuration does not keep them. Git names the folder after the URL.
                    string cloneFolder = gitUrl.TrimEnd('/');
                    // Trace: ".../team/tool.git/" loses the slash, keeps "tool.git" after the last
                    // slash, drops ".git" to give "tool", and a bare clone adds it back as
                    // "tool.git".
                    cloneFolder = cloneFolder.Substring(cloneFolder.LastIndexOf('/') + 1);
                    cloneFolder = (cloneFolder.EndsWith(".git") ? cloneFolder.Substring(0, cloneFolder.Length - 4) : cloneFolder) + (bareClone ? ".git" : "");
                    // -C makes git run inside the clone folder, resolved relative to
                    // workingDirectory.
                    result = GitShellWrapper("git -C \"" + cloneFolder + "\" remote set-url origin " + gitUrl, out output);
                }
                return result;
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing clone command");
            }
        }

        /// <summary>
        /// --exit-code makes git exit with status 2 when no matching head exists, so a missing
        /// branch becomes ResultCode.Error. On success, output holds lines of the form
        /// "&lt;hash&gt;&lt;tab&gt;refs/heads/&lt;branch&gt;".
        /// </summary>
        public ResultCode LsRemote(out string output)
        {
            output = null;
            try
            {
                string gitCredentials = AddCredentails();
                string branchName = !string.IsNullOrEmpty(branch) ? branch : "";
                string cmd = "git " + credentialHelper + " ls-remote --exit-code --heads " + gitCredentials + " " + branchName + " ";
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing ls-remote command");
            }
        }

        /// <summary>
        /// No remote or refspec follows the URL, so git decides which branch to push. pushTags adds
        /// the tag option to the same command.
        /// </summary>
        public ResultCode Push(bool pushTags = false)
        {
            try
            {
                string gitCredentials = AddCredentails();
                string tags = pushTags ? "--tag" : "";
                string cmd = "git " + credentialHelper + " push " + gitCredentials + " " + tags;

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing push command");
            }
        }

        public ResultCode Init()
        {
            try
            {
                string cmd = "git init";

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing init command");
            }
        }

        public ResultCode Remote()
        {
            try
            {
                // Uses the URL without credentials, so the stored origin holds no token. The
                // command fails if an origin already exists.
                string cmd = "git remote add origin " + gitUrl;

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing remote add command");
            }
        }

        public ResultCode Commit(string commitMsg)
        {
            try
            {
                // Inner double quotes are escaped so they do not end the quoted message. For
                // example, say "hi" becomes -m "say \"hi\"". A null message yields -m "".
                string cmd = "git commit -m" + " \"" + commitMsg?.Replace("\"", "\\\"") + "\"";

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing commit command");
            }
        }

        public ResultCode Tag(string tagName)
        {
            try
            {
                // tagName is appended as given, with no quoting.
                string cmd = "git tag " + tagName;

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing tag command");
            }
        }

        /// <summary>
        /// -b creates a new branch named after the branch field and fails if that branch exists.
        /// --orphan instead starts a branch that has no parent commits.
        /// </summary>
        public ResultCode Checkout(bool isOrphan=false)
        {
            try
            {
                string orphan = isOrphan ? "--orphan" : "-b";
                string cmd = "git checkout " + orphan + " " + branch;

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing checkout command");
            }
        }

        public ResultCode SubModule(string subcmd = "", string param = "")
        {
            try
            {
                // With the default empty arguments this is "git submodule  ", which reports
                // submodule status.
                string cmd = "git submodule " + subcmd + " " + param;

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing submodule command");
            }
        }

        public ResultCode Add(string arg)
        {
            try
            {
                // arg is appended verbatim, so it may hold several paths or options.
                string cmd = "git add " + arg;

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing submodule command");
            }
        }
        public ResultCode Rm(string arg)
        {
            try
            {
                string cmd = "git rm " + arg;

                string output; // we do not interpret, but trace it for now
                return GitShellWrapper(cmd, out output);
            }
            catch (Exception e)
            {
                return ExceptionLogger(e, "Exception occured while executing submodule command");
            }
        }

        public ResultCode GetLatestCommitID(out string output)
        {
            // %H prints the full hash of HEAD. output ends with the line break that the capture
            // appends.
            string cmd = "git log --format=\"%H\" -n 1";

            return GitShellWrapper(cmd, out output);
        }
        #endregion

        private string AddCredentails()
        {
            string gitCredentials = string.Empty;
            if (!string.IsNullOrEmpty(gitUserName) && !string.IsNullOrEmpty(gitToken))
            {
                // git repo with user:token@
                gitCredentials = gitUrl.Replace("https://", "https://" + gitUserName + ":" + gitToken + "@").Replace("http://", "http://" + gitUserName + ":" + gitToken + "@");
            }
            else
            {
                gitCredentials = gitUrl;
            }
            return gitCredentials;
        }

        #region GIT WRAPPER FUNCTIONS
        /// <summary>
        /// Passes -1 as the timeout, so ExecuteShellCommand uses SHELL_CMD_TIMEOUT. output receives
        /// the combined stdout and stderr text.
        /// </summary>
        public ResultCode GitShellWrapper(string cmd, out string output)
        {
            string error = string.Empty;
            int timeout = -1; // use the default timeout
            output = null;
            int exitcode = -1;

            // launch the process
            bool cmdRunFlag = ExecuteShellCommand(cmd, null, out output, out exitcode,
                                                        null,
                                                        timeout,
                                                        workingDirectory);

            QLogger.Log("Command execution " + (cmdRunFlag ? "OK" : "FAILED") + $", exitcode = {exitcode}");

            if (!cmdRunFlag || exitcode != 0)
            {
                error += $"Script failed with exitcode {exitcode}: {cmd}";

                if (!string.IsNullOrEmpty(output))
                {
                    error += "\nScript output: " + output;
                }


                return ResultCode.Error;

            }
            else
            {
                return ResultCode.OK;
            }
        }

        /// <summary>
        /// Splits command into an executable and its arguments, appends the extra arguments, and
        /// starts the process without the OS shell. Stdout and stderr lines are captured into one
        /// buffer in arrival order. Returns true only when the process exited within the timeout.
        /// It returns false after a timeout, a failed start or an exception; in those cases
        /// exitcode stays 0.
        /// </summary>
        public bool ExecuteShellCommand(string command, string arguments, out string output, out int exitcode,
                            Action<string> stdoutCallback = null,
                            int timeout = SHELL_CMD_TIMEOUT,
                            string workingDirectory = null)
        {
            bool processExited = false;
            output = string.Empty;
            StringBuilder outputBuilder = new StringBuilder();
            exitcode = 0;
            // Each stream raises one event with null Data when it ends, so a count of 2 means both
            // streams have finished.
            int EOF = 0;

            if (timeout <= 0) timeout = SHELL_CMD_TIMEOUT;

            string exename;
            string args;
            Util.splitCommandLine(command, out exename, out args);

            Util.UpdateProcessEnvVar();

            try
            {
                using (var p = new Process())
                {
                    ProcessStartInfo startinfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = exename.Trim().Trim('"'),
                        Arguments = (args + " " + arguments).Trim(),

                        UseShellExecute = false, // Do not use OS shell
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        RedirectStandardInput = true,
                        CreateNoWindow = true, // We don't need new window
                    };

                    if (workingDirectory != null)
                    {
                        startinfo.WorkingDirectory = workingDirectory;
                    }

                    p.StartInfo = startinfo;

                    string cmdTrace = "Running command: " + startinfo.FileName + " " + startinfo.Arguments;
                    RemoveCreds(ref cmdTrace);
                    // File.Exists is false for a bare name such as "git" that is found through
                    // PATH, so this only logs a warning and the process still starts.
                    if (!File.Exists(startinfo.FileName))
                    {
                        QLogger.Log("Warning: File not found! (may be normal for cmd shell commands)" );
                    }

                    // Both streams share this handler, which can run on other threads. The lock
                    // orders appends to the shared buffer. Exceptions inside the handler,
                    // including those from stdoutCallback, are swallowed so capture continues.
                    DataReceivedEventHandler datahandler = (sender, e) => {
                        try
                        {
                            lock (outputBuilder)
                            {
                                if (e.Data == null)
                                    EOF++;
                                else
                                {
                                    outputBuilder.AppendLine(e.Data);
                                    if (stdoutCallback != null)
                                    {
                                        stdoutCallback(e.Data);
                                    }
                                }
                            }
                        }
                        catch
                        { }
                    };

                    p.OutputDataReceived += datahandler;
                    p.ErrorDataReceived += datahandler;

                    if (p.Start())
                    {
                        // The asynchronous reads can begin only after Start has succeeded.
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();

                        // wait for the command to complete
                        processExited = p.WaitForExit(timeout);
                        if (processExited)
                        {
                            p.WaitForExit(); // lets the asynchronous reads reach the end of the output
                        }

                        // Cancelling stops further callbacks into outputBuilder before it is read.
                        p.CancelOutputRead();
                        p.CancelErrorRead();

                        if (!processExited)
                        {
                            // The killed process gets one second to end. exitcode keeps its
                            // initial 0, so only the false return value marks this failure.
                            p.Kill();
                            p.WaitForExit(1000); // time to exit
                            outputBuilder.AppendLine("Process killed after timeout!");
                            output = outputBuilder.ToString();
                        }
                        else
                        {
                            // process exited so wait until all asynchronous output capture
                            // is completed (EOF) with a max time limit
                            DateTime hungup = DateTime.Now.AddSeconds(2);
                            // Polls every 100 ms, at most about 20 times within the 2-second
                            // limit, until both end-of-stream markers arrive.
                            while (EOF != 2 && DateTime.Now < hungup)
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            exitcode = p.ExitCode;
                            output = outputBuilder.ToString();
                        }

                        // An empty capture is logged as "<empty>"; otherwise the output starts on
                        // its own line.
                        string cmdResults = output != string.Empty ? ("\n" + output) : "<empty>";
                        RemoveCreds(ref cmdResults);
                        QLogger.Log("Command output: " + cmdResults);
                    }
                }
            }
            catch (Exception e)
            {

                // When arguments is null, the message ends with a trailing space. The text is
                // passed through RemoveCreds before it is logged.
                string cmdError = "Exception running command: " + command + " " + arguments;
                RemoveCreds(ref cmdError);
                QLogger.LogException(e, cmdError);
                output = string.Empty;
            }
            return processExited;
        }
        private void RemoveCreds(ref string output)
        {
            if (!string.IsNullOrEmpty(gitUserName) && output.Contains(gitUserName))
            {
                output = output.Replace(gitUserName + ":", "");
            }
            if (!string.IsNullOrEmpty(gitToken) && output.Contains(gitToken))
            {
                output = output.Replace(gitToken + "@", "");
            }
        }

        /// <summary>
        /// Delegates to Clo.ExceptionLogger and returns the ResultCode that it gives.
        /// </summary>
        private ResultCode ExceptionLogger(Exception e, string msg)
        {
            return Clo.ExceptionLogger(e, msg);
        }
        #endregion



    }
}
