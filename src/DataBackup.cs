using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace LumiLauncher
{
    public class BackupResult
    {
        public string Zip;
        public int Files;
        public int Skipped;
    }

    // Backs up Lumi's data folders into one zip, each folder under its own name.
    public static class DataBackup
    {
        /// <summary>Lumi's data folders that exist here: Lumi under the roaming and under the local application data.</summary>
        public static List<string> DataFolders()
        {
            var list = new List<string>();
            foreach (var root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                string dir = Path.Combine(Environment.GetFolderPath(root), "Lumi");
                if (Directory.Exists(dir) && !list.Contains(dir)) list.Add(dir);
            }
            return list;
        }

        // A file that can't be read is counted in Skipped and left out; the caller decides what
        // that means.
        public static BackupResult Run(List<string> folders, string destDir, string label)
        {
            Directory.CreateDirectory(destDir);
            var result = new BackupResult();
            result.Zip = Path.Combine(destDir, label + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".zip");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = new ZipArchive(new FileStream(result.Zip, FileMode.CreateNew), ZipArchiveMode.Create))
            {
                foreach (string folder in folders)
                {
                    string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // Both of Lumi's folders are named Lumi; the second goes in as Lumi-2.
                    string name = Path.GetFileName(full);
                    for (int n = 2; !names.Add(name); n++) name = Path.GetFileName(full) + "-" + n;
                    foreach (string file in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                    {
                        string entry = name + "/" + file.Substring(full.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                        try
                        {
                            using (var src = File.OpenRead(file))
                            using (var dst = zip.CreateEntry(entry).Open())
                                src.CopyTo(dst);
                            result.Files++;
                        }
                        catch (IOException) { result.Skipped++; }
                        catch (UnauthorizedAccessException) { result.Skipped++; }
                    }
                }
            }
            return result;
        }
    }
}
