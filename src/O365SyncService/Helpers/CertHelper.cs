using System.Security.Cryptography.X509Certificates;

namespace O365SyncService.Helpers
{
    public static class CertHelper
    {
        /// <summary>The server certificate, from the file and password that config.json names.</summary>
        public static X509Certificate2 GetCertificate()
        {
            return X509CertificateLoader.LoadPkcs12FromFile(Program.config["CertificatePath"], Program.config["CertificatePassword"]);
        }
    }
}
