/*
 * Builds a list of ComponentInfo entries from the required and add-on component tables of a
 * package. Along the way it sets flags the caller uses for its version and ask-user panels and
 * records the first primary component. Each row's version choices come either from installed
 * entries in MultipleInstallationregistry or from the catalog fetched by CatalogUpdater, then are
 * narrowed to the row's Minversion and Maxversion limits. The three ref values are shared across
 * both tables, so a flag set by a required component stays set while add-ons are read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PelsaNix;

namespace Talvavan.BRIVETOR
{
    public static class ComponentReader
    {
        /// <summary>
        /// Parses the required and addon components of a given package
        /// </summary>
        /// <param name="showVersionPanel">Is set to true if any component has the ShowVersion option set</param>
        /// <param name="askuserPanel">Is set to true if any component has ask user option other than DontAsk</param>
        /// <param name="primaryComponent">component with primary tag set to Y</param>
        public static List<ComponentInfo> GetComponentDetail(BRIVETORPackage package, ref bool showVersionPanel, ref bool askuserPanel, ref string primaryComponent)
        {
            // Required components are read first, so a required row marked Primary wins over any
            // add-on marked Primary. A null package gives two null tables and thus an empty list.
            List<ComponentInfo> components = new List<ComponentInfo>();
            //Get all Required Components
            components.AddRange(ProcessComponents(package?.RequiredComponents, ref showVersionPanel, ref askuserPanel, ref primaryComponent));
            //Get All Addon Components
            components.AddRange(ProcessComponents(package?.AddOnComponents, ref showVersionPanel, ref askuserPanel, ref primaryComponent));
            return components;
        }
        /// <summary>
        /// Rows with no ComponentName are skipped. The ref flags are only ever raised to true,
        /// never reset, so the caller must initialise them before the call.
        /// </summary>
        public static List<ComponentInfo> ProcessComponents(SerializableTable Components, ref bool showVersionPanel, ref bool askUserPanel, ref string primaryComponent)
        {
            List<ComponentInfo> components = new List<ComponentInfo>();
            // Any exception ends the loop and is logged, and the components gathered before it are
            // still returned.
            try
            {
                if (Components == null) return components;
                foreach (DataRow dr in Components.Rows)
                {
                    string strComponentName = Util.GetColumnValue(dr, "ComponentName");

                    if (strComponentName != null)
                    {
                        bool statusVisibilty = Util.GetColumnValue(dr, "ShowVersion", false);

                        string strAskUser = Util.GetColumnValue(dr, "AskUser");
                        Constants.componentAskUserOptions askUser = Constants.componentAskUserOptions.DontAsk;
                        if (!string.IsNullOrEmpty(strAskUser))
                        {
                            // If the text names no member, TryParse sets askUser to the enum's
                            // default (zero) value, not necessarily the DontAsk preset above.
                            Enum.TryParse(strAskUser, out askUser);
                            if (askUser != Constants.componentAskUserOptions.DontAsk) askUserPanel = true;
                        }

                        string strInstall = Util.GetColumnValue(dr, "Install");
                        Constants.componentInstallOptions installCheck = Constants.componentInstallOptions.Always;
                        if (!string.IsNullOrEmpty(strInstall))
                        {
                            // Likewise, an unparseable Install value gives the enum's default
                            // value instead of the Always preset.
                            Enum.TryParse(strInstall, out installCheck);
                        }
                        bool IsPrimaryComp = Util.GetColumnValue(dr, "Primary", false);
                        if (IsPrimaryComp)
                        {
                            if (string.IsNullOrEmpty(primaryComponent)) // make sure primaryComponent is set once only
                            {
                                primaryComponent = strComponentName;
                            }
                        }
                        ComponentInfo item;
                        // Without ShowVersion the item carries no version list, and the version
                        // limit columns are not read.
                        if (!statusVisibilty)
                        {
                            item = new ComponentInfo(strComponentName, askUser);
                        }
                        else
                        {
                            List<String> values = new List<string>();
                            showVersionPanel = true;
                            // CheckOnly offers only versions already installed, while any other
                            // Install option offers every version the catalog lists.
                            if (installCheck == Constants.componentInstallOptions.CheckOnly)
                            {
                                var installedVersion = MultipleInstallationregistry.GetInstalledComponent(strComponentName);

                                // When nothing is installed, the item gets a null version list and
                                // skips the Minversion/Maxversion filter below.
                                if (installedVersion == null || installedVersion.Count == 0)
                                {
                                    List<string> noVersions = null;
                                    item = new ComponentInfo(strComponentName, askUser, noVersions);
                                    components.Add(item);
                                    continue;
                                }

                                // Item1 of each registry tuple is the version string, and
                                // duplicates are dropped so each version appears once.
                                foreach (var component in installedVersion)
                                {
                                    var comp = component.Item1;
                                    if (!values.Contains(comp)) values.Add(comp);
                                }
                            }
                            else
                            {
                                values = GetVersions(strComponentName);
                            }

                            var minVersion = Util.GetVersionColumnValue(dr, "Minversion");
                            var maxVersion = Util.GetVersionColumnValue(dr, "Maxversion");
                            var availableVersion = new List<string>();
                            // The limits are inclusive. With Minversion 1.2.0 and Maxversion
                            // 2.0.0, the values 1.0.0, 1.5.0, 2.0.0 and 2.1.0 keep only 1.5.0 and
                            // 2.0.0. Kept values keep their original text, not the parsed form.
                            if (values != null && values.Count > 0)
                            {
                                foreach (var value in values)
                                {
                                    // Versions are parsed with strict set to false, while the
                                    // limits use the default constructor. A value that fails to
                                    // parse is left out.
                                    if (!SemVersion.TryParse(value, out SemVersion addonVersion, false)) continue;
                                    if (minVersion != null)
                                    {
                                        var minVersion1 = new SemVersion(minVersion);
                                        if (addonVersion.FullCompareTo(minVersion1) < 0) continue;
                                    }
                                    if (maxVersion != null)
                                    {
                                        var maxVersion1 = new SemVersion(maxVersion);
                                        if (addonVersion.FullCompareTo(maxVersion1) > 0) continue;
                                    }
                                    availableVersion.Add(value);
                                }
                            }
                            // An empty availableVersion here means no candidate was found or none
                            // passed the limits, unlike the null list given above when nothing is
                            // installed.
                            item = new ComponentInfo(strComponentName, askUser, availableVersion);
                        }
                        components.Add(item);
                    }
                }
            }
            catch (Exception ex) { QLogger.LogException(ex); }
            return components;
        }

        /// <summary>
        /// Refreshes the catalog through CatalogUpdater on every call and returns its versions for
        /// the component. A null catalog or any exception yields an empty list.
        /// </summary>
        public static List<string> GetVersions(string componentName)
        {
            List<string> convList = new List<string>();
            try
            {
                var catalogUpdaterObj = new CatalogUpdater(Constants.QPMCatalog, false);
                catalogUpdaterObj.CheckForUpdate();
                var catalog = catalogUpdaterObj.currentCatalog;
                if (catalog != null)
                {
                    QLogger.Log("Successfully retrieved catalog");
                    convList = catalog.GetAllVersionForComponent(componentName);
                }
                else QLogger.LogError("An unexpected error occured while loading dependecy data");
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured while reading Component Versions");
            }
            return convList;
        }
        /// <summary>
        /// Collects the registry entries whose Item1 equals version exactly, as an ordinal string
        /// match, so "1.0" and "1.0.0" differ. The return value reports whether the component has
        /// any installed entry at all, so it can be true while versionDetail is empty.
        /// </summary>
        public static bool GetInstalledComponentVersionDetail(string componentName, string version, out List<Tuple<string, string>> versionDetail)
        {
            versionDetail = new List<Tuple<string, string>>();
            var dependencyList = MultipleInstallationregistry.GetInstalledComponent(componentName);
           
            foreach (var dependency in dependencyList)
            {
                var comp = dependency.Item1;
                if(comp == version)
                    versionDetail.Add(dependency);
            }

            if (dependencyList.Count > 0) return true;
            return false;
        }
    }

}
