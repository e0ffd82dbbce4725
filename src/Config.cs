using System;

namespace LumiLauncher {
// Configuration baked in at build time: a mode that can change what is installed
// must never depend on a file an attacker could edit or delete.
public static class Config {
    public const string Version = "1.2.0";
    public const string UpdateUrl = "https://updates.example/updates/lumi/latest.json";
    private const string PublicKeyBase64 = "POCjuxcUW+As3o0cpSfeDa3kStw08p06bpjkDTtU7X1bEjWx/XymoM6JcHxf+bSkXpBMorUGiTKV96iyWTqPsQ==";
    private const string RecoveryKeyBase64 = "2RXwDvTt4feDY3kG88z2UKA9A0oC3bEkNCAUZmpsG3bLJ1kvaACAr6O97qSpoR7z1ZVgntjxso2aigRFlUm6kA==";
    /// <summary>
    /// An empty URL counts as unset.
    /// </summary>
    public static bool UpdateUrlIsSet { get { return UpdateUrl.Length > 0; } }
    /// <summary>
    /// Decoded on every access, so each caller receives its own array.
    /// </summary>
    public static byte[] PublicKey { get { return Convert.FromBase64String(PublicKeyBase64); } }
    /// <summary>
    /// An empty recovery key yields null rather than an empty array.
    /// </summary>
    public static byte[] RecoveryKey { get { return RecoveryKeyBase64.Length == 0 ? null : Convert.FromBase64String(RecoveryKeyBase64); } }
}
}
