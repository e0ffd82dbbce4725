using System;
using System.Text.RegularExpressions;

namespace LumiLauncher
{
    // The manifests' versions: MAJOR.MINOR.PATCH with an optional dot-separated pre-release, such as
    // 1.0.0-beta.5. A version also names a folder, so only letters, digits, dots and hyphens pass.
    public static class Versions
    {
        static readonly Regex Shape = new Regex(@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(-[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?$");

        public static bool IsValid(string version)
        {
            return version != null && Shape.IsMatch(version);
        }

        // Semantic-version precedence: numbers compare numerically, a pre-release comes before
        // its release, and numeric pre-release parts compare as numbers (beta.10 after beta.9).
        public static int Compare(string a, string b)
        {
            if (!IsValid(a)) throw new Exception("not a valid version: " + a);
            if (!IsValid(b)) throw new Exception("not a valid version: " + b);
            string[] pa = a.Split(new[] { '-' }, 2), pb = b.Split(new[] { '-' }, 2);
            string[] na = pa[0].Split('.'), nb = pb[0].Split('.');
            for (int i = 0; i < 3; i++)
            {
                int c = CompareNumbers(na[i], nb[i]);
                if (c != 0) return c;
            }
            if (pa.Length == 1 || pb.Length == 1) return pb.Length - pa.Length;
            string[] ra = pa[1].Split('.'), rb = pb[1].Split('.');
            for (int i = 0; i < ra.Length && i < rb.Length; i++)
            {
                bool da = IsNumber(ra[i]), db = IsNumber(rb[i]);
                int c = da && db ? CompareNumbers(ra[i], rb[i])
                    : da != db ? (da ? -1 : 1)
                    : string.CompareOrdinal(ra[i], rb[i]);
                if (c != 0) return Math.Sign(c);
            }
            return Math.Sign(ra.Length - rb.Length);
        }

        static bool IsNumber(string s)
        {
            foreach (char ch in s) if (ch < '0' || ch > '9') return false;
            return true;
        }

        // Without leading zeros, a longer number is the larger one, so numbers of any length compare.
        static int CompareNumbers(string a, string b)
        {
            a = a.TrimStart('0'); b = b.TrimStart('0');
            if (a.Length != b.Length) return a.Length < b.Length ? -1 : 1;
            return Math.Sign(string.CompareOrdinal(a, b));
        }
    }
}
