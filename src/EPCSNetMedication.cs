/*
 * Signs a visit's controlled-substance medications as one two-factor session built on EPCSNet.
 * Each medication becomes one string of its uids and prescription fields, keyed by its uid; Sign
 * hands that map to the base's two-factor signing and writes each returned signature back onto the
 * medication with the matching uid. Audit entries record each kind of failure, the signing and the
 * queueing, and Finish reports whether every medication now has signature XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;

namespace cyviRix.EPCS
{
    /// <summary>
    /// The signing session for the controlled-substance medications of a visit.
    /// </summary>
    public class EPCSNetMedication : EPCSNet
    {
        /// <summary>
        /// Kept by reference: Sign writes DigitalSignatureXML onto these same objects, which is how
        /// the caller receives the signatures.
        /// </summary>
        private List<RelVisitMedication> _medications;

        public EPCSNetMedication(PRMServerContext serverContext,
                                 string customerNumber,
                                 string signingInstance,
                                 PinTypeEnum pinType,
                                 string loggedOnUserName,
                                 string loggedOnUserDomain,
                                 string loggedOnUserWorkstation,
                                 Guid userPRMUid,
                                 ProviderEPCSInfo signerProviderEPCSInfo,
                                 List<RelVisitMedication> medications)
            : base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain,
                   loggedOnUserWorkstation, userPRMUid, signerProviderEPCSInfo)
        {
            _medications = medications;
        }

        /// <summary>
        /// Here the signer is a UserPRM; AuditProviderUid falls back to its PersonUid whenever
        /// SignerProviderEPCSInfo is null.
        /// </summary>
        public EPCSNetMedication(PRMServerContext serverContext,
                                 string customerNumber,
                                 string signingInstance,
                                 PinTypeEnum pinType,
                                 string loggedOnUserName,
                                 string loggedOnUserDomain,
                                 string loggedOnUserWorkstation,
                                 Guid userPRMUid,
                                 UserPRM signerUserPRM,
                                 List<RelVisitMedication> medications)
            : base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain,
                   loggedOnUserWorkstation, userPRMUid, signerUserPRM)
        {
            _medications = medications;
        }

        /// <summary>
        /// This is the data signed for a medication: the three uids in 36-character form, then drug
        /// name, dose, quantity and directions, with no separators, and nothing added for a null
        /// field. The first sample medication ends in "Oxycodone 5 mg tablet5 mg201 tablet every 6
        /// hours as needed"; reordering the fields changes what a signature covers.
        /// </summary>
        public static string MedicationDataValue(RelVisitMedication rvm)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(rvm.RelVisitMedicationUid.ToString());
            sb.Append(rvm.PatientUid.ToString());
            sb.Append(rvm.VisitUid.ToString());
            sb.Append(rvm.DrugName);
            sb.Append(rvm.Dose);
            sb.Append(rvm.Quantity);
            sb.Append(rvm.Directions);
            return sb.ToString();
        }

        /// <summary>
        /// With no medications this is the empty string; HTMLDisplayNotice appends it to its
        /// notice.
        /// </summary>
        public override string ChallengeText()
        {
            return String.Join("; ", _medications.Select(m => m.DrugName + ", quantity " + m.Quantity));
        }

        public override XElement Sign()
        {
            // ToDictionary throws when two medications share one RelVisitMedicationUid; because
            // this line is outside the try, that failure gets no FailSign audit entry.
            Dictionary<Guid, string> dataToSign = _medications.ToDictionary(m => m.RelVisitMedicationUid, m => MedicationDataValue(m));
            List<XElement> signatures;
            try
            {
                // Its result is unused; it runs inside the try, so whatever it throws is audited
                // below.
                DeviceAuthenticationUserName(SignerProviderEPCSInfo);
                signatures = SignTwoFactorAuthentication(dataToSign);
            }
            catch (EPCSNetPRMLoginException e)
            {
                // The login exceptions are caught before Exception so that each keeps its own
                // audit subtype; throw rethrows with the original stack trace.
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailPRMLogin.ToString(), e.Message);
                throw;
            }
            catch (EPCSNetTFALoginException e)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailTFALogin.ToString(), e.Message);
                throw;
            }
            catch (Exception e)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailSign.ToString(), e.Message);
                throw;
            }
            foreach (XElement signature in signatures)
            {
                // Uids are unique keys here, so each signature sets at most one medication; a
                // medication with no matching signature keeps whatever DigitalSignatureXML it had.
                Guid uid = signature.GetElementValue<Guid>("SignatureObjectUid", Guid.Empty);
                foreach (RelVisitMedication rvm in _medications.Where(m => m.RelVisitMedicationUid == uid))
                {
                    rvm.DigitalSignatureXML = signature.ToString();
                }
            }
            AuditEntry(AuditLabel, AuditSubTypeEnum.Signed.ToString());
            return new XElement("DigitalSignatures", signatures);
        }

        public override bool Finish()
        {
            // Queued is audited even when the result is false; the result is true when
            // IsDBNullValue finds no null DigitalSignatureXML on any medication, and it is also
            // true for an empty list.
            AuditEntry(AuditLabel, AuditSubTypeEnum.Queued.ToString());
            return _medications.All(m => !m.IsDBNullValue("DigitalSignatureXML"));
        }

        protected override string AuditLabel { get { return "Medication"; } }

        protected override Guid AuditProviderUid
        {
            get { return SignerProviderEPCSInfo != null ? SignerProviderEPCSInfo.ProviderUid : SignerUserPRM.PersonUid; }
        }

        /// <summary>
        /// An empty list gives Guid.Empty here and in AuditVisitUid; otherwise only the first
        /// medication's patient and visit are recorded.
        /// </summary>
        protected override Guid AuditPatientUid
        {
            get { return _medications.Select(m => m.PatientUid).FirstOrDefault(); }
        }

        protected override Guid AuditVisitUid
        {
            get { return _medications.Select(m => m.VisitUid).FirstOrDefault(); }
        }

        protected override XDocument AuditEntryEPCS(string AuditType, string AuditSubType, string AuditDetails)
        {
            return new XDocument(
                new XElement("EPCSAudit",
                    new XElement("AuditType", AuditType),
                    new XElement("AuditSubType", AuditSubType),
                    new XElement("AuditDetails", AuditDetails),
                    new XElement("CustomerNumber", CustomerNumber),
                    new XElement("SigningInstance", SigningInstance),
                    new XElement("ProviderUid", AuditProviderUid),
                    new XElement("PatientUid", AuditPatientUid),
                    new XElement("VisitUid", AuditVisitUid),
                    new XElement("LoggedOnUserName", LoggedOnUserName),
                    new XElement("LoggedOnUserDomain", LoggedOnUserDomain),
                    new XElement("LoggedOnUserWorkstation", LoggedOnUserWorkstation),
                    new XElement("UserPRMUid", UserPRMUid),
                    new XElement("UserPRMUserName", UserPRMUserName),
                    new XElement("AuditDateTime", DateTime.UtcNow.ToString("o"))));
        }

        protected override string HTMLDisplayTitle { get { return "Sign Controlled Substance Prescriptions"; } }

        protected override string HTMLDisplayNotice
        {
            get { return "Completing two-factor authentication signs the controlled substance prescriptions listed: " + ChallengeText(); }
        }
    }
}
