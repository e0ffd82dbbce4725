using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LumiLauncher
{
    public static class Releases
    {
        static readonly Regex SafeName = new Regex("^[A-Za-z0-9._-]+$");
        static readonly Regex Hex64 = new Regex("^[0-9a-f]{64}$");

        // Check a release's signature, and only then read what it says. The signature is
        // over the exact bytes served, so if it doesn't match, the file is discarded
        // unread: nothing that isn't signed gets parsed.
        public static Release Verify(byte[] manifestBytes, string signatureText, byte[] publicKeyXY)
        {
            byte[] sig;
            // A null or blank signature decodes to an empty array, which the length check then
            // rejects.
            try { sig = Convert.FromBase64String((signatureText ?? "").Trim()); }
            catch (FormatException) { throw new Exception("the update's signature is unreadable"); }
            // A P-256 signature in this form is r and s, 32 bytes each. Any other length is
            // refused here, before the key is even built.
            if (sig.Length != 64) throw new Exception("the update's signature is the wrong length");
            if (!VerifySignature(manifestBytes, sig, publicKeyXY))
                throw new NotSignedException("the update isn't signed by Lumi's release key, so it was refused");

            Release r = Parse(Encoding.UTF8.GetString(manifestBytes));
            r.ManifestBytes = manifestBytes;
            // Keeps the trimmed text exactly as verified, alongside the bytes it covers.
            r.Signature = signatureText.Trim();
            return r;
        }

        // A key change is its own signed file, made with the recovery key alone. Unlike a
        // release it carries no executables, so the worst a lost recovery key can do is
        // delay updates, never install anything. This check stands on its own: a valid new
        // release while a key change is being fetched proves nothing, so the change is
        // proven separately before the launcher trusts a key it has never seen.
        public static KeyChange VerifyKeyChange(byte[] bytes, string signatureText, byte[] recoveryKeyXY)
        {
            byte[] sig;
            try { sig = Convert.FromBase64String((signatureText ?? "").Trim()); }
            catch (FormatException) { throw new Exception("the key change's signature is unreadable"); }
            if (sig.Length != 64 || !VerifySignature(bytes, sig, recoveryKeyXY))
                throw new Exception("the key change isn't signed by Lumi's recovery key, so it was refused");

            Dictionary<string, object> d;
            try { d = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string, object>; }
            catch (Exception) { throw new Exception("the key change isn't valid JSON"); }
            // The schema, app and kind fields are checked only after the signature passes, so
            // unsigned input is never parsed.
            if (d == null || Convert.ToInt32(Need(d, "schema")) != 1
                    || NeedString(d, "app") != "lumi" || NeedString(d, "kind") != "key-change")
                throw new Exception("the key change isn't for Lumi's launcher");

            KeyChange k = new KeyChange();
            k.Seq = Convert.ToInt32(Need(d, "seq"));
            if (k.Seq < 1) throw new Exception("the key change has no sequence number");
            try { k.NewKey = Convert.FromBase64String(NeedString(d, "newKey")); }
            catch (FormatException) { throw new Exception("the key change's new key is unreadable"); }
            // The new key must be raw X‖Y, the same 64-byte form VerifySignature accepts.
            if (k.NewKey.Length != 64) throw new Exception("the key change's new key is the wrong length");
            return k;
        }

        // The website serving an older release is the cheap way to tie a computer back to
        // a launcher with a known hole, so it's refused outright.
        public static void CheckNotOlder(Release r, LauncherState state)
        {
            // With no version recorded yet, any release is accepted. Otherwise only an equal or
            // newer version passes.
            if (!string.IsNullOrEmpty(state.HighestSeen) && Versions.Compare(r.Version, state.HighestSeen) < 0)
                throw new Exception("the update site offered Lumi " + r.Version + ", older than the "
                    + state.HighestSeen + " it offered before, so it was refused"
                    + " (this can mean the site was tampered with)");
            // State is saved only when the version actually rises. Re-offering the same version
            // writes nothing.
            if (string.IsNullOrEmpty(state.HighestSeen) || Versions.Compare(r.Version, state.HighestSeen) > 0)
            {
                state.HighestSeen = r.Version;
                state.Save();
            }
        }

        // The check itself: hash the exact served bytes with SHA-256 and verify the P-256
        // signature over that hash. A release with no key at all can't verify, so it's
        // refused rather than waved through.
        public static bool VerifySignature(byte[] data, byte[] signature, byte[] publicKeyXY)
        {
            // A missing or malformed key is an error, not a failed verification, so it never turns
            // into the NotSignedException that triggers rotation.
            if (publicKeyXY == null || publicKeyXY.Length != 64)
                throw new Exception("the launcher's release key is missing");

            byte[] blob = new byte[8 + 64];
            // A CNG public blob is an 8-byte header (magic, then coordinate length) followed by X
            // then Y. 64 key bytes give two 32-byte coordinates, so the blob is 72 bytes.
            BitConverter.GetBytes(0x31534345).CopyTo(blob, 0); // ECS1: public key, P-256
            BitConverter.GetBytes(32).CopyTo(blob, 4);         // length of each coordinate
            Buffer.BlockCopy(publicKeyXY, 0, blob, 8, 64);

            using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng ecdsa = new ECDsaCng(key))
            {
                // VerifyData hashes the data with this algorithm before checking, so the signature
                // has to be over the SHA-256 of the exact bytes served.
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                return ecdsa.VerifyData(data, signature);
            }
        }

        static object Need(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null)
                throw new Exception("the update file is missing \"" + key + "\"");
            return v;
        }
        static string NeedString(Dictionary<string, object> d, string key)
        {
            string s = Need(d, key) as string;
            if (string.IsNullOrEmpty(s)) throw new Exception("the update file's \"" + key + "\" isn't text");
            return s;
        }
        /// <summary>
        /// A missing key, or a value that isn't a string, both give null.
        /// </summary>
        static string OptString(Dictionary<string, object> d, string key)
        {
            object v;
            return (d != null && d.TryGetValue(key, out v)) ? v as string : null;
        }

        public static string CheckName(string name)
        {
            // The character class already forbids slashes. Refusing ".." as well stops names that
            // climb out of the cache folder.
            if (!SafeName.IsMatch(name) || name.Contains(".."))
                throw new Exception("the update names a file unsafely: " + name);
            return name;
        }
        static string CheckHash(string hash)
        {
            // Hashes are compared as lowercase hex strings, and Sha256Hex produces lowercase, so
            // the manifest's hashes are lowercased to match.
            string h = hash.ToLowerInvariant();
            if (!Hex64.IsMatch(h)) throw new Exception("the update has a malformed checksum");
            return h;
        }

        // The file is something to pull apart, not to trust. Every field is type- and
        // shape-checked, so a tampered or corrupted file is refused instead of obeyed.
        public static Release Parse(string json)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // This limit is on the JSON text. FetchLatest already caps the manifest at 1 MiB, so
            // the limit here only matters when Parse is called on its own.
            ser.MaxJsonLength = 16 * 1024 * 1024;
            Dictionary<string, object> m;
            try { m = ser.DeserializeObject(json) as Dictionary<string, object>; }
            catch (Exception) { throw new Exception("the update file isn't valid JSON"); }
            if (m == null) throw new Exception("the update file isn't valid");
            if (Convert.ToInt32(Need(m, "schema")) != 1)
                throw new Exception("this update needs a newer launcher; download it from Lumi's website");
            if (NeedString(m, "app") != "lumi") throw new Exception("this update isn't for Lumi");

            Release r = new Release();
            r.Version = NeedString(m, "version");
            if (!Versions.IsValid(r.Version)) throw new Exception("the update's version isn't valid: " + r.Version);
            r.Released = OptString(m, "released");
            r.Notes = OptString(m, "notes");

            object lobj;
            if (m.TryGetValue("launcher", out lobj) && lobj is Dictionary<string, object>)
                r.LauncherMin = OptString((Dictionary<string, object>)lobj, "minVersion");

            Dictionary<string, object> w = Need(m, "windows") as Dictionary<string, object>;
            if (w == null) throw new Exception("this update has no Windows installer");
            WindowsInstaller win = new WindowsInstaller();
            win.File = CheckName(NeedString(w, "file"));
            win.Size = Convert.ToInt64(Need(w, "size"));
            win.Sha256 = CheckHash(NeedString(w, "sha256"));
            win.Base = OptString(w, "base") ?? "";
            object[] parts = Need(w, "parts") as object[];
            if (parts == null || parts.Length == 0) throw new Exception("the update lists no installer pieces");

            long total = 0;
            foreach (object pobj in parts)
            {
                // A piece entry that isn't an object becomes null here, which Need reports as a
                // missing "name".
                Dictionary<string, object> p = pobj as Dictionary<string, object>;
                Part part = new Part();
                part.Name = CheckName(NeedString(p, "name"));
                part.Size = Convert.ToInt64(Need(p, "size"));
                part.Sha256 = CheckHash(NeedString(p, "sha256"));
                // Pieces of zero or negative size are refused, so the sum below can only match a
                // positive installer size made of real pieces.
                if (part.Size <= 0) throw new Exception("the update has an empty piece");
                total += part.Size;
                win.Parts.Add(part);
            }
            // Example: pieces of 40 and 60 bytes pass only if the installer size is exactly 100.
            if (win.Size <= 0 || total != win.Size)
                throw new Exception("the update's pieces don't add up to the installer");
            r.Windows = win;
            return r;
        }

        // A file is only accepted from HTTPS; plain HTTP on loopback is allowed so staging
        // can be tested locally.
        public static void CheckUri(Uri u)
        {
            if (u.Scheme == Uri.UriSchemeHttps) return;
            // Loopback-only HTTP means a plain-HTTP address that isn't loopback is always refused.
            if (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback) return;
            throw new Exception("refused an insecure address: " + u.GetLeftPart(UriPartial.Authority));
        }

        public static HttpClient NewHttp()
        {
            var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
            // The long timeout covers downloading whole pieces. Callers that fetch small files
            // shorten it.
            http.Timeout = TimeSpan.FromMinutes(30);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("LumiLauncher/" + Config.Version);
            return http;
        }

        // Fetch the file, check its signature against the baked-in key, check nothing is
        // missing or invalid, and refuse to hand back an older release than this computer
        // has already been offered.
        //
        // If the signature doesn't match the baked-in key, this is exactly the case key
        // rotation has to handle: the release is probably properly signed by a NEW key and
        // this launcher predates the rotation. The key change is fetched and verified
        // against the recovery key alone and, only if that verifies, trusted for this one
        // check. It is never trusted before this point and never trusted without the
        // recovery key, so a hijacked update site still can't reach a computer with either
        // key. Once a change verifies, the key it names is remembered and used from then on.
        public static async Task<Release> FetchLatest(Uri manifestUri, LauncherState state, CancellationToken ct)
        {
            CheckUri(manifestUri);
            // The signature sits next to the file, under the file's own name with ".sig".
            Uri sigUri = new Uri(manifestUri, Path.GetFileNameWithoutExtension(manifestUri.AbsolutePath) + ".sig");

            using (HttpClient http = NewHttp())
            {
                // Replaces the 30-minute default from NewHttp, since only small files are fetched
                // here.
                http.Timeout = TimeSpan.FromSeconds(30);
                // Caps the manifest at 1 MiB and its signature at 4 KiB. Larger bodies are refused
                // once they have been read.
                byte[] bytes = await GetBytes(http, manifestUri, 1 << 20, ct);
                string sigText = Encoding.ASCII.GetString(await GetBytes(http, sigUri, 4096, ct));

                Release r = null;
                NotSignedException unsigned = null;
                // Only NotSignedException is caught. An unreadable or wrong-length signature, or
                // bad JSON in a correctly signed file, still fails outright and never starts the
                // key-change path.
                try { r = Verify(bytes, sigText, state.TrustedKeyOr(Config.PublicKey)); }
                catch (NotSignedException e) { unsigned = e; }

                if (r == null)
                {
                    // Without the recovery key compiled in, a release signed by anything
                    // other than the key this launcher has is simply refused. The recovery
                    // key is what makes rotation possible at all, and the only way to add
                    // or remove it is to build a new launcher.
                    byte[] recovery = Config.RecoveryKey;
                    // Rethrows the original "not signed" error, so the user sees why the release
                    // was refused rather than a message about key changes.
                    if (recovery == null) throw unsigned;

                    byte[] changeBytes = null, changeSigBytes = null;
                    try
                    {
                        // Key-change files are resolved relative to the manifest, so they sit in
                        // the same folder.
                        changeBytes = await GetBytes(http, new Uri(manifestUri, "keychange.json"), 64 * 1024, ct);
                        changeSigBytes = await GetBytes(http, new Uri(manifestUri, "keychange.sig"), 4096, ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    // No key change published: the release really isn't signed by this key.
                    catch (Exception) { }
                    // Either file missing means no rotation is on offer. Failing to fetch a key
                    // change is reported as the release being unsigned.
                    if (changeBytes == null || changeSigBytes == null) throw unsigned;

                    KeyChange change = VerifyKeyChange(changeBytes,
                        Encoding.ASCII.GetString(changeSigBytes), recovery);
                    // The signed number has to be newer than anything seen before, or this
                    // is just an old proof being replayed.
                    if (change.Seq <= state.KeySeq)
                        throw new Exception("an old key change was offered again, so the update was refused");
                    // With this key change proven, the release is checked with the key it
                    // names. Every check after this one is what it would have been without
                    // any rotation, and this key is then remembered.
                    r = Verify(bytes, sigText, change.NewKey);
                    // The key is stored as base64, so TrustedKeyOr is expected to decode the same
                    // 64 X‖Y bytes on later runs.
                    state.TrustedKey = Convert.ToBase64String(change.NewKey);
                    state.KeySeq = change.Seq;
                    state.Save();
                }

                // CheckNotOlder runs after any key rotation, so a release signed with a rotated
                // key is still refused if it is older than one already seen.
                CheckNotOlder(r, state);
                return r;
            }
        }

        static async Task<byte[]> GetBytes(HttpClient http, Uri u, int max, CancellationToken ct)
        {
            using (HttpResponseMessage resp = await http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new Exception("the update server answered " + (int)resp.StatusCode + " for " + Path.GetFileName(u.AbsolutePath));
                byte[] b = await resp.Content.ReadAsByteArrayAsync();
                if (b.Length > max) throw new Exception("the update file is unexpectedly large");
                return b;
            }
        }

        /// <summary>
        /// The result is 64 lowercase hex characters, the same form CheckHash accepts.
        /// </summary>
        public static string Sha256Hex(Stream s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(s);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string Sha256File(string file)
        {
            using (FileStream fs = File.OpenRead(file)) return Sha256Hex(fs);
        }

        static bool PieceIsGood(string file, Part p)
        {
            // The checks run in order, so a file whose length is wrong is never hashed.
            return File.Exists(file)
                && new FileInfo(file).Length == p.Size
                && Sha256File(file) == p.Sha256;
        }

        // Download one piece at a time, keeping any that are already good so an
        // interrupted update carries on where it stopped, then join them and check the
        // whole file against the manifest. The joined file is SHA-256'd while it's being
        // written, so the installer is read once.
        public static async Task<string> Download(Uri manifestUri, Release r, string cacheDir,
            IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            WindowsInstaller win = r.Windows;
            // The pieces are addressed by their names, relative to the release's base
            // address (which may be absolute), itself relative to the manifest.
            string dir = Path.Combine(cacheDir, CheckName(r.Version));
            Directory.CreateDirectory(dir);

            long done = 0;
            int piece = 0;
            using (HttpClient http = NewHttp())
            {
            foreach (Part p in win.Parts)
            {
                piece++;
                string partFile = Path.Combine(dir, p.Name);
                // A piece already on disk is reused only if both its size and its hash match. This
                // is what lets an interrupted download resume.
                if (PieceIsGood(partFile, p))
                {
                    done += p.Size;
                    Report(progress, done, win.Size, piece, win.Parts.Count, "download");
                    continue;
                }
                // Base is resolved against the manifest address, then the piece name against that.
                // An empty Base means pieces sit beside the manifest, and an absolute Base
                // replaces the host.
                Uri u = new Uri(new Uri(manifestUri, win.Base), p.Name);
                // Each piece address is checked separately, because Base can point somewhere other
                // than the manifest.
                CheckUri(u);

                Exception last = null;
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    // Clearing last on success is what tells the check after the loop that the
                    // piece arrived. Three failures leave the last error in place.
                    try { await DownloadPiece(http, u, partFile, p, done, win.Size, piece, win.Parts.Count, progress, ct); last = null; break; }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) { last = e; }
                    // Waits 1.5 s, then 3 s, then 4.5 s, including after the final failed attempt.
                    // Cancelling during the wait ends the download.
                    await Task.Delay(1500 * attempt, ct);
                }
                if (last != null) throw new Exception("couldn't download piece " + piece + " of " + win.Parts.Count + ": " + last.Message);
                done += p.Size;
            }
            }

            // Reports all pieces done before the join-and-check stage begins.
            Report(progress, done, win.Size, win.Parts.Count, win.Parts.Count, "check");
            string file = Path.Combine(dir, win.File);
            using (FileStream outFs = File.Create(file))
            using (SHA256 whole = SHA256.Create())
            {
                byte[] buf = new byte[1 << 20];
                foreach (Part p in win.Parts)
                {
                    using (FileStream fs = File.OpenRead(Path.Combine(dir, p.Name)))
                    {
                        int n;
                        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                        {
                            whole.TransformBlock(buf, 0, n, null, 0);
                            outFs.Write(buf, 0, n);
                        }
                    }
                }
                // Finishes the running hash of everything written, so the joined installer is
                // never read back from disk.
                whole.TransformFinalBlock(new byte[0], 0, 0);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in whole.Hash) sb.Append(b.ToString("x2"));
                if (sb.ToString() != win.Sha256)
                {
                    // The stream has to be closed before the file can be deleted. The using block
                    // closes it again harmlessly.
                    outFs.Close();
                    File.Delete(file);
                    throw new Exception("the joined installer doesn't match the signed release, so it was refused");
                }
            }
            return file;
        }

        // One piece, to a temporary file first so a cut-off connection never leaves a
        // half-written piece that could be mistaken for a good one.
        static async Task DownloadPiece(HttpClient http, Uri u, string partFile, Part p,
            long before, long total, int index, int count, IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            string tmp = partFile + ".part";
            using (HttpResponseMessage resp = await http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!resp.IsSuccessStatusCode) throw new Exception("the server answered " + (int)resp.StatusCode);
                using (Stream src = await resp.Content.ReadAsStreamAsync())
                using (FileStream dst = File.Create(tmp))
                {
                    byte[] buf = new byte[1 << 16];
                    long got = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                    {
                        got += n;
                        // Stops reading as soon as the body exceeds the signed size, so a server
                        // cannot fill the disk through one piece.
                        if (got > p.Size) throw new Exception("a piece was larger than the release says");
                        await dst.WriteAsync(buf, 0, n, ct);
                        Report(progress, before + got, total, index, count, "download");
                    }
                }
            }
            // This also catches a body that ended early. Its temp file is removed so the next
            // attempt starts clean.
            if (new FileInfo(tmp).Length != p.Size || Sha256File(tmp) != p.Sha256)
            {
                File.Delete(tmp);
                throw new Exception("a piece didn't match its checksum");
            }
            // File.Move fails if the target exists, so a stale piece that failed PieceIsGood is
            // removed first.
            if (File.Exists(partFile)) File.Delete(partFile);
            File.Move(tmp, partFile);
        }

        static void Report(IProgress<DownloadProgress> progress, long done, long total, int piece, int pieces, string stage)
        {
            if (progress == null) return;
            progress.Report(new DownloadProgress { Done = done, Total = total, Piece = piece, Pieces = pieces, Stage = stage });
        }
    }
}
