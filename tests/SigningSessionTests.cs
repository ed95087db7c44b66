/*
 * Drives an EPCSNetMedication session over the two medications of a TestHost. A session is built
 * for a pin type, a logged-on user and a customer number. Input comes through the Enter methods,
 * then Sign and Finish attach a signature to each medication. Audit records end up in the server
 * context's AuditRecords as XML strings, and LastAudit reads the newest. When the logged-on user
 * is not the signer, the session also needs the signer's Windows password, which ClickWindowsLogin
 * checks.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Context;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using Xunit;

namespace cyviRix.EPCS.Tests
{
    /// <summary>A medication signing session: its input, the Windows re-login, audit, the HTML panel and OTP signing.</summary>
    public class SigningSessionTests
    {
        /// <summary>
        /// Returns the same reply to every message, with or without a timeout, so a test can hand
        /// the session a malformed or failing audit answer.
        /// </summary>
        private class FixedAnswer : ICorepointClientUtil
        {
            private readonly string _answer;

            public FixedAnswer(string answer)
            {
                _answer = answer;
            }

            public string SendSyncCorepointMessage(PRMServerContext serverContext, string channel, string message)
            {
                return _answer;
            }

            public string SendSyncCorepointMessageWithTimeout(PRMServerContext serverContext, string channel, string message, int timeout)
            {
                return _answer;
            }
        }

        /// <summary>
        /// Parses the most recently added audit record; Last throws when none has been recorded.
        /// </summary>
        private static XElement LastAudit(TestHost host)
        {
            return XElement.Parse(host.Server.AuditRecords.Last());
        }

        [Fact]
        public void EachPinTypeHasItsConfiguration()
        {
            // OTP is selectable and takes both a password and a PIN. USB takes a password only.
            // SMS is neither selectable nor password-based, and EPCS_None has no display name.
            Assert.True(EPCSNetDevice.DeviceIsSelectable(PinTypeEnum.OTP));
            Assert.True(EPCSNetDevice.DeviceHasPassword(PinTypeEnum.OTP));
            Assert.True(EPCSNetDevice.DeviceHasPin(PinTypeEnum.OTP));
            Assert.Equal("OTP", EPCSNetDevice.DevicePinTypeName(PinTypeEnum.OTP));
            Assert.True(EPCSNetDevice.DeviceHasPassword(PinTypeEnum.USB));
            Assert.False(EPCSNetDevice.DeviceHasPin(PinTypeEnum.USB));
            Assert.Equal("USB", EPCSNetDevice.DevicePinTypeName(PinTypeEnum.USB));
            Assert.False(EPCSNetDevice.DeviceIsSelectable(PinTypeEnum.EPCS_SMS_2FA_Authentication));
            Assert.False(EPCSNetDevice.DeviceHasPassword(PinTypeEnum.EPCS_SMS_2FA_Authentication));
            Assert.Null(EPCSNetDevice.DevicePinTypeName(PinTypeEnum.EPCS_None));

            EPCSNetDeviceParameters parms = new EPCSNetDeviceParameters();
            // GetDevice builds the device class for a supported pin type and returns null for a
            // pin type it has no device for.
            Assert.IsType<EPCSNetDeviceOTP>(EPCSNetDevice.GetDevice(PinTypeEnum.OTP, parms));
            Assert.IsType<EPCSNetDeviceUSB>(EPCSNetDevice.GetDevice(PinTypeEnum.USB, parms));
            Assert.Null(EPCSNetDevice.GetDevice(PinTypeEnum.EPCS_Identive_SCR3310_Authentication, parms));
        }

        [Fact]
        public void SessionFlagsFollowTheInput()
        {
            using (EPCSNetMedication session = new TestHost().Session(PinTypeEnum.OTP))
            {
                // A new session has no input. The password alone counts as some input, but OTP
                // also needs the PIN before all input is present.
                Assert.False(session.HasAnyAuthenticationInput);
                session.EnterAuthenticationPassword("otp-pw");
                Assert.True(session.HasAnyAuthenticationInput);
                Assert.False(session.HasAllAuthenticationInput);
                session.EnterAuthenticationPin("4321");
                Assert.True(session.HasAllAuthenticationInput);
            }
        }

        [Fact]
        public void SigningInputRules()
        {
            TestHost host = new TestHost();
            UserPRM nurse = host.AddUser("nurse");
            // The nurse is logged on instead of the signer, which adds the signer's Windows
            // password to what counts as all input.
            using (EPCSNetMedication session = host.Session(PinTypeEnum.USB, nurse))
            {
                // USB needs its password only; someone else is logged on, so the signer's Windows password too
                session.EnterAuthenticationPassword("token-pw");
                Assert.True(session.HasAnyAuthenticationInput);
                Assert.False(session.HasAllAuthenticationInput);
                session.EnterWindowsAuthenticationPassword("windows-pw");
                Assert.True(session.HasAllAuthenticationInput);

                // a new pin type brings a new device, without the old one's input
                session.EnterPinType("OTP");
                Assert.Equal(PinTypeEnum.OTP, session.PinType);
                Assert.False(session.HasAllAuthenticationInput);
                session.EnterAuthenticationPassword("otp-pw");
                Assert.False(session.HasAllAuthenticationInput);
                session.EnterAuthenticationPin("4321");
                Assert.True(session.HasAllAuthenticationInput);

                // the Windows password alone counts as some input
                session.EnterPinType("USB");
                Assert.True(session.HasAnyAuthenticationInput);
                session.EnterWindowsAuthenticationPassword(String.Empty);
                Assert.False(session.HasAnyAuthenticationInput);
            }
        }

        [Fact]
        public void SignerLogsInAgainWhenSomeoneElseIsLoggedOn()
        {
            TestHost host = new TestHost();
            EPCSNetMedication session = host.Session(PinTypeEnum.OTP, host.AddUser("nurse"));
            session.EnterWindowsAuthenticationPassword("wrong");
            // A wrong Windows password returns the error text and writes no audit record. The
            // correct one returns an empty string and records a Review audit.
            Assert.Equal("Incorrect PRM Login", session.ClickWindowsLogin());
            Assert.Empty(host.Server.AuditRecords);

            session.EnterWindowsAuthenticationPassword("windows-pw");
            Assert.Equal(String.Empty, session.ClickWindowsLogin());
            Assert.Equal("Review", (string)LastAudit(host).Element("AuditSubType"));
        }

        [Fact]
        public void MarkReviewedSendsAnAuditRecord()
        {
            TestHost host = new TestHost();
            // MarkReviewed sends one Review audit that carries the customer number, the signer's
            // uid and the first medication's patient uid.
            host.Session(PinTypeEnum.OTP).MarkReviewed();

            XElement record = LastAudit(host);
            Assert.Equal("Review", (string)record.Element("AuditSubType"));
            Assert.Equal("C1001", (string)record.Element("CustomerNumber"));
            Assert.Equal(host.Signer.PersonUid, (Guid)record.Element("ProviderUid"));
            Assert.Equal(host.Medications[0].PatientUid, (Guid)record.Element("PatientUid"));
            // An empty customer number makes MarkReviewed throw the audit exception.
            Assert.Throws<EPCSNetAuditException>(() => host.Session(PinTypeEnum.OTP, null, String.Empty).MarkReviewed());
        }

        [Fact]
        public void AuditEntryFailsOnABadAnswer()
        {
            EPCSNetMedication session = new TestHost().Session(PinTypeEnum.OTP);
            // A reply that is not XML makes AuditEntry throw, quoting the reply. A well-formed
            // reply with status failure throws with its contents text.
            session.CorepointClientUtil = new FixedAnswer("not xml");
            Assert.Contains("Exception in processing response: not xml",
                            Assert.Throws<EPCSNetAuditException>(() => session.AuditEntry("Medication", "Ready", "details")).Message);

            session.CorepointClientUtil = new FixedAnswer("<response><status>failure</status><contents>log full</contents></response>");
            Assert.Contains("log full", Assert.Throws<EPCSNetAuditException>(() => session.MarkReviewed()).Message);
        }

        [Fact]
        public void SignatureHTMLShowsTheSignerAndEachSelectablePinType()
        {
            TestHost host = new TestHost();
            // An apostrophe in the last name tests that the value attribute is HTML-encoded, since
            // the markup quotes attributes with single quotes.
            host.SignerEPCS.LastName = "O'Brien";
            string html = host.Session(PinTypeEnum.OTP).GenerateSignatureHTML("epcs");

            // Element ids are a fixed name followed by the suffix passed in, here "epcs". With the
            // signer logged on there is no PRM password row. Generating the HTML also records a
            // Review audit.
            Assert.Contains("value='Firstjsmith O&#39;Brien'", html);
            Assert.Contains("id='OTPCheckepcs'", html);
            Assert.Contains("id='USBCheckepcs'", html);
            Assert.Contains("id='devicePassepcs'", html);
            Assert.Contains("id='deviceCodeepcs'", html);
            Assert.DoesNotContain("PRM Password", html);
            Assert.Equal("Review", (string)LastAudit(host).Element("AuditSubType"));
        }

        [Fact]
        public void SignatureHTMLRules()
        {
            TestHost host = new TestHost();
            // A session with EPCS_None produces no HTML at all.
            Assert.Equal(String.Empty, host.Session(PinTypeEnum.EPCS_None).GenerateSignatureHTML("epcs"));

            // someone else logged on: the PRM password row, and its login script finds every element it enables
            string html = host.Session(PinTypeEnum.OTP, host.AddUser("nurse")).GenerateSignatureHTML("epcs");
            Assert.Contains("PRM Password", html);
            Assert.Contains("id='WindowsAuthenticationPasswordepcs'", html);
            // The login button's onclick script is extracted, and every id it looks up with
            // getElementById must exist in the HTML. This catches ids spelled differently in the
            // script and the markup.
            string loginScript = Regex.Match(html, "onclick='loginError[^']*'").Value;
            foreach (Match id in Regex.Matches(loginScript, "getElementById\\(\"(\\w+)\"\\)"))
            {
                Assert.Contains("id='" + id.Groups[1].Value + "'", html);
            }
        }

        [Fact]
        public void SignMedicationsWithOTP()
        {
            TestHost host = new TestHost();
            EPCSNetMedication session = host.Session(PinTypeEnum.OTP);
            // The challenge joins each medication's drug name and quantity, in list order,
            // separated by semicolons.
            Assert.Equal("Oxycodone 5 mg, quantity 10; Lorazepam 1 mg, quantity 10", session.ChallengeText());
            session.EnterAuthenticationPassword("otp-pw");
            session.EnterAuthenticationPin("4321");

            // Sign returns one DigitalSignature per medication. After a successful Finish, each
            // medication holds a signature whose SignatureObjectUid is its own uid and whose
            // digest is the hash of its data value.
            XElement signatures = session.Sign();
            Assert.Equal(2, signatures.Elements("DigitalSignature").Count());
            Assert.True(session.Finish());
            foreach (RelVisitMedication medication in host.Medications)
            {
                XElement signature = XElement.Parse(medication.DigitalSignatureXML);
                Assert.Equal(medication.RelVisitMedicationUid, (Guid)signature.Element("SignatureObjectUid"));
                Assert.Equal(EPCSNet.HashValue(EPCSNetMedication.MedicationDataValue(medication)), (string)signature.Element("DigestValue"));
            }
            // The audit trail holds exactly two records, Signed then Queued, in that order.
            Assert.Equal(new[] { "Signed", "Queued" }, host.Server.AuditRecords.Select(r => (string)XElement.Parse(r).Element("AuditSubType")));
        }

        [Fact]
        public void OTPSigningRules()
        {
            TestHost host = new TestHost();
            EPCSNetMedication session = host.Session(PinTypeEnum.OTP);
            session.EnterAuthenticationPassword("otp-pw");
            // The PIN does not match the OTP account's, so Sign throws the two-factor login
            // exception and audits FailTFALogin. The medications stay unsigned and Finish reports
            // false.
            session.EnterAuthenticationPin("0000");
            Assert.Throws<EPCSNetTFALoginException>(() => session.Sign());
            Assert.Equal("FailTFALogin", (string)LastAudit(host).Element("AuditSubType"));
            Assert.Null(host.Medications[0].DigitalSignatureXML);
            Assert.False(session.Finish());

            // the signature carries the customer number and the signing instance as last reset
            session.EnterAuthenticationPin("4321");
            // ResetSigningInstance replaces the instance the session was built with, and later
            // signatures carry the new one.
            session.ResetSigningInstance("instance-2");
            XElement signature = session.Sign().Elements("DigitalSignature").First();
            Assert.Equal("C1001", (string)signature.Element("CustomerNumber"));
            Assert.Equal("instance-2", (string)signature.Element("SigningInstance"));

            // an e-mail the service does not know, then no authentication user name at all
            host.SignerEPCS.AuthenticationUserName = "unknown@clinic.example";
            // Each new session reads the record's current user name, so an unknown one fails the
            // OTP login and audits FailSign.
            Assert.Contains("OTP Login Error", Assert.Throws<EPCSNetSignatureException>(() => host.Session(PinTypeEnum.OTP).Sign()).Message);
            Assert.Equal("FailSign", (string)LastAudit(host).Element("AuditSubType"));
            host.SignerEPCS.AuthenticationUserName = null;
            // A null user name fails with its own message.
            Assert.Contains("Authentication UserName not set", Assert.Throws<EPCSNetSignatureException>(() => host.Session(PinTypeEnum.OTP).Sign()).Message);
        }
    }
}
