/*
 * Derives remaining time, expiry dates, status and the set of live features from a license's
 * activation data, all measured against the current UTC clock. GetFeatureTimeLeft is the core
 * computation: the whole-license, core-feature and expiry helpers and GetStatus all build on it.
 * GetActiveFeatures applies a similar date test as a filter. A missing feature list yields zero
 * time, Expired status or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelsaNix.LIME.Model;

namespace PelsaNix
{
    public static class LicenseExtensions
    {
        public static TimeSpan GetVerifyTimeLeft(this LicenseInfo licenseInfo)
        {
            // The server time plus the grace period in days marks the deadline. For example, with
            // a 7-day grace and a server time 2 days ago, 5 days remain; past the deadline the
            // result is zero.
            var expiryDate = licenseInfo.serverTimeUTC.AddDays(Constants.VerifyGracePeriod);
            TimeSpan verifyTimeLeft = expiryDate - DateTime.UtcNow;

            return verifyTimeLeft < TimeSpan.Zero ? TimeSpan.Zero : verifyTimeLeft;
        }

        public static TimeSpan GetTimeLeft(this LicenseInfo license)
        {
            if (license.activationKey?.features != null)
            {
                // The license lasts only as long as its shortest-lived feature, so one expired
                // feature makes the whole result zero.
                return license.activationKey?.features.Min(f => GetFeatureTimeLeft(license, f)) ?? TimeSpan.Zero;
            }

            return TimeSpan.Zero;
        }

        public static TimeSpan GetCoreTimeLeft(this LicenseInfo license)
        {
            if (license.activationKey?.features != null)
            {
                // Matches the first feature whose name contains "core" in any letter case;
                // features with null names are skipped.
                LicenseFeature coreFeature = license.activationKey?.features
                    .Where(f=> f.name != null && f.name.ToLower().Contains("core")).FirstOrDefault();

                if(coreFeature!=null)
                {
                    return GetFeatureTimeLeft(license, coreFeature);
                }
            }


            return TimeSpan.Zero;
        }

        public static TimeSpan GetFeatureTimeLeft(this LicenseInfo license, LicenseFeature lfeature)
        {
            if (lfeature == null || DateTime.UtcNow < lfeature.startd || DateTime.UtcNow > lfeature.endd)
                return TimeSpan.Zero;

            // Days granted by the feature minus days already used, less the time elapsed since
            // activation. For example, length 30, daysUsed 5 and activation 10 days ago leave 15
            // days.
            TimeSpan lfTimeLeft = TimeSpan.FromDays(lfeature.length - license.activationKey.daysUsed) - (DateTime.UtcNow - license.activationKey.activatedd);

            // Also check the end date
            TimeSpan lfEndTimeLeft = lfeature.endd - DateTime.UtcNow;
            // The result is capped by the feature's end date, so with an end date 3 days away the
            // example above gives 3 days.
            if (lfEndTimeLeft < lfTimeLeft)
                lfTimeLeft = lfEndTimeLeft;

            return lfTimeLeft < TimeSpan.Zero ? TimeSpan.Zero : lfTimeLeft;
        }

        public static DateTime GetExpiryDate(this LicenseInfo license)
        {
            var timeLeft = license.GetTimeLeft();
            // Zero time left gives the current moment, so an expired license reports now as its
            // expiry date.
            return DateTime.UtcNow.Add(timeLeft);
        }

        public static DateTime GetCoreExpiryDate(this LicenseInfo license)
        {
            var timeLeft = license.GetCoreTimeLeft();
            return DateTime.UtcNow.Add(timeLeft);
        }

        public static DateTime GetFeatureExpiryDate(this LicenseInfo license, LicenseFeature lfeature)
        {
            var timeLeft = license.GetFeatureTimeLeft(lfeature);
            return DateTime.UtcNow.Add(timeLeft);
        }

        public static string GetStatusString(this LicenseInfo license)
        {
            bool hasVariableDurations;
            var status = license.GetStatus(out hasVariableDurations);
            switch (status)
            {
            case LicenseStatus.Expired:
                return "Expired";
            case LicenseStatus.PartExpired:
                return "Partially Expired";
            case LicenseStatus.Valid:
                // A valid license whose features end at different times reads "Variable" instead
                // of "Valid".
                return hasVariableDurations ? "Variable" : "Valid";
            default:
                return string.Empty;
            }
        }

        public static LicenseStatus GetStatus(this LicenseInfo license)
        {
            bool hasVariableDurations;
            return license.GetStatus(out hasVariableDurations);
        }

        public static LicenseStatus GetStatus(this LicenseInfo license, out bool hasVariableDurations)
        {
            TimeSpan minTimeLeft = TimeSpan.MaxValue;
            hasVariableDurations = false;

            int expiredFeaturesCount = 0;
            if (license.activationKey?.features == null)
            {
                return LicenseStatus.Expired;
            }

            foreach (var lfeature in license.activationKey.features)
            {
                var timeLeft = license.GetFeatureTimeLeft(lfeature);
                if (timeLeft <= TimeSpan.Zero)
                {
                    expiredFeaturesCount++;
                }

                // Set when any feature after the first differs from the shortest time seen so far,
                // as with features having 10, 10 and 5 days left.
                if (minTimeLeft != TimeSpan.MaxValue && minTimeLeft != timeLeft)
                {
                    hasVariableDurations = true;
                }

                if (minTimeLeft > timeLeft)
                {
                    minTimeLeft = timeLeft;
                }
            }
            // An empty feature list also counts as Expired, since zero expired features equals
            // zero features.
            if (license.activationKey.features.Count == expiredFeaturesCount)
            {
                return LicenseStatus.Expired;
            }

            if (expiredFeaturesCount > 0)
            {
                return LicenseStatus.PartExpired;
            }
            return LicenseStatus.Valid;
        }

        public static List<LicenseFeature> GetActiveFeatures(this LicenseInfo license)
        {
            License k = license.activationKey;
            // Unlike the License overload, a missing activation key gives null rather than an
            // empty list.
            if (k == null)
            {
                return null;
            }

            return GetActiveFeatures(k);
        }

        public static List<LicenseFeature> GetActiveFeatures(this License license)
        {
            if (license.features == null || license.features.Count == 0 || license.status != "A")
            {
                return new List<LicenseFeature>();
            }

            // A feature is kept only when the activation date plus its length minus daysUsed, in
            // days, is still ahead, and now lies strictly between its start and end dates.
            return license.features.Where(f => license.activatedd.AddDays(f.length - license.daysUsed) > DateTime.UtcNow
                                        && f.startd < DateTime.UtcNow
                                        && f.endd > DateTime.UtcNow
                                    ).ToList();
        }
    }
}
