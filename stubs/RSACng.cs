/*
 * Stand-in for System.Security.Cryptography.RSACng, compiled only when not building on Windows:
 * Mono leaves RSACng unimplemented and its own RSA has no PSS padding. It verifies the RSA-PSS
 * SHA-256 signature that Manifest.Verify asks for (salt as long as the hash) through BouncyCastle,
 * and like the real class answers false, never an exception, for a signature that does not match.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace Seltevel.Launcher
{
    internal sealed class RSACng : IDisposable
    {
        private RsaKeyParameters key;

        public void ImportParameters(RSAParameters p)
        {
            key = new RsaKeyParameters(false, new BigInteger(1, p.Modulus), new BigInteger(1, p.Exponent));
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, RSASignaturePadding padding)
        {
            var signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
            signer.Init(false, key);
            signer.BlockUpdate(data, 0, data.Length);
            // A signature of another length than the key, or not below the modulus, matches nothing.
            try { return signature.Length == (key.Modulus.BitLength + 7) / 8 && signer.VerifySignature(signature); }
            catch (DataLengthException) { return false; }
        }

        public void Dispose() { }
    }
}
