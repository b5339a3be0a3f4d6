using System;
using System.Collections.Generic;
using System.Data;
using PelsaNix;
using static PelsaNix.Constants;


namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// Both public checks apply the same AskUser rule, so CheckForAskUser is true exactly when
    /// GetAskedComponents would return a non-empty dictionary.
    /// </summary>
    class ComponentSelector
    {

        /// <summary>
        /// This function gets the askuser components and none others that we need to ask user about.
        /// </summary>
        public static void GetComponents(SerializableTable Components, ref Dictionary<string, componentAskUserOptions> askedcomponents)
        {
            // A missing table leaves the caller's dictionary untouched rather than cleared.
            if (Components == null) return;
            foreach (DataRow row in Components.Rows)
            {
                string name = Util.GetColumnValue(row, "ComponentName");
                // Rows without a component name are skipped entirely, whatever their AskUser
                // value.
                if (name == null) continue;

                string askUser = Util.GetColumnValue(row, "AskUser");
                componentAskUserOptions askuser = componentAskUserOptions.DontAsk;

                // Enum.TryParse is case-sensitive and also accepts numeric text; a failed parse
                // resets askuser to the enum's zero value, not to DontAsk.
                if (!string.IsNullOrEmpty(askUser))
                    Enum.TryParse(askUser, out askuser);

                if (askuser == componentAskUserOptions.Unchecked || askuser == componentAskUserOptions.Checked)
                {
                    // When a name repeats, the first row's option wins and later rows are ignored.
                    if (!askedcomponents.ContainsKey(name))
                    {
                        askedcomponents.Add(name, askuser);
                    }
                }
            }

        }

        /// <summary>
        /// This function checks the loaded pkg for Components which should be asked from the user
        /// </summary>
        public static bool GetAskedComponents(BRIVETORPackage pkg, out Dictionary<string, componentAskUserOptions> askedcomponents)
        {
            // The dictionary is always new, so callers never see entries from an earlier call.
            askedcomponents = new Dictionary<string, componentAskUserOptions>();

            GetComponents(pkg?.AddOnComponents, ref askedcomponents);

            if (askedcomponents.Count > 0)
                return true;
            else return false;
        }

        /// <summary>
        /// This function checks addon components table for whether user wants us to ask about any component known to us
        /// </summary>
        public static bool CheckForAskUser(BRIVETORPackage pkg) //Is there any AddOn which we need to ask user about?
        {
            if (pkg?.AddOnComponents != null)
            {
                foreach (DataRow row in pkg.AddOnComponents.Rows)
                {

                    string name = Util.GetColumnValue(row, "ComponentName");
                    if (name == null) continue;

                    string askUser = Util.GetColumnValue(row, "AskUser");
                    componentAskUserOptions askuser = componentAskUserOptions.DontAsk;

                    if (!string.IsNullOrEmpty(askUser))
                        Enum.TryParse(askUser, out askuser);

                    // This returns at the first qualifying row without reading the rest of the
                    // table.
                    if (askuser == componentAskUserOptions.Unchecked || askuser == componentAskUserOptions.Checked)
                        return true;
                }
            }

            return false;
        }

    }


}
