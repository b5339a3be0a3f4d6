using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PelsaNix
{


    public class BRIVETORPackage
    {
        public Guid GUID;

        public string Name;

        public string Description;

        public string Creator;

        public DateTime CreationDateUTC;

        public DateTime PublishDateUTC;

        public DateTime? PackageExpiryDate;

        public DateTime? ProductExpiryDate;

        public string CreatorTool;

        public string ToolVersion;

        public BRIVETORPackageInfo Properties;

        /// <summary>
        /// Both arch flags are false when Properties is null, and neither is true for an
        /// architecture other than x86 or x64.
        /// </summary>
        public bool is32BitApp { get { return (Properties != null) && (Properties.TargetArch == TargetArch.x86); } }

        public bool is64BitApp { get { return (Properties != null) && (Properties.TargetArch == TargetArch.x64); } }

        /// <summary>
        /// Prefers txtProductName, then txtComponentName, and otherwise returns null. For example,
        /// with the product name empty and the component name Core, the result is Core. Settings
        /// must be non-null, which the constructor ensures.
        /// </summary>
        public string PackageName { get { return string.IsNullOrEmpty(Settings["txtProductName"]) ? (string.IsNullOrEmpty(Settings["txtComponentName"]) ? null : Settings["txtComponentName"]) : Settings["txtProductName"]; } }

        public PropertySet Settings;

        public SerializableTable DependsFrameworks;

        public SerializableTable RequiredComponents;

        public SerializableTable IncompatibleComponents;

        public SerializableTable EmbeddedPackages;

        public SerializableTable StopProcesses;

        public SerializableTable BeforeInstall;

        public SerializableTable AfterInstall;

        public SerializableTable BeforeUninstall;

        public SerializableTable AfterUninstall;

        public SerializableTable RegistryImport;

        public SerializableTable RegistryCreate;

        public SerializableTable EnvironmentVariables;

        public SerializableTable FileAssociations;

        public SerializableTable Shortcuts;

        public SerializableTable StopProcessesBeforeUninstall;

        public SerializableTable DistributionSupported;

        public List<BRIVETORFileset> Filesets;

        public SerializableTable AddOnComponents;

        public SerializableTable LicensedFeatures;

        public List<IncludedComponentsData> IncludedComponents;

        public List<CloFileSet> CloFileSets;

        public int BRIVETORVersion = 1;

        public bool isCreateUninstallFolder = true;

        public BRIVETORPackage()
        {
            GUID = Guid.NewGuid();
            // Creation and publish dates start identical, taken from a single UtcNow call.
            CreationDateUTC = PublishDateUTC = DateTime.UtcNow;
            Creator = Environment.UserDomainName + "\\" + Environment.UserName;
            Properties = new BRIVETORPackageInfo();
            Settings = new PropertySet();
            // Only Properties, Settings and the three lists are created here; every
            // SerializableTable field stays null until it is assigned.
            Filesets = new List<BRIVETORFileset>();
            IncludedComponents = new List<IncludedComponentsData>();
            CloFileSets = new List<CloFileSet>();
        }
    }

    public class BRIVETORProject
    {
        public Guid GUID;

        public string Name;

        public string Description;

        public string CreatorTool;

        public string ToolVersion;

        public string ProjectVersion;

        public string Creator;

        public DateTime CreatedUTC;

        public string LastEditor;

        public DateTime LastEditedUTC;

        public List<BRIVETORPackage> BRIVETORPackages;


        public BRIVETORProject()
        {
            GUID = Guid.NewGuid();
            CreatedUTC = LastEditedUTC = DateTime.UtcNow;
            Creator = LastEditor = Environment.UserDomainName + "\\" + Environment.UserName;
            ProjectVersion = "1.0.0.0";
            BRIVETORPackages = new List<BRIVETORPackage>();
        }
    }
}
