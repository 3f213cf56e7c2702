using System.Security.Cryptography.X509Certificates;

namespace Zennorio.Updater2
{
    internal static class DigitalSignatureCheck
    {
        /// <summary>
        /// Whether the file carries an Authenticode signature whose certificate chain is valid;
        /// false for an unsigned file.
        /// </summary>
        public static bool HasValidSignature(string filePath)
        {
            try
            {
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                using (var chain = new X509Chain())
                    return chain.Build(certificate);
            }
            catch
            {
                return false;
            }
        }
    }
}
