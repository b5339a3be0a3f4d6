namespace PelsaNix
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Caller Passed Arguments
    /// </summary>
    public class RuntimeInfo : EventArgs
    {
        /// <summary>
        /// Overall package information
        /// </summary>
        public BRIVETORPackage Package;
        /// <summary>
        /// BRIVETOR Reader
        /// </summary>
        public QCCReader BRIVETORReader;
        /// <summary>
        /// Resource folder under which all the Installable components are located
        /// </summary>
        public string ResourceFolder;
        /// <summary>
        /// Target location where all the components are installed/uninstalled
        /// </summary>
        public string TargetFolder;
        /// <summary>
        /// Tell whether it is multifolder install
        /// </summary>
        public bool isMultifolder;
        /// <summary>
        /// Tell whether it was multifolder install
        /// </summary>
        public bool wasMultifolder;
        /// <summary>
        /// If re-initialized from a install from multifolder previous install
        /// </summary>
        public string MultiInstallDir;
        /// <summary>
        /// Specifies whether to install/uninstall
        /// </summary>
        public string Command;
        /// <summary>
        /// TRUE if it has been wrapped in a self extracting binary
        /// </summary>
        public bool isSfx;
        /// <summary>
        /// Self extracting binary file name
        /// </summary>
        public string SfxFile;
        /// <summary>
        /// Install package file
        /// </summary>
        public string PackageFile;
        /// <summary>
        /// Intial Path before extraction.
        /// This is used in case of install-in-place
        /// </summary>
        public string BeforeExtractionPackageFile;
        /// <summary>
        /// Install component name
        /// </summary>
        public string ComponentName;
        /// <summary>
        /// Install/Uninstall GUI mode
        /// </summary>
        public UIMode GUIMode;
        /// <summary>
        /// Result code after install/uninstall
        /// </summary>
        public ResultCode Result;
        /// <summary>
        /// by Force means to install ignoring all dependencies
        /// </summary>
        public bool byForce;
        /// <summary>
        /// Current Install/Uninstall Step
        /// </summary>
        public ProgressStep step;
        /// <summary>
        /// Step progress value
        /// </summary>
        public int percentage;
        /// <summary>
        /// ProgressMessage Type
        /// </summary>
        public ProgressMessageType messageType;
        /// <summary>
        /// ProgressMessage that needs to shown on GUI
        /// </summary>
        public string message;
        /// <summary>
        /// Title to be shown when the Popup appears
        /// </summary>
        public string title;
        /// <summary>
        /// Caller can pass customized buttons
        /// </summary>
        public string[] Buttons;
        /// <summary>
        /// how much delay needs to be applied before popup disappears
        /// </summary>
        public int PopupTimeout;
        /// <summary>
        /// If error is fatal then cancel the install,
        /// otherwise continue with next command in the package
        /// </summary>
        public ProgressReply Reply;
        /// <summary>
        /// Selected button will be returned from the GUI
        /// </summary>
        public int SelectedButton;
        /// <summary>
        /// Components selected in the Reduced UI mode
        /// </summary>
        public List<string> selectedComponents;
        /// <summary>
        /// Destination folder selected in the Reduced UI mode
        /// </summary>
        public string selectedDestinationRoot;
        /// <summary>
        /// config file
        /// </summary>
        public string configFile;
        /// <summary>
        /// user passed args
        /// </summary>
        public string userArgs;
        /// <summary>
        /// list of dependencies
        /// </summary>
        public List<PkgDependencyInfo> dependencies;
        /// <summary>
        /// primary component
        /// </summary>
        public string primaryComponent;
    }
}
