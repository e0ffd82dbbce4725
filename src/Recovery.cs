/*
 * Runs the embedded recovery engine and prepares offline repair from locally kept installers. Run
 * writes the engine to a uniquely named file, checks its hash against the embedded bytes, passes
 * the passphrase on stdin and deletes the file afterwards. ImportInstallers verifies and registers
 * installers found in an assets folder, oldest version first. Reinstall verifies a kept installer,
 * checks that it supports each data format, backs up the data and only then runs the installer
 * silently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading.Tasks;
using System.Text;
using System.Web.Script.Serialization;

namespace LumiLauncher {
// Recovery drives a temporary recovery engine through its stdin contract. The passphrase reaches the
// child's stdin only – never a command line, file, environment variable or window.
public static class Recovery {
    /// <summary>
    /// Wraps one argument in double quotes for the engine's command line; quotes and NUL characters
    /// are rejected because they cannot be embedded here.
    /// </summary>
    static string Quote(string s) {
        if (s.IndexOf('"') >= 0 || s.IndexOf('\0') >= 0) throw new Exception("Unsupported path character.");
        // Trailing backslashes are doubled so the closing quote is not read as escaped, e.g.
        // C:\data\ becomes "C:\data\\".
        int backslashes = s.Length - s.TrimEnd('\\').Length;
        return "\"" + s + new string('\\', backslashes) + "\"";
    }

    public static string Run(string operation, string[] args, string passphrase) {
        if (operation != "export" && operation != "restore") throw new Exception("Unknown recovery action.");
        string dir = Path.Combine(Home.Dir, "recovery");
        Directory.CreateDirectory(dir);
        // A fresh GUID name plus FileMode.CreateNew makes the write fail rather than reuse a file
        // that already exists.
        string engine = Path.Combine(dir, "engine-" + Guid.NewGuid().ToString("N") + ".exe");
        byte[] expected;
        try {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("lumi-recovery.exe"))
            {
                if (resource == null) throw new Exception("This launcher has no recovery engine. Use a current trusted launcher.");
                using (MemoryStream mem = new MemoryStream()) {
                    resource.CopyTo(mem);
                    byte[] bytes = mem.ToArray();
                    // The hash is taken from the in-memory resource bytes, so the check below
                    // compares the disk copy with what was embedded.
                    using (SHA256 hash = SHA256.Create()) expected = hash.ComputeHash(bytes);
                    using (FileStream f = new FileStream(engine, FileMode.CreateNew, FileAccess.Write, FileShare.None)) f.Write(bytes, 0, bytes.Length);
                }
            }
            // The file stays open with FileShare.Read while it is hashed and started, so no other
            // handle can open it for writing in the meantime.
            using (FileStream f = new FileStream(engine, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (SHA256 hash = SHA256.Create()) {
                    byte[] actual = hash.ComputeHash(f);
                    for (int i = 0; i < actual.Length; i++) if (actual[i] != expected[i]) throw new Exception("The extracted recovery engine changed; it was not run.");
                }
                StringBuilder cmd = new StringBuilder(operation + " --password-stdin");
                foreach (string a in args) cmd.Append(" ").Append(Quote(a));
                using (Process p = Process.Start(new ProcessStartInfo(engine, cmd.ToString()) {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                    RedirectStandardOutput = true, RedirectStandardError = true })) {
                    // Both output pipes are drained asynchronously before stdin is written, so a
                    // child that fills a pipe buffer cannot deadlock against the wait.
                    var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                    // Closing stdin tells the engine the passphrase input is complete.
                    p.StandardInput.WriteLine(passphrase); p.StandardInput.Close();
                    p.WaitForExit();
                    // On a nonzero exit the engine's trimmed stderr becomes the exception message.
                    if (p.ExitCode != 0) throw new Exception(e.GetAwaiter().GetResult().Trim());
                    return o.GetAwaiter().GetResult().Trim();
                }
            }
        } finally { try { File.Delete(engine); } catch (Exception) {} }
    }

    /// <summary>
    /// Throws unless the kept release's dataFormats lists the format of every given folder; a
    /// folder with no marker counts as format 1.
    /// </summary>
    public static void EnsureCompatible(KeptInstaller kept, List<string> dataFolders) {
        var manifest = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(kept.Dir, "release.json"), Encoding.UTF8)) as Dictionary<string, object>;
        object declared;
        object[] formats = manifest != null && manifest.TryGetValue("dataFormats", out declared) ? declared as object[] : null;
        foreach (string folder in dataFolders) {
            int format = 1;
            string marker = Path.Combine(folder, "userData", "profile-format.json");
            if (File.Exists(marker)) {
                var info = new FileInfo(marker);
                // Markers over 4096 bytes or that are reparse points are refused before they are
                // read.
                if (info.Length > 4096 || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new Exception("The data-format marker is unsupported. Nothing was changed.");
                var parsed = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(marker)) as Dictionary<string, object>;
                object number;
                // The marker must be a JSON object whose "format" is an integer of at least 1,
                // e.g. {"format":2} gives 2.
                if (parsed == null || !parsed.TryGetValue("format", out number) || !(number is int) || (int)number < 1) throw new Exception("The data-format marker is unreadable. Nothing was changed.");
                format = (int)number;
            }
            bool supported = false;
            // If the manifest has no dataFormats array, nothing matches and any folder causes the
            // throw below.
            if (formats != null) foreach (object f in formats) if (Convert.ToInt32(f) == format) supported = true;
            if (!supported) throw new Exception("That kept release does not declare support for this data format. Use a compatible cached release; the current data was left intact.");
        }
    }

    /// <summary>
    /// Returns the first kept installer whose version string matches exactly.
    /// </summary>
    public static KeptInstaller ForRepair(string version) {
        foreach (var k in Kept.List()) if (k.Version == version) return k;
        throw new Exception("No verified installer for this version is kept locally. Import a trusted installer before offline recovery.");
    }

    /// <summary>
    /// Each subdirectory named as a valid version is treated as an installer; returns how many were
    /// imported, or 0 if the folder is missing.
    /// </summary>
    public static int ImportInstallers(string assets) {
        if (!Directory.Exists(assets)) return 0;
        LauncherState state = LauncherState.Load();
        List<KeptInstaller> found = new List<KeptInstaller>();
        foreach (string dir in Directory.GetDirectories(assets)) {
            string version = Path.GetFileName(dir);
            if (!Versions.IsValid(version)) continue;
            KeptInstaller k = new KeptInstaller { Version = version, Dir = dir };
            Kept.Verify(k, new byte[][] { state.TrustedKeyOr(Config.PublicKey), Config.PublicKey });
            found.Add(k);
        }
        // Older versions are added first.
        found.Sort((a, b) => Versions.Compare(a.Version, b.Version));
        foreach (KeptInstaller k in found) {
            byte[] manifest = File.ReadAllBytes(Path.Combine(k.Dir, "release.json"));
            string signature = File.ReadAllText(Path.Combine(k.Dir, "release.sig"));
            Release release;
            // The saved trusted key is tried first; NotSignedException falls back to the built-in
            // key.
            try { release = Releases.Verify(manifest, signature, state.TrustedKeyOr(Config.PublicKey)); }
            catch (NotSignedException) { release = Releases.Verify(manifest, signature, Config.PublicKey); }
            Kept.Add(release, Path.Combine(k.Dir, Releases.CheckName(release.Windows.File)));
        }
        return found.Count;
    }

    public static async Task<int> Reinstall(KeptInstaller kept) {
        if (Installs.LumiRunning()) throw new Exception("Close Lumi before repairing her installation.");
        LauncherState state = LauncherState.Load();
        string installer = Kept.Verify(kept, new byte[][] { state.TrustedKeyOr(Config.PublicKey), Config.PublicKey });
        // A saved profile limits the work to that folder; otherwise every data folder is included.
        List<string> folders = string.IsNullOrEmpty(state.Profile) ? DataBackup.DataFolders() : new List<string> { state.Profile };
        EnsureCompatible(kept, folders);
        if (folders.Count > 0) {
            BackupResult backup = DataBackup.Run(folders, Home.Backups, "before-repair-" + kept.Version);
            // Any skipped file aborts the repair before the installer runs.
            if (backup.Skipped > 0) throw new Exception("Some private files could not be backed up. Nothing was changed.");
        }
        return await Installs.RunAndWait(installer, "/S --updated");
    }
}
}
