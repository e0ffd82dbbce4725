using System;
using System.IO;
using System.Web.Script.Serialization;

namespace LumiLauncher
{
    // What the launcher remembers between runs, as JSON in Home.Dir. A missing file is a fresh state.
    public class LauncherState
    {
        /// <summary>Base64 X‖Y of the release key named by the last verified key change, or null.</summary>
        public string TrustedKey;
        public int KeySeq;
        public string HighestSeen;
        public string Profile;
        /// <summary>The version the user chose to skip in the window.</summary>
        public string Skipped;

        static string FilePath
        {
            get { return Path.Combine(Home.Dir, "state.json"); }
        }

        public static LauncherState Load()
        {
            if (!File.Exists(FilePath)) return new LauncherState();
            return new JavaScriptSerializer().Deserialize<LauncherState>(File.ReadAllText(FilePath)) ?? new LauncherState();
        }

        public void Save()
        {
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }

        public byte[] TrustedKeyOr(byte[] fallback)
        {
            return string.IsNullOrEmpty(TrustedKey) ? fallback : Convert.FromBase64String(TrustedKey);
        }
    }
}
