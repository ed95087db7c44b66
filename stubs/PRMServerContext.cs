// Stand-in for the host's connection to its application server (cyviRix.Framework.Context).
// Here it also holds what the servers behind it would hold, so that each caller has its own:
// the Windows domain accounts, the one-time-password signing service's accounts and certificate,
// and the EPCS audit records that reached the audit service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace cyviRix.Framework.Context
{
    public class PRMServerContext
    {
        public PRMServerContext()
        {
            using (Stream stream = typeof(PRMServerContext).Assembly.GetManifestResourceStream("OneTimePasswordSigning.p12"))
            using (MemoryStream bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                SigningCertificate = new X509Certificate2(bytes.ToArray(), "stand-in", X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>Windows domain accounts: domain, user name, password.</summary>
        public List<Tuple<string, string, string>> WindowsAccounts { get; } = new List<Tuple<string, string, string>>();

        /// <summary>One-time-password service accounts: e-mail, password, pin code.</summary>
        public List<Tuple<string, string, string>> OneTimePasswordAccounts { get; } = new List<Tuple<string, string, string>>();

        /// <summary>The certificate whose key the one-time-password service signs with.</summary>
        public X509Certificate2 SigningCertificate { get; set; }

        /// <summary>The contents of each audit record that the audit service received.</summary>
        public List<string> AuditRecords { get; } = new List<string>();
    }
}
