/*
 * Keeps one process-wide session and wraps command-line sign-in, login checks and sign-out around
 * it. CurrentSession creates the session on first use. Login, CheckLogin and Logout all go through
 * it, and Downloader uses it after CheckLogin succeeds. Login takes credentials from its
 * arguments, from redirected standard input via ReadStdin, or from a console prompt that reads
 * keys without echo. Each method maps the session's auth status to a result code and prints a
 * message for the user.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using QIKLIB = PelsaNix;
using PelsaNix.RestClient;

using SessionMgmt.LIME;

namespace Talvavan.BRIVETOR
{
    public class LimeLogin
    {
        /// <summary>
        /// Shared by all calls. It is null until CurrentSession is first read or a value is
        /// assigned; setting it to null makes the next read build a new session.
        /// </summary>
        private static QIKLIB.RestClient.Session _session;

        /// <summary>
        /// First use builds the session and registers ReauthenticateCallback, whose body is empty,
        /// so reauthentication status updates do nothing.
        /// </summary>
        public static QIKLIB.RestClient.Session CurrentSession
        {
            get
            {
                if (_session == null)
                {
                    _session = new QIKLIB.RestClient.Session("BRIVETORToolV1", Program.AppVersion.ToString(), "CLI");
                    _session.SetCallback(ReauthenticateCallback);
                }
                return _session;
            }

            set
            {
                _session = value;
            }
        }

        static void ReauthenticateCallback(ReauthStatus status)
        {
        }
        
        /// <summary>
        /// Reads the field instead of CurrentSession, so the check does not create a session and is
        /// false before first use.
        /// </summary>
        private static bool isLoggedIn
        {
            get { return (_session != null && _session.isLoggedIn); }
        }

        /// <summary>
        /// Fills missing credentials from redirected stdin first. If a username was given, the
        /// whole input becomes the password; otherwise the input is split into user and password.
        /// With neither available it only checks the existing login, and with only a username it
        /// prompts for the password.
        /// </summary>
        public static QIKLIB.ResultCode Login ( string username, string password, bool saveCredentials = true, bool useFileToken = false)
        {
            if (username == null || password == null)
            {
                var incoming = ReadStdin();
                if (incoming != null)
                {
                    incoming = incoming.Trim();
                    if (username != null)
                    {
                        password = incoming;
                    }
                    else
                    {
                        // Example: the input "bob" secret pw gives user bob and password secret
                        // pw. Two input lines also work, because \s+ matches the line break and
                        // Trim removes the trailing newline. Input without whitespace does not
                        // match and leaves both null.
                        Match match = Regex.Match(incoming, @"^""?(.+?)""?\s+""?(.+?)""?$");
                        if (match.Success)
                        {
                            username = match.Groups[1].Value;
                            password = match.Groups[2].Value;
                        }
                    }
                }
            }

            if (username == null && password == null)
            {
                return CheckLogin();
            }

            if (username != null && password == null)
            {
                Console.Write("Password: ");
                password = "";
                while (true)
                {
                    // ReadKey(true) hides the typed key. Escape cancels with LoginFail and Enter
                    // ends the input. Every other key, including Backspace, is appended as its
                    // character.
                    var key = Console.ReadKey(true);
                    if (key.Key == ConsoleKey.Escape)
                    {
                        return QIKLIB.ResultCode.LoginFail;
                    }
                    else if (key.Key == ConsoleKey.Enter)
                    {
                        break;
                    }
                    else
                    {
                        password += key.KeyChar;
                    }
                }
            }
            // A password alone leaves the user name empty, which the sign-in refuses.
            username = username ?? string.Empty;
            // Strips surrounding quotes only when the whole text is quoted around at least one
            // character, so a lone quote is kept.
            if (Regex.IsMatch(username, "^\".+\"$"))
            {
                username = username.TrimEnd('"').TrimStart('"');
            }

            if (Regex.IsMatch(password, "^\".+\"$"))
            {
                password = password.TrimEnd('"').TrimStart('"');
            }
            // Only the user name is trimmed; spaces in the password are kept.
            username = username.Trim();
            
            try
            {
                Program.PrintMessage("\rConnecting...\r", false);
                
                var session = CurrentSession;
                // Reading result.Result blocks until Authenticate finishes. The log line reads it
                // first, so the wait happens there.
                var result = Task.Run(() => session.Authenticate(username, password, saveCredentials, useFileToken));
                QLogger.Log(string.Format("QPM Login - user: {0}, result: {1}", username, result.Result));
                switch (result.Result)
                {
                    case AuthStatus.Success:
                        Program.PrintMessage("QPM Login successful.");
                        // On success a login message is sent on the configured IPC channel before
                        // OK is returned.
                        QIKLIB.QIKQPMSyncNotification.SendMessageToQPM3(QIKLIB.Constants.QPM3_IPC_ChannelName, QIKLIB.Constants.QPM3_IPC_Login_Msg);
                        return QIKLIB.ResultCode.OK;
                    case AuthStatus.Failed:
                        Program.PrintMessage("QPM Login failed - please check username and password.");
                        return QIKLIB.ResultCode.LoginFail;
                    case AuthStatus.NoConnection:
                        Program.PrintMessage("QPM Login failed - couldn't connect to QPM server.");
                        return QIKLIB.ResultCode.NoConnection;
                    case AuthStatus.LDAPFailure:
                        Program.PrintMessage("QPM Login failed - " + Session.LDAP_Response);
                        return QIKLIB.ResultCode.LoginFail;
                    default:
                        Program.PrintMessage(String.Format("QPM Login returned an unexpected result ({0})", result.Result));
                        return QIKLIB.ResultCode.Error;
                }
            }
            catch (Exception ex)
            {
                Program.PrintMessage("QPM login Exception:\n" + ex.Message);
                QLogger.LogException(ex, "QPM Login for user " + username + " command failed");
                return QIKLIB.ResultCode.Exception;
            }
        }

        /// <summary>
        /// Returns OK at once when the session is already signed in, unless force is set. Otherwise
        /// it asks the session to validate the stored credentials. silent hides the messages for
        /// every outcome except an expired token.
        /// </summary>
        public static QIKLIB.ResultCode CheckLogin( bool force = false, bool silent = false)
        {
            if (isLoggedIn && !force)
                return QIKLIB.ResultCode.OK;
            try
            {
                if (!silent)
                {
                    Program.PrintMessage("Connecting...");
                }
                var session = CurrentSession;

                // A null reply means no stored credentials exist and is mapped to LoginFail below.
                var oauth = Task.Run(() => session.CheckCredentials()).Result;
                QLogger.Log(string.Format("QPM CheckLogin - user: {0}, result: {1}", (oauth != null)? oauth.username : null, (oauth != null) ? oauth.status : (AuthStatus?)null));
                if (oauth != null)
                {
                    switch (oauth.status)
                    {
                        case AuthStatus.Success:
                            if (!silent)
                            {
                                Program.PrintMessage("QPM is logged in as user '" + oauth.username + "'");
                            }
                            return QIKLIB.ResultCode.OK;
                        case AuthStatus.Failed:
                            if (!silent)
                            {
                                Program.PrintMessage("QPM is not logged in, please login with username and password.");
                            }
                            return QIKLIB.ResultCode.LoginFail;
                        case AuthStatus.NoConnection:
                            if (!silent)
                            {
                                Program.PrintMessage("QPM login check failed - couldn't connect to QPM server.");
                            }
                            return QIKLIB.ResultCode.NoConnection;

                        case AuthStatus.InvalidToken:
                            Program.PrintMessage("QPM Login failed - The saved credentials have expired.");
                            return QIKLIB.ResultCode.LoginFail;

                        default:
                            if (!silent)
                            {
                                Program.PrintMessage(String.Format("QPM Login returned an unexpected result ({0})", oauth.status));
                            }
                            return QIKLIB.ResultCode.Error;
                    }
                }
                else
                {
                    QLogger.Log("No credentials exist");
                    if (!silent)
                    {
                        Program.PrintMessage("QPM is not logged in, please login with username and password.");
                    }
                    return QIKLIB.ResultCode.LoginFail;
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    Program.PrintMessage("QPM CheckLogin Exception:\n" + ex.Message);
                }
                QLogger.LogException(ex, "QPM CheckLogin exception");
                return QIKLIB.ResultCode.Exception;
            }
        }
        
        /// <summary>
        /// Signs out, deletes the file token and sends a logout message on the IPC channel. The
        /// session object itself is kept. CurrentSession creates a session here if none exists.
        /// </summary>
        public static QIKLIB.ResultCode Logout()
        {
            try
            {
                CurrentSession.Logout();
                Program.PrintMessage("QPM session is logged out.");
                QIKLIB.FileTokenManager.DeleteToken();
                QIKLIB.QIKQPMSyncNotification.SendMessageToQPM3(QIKLIB.Constants.QPM3_IPC_ChannelName, QIKLIB.Constants.QPM3_IPC_Logout_Msg);

                return QIKLIB.ResultCode.OK;
            }
            catch (Exception ex)
            {
                Program.PrintMessage("QPM logout Exception:\n" + ex.Message);
                QLogger.LogException(ex, "QPM Logout exception");
                return QIKLIB.ResultCode.Exception;
            }
        }


        /// <summary>
        /// Returns null when input comes from a terminal and interactive is false, so Login does
        /// not wait on the keyboard here. It reads lines until end of input or the first empty line
        /// and joins them with line breaks; a read error also gives null. An empty first line gives
        /// an empty string, which Login treats like no input.
        /// </summary>
        public static string ReadStdin(bool interactive = false)
        {
            if (!interactive && !Console.IsInputRedirected)
            {
                return null;
            }
            string inputLine;
            StringBuilder result = new StringBuilder();
            try
            {
                while ((inputLine = Console.ReadLine()) != null && inputLine != "")
                {
                    result.AppendLine(inputLine);
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Error in reading std input from redirection, returning null input");
                return null;
            }
            return result.ToString();
        }

    }
}
