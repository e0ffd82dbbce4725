using System;
using System.Collections.Generic;
using System.IO;

namespace LumiLauncher
{
    public class KeptInstaller
    {
        public string Version;
        public string Dir;
    }

    // Verified installers kept for offline repair, one folder per version under Home.Dir: the
    // manifest's exact bytes (release.json), its signature (release.sig) and the installer under its
    // signed file name.
    public static class Kept
    {
        static string Root
        {
            get { return Path.Combine(Home.Dir, "kept"); }
        }

        public static void Add(Release r, string installer)
        {
            string dir = Path.Combine(Root, Releases.CheckName(r.Version));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "release.json"), r.ManifestBytes);
            File.WriteAllText(Path.Combine(dir, "release.sig"), r.Signature);
            File.Copy(installer, Path.Combine(dir, Releases.CheckName(r.Windows.File)), true);
        }

        /// <summary>The kept folders, oldest version first.</summary>
        public static List<KeptInstaller> List()
        {
            var list = new List<KeptInstaller>();
            if (!Directory.Exists(Root)) return list;
            foreach (string dir in Directory.GetDirectories(Root))
            {
                string version = Path.GetFileName(dir);
                if (Versions.IsValid(version)) list.Add(new KeptInstaller { Version = version, Dir = dir });
            }
            list.Sort((a, b) => Versions.Compare(a.Version, b.Version));
            return list;
        }

        // Checks the kept manifest against its signature with each key in turn, that it is signed
        // for the folder's version, and that the installer is the signed one. Returns its path.
        public static string Verify(KeptInstaller kept, byte[][] keys)
        {
            byte[] manifest = File.ReadAllBytes(Path.Combine(kept.Dir, "release.json"));
            string signature = File.ReadAllText(Path.Combine(kept.Dir, "release.sig"));
            Release r = null;
            NotSignedException unsigned = null;
            foreach (byte[] key in keys)
            {
                try { r = Releases.Verify(manifest, signature, key); break; }
                catch (NotSignedException e) { unsigned = e; }
            }
            if (r == null) throw unsigned ?? new NotSignedException("no key to check the kept installer with");
            if (r.Version != kept.Version)
                throw new Exception("the kept release in the folder for " + kept.Version + " is signed as " + r.Version);
            string file = Path.Combine(kept.Dir, Releases.CheckName(r.Windows.File));
            if (!File.Exists(file)) throw new Exception("the kept installer for " + kept.Version + " is missing");
            if (new FileInfo(file).Length != r.Windows.Size || Releases.Sha256File(file) != r.Windows.Sha256)
                throw new Exception("the kept installer for " + kept.Version + " doesn't match its signed release, so it was refused");
            return file;
        }
    }
}
