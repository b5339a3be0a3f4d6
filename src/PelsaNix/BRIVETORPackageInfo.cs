/*
 * Describes a product's properties for a property grid and rewrites the grid's attributes at run
 * time to match the chosen options. Setting TargetOS unlocks LinuxDistributionUI only for Linux;
 * for any other OS it resets the value to NotApplicable and locks it. Setting IsCloEnabled toggles
 * read-only on a fixed list of properties and relabels DisplayName. Both work by reflection on
 * attributes of the type's property descriptors, so a change is shared by every instance rather
 * than held per object. Nested converters fill the ArchType and LinuxDistributionUI drop-downs
 * according to TargetOS, and getVersion parses Version into a SemVersion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;


namespace PelsaNix
{
    public class BRIVETORPackageInfo
    {
        #region Properties Shown In UI
        [ReadOnly(true)]
        [DisplayName("DisplayName")]
        public string DisplayName { get; set; }

        [ReadOnly(true)]
        public string Subtitle { get; set; }

        [ReadOnly(true)]
        public string Description { get; set; }

        [ReadOnly(true)]
        public string Author { get; set; }

        [ReadOnly(true)]
        public string Company { get; set; }

        [ReadOnly(true)]
        public string Copyright { get; set; }

        [ReadOnly(true)]
        public Guid ComponentID { get; set; }

        [ReadOnly(true)]
        public string ComponentType { get; set; }

        [ReadOnly(true)]
        public string InstallType { get; set; }

        [ReadOnly(true)]
        public DateTime? BuildDate { get; set; }

        [ReadOnly(true)]
        [DisplayName("ProductType")]
        public string NewProductType { get; set; }  // This will be exposed in the UI

        [ReadOnly(true)]
        [DisplayName("Destination")]
        public string ProductRepositoryType { get; set; }  // This will be exposed in the UI

        /// <summary>
        /// Hidden from the grid; the grid shows the string NewProductType, labelled ProductType,
        /// instead.
        /// </summary>
        [Browsable(false)]
        public ProductType ProductType { get; set; }

        private TargetOS _TargetOS { get; set; }
        
        /// <summary>
        /// RefreshProperties.All makes the grid re-read every property after a change. The new
        /// read-only state of LinuxDistributionUI only appears because of this.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(false)]
        [ReadOnly(false)]
        public TargetOS TargetOS
        {
            get
            {
                return _TargetOS;
            }
            set
            {
                _TargetOS = value;
                // The string must match the LinuxDistributionUI property name exactly, because the
                // descriptor is looked up by name.
                var prop = TypeDescriptor.GetProperties(GetType())["LinuxDistributionUI"];
                ReadOnlyAttribute attr = (ReadOnlyAttribute)prop.Attributes[typeof(ReadOnlyAttribute)];
                // .NET Framework names the flag isReadOnly; Mono keeps it in the property's backing field.
                var fieldToChange = attr.GetType().GetField("isReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? attr.GetType().GetField("<IsReadOnly>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                // For Linux the distribution becomes editable. For any other OS the value is first
                // forced to NotApplicable and then locked, so a distribution chosen for Linux does
                // not survive a switch to another OS.
                if (value == TargetOS.Linux)
                {
                    fieldToChange.SetValue(attr, false);
                }
                else
                {
                    LinuxDistributionUI = LinuxDistEnumAll.NotApplicable.ToString();
                    fieldToChange.SetValue(attr, true);
                }
            }
        }

        [Browsable(false)]
        public TargetArch TargetArch { get; set; }
 
        [Editor(typeof(MyStringCollectionEditor),typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Browsable(false)]
        public List<string> PlatformOS { get; set; }

        [Browsable(false)]
        public LinuxDistEnum LinuxDistribution { get; set; }

        public List<PlatformOs> PlatformOs { get; set; }

        /// <summary>
        /// A string backed by _ArchType that ArchTypeConverter limits to the architectures of the
        /// current TargetOS. The x86 default matches WinSupportedArchs.x86, which the constructor
        /// assigns.
        /// </summary>
        [Category("Display")]
        [DisplayName("TargetArch")]
        [Description("Displays Arch")]
        [DefaultValue("x86")]
        [TypeConverter(typeof(ArchTypeConverter))]
        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(false)]
        public string ArchType { get { return _ArchType; } set {  _ArchType = value; } }
        private string _ArchType;

        [Category("Display")]
        [DisplayName("LinuxDistribution")]
        [Description("Displays Linux Distribution")]
        [DefaultValue("NotApplicable")]
        [ReadOnly(false)]
        [TypeConverter(typeof(LinuxDistributionConverter))]
        [RefreshProperties(RefreshProperties.All)]
        public string LinuxDistributionUI
        {
            get { return _LinuxDistributionUI; }
            set { _LinuxDistributionUI = value; }
        }
        private string _LinuxDistributionUI;

        [ReadOnly(false)]
        public string Version { get; set; }

        [ReadOnly(false)]
        public UpdateLevel UpdateLevel { get; set; }

        [ReadOnly(false)]
        public UpdateSchedule UpdateSchedule { get; set; }

        [ReadOnly(false)]
        public DateTime UpdateDeadline { get; set; }

        [ReadOnly(false)]
        public int NotificationDuration { get; set; }

        [ReadOnly(false)]
        public bool UpdateOfflineOnly { get; set; }

        [RefreshProperties(RefreshProperties.All)]
        private bool isCloEnabled {get; set; }

        /// <summary>
        /// Read-only and hidden in the grid, so it changes only from code.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(true)]
        [Browsable(false)]
        public bool IsCloEnabled
        {
            get { return isCloEnabled; }
            set
            {
                isCloEnabled = value;

                // For each listed property, the read-only flag follows isCloEnabled: enabling CLO
                // locks the property and disabling it unlocks it.
                foreach(string ReadOnlyAttributeToChange in PropertiesReadonlyAtrributeToChange)
                {
                    var prop = TypeDescriptor.GetProperties(GetType())[ReadOnlyAttributeToChange];
                    ReadOnlyAttribute attr = (ReadOnlyAttribute)prop.Attributes[typeof(ReadOnlyAttribute)];
                    // .NET Framework names the flag isReadOnly; Mono keeps it in the property's backing field.
                var fieldToChange = attr.GetType().GetField("isReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? attr.GetType().GetField("<IsReadOnly>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                    if(fieldToChange != null)
                    {
                        fieldToChange.SetValue(attr, isCloEnabled);
                    }
                }
                // Relabels the DisplayName row as Project Name while CLO is enabled and as
                // DisplayName otherwise. Nothing changes if the attribute has no _displayName
                // field.
                var prop2 = TypeDescriptor.GetProperties(GetType())["DisplayName"];
                {
                    var attr = (DisplayNameAttribute)prop2.Attributes[typeof(DisplayNameAttribute)];
                    var fieldToChange = attr.GetType().GetField("_displayName", BindingFlags.Instance | BindingFlags.NonPublic);

                    if (fieldToChange != null)
                    {
                        if (isCloEnabled)
                        {
                            fieldToChange.SetValue(attr, "Project Name");
                        }
                        else
                        {
                            fieldToChange.SetValue(attr, "DisplayName");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each entry must match a property name exactly, because the setter resolves them through
        /// TypeDescriptor by string.
        /// </summary>
        private List<string> PropertiesReadonlyAtrributeToChange = new List<string>{"TargetOS", "ArchType", "UpdateLevel", "UpdateSchedule", "UpdateDeadline", "NotificationDuration", "UpdateOfflineOnly" };

        #endregion


        /// <summary>
        /// Order matters here. TargetOS is set before LinuxDistributionUI because the TargetOS
        /// setter already forces and locks that value for Windows. IsCloEnabled = false runs last,
        /// unlocking the listed properties and restoring the DisplayName label whatever state the
        /// shared attributes were left in.
        /// </summary>
        public BRIVETORPackageInfo()
        {
            DisplayName = "Product";
            Subtitle = "Talvavan Product";
            Description = "Product Description";
            Author = Environment.UserName;
            Company = "Talvavan Technologies Inc.";
            Copyright = String.Format("{0}, Talvavan Technologies Inc.", DateTime.Now.Year);
            ProductType = ProductType.GUIApp;
            NewProductType = "Standard";
            ProductRepositoryType = AllDestinationOptions.Not_Available.ToString();
            TargetOS = TargetOS.Windows;
            PlatformOS = new List<string>();
            TargetArch = TargetArch.x86;
            ArchType = WinSupportedArchs.x86.ToString();
            LinuxDistribution = LinuxDistEnum.Debian;
            LinuxDistributionUI = LinuxDistEnumAll.NotApplicable.ToString();
            Version = "1.0.0.0";
            BuildDate = DateTime.Now;
            UpdateLevel = UpdateLevel.NORMAL;
            UpdateSchedule = UpdateSchedule.Anytime;
            // The deadline starts 15 days after construction, in local time.
            UpdateDeadline = DateTime.Now.AddDays(15);
            NotificationDuration = 0;
            UpdateOfflineOnly = false;
            IsCloEnabled = false;
        }

        /// <summary>
        /// Parses Version non-strictly and returns ver.FullVersion() when full is set. If parsing
        /// fails, for example with Version "abc" and full false, it returns new SemVersion(0, 0, 0,
        /// -1, "", ""); with full true the fourth argument is 0.
        /// </summary>
        public SemVersion getVersion(bool full = false)
        {
            if (SemVersion.TryParse(this.Version, out SemVersion ver, false))
            {
                return full ? ver.FullVersion() : ver;
            }
            return full ? new SemVersion(0, 0, 0, 0, "", "") : new SemVersion(0, 0, 0, -1, "", "");
        }

        public class MyStringCollectionEditor : System.ComponentModel.Design.CollectionEditor
        {
            public MyStringCollectionEditor() : base(typeof(List<string>)) { }
            /// <summary>
            /// New entries start as an empty string, because string has no parameterless
            /// constructor the base editor could use.
            /// </summary>
            protected override object CreateInstance(Type itemType)
            {
                return string.Empty;  //Returns default 
            }
        }

        #region Custom TypeConverters

        public class ArchTypeConverter : StringConverter
        {
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            /// <summary>
            /// Exclusive standard values turn the grid cell into a pick list, so free text cannot
            /// be typed.
            /// </summary>
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                // Windows lists WinSupportedArchs and Linux lists LinuxSupportedArchs; every other
                // TargetOS falls through to MacSupportedArchs. The values listed are enum members,
                // not strings.
                BRIVETORPackageInfo Pkg = (context.Instance as BRIVETORPackageInfo);
                TypeConverter.StandardValuesCollection values = null;
                if (Pkg.TargetOS == TargetOS.Windows)
                {
                    values = new TypeConverter.StandardValuesCollection(Enum.GetValues(typeof(WinSupportedArchs)).Cast<WinSupportedArchs>().ToList());
                }
                else if (Pkg.TargetOS == TargetOS.Linux)
                {
                    values = new TypeConverter.StandardValuesCollection(Enum.GetValues(typeof(LinuxSupportedArchs)).Cast<LinuxSupportedArchs>().ToList());
                }
                else
                {
                    values = new TypeConverter.StandardValuesCollection(Enum.GetValues(typeof(MacSupportedArchs)).Cast<MacSupportedArchs>().ToList());
                }
                return values;
            }
        }

        public class LinuxDistributionConverter : StringConverter
        {
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                BRIVETORPackageInfo Pkg = (context.Instance as BRIVETORPackageInfo);
                TypeConverter.StandardValuesCollection values = null;
                // Only Linux offers the LinuxDistEnum members; any other OS gets the
                // LinuxDistPlaceholderWindows members.
                if (Pkg.TargetOS == TargetOS.Linux)
                {
                    values = new TypeConverter.StandardValuesCollection(Enum.GetValues(typeof(LinuxDistEnum)).Cast<LinuxDistEnum>().ToList());
                }
                else
                {
                    values = new TypeConverter.StandardValuesCollection(Enum.GetValues(typeof(LinuxDistPlaceholderWindows)).Cast<LinuxDistPlaceholderWindows>().ToList());
                }
                return values;
            }
        }


        #endregion
    }
}
