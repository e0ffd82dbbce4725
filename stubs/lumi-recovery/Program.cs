// Stand-in for Lumi's recovery engine, which the launcher embeds as lumi-recovery.exe and runs
// through Recovery.Run. It keeps the engine's contract: the passphrase is one line on stdin
// (--password-stdin); success prints a one-line JSON receipt, failure exits non-zero with one
// plain line on stderr.
//   export --data-root D --personal-root P --out F --closed   both folders into one encrypted file
//   restore --input F --out O                                 both folders back under O
// The file is "LUMIREC1", a random salt and IV, the AES-256-CBC ciphertext of a zip of both folders,
// and an HMAC-SHA256 over all of it; both keys come from the passphrase by PBKDF2.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace LumiRecovery
{
    static class Program
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("LUMIREC1");
        static readonly string[] Folders = { "data", "personal" };

        static int Main(string[] args)
        {
            try
            {
                if (args.Length < 2 || args[1] != "--password-stdin") throw new Exception("The passphrase must come on standard input.");
                var opts = new Dictionary<string, string>();
                for (int i = 2; i < args.Length; i++)
                    if (args[i] == "--closed") opts["closed"] = "";
                    else if (args[i].StartsWith("--") && i + 1 < args.Length) opts[args[i]] = args[++i];
                    else throw new Exception("Unknown argument " + args[i] + ".");
                string passphrase = Console.In.ReadLine();
                if (string.IsNullOrEmpty(passphrase)) throw new Exception("The passphrase is empty.");
                Dictionary<string, object> receipt;
                if (args[0] == "export") receipt = Export(Need(opts, "--data-root"), Need(opts, "--personal-root"), Need(opts, "--out"), opts.ContainsKey("closed"), passphrase);
                else if (args[0] == "restore") receipt = Restore(Need(opts, "--input"), Need(opts, "--out"), passphrase);
                else throw new Exception("Unknown action " + args[0] + ".");
                Console.WriteLine(new JavaScriptSerializer().Serialize(receipt));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        static string Need(Dictionary<string, string> opts, string name)
        {
            string v;
            if (!opts.TryGetValue(name, out v)) throw new Exception("Missing " + name + ".");
            return v;
        }

        static Dictionary<string, object> Export(string dataRoot, string personalRoot, string output, bool closed, string passphrase)
        {
            if (!closed) throw new Exception("Exporting needs Lumi closed (--closed).");
            string[] roots = { dataRoot, personalRoot };
            foreach (string root in roots)
                if (!Directory.Exists(root)) throw new Exception("The folder " + root + " does not exist.");
            int files = 0;
            var zipped = new MemoryStream();
            using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
                for (int r = 0; r < roots.Length; r++)
                {
                    string full = Path.GetFullPath(roots[r]).TrimEnd(Path.DirectorySeparatorChar);
                    foreach (string file in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                    {
                        string name = Folders[r] + "/" + file.Substring(full.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                        using (var src = File.OpenRead(file))
                        using (var dst = zip.CreateEntry(name).Open())
                            src.CopyTo(dst);
                        files++;
                    }
                }

            byte[] salt = Random(16), iv = Random(16);
            byte[] encKey, macKey;
            Keys(passphrase, salt, out encKey, out macKey);
            byte[] cipher;
            using (var aes = Aes.Create())
            using (var enc = aes.CreateEncryptor(encKey, iv))
            {
                byte[] plain = zipped.ToArray();
                cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
            }
            var body = new MemoryStream();
            foreach (byte[] part in new[] { Magic, salt, iv, cipher }) body.Write(part, 0, part.Length);
            using (var mac = new HMACSHA256(macKey))
            {
                byte[] tag = mac.ComputeHash(body.ToArray());
                body.Write(tag, 0, tag.Length);
            }
            File.WriteAllBytes(output, body.ToArray());
            return new Dictionary<string, object> { { "action", "export" }, { "file", Path.GetFullPath(output) }, { "files", files } };
        }

        static Dictionary<string, object> Restore(string input, string output, string passphrase)
        {
            if (!File.Exists(input)) throw new Exception("The backup " + input + " does not exist.");
            byte[] all = File.ReadAllBytes(input);
            int head = Magic.Length + 32;
            if (all.Length < head + 16 + 32 || Encoding.ASCII.GetString(all, 0, Magic.Length) != Encoding.ASCII.GetString(Magic))
                throw new Exception("That file isn't a Lumi backup.");
            byte[] salt = Slice(all, Magic.Length, 16), iv = Slice(all, Magic.Length + 16, 16);
            byte[] encKey, macKey;
            Keys(passphrase, salt, out encKey, out macKey);
            using (var mac = new HMACSHA256(macKey))
            {
                byte[] tag = mac.ComputeHash(all, 0, all.Length - 32);
                int diff = 0;
                for (int i = 0; i < 32; i++) diff |= tag[i] ^ all[all.Length - 32 + i];
                if (diff != 0) throw new Exception("The passphrase is wrong, or the backup was changed.");
            }
            byte[] plain;
            using (var aes = Aes.Create())
            using (var dec = aes.CreateDecryptor(encKey, iv))
                plain = dec.TransformFinalBlock(all, head, all.Length - head - 32);
            string root = Path.GetFullPath(output);
            int files = 0;
            using (var zip = new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(root, e.FullName));
                    if (!target.StartsWith(root + Path.DirectorySeparatorChar)) throw new Exception("The backup names a file outside its folder.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                    files++;
                }
            return new Dictionary<string, object> { { "action", "restore" }, { "folder", root }, { "files", files } };
        }

        static void Keys(string passphrase, byte[] salt, out byte[] encKey, out byte[] macKey)
        {
            using (var kdf = new Rfc2898DeriveBytes(passphrase, salt, 100000))
            {
                encKey = kdf.GetBytes(32);
                macKey = kdf.GetBytes(32);
            }
        }

        static byte[] Random(int n)
        {
            byte[] b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        static byte[] Slice(byte[] b, int start, int n)
        {
            byte[] s = new byte[n];
            Buffer.BlockCopy(b, start, s, 0, n);
            return s;
        }
    }
}
