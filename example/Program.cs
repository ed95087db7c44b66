/*
 * Builds one provider who is also the logged-on user, two controlled-substance medications of one
 * patient visit and a matching one-time-password account, then runs an OTP signing session over
 * the medications: it shows the signature page, enters the password and pin, signs and finishes.
 * Finally it prints each medication's signature XML with its validation result, and then the audit
 * records that the server context collected.
 */
using System;
using System.Collections.Generic;
using AppService.Core.Models.EPCS;
using cyviRix.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace Example
{
    /// <summary>
    /// Does the host's part: a provider and a logged-on user in a PRM context, two medications,
    /// and the one-time-password service's account; then signs the medications with OTP.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ObjectContext context = new ObjectContext();
            Guid providerUid = Guid.NewGuid();
            // Needs no variable because its constructor adds it to the context; its PersonUid
            // matches the ProviderUid and the userPRMUid passed below, so both records describe
            // one person.
            new UserPRM(context)
            {
                PersonUid = providerUid,
                Login = "jsmith",
                SID = "S-1-5-21-1004",
                Person = new Person() { FirstName = "Jane", LastName = "Smith" }
            };
            ProviderEPCS providerEPCS = new ProviderEPCS(context)
            {
                ProviderUid = providerUid,
                AuthenticationUserName = "jane.smith@clinic.example",
                FirstName = "Jane",
                LastName = "Smith",
                DEA = "AS1234563"
            };
            Guid patientUid = Guid.NewGuid();
            Guid visitUid = Guid.NewGuid();
            // Each RelVisitMedicationUid must differ, since Sign keys its data by it with
            // ToDictionary, which throws on a duplicate key; both share one patient and visit
            // because the audit records take those from the first medication only.
            List<RelVisitMedication> medications = new List<RelVisitMedication>()
            {
                new RelVisitMedication(context)
                {
                    RelVisitMedicationUid = Guid.NewGuid(), PatientUid = patientUid, VisitUid = visitUid,
                    DrugName = "Oxycodone 5 mg tablet", Dose = "5 mg", Quantity = "20", Directions = "1 tablet every 6 hours as needed"
                },
                new RelVisitMedication(context)
                {
                    RelVisitMedicationUid = Guid.NewGuid(), PatientUid = patientUid, VisitUid = visitUid,
                    DrugName = "Lorazepam 1 mg tablet", Dose = "1 mg", Quantity = "10", Directions = "1 tablet at bedtime"
                }
            };

            PRMServerContext serverContext = new PRMServerContext();
            // The e-mail is the provider's AuthenticationUserName, and the password and pin match
            // the ones entered below; the service looks the account up by e-mail, ignoring case,
            // and refuses a password or pin that differs.
            serverContext.OneTimePasswordAccounts.Add(Tuple.Create("jane.smith@clinic.example", "otp-password", "123456"));

            using (EPCSNetMedication signing = new EPCSNetMedication(serverContext, "C1001", Guid.NewGuid().ToString(), PinTypeEnum.OTP,
                                                                      "jsmith", "CLINIC", "WS-07", providerUid,
                                                                      EPCSNet.ProviderEPCSToInfo(providerEPCS), medications))
            {
                Console.WriteLine(signing.GenerateSignatureHTML("epcs"));
                Console.WriteLine();
                signing.EnterAuthenticationPassword("otp-password");
                signing.EnterAuthenticationPin("123456");
                // For these two medications this prints "Oxycodone 5 mg tablet, quantity 20;
                // Lorazepam 1 mg tablet, quantity 10".
                Console.WriteLine("Signing: " + signing.ChallengeText());
                signing.Sign();
                // Finish is true only when every medication received signature XML from Sign.
                Console.WriteLine("All signed: " + signing.Finish());
            }
            foreach (RelVisitMedication medication in medications)
            {
                Console.WriteLine();
                Console.WriteLine(medication.DrugName + ":");
                Console.WriteLine(medication.DigitalSignatureXML);
                Console.WriteLine("ValidateMedicationSignature: " + EPCSNet.ValidateMedicationSignature(medication) +
                                  " (the stand-in's certificate does not chain to the IdenTrust root)");
            }
            Console.WriteLine();
            Console.WriteLine("Audit records received:");
            foreach (string record in serverContext.AuditRecords)
            {
                Console.WriteLine(record);
            }
        }
    }
}
