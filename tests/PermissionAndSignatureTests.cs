/*
 * Tests EPCSNet's permission checks and signature verification against records built by TestHost.
 * Each check takes a granter UserPRM and a target person uid. Two cases pass here: revoking one's
 * own EPCS, and enabling the first provider when a clinical administrator does it. Every other
 * path is shown refusing, because test signatures come from a self-signed certificate that never
 * verifies. Separate tests show why verification fails, what ExplainSignatureEnableEPCS reports
 * for each missing signature part, and how a device's authentication user name is chosen from
 * enable and amend signatures.
 */
using System;
using System.Xml.Linq;
using AppService.Core.Models.EPCS;
using cyviRix.Prm.BusinessObject;
using Xunit;

namespace cyviRix.EPCS.Tests
{
    /// <summary>EPCSNet's statics: who may enable, revoke or amend EPCS, and whose signature verifies.</summary>
    public class PermissionAndSignatureTests
    {
        /// <summary>
        /// Builds a group object in the test's context with the clinical administrators' system
        /// uid; a test that needs a member adds it through MemberUids.
        /// </summary>
        private static ListUserGroup AdministratorsGroup(TestHost host)
        {
            return new ListUserGroup(host.Context) { ListUserGroupUid = SystemGuid.USERGROUP_CLINICALADMINISTRATORS };
        }

        [Fact]
        public void FirstEPCSProviderIsEnabledByAClinicalAdministrator()
        {
            TestHost host = new TestHost();
            UserPRM administrator = host.AddUser("admin");
            // Making the administrator a member of that group is what lets the first-provider case
            // pass.
            AdministratorsGroup(host).MemberUids.Add(administrator.PersonUid);

            // The signer's record is the only EPCS record in the context, and the signer counts as
            // the first provider.
            Assert.True(EPCSNet.IsFirstEPCS(host.Context, host.Signer.PersonUid));
            Assert.True(EPCSNet.CanEnableEPCS(administrator, host.Signer.PersonUid));
        }

        [Fact]
        public void CanEnableEPCSRules()
        {
            TestHost host = new TestHost();
            UserPRM granter = host.AddUser("granter");
            // The group exists but has no members, so the granter is outside it.
            AdministratorsGroup(host);
            // enabling oneself, or a provider with the granter's own SID
            Assert.False(EPCSNet.CanEnableEPCS(host.Signer, host.Signer.PersonUid));
            UserPRM sameSID = host.AddUser("other");
            // Copying the granter's SID onto another user makes the check treat them as the same
            // person, although their person uids differ.
            sameSID.SID = granter.SID;
            Assert.False(EPCSNet.CanEnableEPCS(granter, sameSID.PersonUid));
            // the first EPCS provider, by someone outside the clinical administrators
            Assert.False(EPCSNet.CanEnableEPCS(granter, host.Signer.PersonUid));

            // not the first: a granter without an EPCS record, then one whose signature does not verify
            UserPRM target = host.AddUser("target");
            // Once the signer holds an EPCS record, a target without one is not the first
            // provider, so the granter's own record decides.
            Assert.False(EPCSNet.IsFirstEPCS(host.Context, target.PersonUid));
            Assert.False(EPCSNet.CanEnableEPCS(granter, target.PersonUid));
            // The granter now has an enable signature, but it is made with a self-signed
            // certificate and does not verify, so enabling is still refused.
            host.AddEPCS(granter, TestHost.EnableSignature(host.DigitalSignature("granter")));
            Assert.False(EPCSNet.CanEnableEPCS(granter, target.PersonUid));
        }

        [Fact]
        public void SelfRevokeIsAllowed()
        {
            TestHost host = new TestHost();
            // The signer's only signature does not verify, yet revoking one's own EPCS is allowed.
            host.SignerEPCS.DigitalSignatureXML = TestHost.EnableSignature(host.DigitalSignature("enable")).ToString();

            Assert.True(EPCSNet.CanRevokeEPCS(host.Signer, host.Signer.PersonUid));
        }

        [Fact]
        public void CanRevokeEPCSRules()
        {
            TestHost host = new TestHost();
            UserPRM granter = host.AddUser("granter");
            UserPRM target = host.AddUser("target");
            // no granter record
            Assert.False(EPCSNet.CanRevokeEPCS(granter, host.Signer.PersonUid));
            host.AddEPCS(granter, TestHost.EnableSignature(host.DigitalSignature("granter")));
            // a target without a record, then one never granted
            Assert.False(EPCSNet.CanRevokeEPCS(granter, target.PersonUid));
            // A record with null signature XML has never been enabled, so there is nothing to
            // revoke.
            ProviderEPCS targetEPCS = host.AddEPCS(target, null);
            Assert.False(EPCSNet.CanRevokeEPCS(granter, target.PersonUid));
            // a revoke by the same user
            targetEPCS.DigitalSignatureXML = new XElement("EnableEPCSSignature",
                new XElement("RevokeSignature", new XElement("DigitalSignature", new XElement("SignerUid", granter.PersonUid)))).ToString();
            // The record holds a RevokeSignature whose SignerUid is the granter's own uid, and the
            // check refuses.
            Assert.False(EPCSNet.CanRevokeEPCS(granter, target.PersonUid));
            // someone else's revoke: the granter's signature decides, and it does not verify
            targetEPCS.DigitalSignatureXML = TestHost.EnableSignature(host.DigitalSignature("target")).ToString();
            Assert.False(EPCSNet.CanRevokeEPCS(granter, target.PersonUid));
        }

        [Fact]
        public void CanAmendEPCSNeedsBothRecordsAndAVerifiedGranter()
        {
            TestHost host = new TestHost();
            UserPRM granter = host.AddUser("granter");
            UserPRM target = host.AddUser("target");
            // Without a record for the granter, amending is refused.
            Assert.False(EPCSNet.CanAmendEPCS(granter, host.Signer.PersonUid));
            host.AddEPCS(granter, TestHost.EnableSignature(host.DigitalSignature("granter")));
            // With the granter's record in place, a target without a record is refused. The
            // signer, who has a record, is refused too, because the granter's signature does not
            // verify.
            Assert.False(EPCSNet.CanAmendEPCS(granter, target.PersonUid));
            Assert.False(EPCSNet.CanAmendEPCS(granter, host.Signer.PersonUid));
        }

        [Fact]
        public void EnableSignatureOfASelfSignedCertificateDoesNotVerify()
        {
            TestHost host = new TestHost();
            XElement signature = host.DigitalSignature("enable");
            host.SignerEPCS.DigitalSignatureXML = TestHost.EnableSignature(signature).ToString();
            // The three parts are read back out of the signature so the lower-level verification
            // methods can be tested on the same values.
            string digest = (string)signature.Element("DigestValue");
            string x509Data = (string)signature.Element("X509Data");
            string signatureValue = (string)signature.Element("SignatureValue");

            // All parts are present, so the failure comes from the certificate. The explanation
            // names the chain by the certificate's issuer.
            Assert.False(EPCSNet.ValidateSignatureEnableEPCS(host.SignerEPCS));
            string explanation = EPCSNet.ExplainSignatureEnableEPCS(host.SignerEPCS);
            Assert.Contains("ProviderEPCS.DigitalSignatureXML does not verify", explanation);
            Assert.Contains("Chain: [" + host.Server.SigningCertificate.Issuer + "]", explanation);
            Assert.Contains("Public Key does not verify", EPCSNet.ExplainVerifySignature(digest, x509Data, signatureValue, false));
            Assert.False(EPCSNet.VerifySignature(digest, x509Data, signatureValue, false));
            // The public key check fails, and its explanation reports that the certificate's
            // thumbprint was not found.
            Assert.False(EPCSNet.VerifyPublicKey(host.Server.SigningCertificate, false));
            Assert.Contains("Thumbprint Not Found", EPCSNet.ExplainVerifyPublicKey(host.Server.SigningCertificate, false));
            Assert.Contains("CN=IdenTrust Global Common Root CA 1", EPCSNet.GetAuthorityCertificate().Subject);
            // HashValue returns base64 text; the expected value for "abc" fixes both its hash and
            // its encoding.
            Assert.Equal("qZk+NkcGgWq6PiVxeFDCbJzQ2J0=", EPCSNet.HashValue("abc"));
        }

        [Fact]
        public void ExplainSignatureEnableEPCSNamesEachMissingPart()
        {
            TestHost host = new TestHost();
            // A null record and a record without signature XML each give their own exact message;
            // the casts select the ProviderEPCSInfo overloads.
            Assert.Equal("ProviderEPCS is null", EPCSNet.ExplainSignatureEnableEPCS((ProviderEPCSInfo)null));
            Assert.False(EPCSNet.ValidateSignatureEnableEPCS((ProviderEPCSInfo)null));
            Assert.Equal("ProviderEPCS.DigitalSignatureXML is null", EPCSNet.ExplainSignatureEnableEPCS(host.SignerEPCS));
            Assert.False(EPCSNet.ValidateSignatureEnableEPCS(host.SignerEPCS));

            // Each pass builds a full signature and removes one part, so exactly one element is
            // missing. The message gives that element's path under
            // ProviderSignature/DigitalSignature.
            foreach (string part in new[] { "X509Data", "SignatureValue", "DigestValue" })
            {
                XElement signature = host.DigitalSignature("enable");
                signature.Element(part).Remove();
                host.SignerEPCS.DigitalSignatureXML = TestHost.EnableSignature(signature).ToString();
                Assert.Equal("ProviderEPCS.DigitalSignatureXML(//ProviderSignature/DigitalSignature/" + part + ") is null or empty",
                             EPCSNet.ExplainSignatureEnableEPCS(host.SignerEPCS));
                Assert.False(EPCSNet.ValidateSignatureEnableEPCS(host.SignerEPCS));
            }
            // An empty digest is reported even though the other two values are present; the
            // optional fourth argument keeps its default.
            Assert.Contains("Empty digestValue", EPCSNet.ExplainVerifySignature(String.Empty, "x", "y"));
        }

        [Fact]
        public void MedicationSignatureNeedsARootedCertificate()
        {
            TestHost host = new TestHost();
            RelVisitMedication medication = host.Medications[0];
            // A medication with null signature XML does not validate.
            Assert.False(EPCSNet.ValidateMedicationSignature(medication));

            // A signature over the medication's own data value still does not validate, because
            // its certificate is self-signed.
            medication.DigitalSignatureXML = host.DigitalSignature(EPCSNetMedication.MedicationDataValue(medication)).ToString();
            Assert.False(EPCSNet.ValidateMedicationSignature(medication));
        }

        [Fact]
        public void DeviceUserNameComesFromTheAddDeviceAmendment()
        {
            TestHost host = new TestHost();
            // The enable signature was made with SMS, so the OTP user name can only come from the
            // AddDevice amendment.
            XElement smsSignature = new XElement("DigitalSignature", new XElement("PinType", PinTypeEnum.EPCS_SMS_2FA_Authentication));
            host.SignerEPCS.DigitalSignatureXML = TestHost.EnableSignature(smsSignature,
                TestHost.AddDevice(PinTypeEnum.OTP, "otp@clinic.example", new DateTime(2026, 1, 1))).ToString();
            // ProviderEPCSToInfo copies the record's signature XML into the info object that the
            // user-name lookups read.
            ProviderEPCSInfo info = EPCSNet.ProviderEPCSToInfo(host.SignerEPCS);

            Assert.Equal("otp@clinic.example", EPCSNet.DeviceAuthenticationUserName(info, PinTypeEnum.OTP));
            // The session lists OTP as the only device with an authentication user name.
            Assert.Equal(PinTypeEnum.OTP, Assert.Single(host.Session(PinTypeEnum.OTP).DevicesWithAuthenticationUserName()));
        }

        [Fact]
        public void DeviceAuthenticationUserNameRules()
        {
            TestHost host = new TestHost();
            ProviderEPCSInfo info = EPCSNet.ProviderEPCSToInfo(host.SignerEPCS);
            // no signature: the record's own name, for any pin type
            Assert.Equal("jsmith@clinic.example", EPCSNet.DeviceAuthenticationUserName(info, PinTypeEnum.USB));
            // A null info gives null, not an empty string.
            Assert.Null(EPCSNet.DeviceAuthenticationUserName(null, PinTypeEnum.USB));

            // an SMS or ePass enable signature names the user for those two pin types only
            foreach (PinTypeEnum enabledWith in new[] { PinTypeEnum.EPCS_SMS_2FA_Authentication, PinTypeEnum.EPCS_EPass2003_Token })
            {
                info.DigitalSignatureXML = TestHost.EnableSignature(new XElement("DigitalSignature", new XElement("PinType", enabledWith))).ToString();
                Assert.Equal("jsmith@clinic.example", EPCSNet.DeviceAuthenticationUserName(info, PinTypeEnum.EPCS_EPass2003_Token));
                Assert.Equal("jsmith@clinic.example", EPCSNet.DeviceAuthenticationUserName(info, PinTypeEnum.EPCS_SMS_2FA_Authentication));
                // Any other pin type gets an empty string rather than null.
                // DevicesWithAuthenticationUserName lists nothing, because neither SMS nor ePass
                // shows up there.
                Assert.Equal(String.Empty, EPCSNet.DeviceAuthenticationUserName(info, PinTypeEnum.EPCS_Identive_SCR3310_Authentication));
                Assert.Empty(EPCSNetDevice.DevicesWithAuthenticationUserName(info));
            }

            // of two OTP amendments the later wins, whatever their order
            info.DigitalSignatureXML = TestHost.EnableSignature(new XElement("DigitalSignature"),
                TestHost.AddDevice(PinTypeEnum.OTP, "later@clinic.example", new DateTime(2026, 6, 1)),
                TestHost.AddDevice(PinTypeEnum.OTP, "earlier@clinic.example", new DateTime(2026, 1, 1)),
                TestHost.AddDevice(PinTypeEnum.USB, "usb@clinic.example", new DateTime(2026, 3, 1))).ToString();
            // SignatureDateTime decides, not document order: the later-dated OTP amendment wins
            // although it comes first. USB takes its name from its own amendment.
            Assert.Equal("later@clinic.example", EPCSNet.DeviceAuthenticationUserName(info, PinTypeEnum.OTP));
            Assert.Equal("usb@clinic.example", EPCSNet.DeviceAuthenticationUserName(info, PinTypeEnum.USB));
        }
    }
}
