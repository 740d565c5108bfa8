// Replacement for the client's file signature check. It stays in force: only a file whose
// Authenticode signer certificate has the expected public key passes.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class SecurityUtils
    {
        /// <summary>
        /// True only when the SHA-512 of the signer's public key, in base64, equals the expected
        /// value. An unsigned or unreadable file gives false.
        /// </summary>
        public static bool VerifyFileSignature(FileInfo file, string expectedPublicKeyHash)
        {
            try
            {
                X509Certificate signer = X509Certificate.CreateFromSignedFile(file.FullName);
                using (SHA512 sha512 = SHA512.Create())
                {
                    return Convert.ToBase64String(sha512.ComputeHash(signer.GetPublicKey())) == expectedPublicKeyHash;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
