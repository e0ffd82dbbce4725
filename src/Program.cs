/*
 * Runs either the windowed launcher or a one-shot command-line operation, chosen by the first
 * argument. In command-line mode, Cli.Run removes any "--result" pair and dispatches on the first
 * remaining argument. Each operation writes its values into one dictionary, which is serialized as
 * JSON to the result file when one is named. The process exit code is 0 on success and 1 on any
 * failure. The "--screenshot" operation fills a LauncherForm with demo data, lays it out
 * off-screen and saves it as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LumiLauncher
{
    static class Program
    {
        /// <summary>
        /// Declares the native call that makes the process DPI-aware, so Windows does not
        /// bitmap-stretch the window on high-DPI screens.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // .NET's HTTP client does not use TLS 1.2 by default on a lot of .NET 4.0/2012 R2 installs.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Any exception from the native call is swallowed, so startup continues without DPI
            // awareness rather than failing.
            try { SetProcessDPIAware(); } catch { }
            // Only a leading "--" selects command-line mode, and that path returns its own exit
            // code. For example, "--status" goes to Cli.Run, while no arguments at all opens the
            // window.
            if (args.Length > 0 && args[0].StartsWith("--", StringComparison.Ordinal))
                return Cli.Run(args);

            // Visual styles and text rendering must be set before the first form is created, or
            // the calls have no effect on it.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the launcher window closes, after which the process exits with 0.
            Application.Run(new LauncherForm());
            return 0;
        }
    }

    /// <summary>Command-line operations with JSON results, plus a screenshot of every runtime state.</summary>
    static class Cli
    {
        public static int Run(string[] args)
        {
            string resultFile = null;
            var rest = new List<string>();
            // "--result" and its value are removed from any position. For example, ["--check",
            // url, "--result", "r.json"] leaves rest = ["--check", url]. A trailing "--result"
            // with no value stays in rest as an ordinary argument.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--result" && i + 1 < args.Length) resultFile = args[++i];
                else rest.Add(args[i]);
            }
            var o = new Dictionary<string, object>();
            int code = 0;
            try
            {
                // If nothing remains after "--result" is removed, indexing rest[0] throws, and the
                // catch below reports it as ok=false.
                switch (rest[0])
                {
                    case "--verify":
                    {
                        // Checks a local manifest file against a local signature file using only
                        // the compiled-in key, so no stored state takes part.
                        var r = Releases.Verify(File.ReadAllBytes(rest[1]), File.ReadAllText(rest[2]),
                                                Config.PublicKey);
                        Describe(o, r);
                        break;
                    }
                    case "--check":
                    {
                        var state = LauncherState.Load();
                        // FetchLatest may save a newly trusted key and sequence number into this
                        // same state object, which is why keySeq is read from it afterwards.
                        var r = Releases.FetchLatest(new Uri(rest[1]), state, CancellationToken.None).GetAwaiter().GetResult();
                        Describe(o, r);
                        o["keySeq"] = state.KeySeq;
                        break;
                    }
                    case "--download":
                    {
                        var url = new Uri(rest[1]);
                        var r = Releases.FetchLatest(url, LauncherState.Load(), CancellationToken.None).GetAwaiter().GetResult();
                        // The SHA-256 is computed again from the joined file on disk, so the
                        // reported value reflects exactly what was written.
                        var dest = Releases.Download(url, r, rest[2], null, CancellationToken.None).GetAwaiter().GetResult();
                        Describe(o, r);
                        o["file"] = dest;
                        o["sha256"] = Releases.Sha256File(dest);
                        break;
                    }
                    case "--keep":
                    {
                        var url = new Uri(rest[1]);
                        var r = Releases.FetchLatest(url, LauncherState.Load(), CancellationToken.None).GetAwaiter().GetResult();
                        string path = Releases.Download(url, r, rest[2], null, CancellationToken.None).GetAwaiter().GetResult();
                        Kept.Add(r, path);
                        o["kept"] = KeptVersions();
                        break;
                    }
                    case "--kept":
                        o["kept"] = KeptVersions();
                        break;
                    case "--verify-kept":
                    {
                        // Versions are matched by exact string equality. With no match, the
                        // operation fails instead of falling back to another version.
                        var item = Kept.List().Find(x => x.Version == rest[1]);
                        if (item == null) throw new Exception("no kept installer for " + rest[1]);
                        var state = LauncherState.Load();
                        // The stored trusted key comes first, then the compiled-in key, so an
                        // installer kept under either key can still be checked.
                        o["file"] = Kept.Verify(item, new[] { state.TrustedKeyOr(Config.PublicKey), Config.PublicKey });
                        break;
                    }
                    case "--backup":
                    {
                        var r = DataBackup.Run(new List<string> { rest[1] }, rest[2], "test");
                        o["zip"] = r.Zip; o["files"] = r.Files; o["skipped"] = r.Skipped;
                        var entries = new List<string>();
                        // The finished zip is reopened only to list its entry names, so the result
                        // shows what was actually archived.
                        using (var z = ZipFile.OpenRead(r.Zip))
                            foreach (var e in z.Entries) entries.Add(e.FullName);
                        o["entries"] = entries;
                        break;
                    }
                    case "--export-backup":
                        // Export is refused while the app is running, before anything is read from
                        // standard input.
                        if (Installs.LumiRunning()) throw new Exception("Close Lumi before exporting her private state.");
                        // One line read from standard input is passed through to the export. The
                        // text that Recovery.Run returns is parsed as JSON and stored as the
                        // receipt.
                        o["receipt"] = new JavaScriptSerializer().DeserializeObject(Recovery.Run("export", new[] { "--data-root", rest[1], "--personal-root", rest[2], "--out", rest[3], "--closed" }, Console.In.ReadLine()));
                        break;
                    case "--restore-backup":
                        o["receipt"] = new JavaScriptSerializer().DeserializeObject(Recovery.Run("restore", new[] { "--input", rest[1], "--out", rest[2] }, Console.In.ReadLine()));
                        break;
                    case "--repair-kept":
                    {
                        o["exitCode"] = Recovery.Reinstall(Recovery.ForRepair(rest[1])).GetAwaiter().GetResult();
                        // exitCode is stored before the check, so a failing run still reports its
                        // code alongside ok=false.
                        if (Convert.ToInt32(o["exitCode"]) != 0) throw new Exception("The cached installer did not finish successfully.");
                        break;
                    }
                    case "--signed-by":
                        o["signed"] = Installs.IsSignedBy(rest[1], rest[2]);
                        break;
                    case "--status":
                    {
                        var found = Installs.FindLumi();
                        o["lumi"] = found != null ? found.Version : null;
                        o["lumiRunning"] = Installs.LumiRunning();
                        o["ollama"] = Installs.OllamaExe() != null;
                        o["ollamaRunning"] = Installs.OllamaRunning().GetAwaiter().GetResult();
                        o["updateUrlSet"] = Config.UpdateUrlIsSet;
                        break;
                    }
                    case "--screenshot":
                        Screenshot(rest[1], rest.Count > 2 ? rest[2] : "update");
                        break;
                    default:
                        throw new Exception("unknown option " + rest[0]);
                }
                o["ok"] = true;
            }
            catch (Exception e)
            {
                // Only one level of AggregateException is unwrapped, so the message comes from the
                // first inner exception of a blocked async call.
                var ex = e is AggregateException && e.InnerException != null ? e.InnerException : e;
                o["ok"] = false;
                o["error"] = ex.Message;
                code = 1;
            }
            // The result file is written on failure as well as success. Without "--result", only
            // the exit code reports the outcome.
            if (resultFile != null) File.WriteAllText(resultFile, new JavaScriptSerializer().Serialize(o));
            return code;
        }

        static List<string> KeptVersions()
        {
            var l = new List<string>();
            foreach (var k in Kept.List()) l.Add(k.Version);
            return l;
        }

        /// <summary>
        /// Expects r.Windows to be set, which Releases.Parse ensures for any release it returns.
        /// </summary>
        static void Describe(Dictionary<string, object> result, Release r)
        {
            result["version"] = r.Version;
            result["size"] = r.Windows.Size;
            result["pieces"] = r.Windows.Parts.Count;
        }

        /// <summary>
        /// Size is 160 &lt;&lt; 20 = 167,772,160 bytes (160 MB), but Parts stays empty, so the demo
        /// release never takes part in a real download.
        /// </summary>
        static Release DemoRelease()
        {
            return new Release { Version = "1.0.0-beta.5",
                Released = "2026-10-20T12:00:00Z",
                Notes = "On your desktop, her chat and Code Lab are just a box beside her. Carry her to another monitor, make her bigger or smaller, and Electron's newest security patch.",
                Windows = new WindowsInstaller { Size = 160L << 20 } };
        }

        /// <summary>Render the form for one runtime state and save a PNG of exactly what the window shows.</summary>
        static void Screenshot(string png, string state)
        {
            Application.EnableVisualStyles();
            var f = new LauncherForm(true);
            var lumi = new InstalledApp { Version = "1.0.0-beta.4", Exe = "Lumi.exe" };
            // Any unrecognized state name falls through to the default layout, with an older
            // version installed and an empty status line.
            switch (state)
            {
                case "fresh": f.SetDemo(DemoRelease(), null, null, false, null, false, "", 0, false, null, null); break;
                case "busy": f.SetDemo(DemoRelease(), null, lumi, false, "ollama.exe", true,
                    "Downloading  ·  piece 9 of 18  ·  74 of 160 MB", 0.46, true, null, null); break;
                case "skipped": f.SetDemo(DemoRelease(), null, lumi, false, "ollama.exe", true,
                    "Skipped 1.0.0-beta.5. I'll offer the next one when it comes.", 0, false, "1.0.0-beta.5", "1.0.0-beta.3"); break;
                case "current":
                    var cur = new InstalledApp { Version = "1.0.0-beta.5", Exe = "Lumi.exe" };
                    f.SetDemo(DemoRelease(), null, cur, false, "ollama.exe", true, "Up to date check done.", 0, false, null, null); break;
                case "goback":
                    var newer = new InstalledApp { Version = "1.0.0-beta.5", Exe = "Lumi.exe" };
                    f.SetDemo(DemoRelease(), null, newer, false, "ollama.exe", true,
                        "Lumi 1.0.0-beta.5 is installed.", 0, false, null, "1.0.0-beta.4"); break;
                default: f.SetDemo(DemoRelease(), null, lumi, false, "ollama.exe", true, "", 0, false, null, null); break;
            }
            f.StartPosition = FormStartPosition.Manual;
            f.ShowInTaskbar = false;
            // The far off-screen position keeps the window out of view, while Show still creates
            // and lays it out so that DrawToBitmap has real content to capture.
            f.Location = new Point(-10000, -10000);
            f.Show();
            // Processes pending messages so layout and painting finish before the capture.
            Application.DoEvents();
            // The bitmap uses the form's outer size, so the PNG includes the frame as well as the
            // client area.
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(png, ImageFormat.Png);
            }
            f.Close();
        }
    }
}
