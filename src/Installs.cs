/*
 * Finds Lumi's per-user install through the registry's uninstall entries and tells whether a
 * process named Lumi runs. It looks for ollama.exe in one fixed folder and asks Ollama's local
 * HTTP port whether it answers. It also reads a file's Authenticode signer name and runs a program
 * to its exit off the caller's thread. The methods share no state, so they can be called in any
 * order; OllamaRunning and IsSignedBy turn every exception into false, while FindLumi and
 * OllamaExe give null when nothing is found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace LumiLauncher
{
    /// <summary>
    /// Lumi's install as read from the registry: the version string exactly as written there,
    /// unchecked, and the path of Lumi.exe inside the install folder.
    /// </summary>
    public class InstalledApp
    {
        public string Version;
        public string Exe;
    }

    // What the launcher finds on this computer: Lumi's install, Ollama, and running processes.
    public static class Installs
    {
        /// <summary>Lumi's per-user uninstall entry, or null when she isn't installed.</summary>
        public static InstalledApp FindLumi()
        {
            // Only the current user's uninstall list is searched, so an install registered
            // machine-wide isn't found; without this key nothing counts as installed.
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall == null) return null;
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey entry = uninstall.OpenSubKey(name))
                    {
                        // The first subkey whose DisplayName is exactly Lumi wins, in the order
                        // GetSubKeyNames gives; the subkey's own name plays no part.
                        if (entry == null || entry.GetValue("DisplayName") as string != "Lumi") continue;
                        // With no InstallLocation value, Exe becomes the bare relative path
                        // Lumi.exe.
                        return new InstalledApp
                        {
                            Version = entry.GetValue("DisplayVersion") as string,
                            Exe = Path.Combine(entry.GetValue("InstallLocation") as string ?? "", "Lumi.exe")
                        };
                    }
                }
            }
            return null;
        }

        public static bool LumiRunning()
        {
            // Matches by process name on this computer, so any process named Lumi counts, whoever
            // runs it.
            return Process.GetProcessesByName("Lumi").Length > 0;
        }

        /// <summary>ollama.exe in Ollama's default per-user install folder, or null.</summary>
        public static string OllamaExe()
        {
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama.exe");
            return File.Exists(exe) ? exe : null;
        }

        public static async Task<bool> OllamaRunning()
        {
            try
            {
                // Asks Ollama's default local port; a refused connection, the 2-second timeout and
                // a non-success status all end as false.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
                using (var resp = await http.GetAsync("http://127.0.0.1:11434/api/version"))
                    return resp.IsSuccessStatusCode;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The file carries an Authenticode signature whose signer's common name is name.</summary>
        public static bool IsSignedBy(string file, string name)
        {
            try
            {
                // CreateFromSignedFile throws for an unsigned or unreadable file, which the catch
                // turns into false; the signer's simple name must equal name exactly, case
                // included.
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                return cert.GetNameInfo(X509NameType.SimpleName, false) == name;
            }
            catch (Exception) { return false; }
        }

        public static Task<int> RunAndWait(string file, string args)
        {
            // Runs on the thread pool so an await on it doesn't freeze the window; a program that
            // can't be started faults the returned task.
            return Task.Run(() =>
            {
                using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            });
        }
    }
}
