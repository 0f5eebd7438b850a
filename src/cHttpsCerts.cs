using System.Net;
using System.Net.Security;

namespace EposWebComms
{
    /// <summary>
    /// Widens what later requests accept once SetErrorVars has matched a TLS or certificate
    /// failure. Both settings are process-wide, through ServicePointManager.
    /// </summary>
    public static class cHttpsCerts
    {
        /// <summary>
        /// Adds TLS 1.2 to the protocols offered, keeping those already allowed.
        /// </summary>
        public static void HandleTLS()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// From now on accepts a certificate whose only fault is its chain, such as an untrusted
        /// root. A name mismatch or a missing certificate is still refused.
        /// </summary>
        public static void HandleCert()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors;
        }
    }
}
