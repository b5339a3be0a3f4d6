using System;
using System.Collections.Generic;

namespace PelsaNix
{
    /// <summary>
    /// Contains the information about the component
    /// eg, MATLAB R2019a, MATLAB R2019b(Features of different MATLAB product versions are completely different)
    /// All the component info of the respective component ID will be grouped together
    /// </summary>
    [Serializable]
    public class ComponentInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Publisher { get; set; }
        public string Subtitle { get; set; }

        public string ComponentName { get; set; }
        public string ComponentID { get; set; }
        public string ProductID { get; set; }
        public string FeatureID { get; set; }
        public string ComponentType { get; set; }
        public string ProductName { get; set; }
        public string FeatureName { get; set; }

        /// <summary>
        /// Kept as a string, not a bool.
        /// </summary>
        public string MultipleInstall { get; set; }

        public List<Installation> Installations { get; set; }
        
    }
}
