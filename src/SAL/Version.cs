using System;
using System.Text.RegularExpressions;
using System.Globalization;
using UnityEngine;

namespace SAL {
    /// <summary>
    /// Represents a semantic version number. Equivalent to System.Version, but with additional features.
    /// </summary>
    [System.Serializable]
    public struct Version : IEquatable<Version>, IComparable, IComparable<Version> {
        /// <summary>
        /// Each part is stored as a byte; the setters hold every part between 0 and 99.
        /// </summary>
        [SerializeField]
        private byte major;
        [SerializeField]
        private byte minor;
        [SerializeField]
        private byte revision;


        /// <summary>The lowest possible version number.</summary>
        public const int minVersion = 0;
        /// <summary>The highest possible version number.</summary>
        public const int maxVersion = 99;

        /// <summary>Creates a version based on these values</summary>
        /// <param name="major">Major version number (major &lt; 100)</param>
        /// <param name="minor">Minor version number (minor &lt; 100)</param>
        /// <param name="revision">Revision number (revision &lt; 100)</param>
        public Version(int major, int minor, int revision) {
            // A struct constructor has to assign every field before it can call the property
            // setters, which do the range checks.
            this.major = 0;
            this.minor = 0;
            this.revision = 0;
            Major = major;
            Minor = minor;
            Revision = revision;
        }


        /// <summary>Major version number (major &lt; 100)</summary>
        public int Major {
            get {
                return major;
            }
            set {
                // Throws for anything outside 0 to 99, so ToInt can give each part exactly two
                // decimal digits.
                if (value < minVersion || value > maxVersion) {
                    throw new ArgumentOutOfRangeException();
                }
                major = (byte)value;
            }
        }

        /// <summary>Minor version number (minor &lt; 100)</summary>
        public int Minor {
            get {
                return minor;
            }
            set {
                if (value < minVersion || value > maxVersion) {
                    throw new ArgumentOutOfRangeException();
                }
                minor = (byte)value;
            }
        }

        /// <summary>Revision number (revision &lt; 100)</summary>
        public int Revision {
            get {
                return revision;
            }
            set {
                if (value < minVersion || value > maxVersion) {
                    throw new ArgumentOutOfRangeException();
                }
                revision = (byte)value;
            }
        }


        /// <summary>Converts this version to a string in the form "v{Major}.{Minor}.{Revision}"</summary>
        public override string ToString() {
            return String.Format("v{0}.{1}.{2}", Major, Minor, Revision);
        }

        /// <summary>Converts the version to a 6-digit fixed-width version number. Use for saving versions in databases, etc.</summary>
        public int ToInt() {
            // Two digits per part: v1.2.3 becomes 10203, and v99.99.99 gives the maximum of
            // 999999.
            return major * 10000 + minor * 100 + revision;
        }


        /// <summary>
        /// Accepts only digits separated by two dots with an optional leading 'v'; a sign, spaces
        /// or a fourth part do not match.
        /// </summary>
        private static readonly Regex re = new Regex("^v?([0-9]+)\\.([0-9]+)\\.([0-9]+)$");

        /// <summary>Converts a string to a version object. The allowed format is "a.b.c", with or without the initial 'v'.</summary>
        /// <exception cref="ArgumentNullException">text is null</exception>
        /// <exception cref="ArgumentException">text is invalid</exception>
        public static Version Parse(string text) {
            if (text == null) throw new ArgumentNullException("text");
            var match = re.Match(text);
            if (!match.Success) throw new ArgumentException("Input is not a valid version string");
            // Matched digits are not range-checked here: "100.0.0" passes the regex and then
            // throws ArgumentOutOfRangeException from the setter, and a digit run too long for int
            // makes int.Parse throw OverflowException.
            return new Version(int.Parse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture),
                               int.Parse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture),
                               int.Parse(match.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture));
        }

        /// <summary>Converts a string to a version object. The allowed format is "a.b.c", with or without the initial 'v'.</summary>
        /// <returns>True if parsing succeeded.</returns>
        public static bool TryParse(string text, out Version result) {
            if (text == null) {
                result = default(Version);
                return false;
            }
            var match = re.Match(text);
            if (!match.Success) {
                result = default(Version);
                return false;
            }
            int major;
            // The 0 to 99 check comes before construction, so an out-of-range part returns false
            // instead of throwing from the setter.
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out major) || major < minVersion || major > maxVersion) {
                result = default(Version);
                return false;
            }
            int minor;
            if (!int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out minor) || minor < minVersion || minor > maxVersion) {
                result = default(Version);
                return false;
            }
            int revision;
            if (!int.TryParse(match.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out revision) || revision < minVersion || revision > maxVersion) {
                result = default(Version);
                return false;
            }
            result = new Version(major, minor, revision);
            return true;
        }



        /// <summary>Converts a 6-digit int version back to a version object.</summary>
        /// <exception cref="ArgumentOutOfRangeException">value is not between 0 and 999999</exception>
        public static Version Parse(int value) {
            Version result;
            if (!TryParse(value, out result)) throw new ArgumentOutOfRangeException("value");
            return result;
        }

        /// <summary>Converts a 6-digit fixed-width int version back to a version object.</summary>
        /// <returns>True if parsing succeeded.</returns>
        public static bool TryParse(int value, out Version result) {
            // Any value from 0 to 999999 decodes to parts within 0 to 99, so the constructor below
            // cannot throw.
            if (value < 0 || value > 999999) {
                result = default(Version);
                return false;
            }
            // For example, 10203 gives major 1, minor 2 and revision 3.
            var major = value / 10000;
            var minor = (value / 100) % 100;
            var revision = value % 100;
            result = new Version(major, minor, revision);
            return true;
        }

        /// <summary>Returns true if the specified object is a version number, and is equal to this number.</summary>
        public override bool Equals(object obj) {
            // A boxed value that is not a Version gives false rather than an exception.
            return obj is Version && this == (Version)obj;
        }
        /// <summary>Returns true if the specified version is the same as this version.</summary>
        public bool Equals(Version other) {
            return this.major == other.major && this.minor == other.minor && this.revision == other.revision;
        }

        public override int GetHashCode() {
            // Adds the parts together, so versions such as 1.2.3 and 3.2.1 share a hash code;
            // Equals still tells them apart.
            return 769468832 + major.GetHashCode() + minor.GetHashCode() + revision.GetHashCode();
        }

        /// <summary>Compares the versions to each other.</summary>
        /// <returns>Zero if equal, positive if this version is newer, negative if the specified version is newer.</returns>
        public int CompareTo(Version other) {
            // Compares major first, then minor, then revision, so 1.10.0 is newer than 1.9.99.
            int value = this.major.CompareTo(other.major);
            if (value != 0) return value;
            value = this.minor.CompareTo(other.minor);
            if (value != 0) return value;
            return this.revision.CompareTo(other.revision);
        }


        /// <summary>Compares the versions to each other.</summary>
        /// <returns>Zero if equal, positive if this version is newer, negative if the specified version is newer.</returns>
        public int CompareTo(object obj) {
            // Throws InvalidCastException when obj is not a Version, and NullReferenceException
            // when it is null.
            return CompareTo((Version)obj);
        }

        public static bool operator >(Version a, Version b) {
            return a.CompareTo(b) > 0;
        }
        public static bool operator <(Version a, Version b) {
            return a.CompareTo(b) < 0;
        }
        public static bool operator >=(Version a, Version b) {
            return a.CompareTo(b) >= 0;
        }
        public static bool operator <=(Version a, Version b) {
            return a.CompareTo(b) <= 0;
        }
        /// <summary>
        /// Both operators use the field-wise Equals, so they always agree with Equals(Version).
        /// </summary>
        public static bool operator ==(Version a, Version b) {
            return a.Equals(b);
        }
        public static bool operator !=(Version a, Version b) {
            return !a.Equals(b);
        }
    }
}
