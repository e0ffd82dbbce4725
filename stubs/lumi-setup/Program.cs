// Stand-in for Lumi's installer, so that the launcher's repair and update can run an installer here.
// Run as Lumi-Setup-<version>.exe with /S, it copies itself as Lumi.exe into Programs\Lumi under the
// local application data and writes the per-user uninstall entry that Installs.FindLumi reads. Run
// without /S (as Lumi.exe), it shows a small window titled Lumi.
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LumiSetup
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/S") < 0)
            {
                Application.Run(new Form { Text = "Lumi", Width = 360, Height = 240 });
                return 0;
            }
            string self = Assembly.GetExecutingAssembly().Location;
            Match m = Regex.Match(Path.GetFileNameWithoutExtension(self), @"^Lumi-Setup-([0-9A-Za-z.-]+)$");
            if (!m.Success)
            {
                Console.Error.WriteLine("This installer's name holds no version (Lumi-Setup-<version>.exe).");
                return 1;
            }
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Lumi");
            Directory.CreateDirectory(dir);
            File.Copy(self, Path.Combine(dir, "Lumi.exe"), true);
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lumi"))
            {
                entry.SetValue("DisplayName", "Lumi");
                entry.SetValue("DisplayVersion", m.Groups[1].Value);
                entry.SetValue("InstallLocation", dir);
            }
            return 0;
        }
    }
}
