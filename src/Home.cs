using System;
using System.IO;

namespace LumiLauncher
{
    // The launcher's own folders under the user's local application data, created on use.
    public static class Home
    {
        public static string Dir
        {
            get { return Make(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LumiLauncher")); }
        }

        public static string Backups
        {
            get { return Make(Path.Combine(Dir, "backups")); }
        }

        static string Make(string dir)
        {
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
