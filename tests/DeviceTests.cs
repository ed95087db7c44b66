/*
 * Tests the USB token device and EPCSNet's static helpers. Signing fails with a set message when
 * there is no token, and another when a token has no certificate. Certificate expiry is null where
 * none is found. Strings encrypted with a certificate decrypt back, and a null certificate is
 * rejected. Remote error names are rethrown as matching exception types. PKCS11.Tokens is one
 * static list shared by all tests, so the test that fills it empties it again.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using AppService.Core.Models.EPCS;
using cyviRix.FrameworkBO.Util;
using eToken;
using Xunit;

namespace cyviRix.EPCS.Tests
{
    /// <summary>The USB token device, certificate expiry and encryption, and the exception helpers.</summary>
    public class DeviceTests
    {
        private static EPCSNetDeviceUSB UsbDevice()
        {
            // a Windows host always has the current user's certificate store; under Mono it exists once opened for writing
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
            }
            // Each call returns a new device with only the signer's authentication user name set,
            // so a test that needs a password enters it itself.
            return new EPCSNetDeviceUSB(new EPCSNetDeviceParameters() { SignerAuthenticationUserName = "jsmith@clinic.example" });
        }

        [Fact]
        public void USBSigningNeedsATokenAndItsCertificate()
        {
            TestHost host = new TestHost();
            EPCSNetDeviceUSB device = UsbDevice();
            device.EnterAuthenticationPassword("token-pw");
            Dictionary<Guid, string> data = new Dictionary<Guid, string>() { { Guid.NewGuid(), "data" } };
            // Emptying the shared token list first keeps tokens left by another test from changing
            // the result; with no token, signing asks for one to be connected.
            PKCS11.Tokens.Clear();
            Assert.Equal("Please connect a token and try again.",
                         Assert.Throws<EPCSNetSignatureException>(() => device.XmlSignData(host.Server, new CorepointClientUtil(), data, "data")).Message);

            // A token whose user PIN equals the password entered above gets past the token check,
            // but no certificate is found for it, which gives the second message.
            PKCS11.Tokens.Add(new PKCS11.Slot() { UserPin = "token-pw" });
            try
            {
                Assert.Equal("Certificate not found",
                             Assert.Throws<EPCSNetSignatureException>(() => device.XmlSignData(host.Server, new CorepointClientUtil(), data, "data")).Message);
            }
            finally
            {
                // Emptying the list in finally means a failed assertion does not leave a token
                // behind for other tests.
                PKCS11.Tokens.Clear();
            }
        }

        [Fact]
        public void CertificateExpirationDateIsNullWithoutACertificate()
        {
            Assert.Null(new TestHost().Session(PinTypeEnum.OTP).CertificateExpirationDate());
            Assert.Null(UsbDevice().CertificateExpirationDate());
        }

        [Fact]
        public void EncryptAndDecryptWithACertificate()
        {
            X509Certificate2 certificate = new TestHost().Server.SigningCertificate;
            EPCSNetDeviceUSB device = UsbDevice();
            // Text encrypted with the server context's signing certificate must differ from the
            // input and decrypt back with the same certificate; a null certificate throws the
            // signature exception in both directions.
            string encrypted = device.EncryptString(certificate, "secret text");

            Assert.NotEqual("secret text", encrypted);
            Assert.Equal("secret text", device.DecryptString(certificate, encrypted));
            Assert.Throws<EPCSNetSignatureException>(() => device.EncryptString(null, "secret text"));
            Assert.Throws<EPCSNetSignatureException>(() => device.DecryptString(null, encrypted));
        }

        [Fact]
        public void RemoteErrorsComeBackAsTheirOwnExceptions()
        {
            Assert.Throws<EPCSNetPRMLoginException>(() => EPCSNet.RethrowRemoteSignatureException("EPCSNetPRMLoginException", "m"));
            Assert.Throws<EPCSNetTFALoginException>(() => EPCSNet.RethrowRemoteSignatureException("EPCSNetTFALoginException", "m"));
            Assert.Throws<EPCSNetSignatureException>(() => EPCSNet.RethrowRemoteSignatureException("EPCSNetSignatureException", "m"));
            // A name that matches no known exception type comes back as a plain Exception whose
            // message joins name and text, as in "TimeoutException: m".
            Assert.Equal("TimeoutException: m",
                         Assert.Throws<Exception>(() => EPCSNet.RethrowRemoteSignatureException("TimeoutException", "m")).Message);
            // An empty exception name throws nothing, so this line passes only by returning
            // normally.
            EPCSNet.RethrowRemoteSignatureException(String.Empty, "m");

            // The full message gives each exception's message followed by " --> ", outermost
            // first.
            string message = EPCSNet.GetFullExceptionMessage(new Exception("outer", new InvalidOperationException("inner")));
            Assert.StartsWith("outer --> ", message);
            Assert.Contains("inner --> ", message);

            Assert.Equal("pw", EPCSNet.ConvertToUnsecureString(EPCSNet.ConvertToSecureString("pw")));
            // Empty text gives a null secure string, and a null secure string converts back to the
            // empty string.
            Assert.Null(EPCSNet.ConvertToSecureString(String.Empty));
            Assert.Equal(String.Empty, EPCSNet.ConvertToUnsecureString(null));
        }
    }
}
