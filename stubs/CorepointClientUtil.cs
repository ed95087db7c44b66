// Stand-in for the Corepoint integration engine client (cyviRix.FrameworkBO.Util) and the two services
// behind it: eRxAuditRecord, the EPCS audit log, and eRxOneTimePassword, the one-time-password signing
// service. Messages are handled in this process, with the accounts, certificate and audit records that
// the PRMServerContext holds.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using cyviRix.EPCS;
using cyviRix.Framework.Context;

namespace cyviRix.FrameworkBO.Util
{
    public interface ICorepointClientUtil
    {
        string SendSyncCorepointMessage(PRMServerContext serverContext, string channel, string message);
        string SendSyncCorepointMessageWithTimeout(PRMServerContext serverContext, string channel, string message, int timeout);
    }

    public class CorepointClientUtil : ICorepointClientUtil
    {
        public string SendSyncCorepointMessage(PRMServerContext serverContext, string channel, string message)
        {
            XDocument request = XDocument.Parse(message);
            string contents = request.Root.Element("contents").Value;
            switch (channel)
            {
                case "eRxAuditRecord":
                    return eRxAuditRecord.Process(serverContext, contents).ToString();
                case "eRxOneTimePassword":
                    return eRxOneTimePassword.Process(serverContext, contents).ToString();
                default:
                    throw new ArgumentException("Unknown Corepoint channel: " + channel);
            }
        }

        public string SendSyncCorepointMessageWithTimeout(PRMServerContext serverContext, string channel, string message, int timeout)
        {
            return SendSyncCorepointMessage(serverContext, channel, message);
        }

        internal static XElement Response(string status, string contents, params object[] more)
        {
            return new XElement("response", new XElement("status", status), new XElement("contents", contents), more);
        }
    }

    internal static class eRxAuditRecord
    {
        public static XElement Process(PRMServerContext serverContext, string contents)
        {
            try
            {
                XDocument.Parse(contents);
            }
            catch (XmlException e)
            {
                return CorepointClientUtil.Response("failure", "Audit record is not XML: " + e.Message);
            }
            serverContext.AuditRecords.Add(contents);
            return CorepointClientUtil.Response("success", String.Empty);
        }
    }

    internal static class eRxOneTimePassword
    {
        public static XElement Process(PRMServerContext serverContext, string contents)
        {
            XElement results = XDocument.Parse(contents).Root;
            string email = (string)results.Element("email");
            Tuple<string, string, string> account = serverContext.OneTimePasswordAccounts.FirstOrDefault(a =>
                String.Equals(a.Item1, email, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                return CorepointClientUtil.Response("success", new XElement("results", new XElement("Error", "Unknown user " + email)).ToString());
            }
            if (account.Item2 != (string)results.Element("password") || account.Item3 != (string)results.Element("pincode"))
            {
                return CorepointClientUtil.Response("success", "<results/>",
                    new XElement("Exception",
                        new XElement("Type", typeof(EPCSNetTFALoginException).Name),
                        new XElement("Message", "Incorrect OTP password or pin code")));
            }

            X509Certificate2 certificate = serverContext.SigningCertificate;
            string x509Data = Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
            XElement signatures = new XElement("results");
            RSA key = certificate.GetRSAPrivateKey();
            foreach (XElement dataToSign in results.Elements("DataToSign"))
            {
                string data = (string)dataToSign.Element("data");
                byte[] signature = key.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                signatures.Add(new XElement("DigitalSignature",
                    new XElement("SignatureDateTime", DateTime.UtcNow.ToString("o")),
                    new XElement("SignatureObjectUid", (string)dataToSign.Element("SignatureObjectUid")),
                    new XElement("DigestValue", EPCSNet.HashValue(data)),
                    new XElement("SignatureValue", Convert.ToBase64String(signature)),
                    new XElement("X509Data", x509Data)));
            }
            return CorepointClientUtil.Response("success", signatures.ToString());
        }
    }
}
