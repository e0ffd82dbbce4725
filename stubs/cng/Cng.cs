// Stand-in for Windows' CNG (CngKey, ECDsaCng), which Mono leaves unimplemented. Compiled into the
// launcher only when it is not built on Windows, in place of System.Core's types; it holds just the
// members that Releases.VerifySignature calls and hands the check itself to BouncyCastle.
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    internal sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    internal sealed class CngAlgorithm
    {
        public static readonly CngAlgorithm Sha256 = new CngAlgorithm();
    }

    internal sealed class CngKey : IDisposable
    {
        internal ECPublicKeyParameters Public;

        // An ECS1 blob: magic, coordinate length 32, then X and Y. Anything else isn't a P-256 public key.
        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || blob == null || blob.Length != 72
                    || BitConverter.ToInt32(blob, 0) != 0x31534345 || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("The key is not a P-256 public key blob.");
            X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
            var x = new Org.BouncyCastle.Math.BigInteger(1, blob, 8, 32);
            var y = new Org.BouncyCastle.Math.BigInteger(1, blob, 40, 32);
            try
            {
                return new CngKey { Public = new ECPublicKeyParameters(curve.Curve.CreatePoint(x, y), new ECDomainParameters(curve)) };
            }
            catch (ArgumentException) { throw new CryptographicException("The key is not a point on P-256."); }
        }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        public CngAlgorithm HashAlgorithm { get; set; }

        // The signature is r‖s, 32 bytes each, over the SHA-256 of the data.
        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (HashAlgorithm != CngAlgorithm.Sha256) throw new CryptographicException("Only SHA-256 is supported.");
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(false, key.Public);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        public void Dispose() { }
    }
}
