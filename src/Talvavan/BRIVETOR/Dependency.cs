using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using PelsaNix;

namespace Talvavan.BRIVETOR
{
	/// <summary>
	/// Resolves a package's dependency tree and installs or removes its dependencies. All state is
	/// static, so only one check may run at a time.
	/// </summary>
	public class Dependency
	{
		private static string localRepoLocation = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BRIVETOR");
		private static string installer = Constants.BRIVETORInstallationPath;
		private static string packageFile;
		private static PelsaNix.QCCReader BRIVETORReader;
		private static PelsaNix.BRIVETORPackage package;
		private static PelsaNix.Node headNode;
		/// <summary>
		/// Holds only the result of the most recent DoesNodeExists call.
		/// </summary>
		private static bool nodeChecked = false;
		private static IList<string> InProcess;

		/// <summary>
		/// Opens and reads the package and extracts data
		/// </summary>
		/// <param name="newPackageAbsolutePath">Absolute path to the package</param>
		/// <param name="node">The node to add the dependencies to</param>
		private static ResultCode OpenAndRead(string newPackageAbsolutePath, PelsaNix.Node node)
		{
			// Steps run in order and stop at the first non-OK result. Step 2 replaces the static
			// package, so step 3 builds children from the newly read package.
			packageFile = newPackageAbsolutePath;
			PelsaNix.ResultCode res = ResultCode.OK;

			int step = 0;
			bool done = false;
			while (!done)
			{
				switch (++step)
				{
					case 1:
						res = openBRIVETORFile(packageFile);
						break;

					case 2:
						res = readBRIVETORPackage();
						break;
					case 3:
						res = CreateDependencies(node);
						break;

					default:
						done = true;
						break;
				}

				if (res != ResultCode.OK)
				{
					break;
				}

			}

			return res;
		}

		/// <summary>
		/// Opens the package
		/// </summary>
		/// <param name="path">Path to the package</param>
		private static PelsaNix.ResultCode openBRIVETORFile(string path)
		{
			// Reading uses GZIP and AES256 with no RSA key.
			QCCParameters p = new QCCParameters(true, CompressMethod.GZIP)
			{
				Compression = CompressMethod.GZIP,
				Encryption = EncryptMethod.AES256,
				RSAKey = null,

			};
			try
			{
				BRIVETORReader = new QCCReader(path, p);
				if (!BRIVETORReader.isQCCValid)
				{
					QLogger.LogError("File is not a valid BRIVETOR package");
					return ResultCode.BadFile;
				}
			}
			catch (Exception e)
			{
				QLogger.Log(e, QLogOptions.SupressConsole);
				QLogger.LogError("Exception opening BRIVETOR package: {0}", e.Message);
				return ResultCode.ReadError;
			}

			return ResultCode.OK;
		}

		/// <summary>
		/// Reads the package
		/// </summary>
		private static PelsaNix.ResultCode readBRIVETORPackage()
		{
			try
			{
				package = BRIVETORReader.ReadObject<BRIVETORPackage>();
			}
			catch (Exception e)
			{
				QLogger.Log(e, QLogOptions.SupressConsole);
				QLogger.LogError("Exception reading BRIVETORPackage data: {0}", e.Message);
				return ResultCode.ReadError;
			}

			return ResultCode.OK;
		}

		/// <summary>
		/// Checks for installaton
		/// </summary>
		/// <param name="newPackageToCheck">The package whose dependencies are installed</param>
		public static PelsaNix.ResultCode CheckForInstallation(PelsaNix.BRIVETORPackage newPackageToCheck)
		{
			//Create dependency tree
			package = newPackageToCheck;
			// The root node is built from the package's own name, GUID and version, and is not
			// installed itself.
			headNode = new Node(package.Name, package.GUID, package.Properties.Version);
			// The tree is built before any install, because installs run bottom-up over the
			// finished tree.
			CreateDependencies(headNode);

			//Install dependencie bottom up
			InProcess = new List<string>();
			return InstallDepenencies(headNode);
		}

		/// <summary>
		/// Creates the dependency tree
		/// </summary>
		/// <param name="node">The node to add the dependencies to</param>
		private static ResultCode CreateDependencies(Node node)
		{
			try
			{
				// No RequiredComponents table means no children.
				if (package.RequiredComponents != null)
				{
					foreach (DataRow row in package.RequiredComponents.Rows)
					{
						if (!string.IsNullOrEmpty(row["ComponentName"].ToString()))
						{

							string ComponentName = row["ComponentName"].ToString();
							// Child GUIDs are always the empty Guid. Nodes are matched by name
							// only.
							Guid ComponentGUID = new Guid();

							// Embed defaults to false and Uninstall to true. Convert.ToBoolean
							// accepts only "True" or "False" in any case; any other text throws,
							// and the remaining rows are skipped.
							bool Embed = !string.IsNullOrEmpty(row["Embed"].ToString()) ? Convert.ToBoolean((row["Embed"]).ToString()) : false;
							string MinVersion = (row["MinVersion"]).ToString();
							string MaxVersion = (row["MaxVersion"]).ToString();
							string Condition = row["Condition"].ToString();
							bool Uninstall = !string.IsNullOrEmpty(row["Uninstall"].ToString()) ? Convert.ToBoolean((row["Uninstall"]).ToString()) : true;
							// Embedded components get no node and are never installed or removed
							// here.
							if (!Embed)
							{

								Node newNode;
								if (ComponentName.Equals(headNode.Name))
								{
									newNode = new Node(ComponentName, ComponentGUID, MinVersion, MaxVersion, Embed, Condition, Uninstall, true);
								}
								else
								{
									newNode = new Node(ComponentName, ComponentGUID, MinVersion, MaxVersion, Embed, Condition, Uninstall);
								}

								// This is checked before the child is added, so the new node does
								// not find itself. A name already in the tree is linked but not
								// expanded again, which stops cycles and repeated reads.
								nodeChecked = DoesNodeExists(newNode.Name);

								node.AddChild(newNode);
								string packageFile;
								if (!nodeChecked)
								{
									if (GetPackage(ComponentName, out packageFile) == ResultCode.OK)
									{
										OpenAndRead(packageFile, newNode);
									}
								}

							}

						}
					}
				}
			}
			catch (Exception ex)
			{
				QLogger.Log(string.Format("Issues in creating dependencies: {0}", ex.Message));
			}

			return ResultCode.OK;
		}

		/// <summary>
		/// Installs the dependent package
		/// </summary>
		/// <param name="node">The node to install</param>
		private static ResultCode InstallDepenencies(Node node)
		{
			try
			{
				// A name is marked once and never unmarked, so a dependency shared by several
				// parents is visited once per run.
				InProcess.Add(node.Name);
				// A leaf is installed directly. The root is never installed.
				if (node.Children.Count == 0 && !node.IsRoot)
				{
					return Install(node.Name, node.MinVersion, node.MaxVersion);
				}
				else
				{
					int i = 0;
					foreach (Node child in node.Children)
					{
						i++;
						// Visited is set on the last child. The parent is therefore installed only
						// after all its children, in post-order.
						if (i == node.Children.Count)
						{
							node.Visited = true;
						}
						if (!InProcess.Contains(child.Name))
						{
							// A dependency that fails stops the install of the packages above it.
							ResultCode result = InstallDepenencies(child);
							if (result != ResultCode.OK)
							{
								return result;
							}
						}

						if (node.Visited && !node.IsRoot)
						{
							return Install(node.Name, node.MinVersion, node.MaxVersion);
						}
					}
				}
			}
			catch (Exception ex)
			{
				QLogger.Log(string.Format("Issues in installing dependencies: {0}", ex.Message));
				return ResultCode.InstallationError;
			}

			return ResultCode.OK;
		}

		/// <summary>
		/// Checks for uninstallation
		/// </summary>
		/// <param name="newPackageToCheck">The package whose dependencies are uninstalled</param>
		public static PelsaNix.ResultCode CheckForUnInstallation(PelsaNix.BRIVETORPackage newPackageToCheck)
		{
			//Create dependency tree
			package = newPackageToCheck;
			QLogger.Log("Processing Dependency for package {0}", package);
			headNode = new Node(package.Name, package.GUID, package.Properties.Version);
			CreateDependencies(headNode);

			//Uninstall dependencies
			InProcess = new List<string>();
			return UnInstallDepenencies(headNode);
		}

		/// <summary>
		/// Processes uninstallation of dependent packages
		/// </summary>
		/// <param name="node">The node to uninstall</param>
		private static ResultCode UnInstallDepenencies(Node node)
		{
			ResultCode result = ResultCode.OK;
			try
			{
				// As on install, a dependency shared by several parents counts once.
				InProcess.Add(node.Name);
				// Nodes marked as not uninstallable, and their counts, are left alone, but their
				// children are still processed.
				if (node.CanBeUnInstalled && !node.IsRoot)
				{
					// The registry value counts dependents. If the value is missing, int.Parse
					// throws, and the catch skips this node's children.
					int count = int.Parse(RegistryHelper.readValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, node.Name, Microsoft.Win32.RegistryView.Registry64));
					// Only the last dependent actually uninstalls, and the count is then set to 0.
					// Otherwise it drops by one; for example, 3 becomes 2.
					if (count == 1)
					{
						QLogger.Log("UnInstalling Package {0}", node.Name);
						string packageFile = Constants.BRIVETORPackageNewCache + @"\" + node.Name;
						QLogger.Log(string.Format("package name is : {0}", packageFile));
						string installer = Constants.BRIVETORInstallationPath;
						string arguments = "UNINSTALL \"" + packageFile + "\" -NOCHECK";
						string response;
						int exitCode;

						// The timeout is in milliseconds, so 10 minutes is 600000.
						if (!Shell.executeShellCommand("\"" + installer + "\"", arguments, out response, out exitCode, null, Constants.UninstallTimeoutMinutes * 60 * 1000))
						{
							QLogger.Log("Error uninstalling Package {0}: {1}", node.Name, response);
							return ResultCode.InstallationError;
						}
						if (exitCode != 0)
						{
							QLogger.Log("Error uninstalling Package {0}: {1}", node.Name, response);
							return ResultCode.InstallationError;
						}

						RegistryHelper.writeValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, node.Name, 0, Microsoft.Win32.RegistryView.Registry64);
					}
					else
					{
						RegistryHelper.writeValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, node.Name, (count - 1).ToString(), Microsoft.Win32.RegistryView.Registry64);
					}
				}

				foreach (Node child in node.Children)
				{
					if (!InProcess.Contains(child.Name))
					{
						ResultCode childResult = UnInstallDepenencies(child);
						if (childResult != ResultCode.OK)
						{
							result = childResult;
						}
					}
				}
			}
			catch (Exception ex)
			{
				QLogger.Log(string.Format("Issues in Uninstalling node: {0}", ex.Message));
			}

			return result;
		}

		/// <summary>
		/// Gets the packages for dependency
		/// </summary>
		/// <param name="packageName">Name of the package</param>
		/// <param name="packageFile">Path to the package in the package cache</param>
		private static ResultCode GetPackage(string packageName, out string packageFile)
		{
			// The path is the cache folder plus the bare name. Existence is not checked, and OK is
			// always returned.
			packageFile = Constants.BRIVETORPackageNewCache + @"\" + packageName;
			QLogger.Log(string.Format("package file is {0}", packageFile));

			return ResultCode.OK;
		}

		/// <summary>
		/// Compare the version of the required packages
		/// </summary>
		/// <param name="packageName">Name of the package</param>
		/// <param name="minVer">Minimum version required</param>
		/// <param name="maxVer">Maximum version allowed</param>
		/// <param name="needInstallation">True if the package needs to be installed</param>
		private static ResultCode CompareVersion(string packageName, string minVer, string maxVer, out bool needInstallation)
		{
			try
			{
				QLogger.Log("Version check for {0}", packageName);
				string curState, productCode;
				Guid enrollCode = new Guid();
				needInstallation = true;

				bool result = Util.IsPackageInstalled(packageName, out curState, out productCode, enrollCode);

				if (result)
				{
					if (productCode != null)
					{
						SemVersion semInstalledVersion = new SemVersion(productCode);
						// Trimming to 4 parts, when the trimmed SemVersion then differs from the
						// numbers alone (with a prerelease or build tag), makes the package
						// install again without checking the range.
						string trimmedVersion = semInstalledVersion.Trim(4).ToString();
						Version installedVersion = new Version(trimmedVersion);
						if (trimmedVersion != installedVersion.ToString())
						{
							needInstallation = true;
							return ResultCode.OK;
						}

						if (!string.IsNullOrEmpty(minVer))
						{
							Version minMinorVersion = new Version(minVer);
							// An installed version below the minimum returns WrongVersion and is
							// installed again from the package.
							if (installedVersion.FullCompareTo(minMinorVersion) < 0)
							{
								needInstallation = true;
								return ResultCode.WrongVersion;
							}
						}

						if (!string.IsNullOrEmpty(maxVer))
						{
							Version maxVersion = new Version(maxVer);
							if (installedVersion.FullCompareTo(maxVersion) > 0)
							{
								needInstallation = false;
								return ResultCode.WrongVersion;
							}
						}

						// Inside the range the installed package is kept.
						needInstallation = false;
					}
					else
					{
						needInstallation = true;
					}
				}
				else
				{
					needInstallation = true;
				}
			}
			catch (Exception ex)
			{
				QLogger.Log(string.Format("Issue in IsPackageInstalled: {0}", ex.Message));
				// A failed check counts as no install needed, and Install then goes to its skip
				// branch.
				needInstallation = false;
			}

			return ResultCode.OK;
		}

		/// <summary>
		/// Triggers the execution of the required dependent package
		/// </summary>
		/// <param name="Name">Name of the package</param>
		/// <param name="MinVersion">Minimum version required</param>
		/// <param name="MaxVersion">Maximum version allowed</param>
		private static ResultCode Install(string Name, string MinVersion, string MaxVersion)
		{
			bool needInstallation = false;

			//Check minimum version to see if it is required
			CompareVersion(Name, MinVersion, MaxVersion, out needInstallation);

			if (needInstallation == true)
			{
				QLogger.Log("Installing Package {0}", Name);
				string packageFile = Path.Combine(Constants.BRIVETORPackageNewCache, Name);
				QLogger.Log(string.Format("package name is : {0}", packageFile));
				string arguments = "INSTALL \"" + packageFile + "\" -NOCHECK -Passive";
				string response;
				int exitCode;
				bool isShellRunSuccess = false;

				// An .exe package runs itself with the same switches. Other packages go through
				// the BRIVETOR installer. The extension check is case-sensitive.
				if (Path.GetExtension(packageFile).Equals(".exe"))
				{
					isShellRunSuccess = Shell.executeShellCommand("\"" + packageFile + "\"", "-NOCHECK -Passive", out response, out exitCode, null, Constants.InstallTimeoutMinutes * 60 * 1000);
				}
				else
				{
					isShellRunSuccess = Shell.executeShellCommand("\"" + installer + "\"", arguments, out response, out exitCode, null, Constants.InstallTimeoutMinutes * 60 * 1000);
				}

				// Exit code 211 counts as success.
				if (!isShellRunSuccess || ((exitCode != 0) && (exitCode != 211)))//211 is for reboot required
				{
					QLogger.Log("Error installing Package {0}: {1}", Name, response);
					return ResultCode.InstallationError;
				}

				//dependent package once installing is done will have the respective entry in the registry so increment the count to see if we need to remove this
				//while uninstalling
				if (RegistryHelper.readValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, Name, Microsoft.Win32.RegistryView.Registry64) != null)
				{
					int count = int.Parse(RegistryHelper.readValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, Name, Microsoft.Win32.RegistryView.Registry64));
					RegistryHelper.writeValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, Name, (count + 1).ToString(), Microsoft.Win32.RegistryView.Registry64);
				}
				else
				{
					RegistryHelper.writeValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, Name, "1", Microsoft.Win32.RegistryView.Registry64);
				}
			}
			else
			{
				QLogger.Log("Skipping Installation as {0} is already installed with correct or covered version", Name);
				//Needed to store information of common dependencies which can be used to determine us whether to uninstall an already installed package
				// A package installed outside this tool has no count yet.
				int count = int.Parse(RegistryHelper.readValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, Name, Microsoft.Win32.RegistryView.Registry64) ?? "0");
				RegistryHelper.writeValue(Microsoft.Win32.RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, Name, (count + 1).ToString(), Microsoft.Win32.RegistryView.Registry64);
			}

			return ResultCode.OK;
		}

		/// <summary>
		/// Checks if a package node already exists in the installation tree
		/// </summary>
		/// <param name="name">Name of the package</param>
		/// <returns>True if the node exists</returns>
		private static bool DoesNodeExists(string name)
		{
			// This is a depth-first search from the root that stops at the first name match. It is
			// case-sensitive.
			var stack = new Stack<Node>(new[] { headNode });
			while (stack.Count != 0)
			{
				var current = stack.Pop();
				if (current.Name.Equals(name))
				{
					return true;
				}

				foreach (var child in current.Children)
				{
					stack.Push(child);
				}
			}

			return false;
		}
	}
}
