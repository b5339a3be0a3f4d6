using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.ComponentModel;

namespace Talvavan.BRIVETOR
{
	/// <summary>
	/// Command line processing
	/// </summary>
	public class CmdLine
	{
		/// <summary>
		/// Parser state is static and accumulates across calls. A second ParseArgs in the same
		/// process re-adds options, and Dictionary.Add throws on a duplicate key.
		/// </summary>
		public static clVerbs Command = clVerbs.None;
		public static Dictionary<clOptions, string> Options = new Dictionary<clOptions, string>();
		public static List<string> Args = new List<string>();
		/// <summary>
		/// Counts every non-option argument, including the command word itself. CheckSyntax also
		/// counts an assumed command and the SFX executable path.
		/// </summary>
		private static int verbCount = 0;
		private static int argCount = 0;

		/// <summary>
		/// Check if a command line argument has been set
		/// </summary>
		/// <param name="option">The argument to check</param>
		/// <returns>True if the argument is set, false otherwise</returns>
		public static bool hasOption(clOptions option)
		{
			return (Options.ContainsKey(option));
		}

		/// <summary>
		/// Get the value of a command line argument
		/// </summary>
		/// <param name="option">The option to query</param>
		/// <returns>The value of the option or null if the option is not present, or has no value</returns>
		public static string optionValue(clOptions option)
		{
			if (!hasOption(option))
			{
				return null;
			}

			return Options[option];
		}

		/// <summary>
		/// Get the value of an unparsed command line argument
		/// The index is zero based, and if the first argument is a verb, the index should start at 1
		/// </summary>
		/// <param name="index">The zero-based index of the argument to query</param>
		/// <returns>The argument value or null if the index is out of range</returns>
		public static string argValue(int index)
		{
			if (index < 0 || index >= Args.Count)
			{
				return null;
			}

			return Args[index];
		}

		/// <summary>
		/// Number of options that have been parsed
		/// </summary>
		private static int optCount
		{
			get { return Options.Count; }
		}

		/// <summary>
		/// Convert an arg with 1 or more dashes to an alias name
		/// </summary>
		/// <param name="arg">The argument supplied to the command line</param>
		/// <returns>The unaliased form of the argument</returns>
		private static string Alias(string arg)
		{
			// Strips at most one "/" and then one "-", so "/-s", "--s" and "-s" all reduce to "s".
			if (arg.StartsWith("/"))
			{
				arg = arg.Substring(1);
			}
			if (arg.StartsWith("-"))
			{
				arg = arg.Substring(1);
			}

			switch (arg.ToLower())
			{
				case "?":
				case "h":
					return "help";
				case "v":
					return "version";
				case "up":
				case "update":
					return "upgrade";
				case "svc":
					return "service";
				case "logon":
					return "login";
				case "logoff":
					return "logout";
				case "l":
					return "log";
				case "s":
					return "silent";
				case "p":
					return "passive";
				case "r":
					return "reduced";
				case "i":
					return "interactive";
				case "f":
					return "force";
				case "n":
					return "nocheck";
				case "ver":
					return "verbose";
				case "stdout":
					return "console";
				case "get":
					return "fetch";
				case "licence":
				case "licences":
				case "licenses":
					return "license";
				case "t":
					return "useToken";

				default:
					return arg;
			}
		}
	
		public static bool ParseArgs(string[] clArgs, bool isSfx)
		{
			// Added before extraction, so the option count is never zero for SFX packages. A
			// no-verb SFX run therefore falls through to Install rather than Help.
			if (isSfx)
			{
				// For single file packages, add an SFX option
				Options.Add(clOptions.Sfx, null);
			}

			if (!ExtractArgs(clArgs, isSfx))
			{
				return false;
			}

			return CheckSyntax(isSfx);
		}

		private static bool ExtractArgs(string[] clArgs, bool isSfx)
		{
			argCount = clArgs.Length;

			for (int a = 0; a < clArgs.Length; a++)
			{
				string arg = clArgs[a];
				// Group 1 holds one leading - or /, and group 2 holds the rest. For "-s", group 2
				// is "s"; for "--force" it is "-force", and Alias strips the second dash.
				MatchCollection m = Regex.Matches(arg, @"^([-/])?(.*|\?$)");
				if (m.Count == 0)
				{
					return false;
				}

				// Under Mono a rooted path starts with / too; one of more than one segment is no option.
				if (m[0].Groups[1].Length > 0 && !(arg.StartsWith("/") && arg.IndexOf('/', 1) > 0))
				{
					// This arg has a - or /
					clOptions opt = clOptions.None;
					// Parsing ignores case, and the None member is rejected explicitly. A repeated
					// option makes Options.Add throw instead of returning false.
					if (!Enum.TryParse<clOptions>(Alias(m[0].Groups[2].Value), true, out opt)
						|| opt == clOptions.None)
					{
						// Invalid option
						return false;
					}

					string optValue = null;
					// These options take the next argument as their value and skip over it. A
					// value-taking option given as the last argument fails the parse.
					if (opt == clOptions.Log || opt == clOptions.Version || opt == clOptions.TargetArch)
					{
						if (clArgs.Length == a + 1)
						{
							return false;
						}
						optValue = clArgs[a + 1];
						a++;
					}
					if (opt == clOptions.Branch)
					{
						// Branch name is title cased
						if (clArgs.Length == a + 1)
						{
							return false;
						}
						optValue = clArgs[a + 1];
						// Title-casing lowers first, so "MAIN" and "main" both become "Main".
						optValue = new System.Globalization.CultureInfo("en-US", false).TextInfo.ToTitleCase(optValue.ToLower());
						a++;
					}
					if (opt == clOptions.Config)
					{
						// Config name is lower cased
						if (clArgs.Length == a + 1)
						{
							return false;
						}
						optValue = clArgs[a + 1];
						optValue = optValue.ToLower();
						a++;
					}
					if (opt == clOptions.UserArgs)
					{
						if (clArgs.Length == a + 1)
						{
							return false;
						}
						optValue = clArgs[a + 1];
						a++;
					}

					Options.Add(opt, optValue);
					continue;
				}

				verbCount++;

				// The first non-option argument must be the command. Any later ones go to Args.
				if (Command == clVerbs.None)
				{
					// First unnamed arg is the command (if valid)
					if (!Enum.TryParse<clVerbs>(Alias(arg), true, out Command)
						|| Command == clVerbs.None)
					{
						// Invalid Verb
						return false;
					}

					continue;
				}

				if (Command == clVerbs.Start)
				{
					// Check if this is an unquoted Start CMD and get the old command line parameter string
					Match cmd = Regex.Match(Environment.CommandLine, @"(/wait\s+|start\s+)+\s*""?" + Regex.Escape(arg) + @"""?\s+(.*)$", RegexOptions.IgnoreCase);
					Args.Add(arg);
					Args.Add(cmd.Groups[2].Value);
					break;
				}

				Args.Add(arg);
			}

			if (isSfx)
			{
				// The Exe path is the first command line arg
				Args.Insert(0, Assembly.GetEntryAssembly().Location);
				verbCount++;
			}

			return true;
		}

		private static bool CheckSyntax(bool isSfx)
		{
			// Missing verb yields an invalid command
			if (Command == clVerbs.None)
			{
				// If no verb, but / or SFX, then Help or Version are assumed, based on options
				if (optCount == 0 || hasOption(clOptions.Help))
				{
					Command = clVerbs.Help;
				}
				else if (hasOption(clOptions.Version))
				{
					Command = clVerbs.Version;
				}
				else if (hasOption(clOptions.Sfx))
				{
					Command = clVerbs.Install;
				}
				else if (hasOption(clOptions.Service))
				{
					// -service runs the background service, which takes no verb.
					return true;
				}
				else
				{
					return false;
				}

				// The assumed command counts like a typed one, so the range checks below see it.
				verbCount++;
			}

			// Syntax checking based on command
			switch (Command)
			{
				case clVerbs.Help:
				case clVerbs.Version:
				case clVerbs.Cleanup:
				case clVerbs.CleanPackages:
				case clVerbs.Broadcast:
				case clVerbs.RefreshCatalog:
					return true;

				case clVerbs.Login:
					if (isSfx)
					{
						// Login is not allowed for single file packages
						return false;
					}
					// The ranges below include the command word and, for SFX, the executable path.
					if (verbCount < 1 || verbCount > 3)
					{
						return false;
					}
					return true;

				case clVerbs.Logout:
					if (isSfx)
					{
						// Logout is not allowed for single file packages
						return false;
					}
					if (verbCount != 1 || Args.Count != 0)
					{
						return false;
					}
					return true;

				case clVerbs.Uninstall:
				case clVerbs.Upgrade:
				case clVerbs.Repair:
				case clVerbs.Check:
				case clVerbs.Fetch:
					// At most four Args, after any SFX path is added.
					if (verbCount > 5 || Args.Count > 4)
					{
						return false;
					}
					return true;

				case clVerbs.Info:
				case clVerbs.Lock:
				case clVerbs.Unlock:
				case clVerbs.Upload:
					if (verbCount < 1 || verbCount > 2)
					{
						return false;
					}
					return true;

				case clVerbs.Install:
					if (verbCount < 2 || verbCount > 3)
					{
						return false;
					}
					return true;

				case clVerbs.Extract:
					if (verbCount < 2 || verbCount > 3)
					{
						return false;
					}
					return true;

				case clVerbs.Start:
					// Start needs a target after the command word.
					return verbCount >= 2;

				case clVerbs.License:
					// license command needs atleast 1 argument and it should not be more than 3
					if (verbCount < 1 || verbCount > 3)
					{
						return false;
					}
					return true;

				default:
					return false;
			}
		}
	}
}
