using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

// The launcher's jobs look for Lumi processes on the whole computer, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LumiLauncher.Tests
{
    // A temporary HOME for the launcher, whose state trusts a P-256 key of the test's own, and an update
    // site for it on 127.0.0.1.
    sealed class Lab : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "lumi-test-" + Guid.NewGuid().ToString("N"));
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
        /// <summary>Names served wrong once, then right.</summary>
        public readonly ConcurrentDictionary<string, bool> BadOnce = new ConcurrentDictionary<string, bool>();
        readonly AsymmetricCipherKeyPair key;
        HttpListener listener;
        public string Url;

        public Lab()
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            key = gen.GenerateKeyPair();
            var q = ((ECPublicKeyParameters)key.Public).Q.Normalize();
            var xy = new byte[64];
            q.AffineXCoord.GetEncoded().CopyTo(xy, 0);
            q.AffineYCoord.GetEncoded().CopyTo(xy, 32);
            Directory.CreateDirectory(Launcher);
            File.WriteAllText(Path.Combine(Launcher, "state.json"), "{\"TrustedKey\":\"" + Convert.ToBase64String(xy) + "\"}");
        }

        public string LocalData { get { return Path.Combine(Root, ".local", "share"); } }
        public string Launcher { get { return Path.Combine(LocalData, "LumiLauncher"); } }

        public string Sign(byte[] data)
        {
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, key.Private);
            signer.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }

        /// <summary>Puts latest.json, latest.sig and the installer's pieces on the site.</summary>
        public void Publish(string version, byte[] installer, int pieces, string extra = "")
        {
            var parts = new List<string>();
            int step = (installer.Length + pieces - 1) / pieces;
            for (int i = 0; i * step < installer.Length; i++)
            {
                byte[] piece = new byte[Math.Min(step, installer.Length - i * step)];
                Buffer.BlockCopy(installer, i * step, piece, 0, piece.Length);
                Files[version + ".p" + i] = piece;
                parts.Add("{\"name\":\"" + version + ".p" + i + "\",\"size\":" + piece.Length + ",\"sha256\":\"" + Hex(piece) + "\"}");
            }
            byte[] manifest = Encoding.UTF8.GetBytes("{\"schema\":1,\"app\":\"lumi\",\"version\":\"" + version + "\"," + extra
                + "\"windows\":{\"file\":\"Lumi-Setup-" + version + ".exe\",\"size\":" + installer.Length + ",\"sha256\":\"" + Hex(installer)
                + "\",\"parts\":[" + string.Join(",", parts) + "]}}");
            Files["latest.json"] = manifest;
            Files["latest.sig"] = Encoding.ASCII.GetBytes(Sign(manifest));
        }

        public static string Hex(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Starts the site if it isn't running and gives the manifest's address.</summary>
        public string Serve()
        {
            if (listener != null) return Url;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Answer, null);
            return Url = "http://127.0.0.1:" + port + "/latest.json";
        }

        void Answer(IAsyncResult ar)
        {
            HttpListenerContext c;
            try { c = listener.EndGetContext(ar); listener.BeginGetContext(Answer, null); }
            catch (Exception) { return; }
            string name = c.Request.Url.AbsolutePath.TrimStart('/');
            Hits.AddOrUpdate(name, 1, (k, n) => n + 1);
            byte[] body;
            bool bad;
            if (!Files.TryGetValue(name, out body)) c.Response.StatusCode = 404;
            else
            {
                if (BadOnce.TryRemove(name, out bad)) { body = (byte[])body.Clone(); body[0] ^= 0xff; }
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            c.Response.Close();
        }

        /// <summary>Runs the built launcher under Mono with this HOME and gives its --result JSON.</summary>
        public Dictionary<string, object> Run(string stdin, params string[] args)
        {
            string result = Path.Combine(Root, "result-" + Guid.NewGuid().ToString("N") + ".json");
            var psi = new ProcessStartInfo("mono", "\"" + Beside("LumiLauncher.exe") + "\" \"" + string.Join("\" \"", args) + "\" --result \"" + result + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = Root
            };
            psi.EnvironmentVariables["HOME"] = Root;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var p = Process.Start(psi))
            {
                if (stdin != null) p.StandardInput.WriteLine(stdin);
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(120000), "the launcher did not finish");
            }
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(result));
        }

        /// <summary>A job's error message, or "" when it has none.</summary>
        public static string Error(Dictionary<string, object> result)
        {
            return result.ContainsKey("error") ? (string)result["error"] : "";
        }

        /// <summary>A file built beside the tests (xunit runs them from a shadow copy).</summary>
        public static string Beside(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        public void Dispose()
        {
            if (listener != null) listener.Close();
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
