// Replacement for the maker's certificate helper (bms.Common.Util).
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace bms.Common.Util
{
    public static class CertificateUtil
    {
        /// <summary>Whether the certificate chains to one of the CAs (by thumbprint) in the trusted stores.</summary>
        public static bool VerifyCert(X509Certificate2 cert, List<string> caThumbprints, out string error)
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            bool built = chain.Build(cert);
            List<string> chainThumbprints = chain.ChainElements.Cast<X509ChainElement>().Skip(1).Select(e => e.Certificate.Thumbprint.ToUpperInvariant()).ToList();
            if (!built)
            {
                error = "The certificate chain is not trusted: " + string.Join(" ", chain.ChainStatus.Select(s => s.StatusInformation));
                return false;
            }
            if (!chainThumbprints.Any(caThumbprints.Contains))
            {
                error = "The certificate is not issued by one of the listed CAs.";
                return false;
            }
            error = null;
            return true;
        }
    }
}
