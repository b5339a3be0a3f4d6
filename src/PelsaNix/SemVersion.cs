using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelsaNix
{


    /// <summary>
    /// A version with an optional fourth numeric part, Spin. All parts are stored as strings. A
    /// Patch or Spin of "-1" means the part is absent, and ToString leaves it out.
    /// </summary>
    public class SemVersion : ICloneable, IComparable, IComparable<SemVersion>, IEquatable<SemVersion>
    {



        /// <summary>
        /// List of strings that determines the ORDER by which the pre-release tags are considered.
        /// This list will be used to compare prerelease tags.
        /// Means, base to calculate that "rc" is higher the "beta" is derived from the above list .
        /// The strings are all lower .....
        /// </summary>
        private static readonly List<string> AllowedPrereleaseTags = new List<string> { "debug", "nightly", "alpha", "beta", "rc" };

        /// <summary>
        /// SemVer Format pattern
        /// </summary>
         private static readonly string pattern = Constants.SemanticVersionRegexPattern;






        #region Properties


        public string Major { get; }

        public string Minor { get; }

        public string Patch { get; }

        /// <summary>
        /// Spin is the fourth numeric part after Patch. It is compared after Patch and before the
        /// prerelease tag.
        /// </summary>
        public string Spin { get; }

        public string Prerelease { get; }

        public string Buildtag { get; }

        #endregion

        #region Validation Methods

        /// <summary>
        /// Private method to validate a numeric value passed as string argument.
        /// This function will parse the arguement to an integer type. If the operation
        /// fails either due to Invalid format or due to the fact that input exceeds the int 
        /// range or the input is either null, it will raise an appropriate exception.
        /// </summary>
        /// <param name="number">String representing the number </param>
        /// <param name="identifier">The field name that is being parsed. This will be included in the exception messages</param>
        private static void ParseNumericIdentifier(string number, string identifier)
        {


            // Int32.Parse accepts a sign, so "-3" parses and has to be rejected explicitly. Each
            // parse error is rethrown with the field name in its message.
            try
            {
                var no = Int32.Parse(number);
                if (no < 0)
                    throw new ArgumentOutOfRangeException(String.Format("\"{0}\" field should  be >= 0", identifier));
            }
            catch (ArgumentNullException)
            {
                throw new ArgumentNullException(String.Format("\"{0}\" field should not be null", identifier));
            }
            catch (FormatException)
            {
                throw new FormatException(String.Format("\"{0}\" Field should be numeric", identifier));
            }
            catch (OverflowException)
            {
                throw new OverflowException(String.Format("\"{0}\" Field is out of range", identifier));
            }


        }


        private static void ParseMajor(string major)
        {
            ParseNumericIdentifier(major, "Major");

        }

        private static void ParseMinor(string minor)
        {
            ParseNumericIdentifier(minor, "Minor");

        }

        private static void ParsePatch(string patch)
        {
            ParseNumericIdentifier(patch, "Patch");

        }

        private static void ParseSpin(string spin)
        {
            ParseNumericIdentifier(spin, "Spin");
        }

        /// <summary>
        /// Returns true if the prerelease or buildtag components consist of pure numeric characters. In other words
        /// The components that have numeric value.
        /// </summary>
        /// <param name="comp"></param>
        /// <returns></returns>
        private static bool IsCompNumeric(string comp)
        {
            var isAllNumeric = false;
            // Negative numbers and values beyond the Int32 range do not count as numeric
            // components.
            var result = Int32.TryParse(comp, out int num);
            isAllNumeric = result && (num >= 0);
            return isAllNumeric;
        }


        /// <summary>
        /// Businsess Logic:
        /// 
        /// Check if the component is one of the allowed prerelease tags
        /// 
        /// </summary>
        private static bool IsCompAllowedPrereleaseTag(string comp)
        {

            // The match is exact and case-sensitive against the lower-case list.
            return AllowedPrereleaseTags.Contains(comp);
        }




        /// <summary>
        /// This method will verify if the prerelease string is as per the SemVer specification
        /// A prerelease string is valid if it does not start with a '-' component and has components seperated 
        /// by a dot. Each component can only be an alpha/numeric strings. The numeric components cannot have a prefix '0'
        /// If the components are numeric that preceeds a '.' should not have preceeding zero.
        /// 
        /// E.g:
        ///     example: 010.5.1 => is invalid, because the components "010" before "." has a preceeding zero.
        ///     example: alpha.004 => valid. /* we don't take the numeric or boolean value of the components into account */
        ///     
        /// </summary>
        /// <param name="prerelease"></param>
        private static void ParsePrerelease(string prerelease, bool isStrict = true)
        {

            // This requires runs of letters and digits joined by single '.' or '-'. Empty tags,
            // leading or trailing separators and consecutive separators fail.
            string equn = @"^[\da-zA-Z]+(?:(?:[\.\-][\da-zA-Z]+)?)*$";
            RegexOptions opt = RegexOptions.Multiline;
            var match = Regex.Match(prerelease, equn, opt);
            if (!match.Success)
            {
                throw new ArgumentException("Prerelease field can not be empty and should only have alphnumeric values and, '.' and '-' characteres. Dots should be followed by strings ");
            }

            // This prerelease pattern will force the components do not have leading zeros and parsable.
            var toks = prerelease.Split('.');
            var len = toks.Length;

            for (var i = 0; i < len; i++)
            {
                var comp = toks[i];
                // If the component is purely numeric
                if (IsCompNumeric(comp))// all digits
                {
                    if (isStrict)
                    {
                        // Leading zeros are rejected only in strict mode. "alpha.004" passes the
                        // lenient parse but fails the strict one.
                        CheckforLeadingZeros(comp);
                    }
                }

            }

        }

        /// <summary>
        /// This method will verify if the buildtag string is as per the SemVer specification
        /// </summary>
        /// <param name="buildtag"></param>
        private static void ParseBuildtag(string buildtag)
        {

            // Build tags get the same character rule but no leading-zero check, so "001" is
            // allowed.
            string equn = @"^[\da-zA-Z]+(?:(?:[\.\-][\da-zA-Z]+)?)*$";
            RegexOptions opt = RegexOptions.Multiline;
            var match = Regex.Match(buildtag, equn, opt);
            if (!match.Success)
            {
                throw new ArgumentException("Prerelease field can not be empty and should only have alphnumeric values and, '.' and '-' characteres. Dots should be followed by strings ");
            }
        }




        /// <summary>
        /// This method will check if the prerelease/buildtag numeric component has preceeding zeros as 
        /// per SemVer2.0
        /// </summary>
        /// <param name="number">String representing the prerelease/buildtag component</param>
        private static void CheckforLeadingZeros(string number)
        {

            // remove + or -.
            number = number.Trim().TrimStart('+').TrimStart('-');

            // The input must be a decimal integer within the Int32 range, or Parse throws.
            var no = Int32.Parse(number); // this would work as we have already verified if the string is numeric.

            if (no.ToString().Length != number.Length)
            {
                throw new ArgumentException("Numeric identifier should not have leading zeros");
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// This method will parse and validate the input string suppplied to check if it conforms to 
        /// SemVersionString as per the official site (https://semver.org/)
        /// If successful it will return a SemVersion Object that can STANDALONE replace a version string perfectly
        /// If the input version string fails the validation for SemVer - it will throw an Exception
        /// </summary>
        /// <param name="input">The input SemVersion string to be parsed for validation and object creation</param>
        /// <returns>Returns a SemVersion Object. The object will contain the correct and parsed elements of SemVersion</returns>
        public static SemVersion Parse(string input, bool isStrict = false)
        {
            
            // Null and overlong input are rejected before the regex runs, which limits its work.
            // The length is measured before trimming, so surrounding whitespace counts.
            if (input == null || input.Length > Constants.MaxVersionstringLength)
            {
                throw new ArgumentException(string.Format("input string is null or it exceeds allowed max length of {0}", Constants.MaxVersionstringLength));
            }
            
            input = input.Trim();
        

            RegexOptions opt = RegexOptions.Multiline;
           
            var match = Regex.Match(input, pattern, opt);
            if (!match.Success)
            {
                throw new ArgumentException("input string does not follow SemVer 2.0");
            }
            else
            {
                var major = match.Groups["major"].Value;
                ParseMajor(major);
                
                // Leading-zero checks run only in strict mode, so the default accepts "01.2".
                if(isStrict)
                    CheckforLeadingZeros(major);
                
                var minor = match.Groups["minor"].Value;
                ParseMinor(minor);
                if (isStrict)
                    CheckforLeadingZeros(minor);


                // "-1" marks a patch that was not given, so "1.2" parses with Patch absent.
                var patch = "-1";

                if (match.Groups["patch"].Success)
                {
                    patch = match.Groups["patch"].Value;
                    ParsePatch(patch);
                    if (isStrict)
                        CheckforLeadingZeros(patch);

                }

                var spin = "-1";

                if (match.Groups["spin"].Success)
                {
                    spin = match.Groups["spin"].Value;
                    ParseSpin(spin);
                    if (isStrict)
                        CheckforLeadingZeros(spin);
                }

                var prerelease = "";
                if (match.Groups["prerelease"].Success)
                {
                    prerelease = match.Groups["prerelease"].Value;
                    // The strict flag is passed on so that prerelease numbers follow the same
                    // leading-zero rule as the core numbers.
                    ParsePrerelease(prerelease, isStrict);
                }

                var buildtag = "";
                if (match.Groups["buildtag"].Success)
                {
                    buildtag = match.Groups["buildtag"].Value;
                    ParseBuildtag(buildtag);
                }

                return new SemVersion(major, minor, patch, spin, prerelease, buildtag);
            }
        }

        /// <summary>
        /// Tryparse
        /// </summary>
        public static bool TryParse(string input, out SemVersion semversion, bool isStrict = false)
        {
            semversion = null;
            try
            {
                semversion = SemVersion.Parse(input, isStrict);
                return true;
            }
            catch
            {

            }

            return false;
        }



        /// <summary>
        /// Method to convert a SemVersion Object to a Version string as per SemVer 2.0
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var v = "";
            v += this.Major; 
            v += "."; 
            v += this.Minor;

            // Absent parts are left out. For example, 1,2,3,-1 with "beta.1" and "abc" gives
            // "1.2.3-beta.1+abc".
            if(Int32.Parse(this.Patch) >  -1)
            {
                v += ".";
                v += this.Patch;

            }

            if (Int32.Parse(this.Spin) > -1)
            {
                v += ".";
                v += this.Spin;
            }

            if (this.Prerelease.Length > 0)
            {
                v += "-";
                v += this.Prerelease;
            }

            if (this.Buildtag.Length > 0)
            {
                v += "+";
                v += this.Buildtag;
            }


            return v;
        }

        /// <summary>
        /// Object creation through default constructor - may make the constructor method private in the future to 
        /// let the only way to derive version be through a string format.
        /// </summary>
        public SemVersion()
        {

            this.Major = "0";
            this.Minor = "0";
            this.Patch = "-1";
            this.Spin = "-1";
            this.Prerelease = "";
            this.Buildtag = "";
        }

       
        /// <summary>
        /// Constructor to create a new Semver object with the given parameter.
        /// Patch and spin values that are not parsable integers are set to "-1",
        /// which in turn will be omitted in the ToString method.
        /// Null prerelease and buildtag values become empty strings.
        /// </summary>
        /// <param name="major">string containing the version field "MAJOR"</param>
        /// <param name="minor">string containing the version field "MINOR"</param>
        /// <param name="patch">string containing the version field "PATCH"</param>
        /// <param name="spin">string containing the version field "SPIN"</param>
        /// <param name="prerelease">string containing the version field "PRERELEASE"</param>
        /// <param name="buildtag">string containing the version field "BUILDTAG"</param>
        public SemVersion(string major, string minor, string patch = null, string spin = null,
                          string prerelease = "", string buildtag = "")
        {
           
            // Major and Minor are stored as given, without validation.
            this.Major = major;

            this.Minor = minor;

            int temp = 0;

            // Null or non-numeric input fails TryParse and stores "-1", meaning absent. Numeric
            // input is trimmed.
            var p_res = Int32.TryParse(patch, out temp);

            if (p_res)  // if parsable integer
            {
                this.Patch = patch.Trim();
            }
            else this.Patch = "-1";

            var s_res = Int32.TryParse(spin, out temp);
            if (s_res)
            {
                this.Spin = spin.Trim();
            }
            else this.Spin = "-1";

            this.Prerelease = prerelease != null ? prerelease : "";
            this.Buildtag = buildtag != null ? buildtag : "";
        }



        /// <summary>
        /// Constructor to create a semversion object from integers.
        /// This constructor will parse the integers, i.e. check if they are positive and as per
        /// SemVer spec
        /// If the arguments are not as per SemVer specification then an exception will be raised.
        /// </summary>
        public SemVersion(int major, int minor, int patch = -1, int spin = -1, string prerelease = "", string buildtag = "")
        {
            if (major < 0 || minor < 0)
            {
                throw new ArgumentException("numeric identifier should not be less than zero");
            }

            // -1 is allowed here because it means the part is absent. Values below -1 are
            // rejected.
            if (patch < -1)
            {
                throw new ArgumentException("numeric identifier should not be less than zero");
            }

            if (spin < -1)
            {
                throw new ArgumentException("numeric identifier should not be less than zero");
            }

            this.Major = major.ToString();
            this.Minor = minor.ToString();

            this.Patch = patch.ToString();

            this.Spin = spin.ToString();

            this.Prerelease = prerelease != null ? prerelease : "";

            this.Buildtag = buildtag != null ? buildtag : "";

        }


        /// <summary>
        /// Constructor to create a new Semver object with the given version.
        /// This constructor will verify the supplied string parameter and set 
        /// the fields accordingly. Else, it will raise an exception.
        /// Unefficient method
        /// </summary>
        /// <param name="version"> a version string to be parsed and then SemVersion Object (self) will be constructed.</param>
        public SemVersion(string version, bool isStrict = false)
        {

            // This parses the text into a temporary object and copies its fields. Invalid input
            // throws just as Parse does.
            var v = Parse(version, isStrict);
            this.Major = v.Major;
            this.Minor = v.Minor;
            this.Patch = v.Patch;
            this.Spin = v.Spin;
            this.Prerelease = v.Prerelease;
            this.Buildtag = v.Buildtag;
        }

        /// <summary>
        /// Constructor to create a SemVersion object from a System.Version object.
        /// </summary>
        public SemVersion(System.Version version)
        {
            if (version == null)
                throw new ArgumentNullException("version");

            this.Major = version.Major.ToString();

            this.Minor = version.Minor.ToString();
            this.Patch = "-1";
            this.Spin = "-1";

            this.Prerelease = "";
            this.Buildtag = "";
          
            // System.Version reports -1 for an unset Build or Revision, which matches the absent
            // marker. Build maps to Patch and Revision maps to Spin.
            if (version.Revision >= 0)
                this.Spin = version.Revision.ToString();
            if (version.Build >= 0)
                this.Patch = version.Build.ToString();
        }


        #endregion

        #region Non-Static comparison Methods 

        /// <summary>
        /// Auxillary function to verify if two integers are less than,
        /// equal to or greater than each other.
        /// </summary>
        /// <param name="integer1"> the first integer to be compared </param>
        /// <param name="integer2"> the second integer to be compared </param>
        /// <returns>0 => if integer1 == integer2 -- a positive int => if integer1 > integer 2, 
        /// negative if integer1 < integer2</returns>
        private int CompareIntegers(int integer1, int integer2)
        {
            return integer1.CompareTo(integer2);
        }

        /// <summary>
        /// Auxillary function to compare if two numeric identifiers are equal.
        /// This function will convert the input string to integers and check for 
        /// their equality or inequality. 
        /// In case of inequality it will return a non-zero value.
        /// Also as per SemVerSpec negative values are not allowed, however, we allow for
        /// spin and patch components of the semver to have "-1" values as it signifies
        /// a non-existing patch/spin. As per Semver Spec, numeric components cannot have 
        /// empty values.
        /// </summary>
        /// <param name="current">numeric compoenent value of the current version</param>
        /// <param name="value">numeric component value of the object with which the current version is
        /// being compared to</param>
        /// <param name="compareResult">0 => both arguments are equal or a positive/negative=false) in which case this value is irrelevant</param>
        /// <returns></returns>
        private bool AreNumericIdentifiersEqual(string current, string value, out int compareResult)
        {


            // Null or empty counts as -1, so an absent part ranks below 0. For example, "1.2" is
            // lower than "1.2.0".
            int currentValue = (current == null || current == "") ? -1 : Int32.Parse(current);
            int valueToBeCompared = (value == null || value == "") ? -1 : Int32.Parse(value);

            if (currentValue != valueToBeCompared)
            {
                compareResult = CompareIntegers(currentValue, valueToBeCompared);// 1 ifIdentifier1 is greater than IdentifierToBeCompared and vice-versa
                return false;
            }

            compareResult = 0;
            return true;


        }
        /// <summary>
        /// Compares two pre-release string tags according to their precedence list
        /// </summary>
        /// <param name="a"> Current tag to be compared </param>
        /// <param name="b">Object version tag to be compared against</param>
        /// <returns> Returns a positive value if a is greater than b and vice versa. </returns>
        private int CompareTagsAccordingToPriority(string a, string b)
        {

            // Tags are lower-cased to match the list. A tag not in the list gets index -1 and
            // ranks below every listed tag. For example, "rc" against "beta" compares 4 with 3,
            // giving a positive result.
            var first = AllowedPrereleaseTags.IndexOf(a.ToLower());
            var second = AllowedPrereleaseTags.IndexOf(b.ToLower());
            return first.CompareTo(second);

        }


        /// <summary>
        /// He will compare the dot separated components of two strings.
        /// 
        /// He will return an +ve value if the current string parameter has higher version than the one required
        /// -ve if the current string parameter is lower than the required version
        /// A numeric component is considered lower than a non-numeric component. Non-numeric components are compared
        /// lexicographically, or by the precedence list of prerelease tags when lexicographic comparison is not requested
        /// and one of the tags is in that list. If all compared components are equal, the string with more components is greater.
        /// </summary>
        /// <param name="a">Current version string to compare</param>
        /// <param name="b">Object version string to be compared against</param>
        /// <param name="compareLexicographically">Forces lexicographic comparison of non-numeric components</param>
        /// <returns></returns>
        private int CompareComponents(string a, string b, bool compareLexicographically)
        {
            var first_toks = a.Split('.');
            var sec_toks = b.Split('.');
          
            // lenght of the comparison to be depends upon the length of the string that has been passed
            for (var i = 0;  i  < Math.Min(first_toks.Length, sec_toks.Length) ; i++)
            {
                
                var item = first_toks[i];
                var item_o = sec_toks[i];
               
                var item_p_res = Int32.TryParse(item, out int val);
                var item_o_res = Int32.TryParse(item_o, out int val_o);

                // Two numeric components are compared by value, so "10" is higher than "9".
                if (item_p_res && item_o_res)  // both are numeric 
                {
                    if (!AreNumericIdentifiersEqual(item, item_o, out int r))
                        return r;
                }

                // current is numeric and object is not => lower precedence
                else if (item_p_res && !item_o_res)  // current is numeric and object is not
                {

                    // A numeric component ranks below a non-numeric one, as in SemVer precedence.
                    return -1;

                }
                else if (!item_p_res && item_o_res) // current is not numeric and object is numeric
                {
                    return 1;
                }


                // Don't do lexicographic comparison for any tag that is included in the AllowedPrereleaseTags List,
                // unless lexicographic comparison is requested.
                else
                {

                    int r_s;
                    if (compareLexicographically ||
                      (
                       (!AllowedPrereleaseTags.Contains(item.ToLower()) &&
                        !AllowedPrereleaseTags.Contains(item_o.ToLower())
                       )// neither of the tags are in the precedence list. Maybe they are random tags.
                       )
                    )
                    {
                        // This comparison is ordinal and ignores case, so "Beta" and "beta" are
                        // equal.
                        r_s = String.Compare(item, item_o, StringComparison.OrdinalIgnoreCase);
                    }
                    else // at least one of the tags is in the precedence list
                    {
                        // Priority order is used when at least one of the tags is in the
                        // precedence list.
                        r_s = CompareTagsAccordingToPriority(item, item_o);

                    }
                    if (r_s != 0)
                        return r_s;
                }

            }

            // This will only reach if the versionstring matches for all the characters.
            // To calculate lesser-greaterthan condition we need to check the number of characters present in both the string.

            return first_toks.Length.CompareTo(sec_toks.Length);
        }


        /// <summary>
        /// Check if one of the supplied strings is empty
        /// (empty means they are not initialised in anyway)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="compareResult"></param>
        /// <returns>Returns true if one of the string is empty - strings are equal if both are empty</returns>
        private bool IsEmptyCompare(string a, string b, out int compareResult)
        {
            compareResult = 0;
            // The caller decides what an empty value means. Here an empty first value returns 1
            // and an empty second value returns -1.
            if (a.Length == 0 && b.Length == 0)
            {
                compareResult = 0;
                return true;
            }
            else if (a.Length == 0)//# A setisfies B, as A doesn't have a prelease tag
            {
                // A version without a prerelease tag ranks above the same version with one. For
                // example, 1.0.0 is higher than 1.0.0-rc.
                compareResult = 1;
                return true;
            }
            else if (b.Length == 0)
            {
                compareResult = -1;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Method that will compare the prerelease fields of a semversion.
        /// Will return a +ve value for comparision greater 0 for equal and -ve values 
        /// for comparison lesser than
        /// </summary>
        /// <param name="curr_prerelease"> prerelease string of current object</param>
        /// <param name="val_prerelease">prerelease string of object whose comparision is being done</param>
        /// <returns>returns a comparison value</returns>
        private bool ArePrereleaseVersionsEqual(string curr_prerelease, string val_prerelease, out int compareResult, bool comparePrereleaseLexically)
        {

            if (!IsEmptyCompare(curr_prerelease, val_prerelease, out int res))
            {
                // Unless lexicographic comparison is requested, listed tags rank by the precedence
                // list and others alphabetically ignoring case.
                res = this.CompareComponents(curr_prerelease, val_prerelease, comparePrereleaseLexically);
            }

            // The result is folded to -1, 0 or 1, so callers only ever see those three values.
            compareResult = res == 0 ? 0 : (res > 0 ? 1 : -1); // atmost this indicates the +1

            return compareResult == 0;
        }
        /// <summary>
        /// Method to compare two buildtag strings
        /// </summary>
        /// <param name="curr_buildtag">current build tag string</param>
        /// <param name="val_buildtag">set buildtag string</param>
        /// <returns>-1 false , 1 => true</returns>
        private bool AreBuildtagsEqual(string curr_buildtag, string val_buildtag, out int compareResult)
        {


            int res = 0;
            if (IsEmptyCompare(curr_buildtag, val_buildtag, out res))
            {

                // A version with a buildtag is considered greater than the same version without one.
                // So reverse the comparison 
                /* 
                 * * E.g: "3.8.3" < "3.8.3+c23b5632"
                 */

                res = res * -1; // invert the comparison
            }
            else
            {
                res = this.CompareComponents(curr_buildtag, val_buildtag, true);
            }
            compareResult = res == 0 ? 0 : (res > 0 ? 1: -1);

            return compareResult == 0;
        }

        /// <summary>
        /// Non-Static method to compare two SemVersion Objects. In this case, the current object of this function's
        /// scope will be compared against the method argument.
        /// </summary>
        /// <param name="value">The object against which the current object is to be compared.</param>
        /// <returns>0 - if equal. +ve value - if current is greater. -ve value if current is lesser.</returns>
        public int CompareTo(SemVersion value)
        {


            // Any version ranks above null.
            if (value is null)
            {

                //object is greater than null
                return 1;
            }
            int res = 0;
            // Core field comparision for Major Minor and Patch by checking each digits
            if (!AreNumericIdentifiersEqual(this.Major, value.Major, out res))
            {
                return res;
            }
            if (!AreNumericIdentifiersEqual(this.Minor, value.Minor, out res))
            {
                return res;
            }
            if (!AreNumericIdentifiersEqual(this.Patch, value.Patch, out res))
            {
                return res;
            }
            if (!AreNumericIdentifiersEqual(this.Spin, value.Spin, out res))
            {
                return res;
            }

            // Prerelease strings
            if (!ArePrereleaseVersionsEqual(this.Prerelease, value.Prerelease, out res, false))
            {
                return res;
            }
            // Compare buildtag strings
            if (!AreBuildtagsEqual(this.Buildtag, value.Buildtag, out res))
            {
                return res;
            }

            return 0;
        }

        /// <summary>
        /// Function to compare the current SemVersion Object against a non-semversion object
        /// in which case, the invoking object should be casted to a SemVersion object.
        /// </summary>
        /// <param name="value">The object to be compared.</param>
        /// <returns> -1 if the invoking object is lesser.0 => if equal. +1 if the invoking object is greater</returns>
        public int CompareTo(object value)
        {

            // A non-SemVersion argument throws InvalidCastException. A null argument casts to null
            // and returns 1.
            return this.CompareTo((SemVersion)value);

        }


        /// <summary>
        /// Static comparison method to compare two version objects.
        /// </summary>
        /// <param name="v1">left object.</param>
        /// <param name="v2">right object.</param>
        /// <returns>-1, if first object is lesser. 0. if equality. 1:if first object is greater. </returns>
        public static int Compare(SemVersion v1, SemVersion v2)
        {
            // Using "is null" avoids calling the overloaded == operator, which would call back
            // into Compare.
            if (v1 is null && v2 is null)
                return 0;
            // if first object is null and the second object isn't then the first object is less by default!
            if (v1 is null)
                return -1;

            // conversely if the second object is null and the first isn't, the first object is greater!
            if (v2 is null)
                return 1;

            // none is null, let's go for normal comparision
            return v1.CompareTo(v2);
        }

        /// <summary>
        /// Non=Static Method to compare the invoking SemVersion object with another SemVersion 
        /// object and ascertain their equality.
        /// </summary>
        /// <param name="obj"> the SemVersion Object to compare with the invoking object in this method</param>
        /// <returns>true if equal and false if un-equal</returns>
        public bool Equals(SemVersion obj)
        {
            return this.CompareTo(obj) == 0;
        }

        /// <summary>
        /// Non-static method to compare the current SemVersion obejct to an object of any type
        /// with whom the comparision object should be casted to SemVersion object prior to being 
        /// compared with the current object.  
        /// </summary>
        /// <param name="obj">Object to be compared with current SemVersion Object</param>
        /// <returns>True if equal, false if not</returns>
        public override bool Equals(object obj)
        {

            // A null argument returns false. An object of another type throws on the cast.
            return this.CompareTo((SemVersion)obj) == 0;

        }

        /// <summary>
        /// Custom implementation of GetHashCode from the numeric fields, without leading zeros,
        /// since versions that compare equal may differ in the case of their tags.
        /// </summary>
        /// <returns>Hashcode of the object</returns>
        public override int GetHashCode()
        {
            return (Major?.TrimStart('0') + "." + Minor?.TrimStart('0') + "." + Patch?.TrimStart('0') + "." + Spin?.TrimStart('0')).GetHashCode();
        }

        #endregion

        #region Static Methods


        /// <summary>
        /// Method to initialise a SemVersion object to 0.0 _if_ it is null.
        /// </summary>
        /// <param name="ver">Reference to a SemVersion object that is to be checked and initialised to 0.0 if null</param>
        private static void InitialiseIfNull(ref SemVersion ver)
        {
            // A null reference becomes 0.0, with Patch and Spin absent.
            if (ver == null)
                ver = new SemVersion();
        }
        #endregion

        // ==
        // !=
        // >
        // >=
        // <
        // <=

        #region Operator overloading Methods


        /// <summary>
        /// Equality Operator method
        /// </summary>
        /// <param name="v1"> The first SemVersion object</param>
        /// <param name="v2">The second SemVersion object</param>
        /// <returns> True if equal and false if unequal</returns>
        public static bool operator ==(SemVersion v1, SemVersion v2)
        {
            // Compare handles nulls, so two null operands are equal and one null operand is not.
            return SemVersion.Compare(v1, v2) == 0;
        }

        /// <summary>
        /// UnEquality Operator method
        /// </summary>
        /// <param name="v1">The first SemVersion object</param>
        /// <param name="v2">The second SemVersion object</param>
        /// <returns>True if unequal and false if equal</returns>
        public static bool operator !=(SemVersion v1, SemVersion v2)
        {
            return !(v1 == v2);
        }

        /// <summary>
        /// Lesser Than Operator method
        /// </summary>
        /// <param name="v1"> The first SemVersion object</param>
        /// <param name="v2">The second SemVersion object</param>
        /// <returns>True if first object is lesser and vice versa</returns>
        public static bool operator <(SemVersion v1, SemVersion v2)
        {
            return SemVersion.Compare(v1, v2) < 0;
        }

        /// <summary>
        /// Greater Than Operator method
        /// </summary>
        /// <param name="v1">The first SemVersion object</param>
        /// <param name="v2">The second SemVersion object</param>
        /// <returns>True if first object is greater and vice versa</returns>
        public static bool operator >(SemVersion v1, SemVersion v2)
        {
            return SemVersion.Compare(v1, v2) > 0;
        }

        /// <summary>
        /// Lesser Than Or Equal To Operator method
        /// </summary>
        /// <param name="v1">The first SemVersion object</param>
        /// <param name="v2">The second SemVersion object</param>
        /// <returns>True if first object is lesser than or equal to second and vice versa</returns>
        public static bool operator <=(SemVersion v1, SemVersion v2)
        {
            return SemVersion.Compare(v1, v2) <= 0;
        }


        /// <summary>
        /// Utility function to parse a semversion string and convert it into a .NET version object.
        /// </summary>
        /// <param name="input">String to be converted to version Object.</param>
        /// <param name="result">returning .NET version object</param>
        /// <returns>Indicator representing if any error has occurred during the conversion to version process</returns>
        public static bool ToVersion(string input, out System.Version result)
        {

            result = null;
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }
            if (SemVersion.TryParse(input, out var sv))
            {
                // The prerelease and build tags are dropped, because System.Version only holds two
                // to four numbers. For example, "1.2.3-beta+x" becomes 1.2.3.
                result = new System.Version(new SemVersion(sv.Major, sv.Minor, sv.Patch, sv.Spin, "", "").ToString());
                return true;
            }

            return false;


        }
        /// <summary>
        /// Greater Than Or Equal To Operator method
        /// </summary>
        /// <param name="v1">The first SemVersion object</param>
        /// <param name="v2">The second SemVersion object</param>
        /// <returns>True if first object is greater than or equal to second and vice versa</returns>
        public static bool operator >=(SemVersion v1, SemVersion v2)
        {
            return SemVersion.Compare(v1, v2) >= 0;
        }

        #endregion

        #region ICloneable Interface

        /// <summary>
        /// Method to satisfy the ICloneable Interface.
        /// </summary>
        /// <returns>An Object that is a Clone of the invoking object</returns>
        public object Clone()
        {
            // Each stored "-1" parses as an integer and is kept, so absent parts stay absent in
            // the copy.
            return new SemVersion(this.Major, this.Minor, this.Patch, this.Spin, this.Prerelease, this.Buildtag);
        }

        #endregion
    }

}
