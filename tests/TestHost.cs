/*
 * Builds the setting each test works in. One ObjectContext holds users, EPCS records and
 * medications, and one PRMServerContext holds the accounts that sessions log in with. The
 * constructor creates the signer with an unsigned EPCS record, a Windows account and an OTP
 * account, plus two medications for one patient. The tests enter the passwords and PIN of these
 * accounts. Session, DigitalSignature and the static XML builders let tests create signing
 * sessions and build enable or amend signatures.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using AppService.Core.Models.EPCS;
using cyviRix.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace cyviRix.EPCS.Tests
{
    /// <summary>
    /// The host's part for a test: a PRM context with users, EPCS records and medications, and a server
    /// context with the signer's Windows and one-time-password accounts.
    /// </summary>
    internal class TestHost
    {
        public readonly ObjectContext Context = new ObjectContext();
        public readonly PRMServerContext Server = new PRMServerContext();
        public readonly UserPRM Signer;
        public readonly ProviderEPCS SignerEPCS;
        public readonly List<RelVisitMedication> Medications = new List<RelVisitMedication>();

        public TestHost()
        {
            // The signer's login equals the user name and account that Session passes. The
            // record's authentication user name, built from that login, equals the OTP account's
            // name.
            Signer = AddUser("jsmith");
            SignerEPCS = AddEPCS(Signer, null);
            Server.WindowsAccounts.Add(Tuple.Create("CLINIC", "jsmith", "windows-pw"));
            Server.OneTimePasswordAccounts.Add(Tuple.Create("jsmith@clinic.example", "otp-pw", "4321"));
            // Both medications share one patient uid, so a single session covers them; each gets
            // its own medication and visit uid.
            Guid patientUid = Guid.NewGuid();
            foreach (string drug in new[] { "Oxycodone 5 mg", "Lorazepam 1 mg" })
            {
                Medications.Add(new RelVisitMedication(Context)
                {
                    RelVisitMedicationUid = Guid.NewGuid(), PatientUid = patientUid, VisitUid = Guid.NewGuid(),
                    DrugName = drug, Dose = "1 tablet", Quantity = "10", Directions = "at bedtime"
                });
            }
        }

        public UserPRM AddUser(string login)
        {
            // Each user gets a new person uid, plus a SID and names derived from the login, so two
            // users differ unless a test overwrites the SID.
            return new UserPRM(Context)
            {
                PersonUid = Guid.NewGuid(), Login = login, SID = "S-1-5-" + login,
                Person = new Person() { FirstName = "First" + login, LastName = "Last" + login }
            };
        }

        public ProviderEPCS AddEPCS(UserPRM user, XElement digitalSignature)
        {
            // The record copies the user's uid and names. A null signature leaves
            // DigitalSignatureXML null, which the checks treat as never enabled.
            return new ProviderEPCS(Context)
            {
                ProviderUid = user.PersonUid, AuthenticationUserName = user.Login + "@clinic.example",
                FirstName = user.Person.FirstName, LastName = user.Person.LastName, DEA = "AS1234563",
                DigitalSignatureXML = digitalSignature == null ? null : digitalSignature.ToString()
            };
        }

        public EPCSNetMedication Session(PinTypeEnum pinType, UserPRM loggedOn = null, string customerNumber = "C1001")
        {
            // Every session signs for the signer's record, starting with signing instance
            // "instance-1". loggedOn changes only which person uid is passed as logged on, and it
            // defaults to the signer.
            return new EPCSNetMedication(Server, customerNumber, "instance-1", pinType, "jsmith", "CLINIC", "WS-07",
                                         (loggedOn ?? Signer).PersonUid, EPCSNet.ProviderEPCSToInfo(SignerEPCS), Medications);
        }

        /// <summary>A DigitalSignature element made with the stand-in's self-signed certificate over data.</summary>
        public XElement DigitalSignature(string data, params XElement[] more)
        {
            // Signs through an OTP device with the OTP account's password and PIN. Only the first
            // signature in the returned list is kept, and any extra elements are appended to it.
            EPCSNetDeviceOTP device = new EPCSNetDeviceOTP(new EPCSNetDeviceParameters() { SignerAuthenticationUserName = "jsmith@clinic.example" });
            device.EnterAuthenticationPassword("otp-pw");
            device.EnterAuthenticationPin("4321");
            XElement signature = device.XmlSignData(Server, new cyviRix.FrameworkBO.Util.CorepointClientUtil(),
                                                    new Dictionary<Guid, string>() { { Guid.NewGuid(), data } }, data)[0];
            signature.Add(more);
            return signature;
        }

        /// <summary>An enable signature: the provider's DigitalSignature, then any AmendEPCSSignature elements.</summary>
        public static XElement EnableSignature(XElement providerSignature, params XElement[] amendments)
        {
            return new XElement("EnableEPCSSignature", new XElement("ProviderSignature", providerSignature), amendments);
        }

        public static XElement AddDevice(PinTypeEnum pinType, string userName, DateTime signed)
        {
            // SignatureDateTime is written in round-trip format so that parsing recovers the exact
            // time, which the later-amendment-wins rule depends on.
            return new XElement("AmendEPCSSignature", new XAttribute("AmendType", AmendTypeEnum.AddDevice),
                new XElement("ProviderSignature", new XElement("DigitalSignature",
                    new XElement("SignatureDateTime", signed.ToString("o")),
                    new XElement("PinType", pinType),
                    new XElement("SignerAuthenticationUserName", userName))));
        }
    }
}
