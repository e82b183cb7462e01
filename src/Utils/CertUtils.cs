using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BelsaRen.Utils
{
    public static class CertUtils
    {
        /// <summary>
        /// Adds the shipped code-signing CA to the current user's intermediate CA store, unless a
        /// certificate with its thumbprint is there already.
        /// </summary>
        public static void CheckAndInstallCodeSigningCA()
        {
            var caCert = LoadCodeSigningCA();
            var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                if (store.Certificates.Find(X509FindType.FindByThumbprint, caCert.Thumbprint, false).Count == 0)
                {
                    store.Add(caCert);
                }
            }
            finally
            {
                store.Close();
            }
        }

        public static X509Certificate2 LoadCodeSigningCA()
        {
            using (var stream = typeof(CertUtils).Assembly.GetManifestResourceStream("CodeSigningCA.cer"))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return new X509Certificate2(buffer.ToArray());
            }
        }
    }
}
