using System;
using System.IO;
using PelsaNix;
using System.Collections.Generic;
using Microsoft.Win32;



namespace Talvavan.BRIVETOR
{
	/// <summary>
	/// Structure to hold dependency component settings
	/// </summary>
	public class ComponentSettings
	{
		/// <summary>
		/// Name of the Component which is required
		/// </summary>
		public string componentName { get; set; }

		/// <summary>
		/// Minimum version required for the component
		/// </summary>
		public Version minVersion { get; set; }

		/// <summary>
		/// Maximum version required for the component
		/// </summary>
		public Version maxVersion { get; set; }

		/// <summary>
		/// Installed version of the component
		/// </summary>
		public Version installedVersion { get; set; }

		/// <summary>
		/// Installed version of the in semantic style
		/// </summary>
		public SemVersion semInstalledVersion { get; set; }

		/// <summary>
		/// Install Option
		/// </summary>
		public Constants.componentInstallOptions installOption { get; set; }

		/// <summary>
		/// Specifies if the dependent package needs to be embedded
		/// </summary>
		public bool isEmbed { get; set; }

		/// <summary>
		/// File Name of the embedded package
		/// </summary>
		public string embedFileName { get; set; }

		/// <summary>
		/// Display name of the Component
		/// </summary>
		public string displayName { get; set; }


		/// <summary>
		/// Configuration Filename 
		/// </summary>
		public string configFile { get; set; }

		/// <summary>
		/// Specifies is the dependent package is a multiple install i.e. has more than one version installed
		/// </summary>
		public bool isMultipleInstall { get; set; }

		/// <summary>
		/// Selected Version of the Installed component, used for multiple install packages
		/// </summary>
		public Version selectedVersion { get; set; }

		/// <summary>
		/// List of all the installed versions, used for multiple install packages
		/// </summary>
		public List<string> multipleInstalledVersions { get; set; }

		/// <summary>
		/// Specifies is the dependent package is required for BRIVETOR functionality
		/// </summary>
		public bool isRequiredComponent { get; set; }

		/// <summary>
		/// Constructor to populate component properties
		/// </summary>
		/// <param name="componentName">Name of the Component which is required</param>
		/// <param name="isMultipleInstall">Specifies is the dependent package is a multiple install</param>
		/// <param name="minVersion">Minimum version required for the component</param>
		/// <param name="maxVersion">Maximum version required for the component</param>
		/// <param name="selectedVersion">Selected Version of the Installed component, used for multiple install packages. (empty if not multiple install)</param>
		/// <param name="installedVersion">Installed version of the component</param>
		/// <param name="semInstalledVersion">Installed version of the component</param>
		/// <param name="installOption">Install Option</param>
		/// <param name="isEmbed">Specifies if the dependent package needs to be embedded</param>
		/// <param name="embedFileName">File Name of the embedded package</param>
		/// <param name="displayName">Display name of the Component</param>
		/// <param name="multipleInstalledVersions">List of all the installed versions, used for multiple install packages</param>
		/// <param name="isRequiredComponent">Specifies is the dependent package is required for BRIVETOR functionality</param>
		public ComponentSettings(string componentName, bool isMultipleInstall, Version minVersion, Version maxVersion, Version selectedVersion, Version installedVersion, SemVersion semInstalledVersion, Constants.componentInstallOptions installOption, bool isEmbed, string embedFileName, string displayName, List<string> multipleInstalledVersions, bool isRequiredComponent)
		{
			// configFile is not set here and stays null until assigned.
			this.componentName = componentName;
			this.isMultipleInstall = isMultipleInstall;
			this.minVersion = minVersion;
			this.maxVersion = maxVersion;
			this.selectedVersion = selectedVersion;
			this.installedVersion = installedVersion;
			this.semInstalledVersion = semInstalledVersion;
			this.installOption = installOption;
			this.isEmbed = isEmbed;
			this.embedFileName = embedFileName;
			this.displayName = displayName;
			// The list is stored by reference, not copied.
			this.multipleInstalledVersions = multipleInstalledVersions;
			this.isRequiredComponent = isRequiredComponent;
		}
	}


	/// <summary>
	/// Structure to hold error message to be displayed
	/// </summary>
	public class DisplayError
	{
		/// <summary>
		/// Display error code
		/// </summary>
		public int errorCode { get; set; }

		/// <summary>
		/// Display error message
		/// </summary>
		public string errorMessage { get; set; }

		/// <summary>
		/// Constructor to populate DisplayError properties
		/// </summary>
		/// <param name="errorCode">Error code</param>
		/// <param name="errorMessage">Error message</param>
		public DisplayError(int errorCode, string errorMessage)
		{
			this.errorCode = errorCode;
			this.errorMessage = errorMessage;
		}
	}
}
