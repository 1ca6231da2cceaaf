using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ValroLor
{
    /// <summary>
    /// This PC's key for one trial scope. The RSA key is created once in the user's Windows key
    /// store and cannot be exported, so an unlocked vault key can only be unwrapped on the device
    /// that asked for it. A refusal by Windows surfaces as a CryptographicException, which the
    /// finder reports as a locked device.
    /// </summary>
    internal sealed class TrialVaultDevice : IDisposable
    {
        private const int KeyBits = 3072;
        private readonly CngKey key;
        private readonly RSA rsa;

        internal TrialVaultDevice(string scope)
        {
            TrialVault.RequireScope(scope);
            // The scope is 64 lowercase hex characters, so it is safe inside a key name.
            string name = "BrivaDor-CatalogueVault-v1-" + scope;
            // Mono has no CNG key store: its own per-user key store keeps the key under the same name.
            if (Type.GetType("Mono.Runtime") != null)
                rsa = new RSACryptoServiceProvider(KeyBits, new CspParameters { KeyContainerName = name });
            else if (CngKey.Exists(name, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                key = CngKey.Open(name, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            else
            {
                var create = new CngKeyCreationParameters
                {
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Decryption
                };
                create.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(KeyBits), CngPropertyOptions.None));
                key = CngKey.Create(CngAlgorithm.Rsa, name, create);
            }
            if (key != null) rsa = new RSACng(key);
        }

        /// <summary>
        /// The public key as a DER SubjectPublicKeyInfo (rsaEncryption), base64url without padding.
        /// </summary>
        internal string PublicSpki()
        {
            RSAParameters p = rsa.ExportParameters(false);
            byte[] algorithm = Der(0x30, new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 });
            byte[] publicKey = Der(0x30, Concat(Integer(p.Modulus), Integer(p.Exponent)));
            return TrialVault.Encode(Der(0x30, Concat(algorithm, Der(0x03, Concat(new byte[] { 0 }, publicKey)))));
        }

        /// <summary>
        /// Opens a vault key that the server wrapped with RSA-OAEP (SHA-256) for this device.
        /// </summary>
        internal byte[] Unwrap(byte[] wrapped)
        {
            if (wrapped == null || wrapped.Length != rsa.KeySize / 8) throw new CryptographicException("Invalid wrapped catalogue key.");
            if (key != null) return rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
            // Mono's key store offers OAEP with SHA-1 only; its OAEP with SHA-256 is Mono.Security's.
            return (byte[])Type.GetType("Mono.Security.Cryptography.PKCS1, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756")
                .GetMethod("Decrypt_OAEP").Invoke(null, new object[] { rsa, SHA256.Create(), wrapped }) ?? throw new CryptographicException("Invalid wrapped catalogue key.");
        }

        private static byte[] Integer(byte[] value)
        {
            // DER integers are minimal and signed: leading zeros go, and a zero byte is put back
            // when the top bit is set so the value stays positive.
            int start = 0;
            while (start < value.Length - 1 && value[start] == 0) start++;
            var body = new List<byte>();
            if ((value[start] & 0x80) != 0) body.Add(0);
            for (int i = start; i < value.Length; i++) body.Add(value[i]);
            return Der(0x02, body.ToArray());
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (byte[] part in parts) all.AddRange(part);
            return all.ToArray();
        }

        private static byte[] Der(byte tag, byte[] body)
        {
            var result = new List<byte> { tag };
            if (body.Length < 0x80) result.Add((byte)body.Length);
            else
            {
                var length = new List<byte>();
                for (int n = body.Length; n > 0; n >>= 8) length.Insert(0, (byte)n);
                result.Add((byte)(0x80 | length.Count));
                result.AddRange(length);
            }
            result.AddRange(body);
            return result.ToArray();
        }

        public void Dispose()
        {
            rsa.Dispose();
            if (key != null) key.Dispose();
        }
    }
}
