/*
 * Parses a dotted version string of up to four numeric parts into major, minor, build and private
 * numbers, and compares versions part by part in that order. Setting Version reparses the text and
 * replaces all four numbers. The equality and ordering operators look only at those numbers, and
 * implicit conversions let plain strings be used where a version is expected.
 */
namespace BusinessLayer.MsiParser
{
    using System;
    using System.Text.RegularExpressions;

    public class MsiFileVersion
    {
        public MsiFileVersion(string versionString)
        {
            this.Version = versionString;
        }

        public string Version
        {
            get
            {
                return this.version;
            }

            set
            {
                this.version = value;

                // Every part is reset first, so parts missing from the new string, or a string
                // with no digits, give zeros rather than numbers left from the previous string.
                this.major = 0;
                this.minor = 0;
                this.build = 0;
                this.revision = 0;
                // The pattern is not anchored, so it takes the first run of digits anywhere in the
                // text and up to three dot-separated runs after it; "v1.2.3-beta" yields 1, 2, 3,
                // 0.
                if (regexVer.IsMatch(this.version))
                {
                    var m = regexVer.Match(this.version);
                    // A group that did not match has an empty value, and a run too large for a
                    // uint fails to parse; in both cases TryParse writes 0.
                    uint.TryParse(m.Groups["major"].Value, out this.major);
                    uint.TryParse(m.Groups["minor"].Value, out this.minor);
                    uint.TryParse(m.Groups["build"].Value, out this.build);
                    uint.TryParse(m.Groups["private"].Value, out this.revision);
                }
            }
        }

        public uint Major
        {
            get
            {
                return this.major;
            }
        }

        public uint Minor
        {
            get
            {
                return this.minor;
            }
        }

        public uint Build
        {
            get
            {
                return this.build;
            }
        }

        public uint Private
        {
            get
            {
                return this.revision;
            }
        }

        public static bool operator ==(MsiFileVersion a, MsiFileVersion b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if ((object)a == null || (object)b == null)
            {
                return false;
            }

            return a.Major == b.Major && a.Minor == b.Minor && a.Build == b.Build && a.Private == b.Private;
        }

        public static bool operator !=(MsiFileVersion a, MsiFileVersion b)
        {
            return !(a == b);
        }

        public static bool operator >(MsiFileVersion a, MsiFileVersion b)
        {
            var av = new uint[] { a.Major, a.Minor, a.Build, a.Private };
            var bv = new uint[] { b.Major, b.Minor, b.Build, b.Private };

            for (uint i = 0; i < av.Length; i++)
            {
                if (av[i] > bv[i])
                {
                    return true;
                }

                if (av[i] < bv[i])
                {
                    return false;
                }
            }

            return false;
        }

        public static bool operator <(MsiFileVersion a, MsiFileVersion b)
        {
            var av = new uint[] { a.Major, a.Minor, a.Build, a.Private };
            var bv = new uint[] { b.Major, b.Minor, b.Build, b.Private };

            for (uint i = 0; i < av.Length; i++)
            {
                if (av[i] < bv[i])
                {
                    return true;
                }

                if (av[i] > bv[i])
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// This is the negation of the strict operator, so equal versions satisfy it.
        /// </summary>
        public static bool operator <=(MsiFileVersion a, MsiFileVersion b)
        {
            return !(a > b);
        }

        public static bool operator >=(MsiFileVersion a, MsiFileVersion b)
        {
            return !(a < b);
        }

        /// <summary>
        /// The string is parsed by the same rules as the constructor before the numeric comparison.
        /// </summary>
        public static bool operator ==(MsiFileVersion a, string b)
        {
            return a == new MsiFileVersion(b);
        }

        public static bool operator !=(MsiFileVersion a, string b)
        {
            return !(a == b);
        }

        public static implicit operator MsiFileVersion(string versionString)
        {
            return new MsiFileVersion(versionString);
        }

        public static implicit operator string(MsiFileVersion version)
        {
            return version.Version;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        private static Regex regexVer = new Regex(@"(?<major>\d+)(?:\.(?<minor>\d+))?(?:\.(?<build>\d+))?(?:\.(?<private>\d+))?", RegexOptions.Compiled | RegexOptions.Singleline);

        private string version = string.Empty;

        private uint major = 0;

        private uint minor = 0;

        private uint build = 0;

        private uint revision = 0;
    }
}
