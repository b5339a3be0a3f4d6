/*
 * A plain holder of public fields for one license entry, including day counts and expiry flags; it
 * has no behaviour, so every value is set by whoever fills it.
 */
using System.Collections.Generic;
using PelsaNix.LIME.Model;

namespace PelsaNix
{
    public class GuiLicenseInfo
    {
        public string features;
        public List<string> activeFeatures;
        public string activationId;
        public string licenseGroupId;
        public string ExpiryDate;
        public LicenseState isActive;
        public bool isExpired;
        public bool isPending;
        public string detailsText;
        public int coreDaysRemaining;
        public int smallestDaysRemaining;
        public int verifyDaysRemaining;
        public string username;
        public bool advancedStartDate;

    }
}
