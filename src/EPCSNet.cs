/*
 * Base class for an EPCS signing session, plus static helpers that check stored EPCS signatures.
 * The constructors capture the logged-on user and the signer. Setting PinType then builds an
 * EPCSNetDevice from those values, and the device is rebuilt whenever the pin type changes.
 * Passwords, pins and the device authentication user name reach it through the Enter methods that
 * the generated HTML form calls. Subclasses supply the challenge text, the signing steps, the
 * audit payload and the display text, and AuditEntry sends that payload as a RecordAudit request
 * through CorepointClientUtil. The static side parses DigitalSignatureXML, rebuilds and hashes the
 * signed provider data, and checks each RSA signature against a certificate chain that must reach
 * GetAuthorityCertificate or a fixed thumbprint; CanEnableEPCS, CanRevokeEPCS and CanAmendEPCS
 * build their decisions on that check.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using cyviRix.Utilities;
using cyviRix.Framework;
using cyviRix.Framework.Context;
using cyviRix.Framework.Util;
using cyviRix.Framework.Xml;
using cyviRix.Framework.Service;
using cyviRix.Framework.Security.Authorization;
using cyviRix.FrameworkBO.Facade;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Security;
using Neo.Core;
using Neo.Core.Util;
using Neo.Framework;

namespace cyviRix.EPCS
{
    /// <summary>
    /// Holds one signing session. Derived classes implement ChallengeText, Sign, Finish, the audit
    /// hooks and the HTML title and notice. Callers feed authentication input through EnterPinType,
    /// EnterWindowsAuthenticationPassword, EnterAuthenticationPassword and EnterAuthenticationPin
    /// until HasAllAuthenticationInput becomes true.
    /// </summary>
    public abstract class EPCSNet : IDisposable
    {
        /// <summary>
        /// Passed to every remote call made here: the audit message send, the Windows login task
        /// and the device signing call. Dispose sets it to null.
        /// </summary>
        private PRMServerContext _serverContext;

        /// <summary>
        /// AuditEntry throws before building any message when this is empty, so a session created
        /// without a customer number cannot write audit records.
        /// </summary>
        private string _customerNumber = String.Empty;
        /// <summary>
        /// Copied into the device parameters when a device is built; ResetSigningInstance updates
        /// both this copy and the live device.
        /// </summary>
        private string _signingInstance = String.Empty;

        /// <summary>
        /// These three values are copied into each device. ClickWindowsLogin also uses the
        /// logged-on user's domain when it checks the signer's password.
        /// </summary>
        private string _loggedOnUserName = String.Empty;
        private string _loggedOnUserDomain = String.Empty;
        private string _loggedOnUserWorkstation = String.Empty;
        /// <summary>
        /// Id of the PRM user driving the session. RequireWindowsAuthentication compares it with
        /// _signerUid, so these two ids decide whether a second password is required.
        /// </summary>
        private Guid _userPRMUid = Guid.Empty;
        private string _userPRMUserName = String.Empty;

        // Contains the prm information regarding what type of Provider Identification is to be performed.  Typically 2FA, but could be one of the other direct methods
        private AppService.Core.Models.EPCS.PinTypeEnum _pinType = AppService.Core.Models.EPCS.PinTypeEnum.EPCS_SMS_2FA_Authentication;

        /// <summary>
        /// Each constructor sets only one of _signerProviderEPCSInfo and _signerUserPRM.
        /// DevicesWithAuthenticationUserName and the agreement lookup in GenerateSignatureHTML read
        /// this field, so they depend on the ProviderEPCSInfo constructor.
        /// </summary>
        private ProviderEPCSInfo _signerProviderEPCSInfo;

        private cyviRix.Prm.BusinessObject.UserPRM _signerUserPRM;
        /// <summary>
        /// Signer identity snapshot taken at construction and copied into the device parameters;
        /// later changes to the underlying records are not picked up by this instance.
        /// </summary>
        private Guid _signerUid = Guid.Empty;
        private string _signerSID = String.Empty;
        private string _signerUserName = String.Empty;
        private string _signerLastName = String.Empty;
        private string _signerFirstName = String.Empty;
        private string _signerAuthenticationUserName = String.Empty;
        private string _signerDEA = String.Empty;

        /// <summary>
        /// Stored as a read-only SecureString; null means nothing usable was entered. For a signer
        /// who differs from the logged-on user, HasAllAuthenticationInput treats null as missing
        /// input. Only ClickWindowsLogin turns it back into a plain string.
        /// </summary>
        private SecureString _WindowsAuthenticationPassword = null;

        /// <summary>
        /// Created lazily by the CorepointClientUtil property unless a caller assigns one first.
        /// </summary>
        private ICorepointClientUtil _corepointClientUtil = null;

        /// <summary>
        /// Built by SetDevice. It stays null until PinType is first assigned, which each
        /// constructor does as its last step.
        /// </summary>
        private EPCSNetDevice _device = null;

        /// <summary>
        /// Fills the signer from a ProviderEPCSInfo. The user name and person names come from
        /// ProviderUserName, ProviderLastName and ProviderFirstName, which keep the casing stored
        /// in the signature XML when only the case differs. SignerSID throws
        /// EPCSNetSignatureException when the provider's user row is missing or lacks a SID or
        /// login, so construction fails in those cases.
        /// </summary>
        public EPCSNet(PRMServerContext serverContext,
                       string customerNumber,
                       string signingInstance,
                       AppService.Core.Models.EPCS.PinTypeEnum pinType,
                       string loggedOnUserName,
                       string loggedOnUserDomain,
                       string loggedOnUserWorkstation,
                       Guid userPRMUid,
                       ProviderEPCSInfo signerProviderEPCSInfo)
        {
            _serverContext = serverContext;
            _customerNumber = customerNumber;
            _signingInstance = signingInstance;
            _loggedOnUserName = loggedOnUserName;
            _loggedOnUserDomain = loggedOnUserDomain;
            _loggedOnUserWorkstation = loggedOnUserWorkstation;
            _userPRMUid = userPRMUid;

            // GetUserName returns null when no user matches userPRMUid; that null is then passed
            // on to the device as UserPRMUserName.
            _userPRMUserName = EPCSNet.GetUserName(signerProviderEPCSInfo.Context, userPRMUid);

            _signerProviderEPCSInfo = signerProviderEPCSInfo;
            _signerSID = EPCSNet.SignerSID(_signerProviderEPCSInfo.Context, _signerProviderEPCSInfo.ProviderUid);
            _signerUid = _signerProviderEPCSInfo.ProviderUid;
            _signerUserName = EPCSNet.ProviderUserName(_signerProviderEPCSInfo);
            _signerLastName = EPCSNet.ProviderLastName(_signerProviderEPCSInfo);
            _signerFirstName = EPCSNet.ProviderFirstName(_signerProviderEPCSInfo);
            _signerAuthenticationUserName = _signerProviderEPCSInfo.AuthenticationUserName;
            _signerDEA = _signerProviderEPCSInfo.DEA;
            // PinType must be assigned last because its setter calls SetDevice, which copies every
            // field set above into the device parameters. Assigning it earlier would build the
            // device with empty signer values.
            PinType = pinType;
        }

        /// <summary>
        /// Fills the signer from a UserPRM, taking the login and person names as stored, with no
        /// signature-casing lookup. No ProviderEPCS data is available on this path, so the
        /// authentication user name and DEA stay empty.
        /// </summary>
        public EPCSNet(PRMServerContext serverContext,
                       string customerNumber,
                       string signingInstance,
                       AppService.Core.Models.EPCS.PinTypeEnum pinType,
                       string loggedOnUserName,
                       string loggedOnUserDomain,
                       string loggedOnUserWorkstation,
                       Guid userPRMUid,
                       cyviRix.Prm.BusinessObject.UserPRM signerUserPRM)
        {
            _serverContext = serverContext;
            _customerNumber = customerNumber;
            _signingInstance = signingInstance;
            _loggedOnUserName = loggedOnUserName;
            _loggedOnUserDomain = loggedOnUserDomain;
            _loggedOnUserWorkstation = loggedOnUserWorkstation;
            _userPRMUid = userPRMUid;

            _userPRMUserName = EPCSNet.GetUserName(signerUserPRM.Context, userPRMUid);

            _signerUserPRM = signerUserPRM;
            // The SignerUserPRM property reads the field assigned on the line above, so that
            // assignment has to come first.
            _signerSID = EPCSNet.SignerSID(SignerUserPRM.Context, SignerUserPRM.PersonUid);
            _signerUid = SignerUserPRM.PersonUid;
            _signerUserName = SignerUserPRM.Login;
            _signerLastName = SignerUserPRM.Person.LastName;
            _signerFirstName = SignerUserPRM.Person.FirstName;
            
            _signerAuthenticationUserName = String.Empty;
            _signerDEA = String.Empty;
            // Same ordering rule as the other constructor: this assignment must follow all signer
            // assignments so the device is built with them.
            PinType = pinType;
        }

        /// <summary>
        /// Sets the held references to null. The string fields and ids keep their values.
        /// </summary>
        public void Dispose()
        {
            _serverContext = null;
            _signerProviderEPCSInfo = null;
            _signerUserPRM = null;
            _WindowsAuthenticationPassword = null;
            _device = null;
        }

        /// <summary>
        /// SignTwoFactorAuthentication calls ChallengeText and passes its result to the device, so
        /// an implementation must be able to produce it at signing time.
        /// </summary>
        public abstract string ChallengeText();
        public abstract XElement Sign();
        public abstract bool Finish();
        protected abstract string AuditLabel { get; }
        protected abstract Guid AuditProviderUid { get; }
        protected abstract Guid AuditPatientUid { get; }
        protected abstract Guid AuditVisitUid { get; }
        /// <summary>
        /// AuditEntry sends the ToString of the returned document as the contents of the
        /// RecordAudit request.
        /// </summary>
        protected abstract XDocument AuditEntryEPCS(string AuditType, string AuditSubType, string AuditDetails);
           
        /// <summary>
        /// Lazily creates a default CorepointClientUtil on first read. Assigning a value replaces
        /// the instance that AuditEntry and SignTwoFactorAuthentication use.
        /// </summary>
        public ICorepointClientUtil CorepointClientUtil
        {
             get
            {
                if (_corepointClientUtil == null)
                {
                    _corepointClientUtil = new CorepointClientUtil();
                }
                return _corepointClientUtil;
            }
            set { _corepointClientUtil = value; }
        }
        protected string CustomerNumber { get { return _customerNumber; } }
        protected string SigningInstance { get { return _signingInstance; } }
        protected Guid UserPRMUid { get { return _userPRMUid; } }
        protected string UserPRMUserName { get { return _userPRMUserName; } }
        protected string SignerUserName { get { return _signerUserName; } }
        protected string LoggedOnUserName { get { return _loggedOnUserName; } }
        protected string LoggedOnUserDomain { get { return _loggedOnUserDomain; } }
        protected string LoggedOnUserWorkstation { get { return _loggedOnUserWorkstation; } }
        protected ProviderEPCSInfo SignerProviderEPCSInfo { get { return _signerProviderEPCSInfo; } }
        protected cyviRix.Prm.BusinessObject.UserPRM SignerUserPRM { get { return _signerUserPRM; } }
            
        /// <summary>
        /// Stores the new instance for devices built later and forwards it to the current device.
        /// It checks _device directly, so calling it does not create a device.
        /// </summary>
        public void ResetSigningInstance(string signingInstance)
        {
            _signingInstance = signingInstance;
            if (_device != null)
            {
                _device.ResetSigningInstance(signingInstance);
            }
        }
        /// <summary>
        /// Builds the device on first access from the current _pinType, so callers that go through
        /// Device do not need to know whether one exists yet.
        /// </summary>
        private EPCSNetDevice Device
        {
            get
            {
                if (_device == null)
                {
                    SetDevice(_pinType);
                }
                return _device;
            }
        }

        /// <summary>
        /// Rebuilds only when there is no device or the device's PinType differs from _pinType.
        /// Re-selecting the current type therefore keeps the existing device object. Selecting
        /// another type replaces it, and input held by the old device is no longer used. The choice
        /// reads _pinType, which the PinType setter assigns before calling this method.
        /// </summary>
        private void SetDevice(AppService.Core.Models.EPCS.PinTypeEnum pinType)
        {
            if ((_device == null) || (_device.PinType != _pinType))
            {
                _device = EPCSNetDevice.GetDevice(_pinType, new EPCSNetDeviceParameters()
                {
                    CustomerNumber = _customerNumber,
                    SigningInstance = _signingInstance,
                    LoggedOnUserName = _loggedOnUserName,
                    LoggedOnUserDomain = _loggedOnUserDomain,
                    LoggedOnUserWorkstation = _loggedOnUserWorkstation,
                    UserPRMUid = _userPRMUid,
                    UserPRMUserName = _userPRMUserName,
                    SignerSID = _signerSID,
                    SignerUid = _signerUid,
                    SignerUserName = _signerUserName,
                    SignerLastName = _signerLastName,
                    SignerFirstName = _signerFirstName,
                    SignerAuthenticationUserName = _signerAuthenticationUserName,
                    SignerDEA = _signerDEA
                });
            }
        }
        /// <summary>
        /// Writes straight to _device rather than through Device, so it expects the device set up
        /// by the constructors' PinType assignment.
        /// </summary>
        protected void ResetDeviceAuthenticationUserName(string DeviceAuthenticationUserName)
        {
            _device.ResetDeviceAuthenticationUserName(DeviceAuthenticationUserName);
        }

        /// <summary>
        /// EnterPinType parses the radio-button value into this property. The setter then rebuilds
        /// the device only when the type actually changes.
        /// </summary>
        public AppService.Core.Models.EPCS.PinTypeEnum PinType
        {
            get { return _pinType; }
            set
            {
               _pinType = value;
                SetDevice(_pinType);
            }
        }
        /// <summary>
        /// True when the signer is not the logged-on PRM user. For example, if one user prepares
        /// the order and another provider signs it, the ids differ, so the form asks for the
        /// signer's PRM password and the device fields start read-only.
        /// </summary>
        protected bool RequireWindowsAuthentication
        {
            get
            {
                return _signerUid != UserPRMUid;
            }
        }
        /// <summary>
        /// With a different signer, a missing Windows password returns false without consulting the
        /// device; otherwise the device decides whether its password or pin is complete.
        /// </summary>
        public bool HasAllAuthenticationInput
        {
            get
            {
                if (RequireWindowsAuthentication && (_WindowsAuthenticationPassword == null))
                {
                    return false;
                }
                return Device.HasAllAuthenticationInput;
            }
        }
        /// <summary>
        /// Returns true as soon as a different signer has entered a Windows password; otherwise the
        /// device decides. When the signer is the logged-on user, only device input counts.
        /// </summary>
        public bool HasAnyAuthenticationInput
        {
            get
            {
                if (RequireWindowsAuthentication && (_WindowsAuthenticationPassword != null))
                {
                    return true;
                }
                return Device.HasAnyAuthenticationInput;
            }
        }
        /// <summary>
        /// Copies the database object into the info shape used by the signing code; a null input
        /// gives null. A database null in DigitalSignatureXML becomes a null string, which
        /// ValidateSignatureEnableEPCS treats as unsigned.
        /// </summary>
        public static ProviderEPCSInfo ProviderEPCSToInfo(cyviRix.Prm.BusinessObject.ProviderEPCS providerEPCS)
        {
            if (providerEPCS == null)
            {
                return null;
            }

            return new ProviderEPCSInfo()
            {
                Context = providerEPCS.Context,
                IsCreated = providerEPCS.IsCreated,
                ProviderUid = providerEPCS.ProviderUid,
                AuthenticationUserName = providerEPCS.AuthenticationUserName,
                LastName = providerEPCS.LastName,
                FirstName = providerEPCS.FirstName,
                DEA = providerEPCS.DEA,
                DigitalSignatureXML = (providerEPCS.IsDBNullValue("DigitalSignatureXML") ? null : providerEPCS.DigitalSignatureXML)
            };
        }

        /// <summary>
        /// Returns true when no ProviderEPCS row exists for any provider other than the target, so
        /// a row for the target itself does not change the answer. For example, with rows only for
        /// the target it returns true; one row for anyone else makes it false.
        /// </summary>
        public static bool IsFirstEPCS(ObjectContext context, Guid targetProviderUid)
        {
            using (new ObjectContextUnloadType(context,
                                               typeof(cyviRix.Prm.BusinessObject.ProviderEPCS)))
            {
                return new cyviRix.Prm.BusinessObject.ProviderEPCSFactory(context).Find("ProviderUid != {0}", targetProviderUid).Count == 0;
            }
        }

        /// <summary>
        /// Decides whether usr may enable EPCS for the target. Self-enabling is refused, as is any
        /// target whose SID equals the user's. SignerSID throws EPCSNetSignatureException when
        /// either user row is missing or lacks a SID or login, so the method throws rather than
        /// returning false in that case.
        /// </summary>
        public static bool CanEnableEPCS(cyviRix.Prm.BusinessObject.UserPRM usr, Guid targetProviderUid)
        {
            // can't enable self and provider signatures can't match
            if ((targetProviderUid == usr.PersonUid) || (SignerSID(usr.Context, targetProviderUid) == SignerSID(usr.Context, usr.PersonUid)))
            {
                return false;
            }
            // Bootstrap case: when the target would be the first EPCS provider, membership in the
            // clinical administrators user group is the only requirement.
            if (IsFirstEPCS(usr.Context, targetProviderUid))
            {
                return (new cyviRix.Prm.BusinessObject.ListUserGroupFactory(usr.Context).FindObject(cyviRix.Prm.BusinessObject.SystemGuid.USERGROUP_CLINICALADMINISTRATORS).HasUserInGroup(usr.PersonUid));
            }
            // Otherwise the acting user needs their own ProviderEPCS row, and that row's enable
            // signature must pass ValidateSignatureEnableEPCS.
            using (new ObjectContextUnloadType(usr.Context,
                                               typeof(cyviRix.Prm.BusinessObject.ProviderEPCS)))
            {
                cyviRix.Prm.BusinessObject.ProviderEPCS p = new cyviRix.Prm.BusinessObject.ProviderEPCSFactory(usr.Context).FindFirst("ProviderUid = {0} ", usr.PersonUid);
                if (p == null)
                {
                    return false;
                }
                return ValidateSignatureEnableEPCS(p);
            }
        }

        /// <summary>
        /// Checks in order: the acting user has a ProviderEPCS row, the target has one, the
        /// target's row carries a signature, the acting user is not the signer of an existing
        /// revoke, and then either it is a self-revoke or the acting user's own row validates. A
        /// self-revoke skips the validation of the acting user's signature.
        /// </summary>
        public static bool CanRevokeEPCS(cyviRix.Prm.BusinessObject.UserPRM usr, Guid targetProviderUid)
        {
            using (new ObjectContextUnloadType(usr.Context,
                                               typeof(cyviRix.Prm.BusinessObject.ProviderEPCS)))
            {
                cyviRix.Prm.BusinessObject.ProviderEPCS p = new cyviRix.Prm.BusinessObject.ProviderEPCSFactory(usr.Context).FindFirst("ProviderUid = {0} ", usr.PersonUid);
                if (p == null)
                {
                    return false;
                }
                cyviRix.Prm.BusinessObject.ProviderEPCS provEPCS = new cyviRix.Prm.BusinessObject.ProviderEPCSFactory(usr.Context).FindFirst("ProviderUid = {0} ", targetProviderUid);
                if (provEPCS == null)
                {
                    return false;
                }
                // cannot revoke what's never been granted
                if (provEPCS.IsDBNullValue("DigitalSignatureXML"))
                {
                    return false;
                }
                // cannot revoke a revoke
                Guid RevokedInByUid = XDocument.Parse(provEPCS.DigitalSignatureXML).GetElementValue<Guid>("//RevokeSignature/DigitalSignature/SignerUid", Guid.Empty);
                if (usr.PersonUid == RevokedInByUid)
                {
                    return false;
                }
                // self-revoke
                if (usr.PersonUid == targetProviderUid)
                {
                    return true;
                }
                // only proceed if an EPCS Provider with a Validate Signature can mark revoked
                return ValidateSignatureEnableEPCS(p);
            }
        }

        /// <summary>
        /// Amending needs a ProviderEPCS row for both the acting user and the target, and the
        /// acting user's own enable signature must validate. The target's signature is not examined
        /// here.
        /// </summary>
        public static bool CanAmendEPCS(cyviRix.Prm.BusinessObject.UserPRM usr, Guid targetProviderUid)
        {
            using (new ObjectContextUnloadType(usr.Context,
                                               typeof(cyviRix.Prm.BusinessObject.ProviderEPCS)))
            {
                cyviRix.Prm.BusinessObject.ProviderEPCS p = new cyviRix.Prm.BusinessObject.ProviderEPCSFactory(usr.Context).FindFirst("ProviderUid = {0} ", usr.PersonUid);
                if (p == null)
                {
                    return false;
                }
                cyviRix.Prm.BusinessObject.ProviderEPCS targetProviderEPCS = new cyviRix.Prm.BusinessObject.ProviderEPCSFactory(usr.Context).FindFirst("ProviderUid = {0} ", targetProviderUid);
                if (targetProviderEPCS == null)
                {
                    return false;
                }
                return ValidateSignatureEnableEPCS(p);
            }
        }
        /// <summary>
        /// Walks the InnerException chain recursively and appends each message and stack trace. For
        /// example, outer A wrapping inner B gives A, its stack, then B and its stack, each message
        /// followed by the marker and a newline.
        /// </summary>
        public static string GetFullExceptionMessage(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return ex.Message + " --> \n" + ex.StackTrace + "\n" + GetFullExceptionMessage(ex.InnerException);
            }
            return ex.Message + " --> \n" + ex.StackTrace;
        }

        /// <summary>
        /// Prefers the SignerSID recorded in the signature XML, so the hash is rebuilt with the SID
        /// that was signed. Only when the XML is empty or has no SID does it fall back to the
        /// user's current SID, which throws if the user row is unusable.
        /// </summary>
        protected static string ProviderSID(ProviderEPCSInfo providerEPCSInfo)
        {
            if (!String.IsNullOrEmpty(providerEPCSInfo.DigitalSignatureXML))
            {
                string SignerSID = XDocument.Parse(providerEPCSInfo.DigitalSignatureXML).GetElementValue<string>("//ProviderSignature/DigitalSignature/SignerSID", String.Empty);
                if (!String.IsNullOrEmpty(SignerSID))
                {
                    return SignerSID;
                }
            }
            return SignerSID(providerEPCSInfo.Context, providerEPCSInfo.ProviderUid);
        }

        /// <summary>
        /// Returns null when the provider has no user row. For a saved record whose signature XML
        /// holds a SignerUserName that differs from the current login only in case, it returns the
        /// stored spelling. For example, stored "JDoe" against a login of "jdoe" returns "JDoe", so
        /// the hash still matches what was signed. Any other difference returns the current login.
        /// </summary>
        protected static string ProviderUserName(ProviderEPCSInfo providerEPCSInfo)
        {
            UserPRM user = new UserPRMFactory(providerEPCSInfo.Context).FindObject(providerEPCSInfo.ProviderUid);
            if (user == null)
            {
                return null;
            }
            if (!providerEPCSInfo.IsCreated && !String.IsNullOrEmpty(providerEPCSInfo.DigitalSignatureXML))
            {
                XDocument digitalSignature = XDocument.Parse(providerEPCSInfo.DigitalSignatureXML);
                string SignerUserName = digitalSignature.GetElementValue<string>("//ProviderSignature/DigitalSignature/SignerUserName", String.Empty);
                if ((!String.IsNullOrEmpty(SignerUserName)) && (!String.IsNullOrEmpty(user.Login)) && (SignerUserName != user.Login))
                {
                    if (SignerUserName.ToUpper() == user.Login.ToUpper())
                    {
                        return SignerUserName;
                    }
                }
            }
            return user.Login;
        }

        /// <summary>
        /// Same casing rule as ProviderUserName, applied to the last name: a case-only difference
        /// returns the spelling stored in the signature, and anything else returns the current
        /// value.
        /// </summary>
        protected static string ProviderLastName(ProviderEPCSInfo providerEPCSInfo)
        {
            if (!providerEPCSInfo.IsCreated && !String.IsNullOrEmpty(providerEPCSInfo.DigitalSignatureXML))
            {
                XDocument digitalSignature = XDocument.Parse(providerEPCSInfo.DigitalSignatureXML);
                string SignerLastName = digitalSignature.GetElementValue<string>("//ProviderSignature/DigitalSignature/SignerLastName", String.Empty);
                if ((!String.IsNullOrEmpty(SignerLastName)) && (!String.IsNullOrEmpty(providerEPCSInfo.LastName)) && (SignerLastName != providerEPCSInfo.LastName))
                {
                    if (SignerLastName.ToUpper() == providerEPCSInfo.LastName.ToUpper())
                    {
                        return SignerLastName;
                    }
                }
            }
            return providerEPCSInfo.LastName;
        }

        /// <summary>
        /// Same casing rule for the first name.
        /// </summary>
        protected static string ProviderFirstName(ProviderEPCSInfo providerEPCSInfo)
        {
            if (!providerEPCSInfo.IsCreated && !String.IsNullOrEmpty(providerEPCSInfo.DigitalSignatureXML))
            {
                XDocument digitalSignature = XDocument.Parse(providerEPCSInfo.DigitalSignatureXML);
                string SignerFirstName = digitalSignature.GetElementValue<string>("//ProviderSignature/DigitalSignature/SignerFirstName", String.Empty);
                if ((!String.IsNullOrEmpty(SignerFirstName)) && (!String.IsNullOrEmpty(providerEPCSInfo.FirstName)) && (SignerFirstName != providerEPCSInfo.FirstName))
                {
                    if (SignerFirstName.ToUpper() == providerEPCSInfo.FirstName.ToUpper())
                    {
                        return SignerFirstName;
                    }
                }
            }
            return providerEPCSInfo.FirstName;
        }

        /// <summary>
        /// Resolves the device user name for the current PinType from the signer's data and pushes
        /// it into the device before returning it.
        /// </summary>
        protected string DeviceAuthenticationUserName(ProviderEPCSInfo providerEPCSInfo)
        {
            string username = DeviceAuthenticationUserName(providerEPCSInfo, PinType);
            Device.ResetDeviceAuthenticationUserName(username);
            return username;
        }
        /// <summary>
        /// Starts from the base enable signature. The record's AuthenticationUserName is used only
        /// when the requested pin type is compatible with the pin type signed at enable time.
        /// AddDevice amendments for the requested type can then replace it, and the latest
        /// SignatureDateTime wins. With no signature XML, the record's AuthenticationUserName is
        /// returned unchanged, and a null info yields null.
        /// </summary>
        public static string DeviceAuthenticationUserName(ProviderEPCSInfo providerEPCSInfo,
            AppService.Core.Models.EPCS.PinTypeEnum pinType)
        {
            // assumes VerifyEnableEPCS signature
            if (string.IsNullOrEmpty(providerEPCSInfo?.DigitalSignatureXML))
            {
                return providerEPCSInfo?.AuthenticationUserName;
            }
            XDocument digitalSignature = XDocument.Parse(providerEPCSInfo.DigitalSignatureXML);
            string deviceAuthenticationUserName = string.Empty;
            // The XPath is absolute, so the root must be EnableEPCSSignature. A missing PinType is
            // read as EPCS_EPass2003_Token, which puts it in the SMS/token group.
            switch (digitalSignature.GetElementValue<AppService.Core.Models.EPCS.PinTypeEnum>(
                "/EnableEPCSSignature/ProviderSignature/DigitalSignature/PinType",
                AppService.Core.Models.EPCS.PinTypeEnum.EPCS_EPass2003_Token))
            {
                // SMS and EPass2003 enablements share one user name, so either of those requested
                // types accepts it. For example, enabled with SMS and requested as EPass2003 gives
                // the record's AuthenticationUserName, while a request for Identive leaves the
                // value empty.
                case AppService.Core.Models.EPCS.PinTypeEnum.EPCS_SMS_2FA_Authentication:
                case AppService.Core.Models.EPCS.PinTypeEnum.EPCS_EPass2003_Token:
                    if ((pinType == AppService.Core.Models.EPCS.PinTypeEnum.EPCS_SMS_2FA_Authentication) ||
                        (pinType == AppService.Core.Models.EPCS.PinTypeEnum.EPCS_EPass2003_Token))
                    {
                        deviceAuthenticationUserName = providerEPCSInfo.AuthenticationUserName;
                    }
                    break;
                case AppService.Core.Models.EPCS.PinTypeEnum.EPCS_Identive_SCR3310_Authentication:
                    if (pinType == AppService.Core.Models.EPCS.PinTypeEnum.EPCS_Identive_SCR3310_Authentication)
                    {
                        deviceAuthenticationUserName = providerEPCSInfo.AuthenticationUserName;
                    }
                    break;
                default:
                    break;
            }
            // Starts at DateTime.MinValue so the first dated matching amendment always wins. For
            // example, two AddDevice amendments for the requested type with users u1 (earlier) and
            // u2 (later) give u2. The name must also differ from the current pick, so a repeat of
            // the same name does not move the timestamp forward.
            DateTime AuthenticationDateTime = DateTime.MinValue;
            foreach (XElement amendElement in digitalSignature.Root.Elements("AmendEPCSSignature"))
            {
                // Each AmendEPCSSignature must carry an AmendType attribute because .Value is read
                // without a check. Amendments without a PinType read as EPCS_None and only match a
                // request for EPCS_None.
                if ((amendElement.Attribute("AmendType").Value == AmendTypeEnum.AddDevice.ToString()) &&
                    (pinType == amendElement.GetElementValue("ProviderSignature/DigitalSignature/PinType", AppService.Core.Models.EPCS.PinTypeEnum.EPCS_None)))
                {
                    string DeviceAuthenticationUserName = amendElement.GetElementValue<string>("ProviderSignature/DigitalSignature/SignerAuthenticationUserName", String.Empty);
                    DateTime DeviceAuthenticationDateTime = amendElement.GetElementValue<DateTime>("ProviderSignature/DigitalSignature/SignatureDateTime", DateTime.MinValue);
                    if (!String.IsNullOrEmpty(DeviceAuthenticationUserName))
                    {
                        if ((DeviceAuthenticationUserName != deviceAuthenticationUserName) && (AuthenticationDateTime < DeviceAuthenticationDateTime))
                        {
                            deviceAuthenticationUserName = DeviceAuthenticationUserName;
                            AuthenticationDateTime = DeviceAuthenticationDateTime;
                        }
                    }
                }
            }
            return deviceAuthenticationUserName;
        }
        /// <summary>
        /// Delegates to EPCSNetDevice using the ProviderEPCSInfo given to the first constructor;
        /// under the UserPRM constructor the argument is null.
        /// </summary>
        public List<AppService.Core.Models.EPCS.PinTypeEnum> DevicesWithAuthenticationUserName()
        {
            return EPCSNetDevice.DevicesWithAuthenticationUserName(_signerProviderEPCSInfo);
        }
        /// <summary>
        /// Returns the login of the user with this uid, or null when none is found.
        /// </summary>
        public static string GetUserName(ObjectContext objectContext, Guid uid)
        {
            cyviRix.Prm.BusinessObject.UserPRM user = new cyviRix.Prm.BusinessObject.UserPRMFactory(objectContext).FindObject(uid);
            if (user == null)
            {
                return null;
            }
            return user.Login;
        }
        /// <summary>
        /// Looks up the provider's ProviderEPCS row by PersonUid and converts it; a missing row
        /// gives null.
        /// </summary>
        protected static ProviderEPCSInfo GetProviderEPCS(cyviRix.Prm.BusinessObject.Provider provider)
        {
            return ProviderEPCSToInfo(new cyviRix.Prm.BusinessObject.ProviderEPCSFactory(provider.Context).FindObject(provider.PersonUid));
        }
        /// <summary>
        /// Converts and delegates, so a null row returns false.
        /// </summary>
        public static bool ValidateSignatureEnableEPCS(cyviRix.Prm.BusinessObject.ProviderEPCS pcs)
        {
            return ValidateSignatureEnableEPCS(ProviderEPCSToInfo(pcs));
        }
        /// <summary>
        /// Returns true only when every check passes. The enable signature's stored digest must
        /// verify, the same signature must also verify over a fresh hash of the current provider
        /// data, any vouch present must verify, DEA must be set, and each amendment with its vouch
        /// must verify. The first failure returns false with no reason given;
        /// ExplainSignatureEnableEPCS reports reasons for the non-amendment checks.
        /// </summary>
        public static bool ValidateSignatureEnableEPCS(ProviderEPCSInfo pcs)
        {
            if (pcs == null)
            {
                return false;
            }
            if (pcs.DigitalSignatureXML == null)
            {
                return false;
            }

            XDocument px = XDocument.Parse(pcs.DigitalSignatureXML);

            // verify Enable Signature [ProviderSignature]
            string x509DataV = px.GetElementValue<string>("//ProviderSignature/DigitalSignature/X509Data", String.Empty);
            if (String.IsNullOrEmpty(x509DataV))
            {
                return false;
            }
            string signatureValueV = px.GetElementValue<string>("//ProviderSignature/DigitalSignature/SignatureValue", String.Empty);
            if (String.IsNullOrEmpty(signatureValueV))
            {
                return false;
            }
            string digestValueV = px.GetElementValue<string>("//ProviderSignature/DigitalSignature/DigestValue", String.Empty);
            if (String.IsNullOrEmpty(digestValueV))
            {
                return false;
            }
            // verify Provider is enabled with an authorized keying service
            if (!VerifySignature(digestValueV, x509DataV, signatureValueV, false))
            {
                return false;
            }

            // verify the ProviderEPCS data hash
            if (!VerifySignature(HashValue(ProviderEPCSDataValue(pcs)), x509DataV, signatureValueV, false))
            {
                return false;
            }

            // verify Vouch Signature [VouchSignature]
            string x509DataVouch = px.GetElementValue<string>("//VouchSignature/DigitalSignature/X509Data", String.Empty);
            string signatureValueVouch = px.GetElementValue<string>("//VouchSignature/DigitalSignature/SignatureValue", String.Empty);
            string digestValueVouch = px.GetElementValue<string>("//VouchSignature/DigitalSignature/DigestValue", String.Empty);
            // A top-level vouch is optional and is checked only when a certificate or signature
            // value is present. A present certificate with an empty digest fails, because
            // VerifySignature rejects empty input.
            if ((!String.IsNullOrEmpty(x509DataVouch)) || (!String.IsNullOrEmpty(signatureValueVouch)))
            {
                if (!VerifySignature(digestValueVouch, x509DataVouch, signatureValueVouch, false))
                {
                    return false;
                }
            }

            // if there are no parameters on the Provider with respect to EPCS, for example, no DEA number, an EPCS signature is not applicable
            if (String.IsNullOrEmpty(pcs.DEA))
            {
                return false;
            }

            // verify each Amend signature
            foreach (XElement element in px.Root.Elements("AmendEPCSSignature"))
            {
                // verify Amend Signature [AmendSignature]
                string x509DataA = element.GetElementValue<string>("ProviderSignature/DigitalSignature/X509Data", String.Empty);
                if (String.IsNullOrEmpty(x509DataA))
                {
                    return false;
                }
                string signatureValueA = element.GetElementValue<string>("ProviderSignature/DigitalSignature/SignatureValue", String.Empty);
                if (String.IsNullOrEmpty(signatureValueA))
                {
                    return false;
                }
                string digestValueA = element.GetElementValue<string>("ProviderSignature/DigitalSignature/DigestValue", String.Empty);
                if (String.IsNullOrEmpty(digestValueA))
                {
                    return false;
                }
                // verify Provider is enabled with an authorized keying service
                if (!VerifySignature(digestValueA, x509DataA, signatureValueA, false))
                {
                    return false;
                }

                // verify the AuthenticationUserName
                string DeviceAuthenticationUserName = element.GetElementValue<string>("ProviderSignature/DigitalSignature/SignerAuthenticationUserName", String.Empty);
                // verify the ProviderEPCS data hash
                if (!VerifySignature(HashValue(ProviderEPCSDataValue(pcs, DeviceAuthenticationUserName)), x509DataA, signatureValueA, false))
                {
                    return false;
                }

                // verify Vouch Signature [VouchSignature]
                string x509DataVouchA = element.GetElementValue<string>("VouchSignature/DigitalSignature/X509Data", String.Empty);
                if (String.IsNullOrEmpty(x509DataVouchA))
                {
                    return false;
                }
                string signatureValueVouchA = element.GetElementValue<string>("VouchSignature/DigitalSignature/SignatureValue", String.Empty);
                if (String.IsNullOrEmpty(signatureValueVouchA))
                {
                    return false;
                }
                string digestValueVouchA = element.GetElementValue<string>("VouchSignature/DigitalSignature/DigestValue", String.Empty);
                if (String.IsNullOrEmpty(digestValueVouchA))
                {
                    return false;
                }
                if (!VerifySignature(digestValueVouchA, x509DataVouchA, signatureValueVouchA, false))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Converts and delegates; a null row gives the "is null" message.
        /// </summary>
        public static string ExplainSignatureEnableEPCS(cyviRix.Prm.BusinessObject.ProviderEPCS pcs)
        {
            return ExplainSignatureEnableEPCS(ProviderEPCSToInfo(pcs));
        }
        /// <summary>
        /// Runs the same checks as ValidateSignatureEnableEPCS up to the DEA check and returns a
        /// description of the first failure, or an empty string. It does not walk
        /// AmendEPCSSignature elements, so an empty result does not by itself mean
        /// ValidateSignatureEnableEPCS returns true.
        /// </summary>
        public static string ExplainSignatureEnableEPCS(ProviderEPCSInfo pcs)
        {
            if (pcs == null)
            {
                return "ProviderEPCS is null";
            }
            if (pcs.DigitalSignatureXML == null)
            {
                return "ProviderEPCS.DigitalSignatureXML is null";
            }

            XDocument px = XDocument.Parse(pcs.DigitalSignatureXML);

            // verify Enable Signature [ProviderSignature]
            string x509DataV = px.GetElementValue<string>("//ProviderSignature/DigitalSignature/X509Data", String.Empty);
            if (String.IsNullOrEmpty(x509DataV))
            {
                return "ProviderEPCS.DigitalSignatureXML(//ProviderSignature/DigitalSignature/X509Data) is null or empty";
            }
            string signatureValueV = px.GetElementValue<string>("//ProviderSignature/DigitalSignature/SignatureValue", String.Empty);
            if (String.IsNullOrEmpty(signatureValueV))
            {
                return "ProviderEPCS.DigitalSignatureXML(//ProviderSignature/DigitalSignature/SignatureValue) is null or empty";
            }
            string digestValueV = px.GetElementValue<string>("//ProviderSignature/DigitalSignature/DigestValue", String.Empty);
            if (String.IsNullOrEmpty(digestValueV))
            {
                return "ProviderEPCS.DigitalSignatureXML(//ProviderSignature/DigitalSignature/DigestValue) is null or empty";
            }
            // verify Provider is enabled with an authorized keying service
            if (!VerifySignature(digestValueV, x509DataV, signatureValueV, false))
            {
                // The message embeds the full digest, signature and base64 certificate, followed
                // by the per-step reason from ExplainVerifySignature.
                return "ProviderEPCS.DigitalSignatureXML does not verify" +

                       ";\n\nProviderDigestValue" + "[" + digestValueV + "]" +
                       ";\nProviderSignatureValue" + "[" + signatureValueV + "]" +
                       ";\nProviderX509Data" + "[" + x509DataV + "]" +

                       ExplainVerifySignature(digestValueV, x509DataV, signatureValueV, false);
            }

            // verify the ProviderEPCS data hash
            if (!VerifySignature(HashValue(ProviderEPCSDataValue(pcs)), x509DataV, signatureValueV, false))
            {
                // The calculated data string and its hash are shown next to the stored digest so a
                // differing field can be spotted by comparison.
                return "ProviderEPCS Hash does not verify" +
                       ";\n\nCalculatedSignString" + "[" + ProviderEPCSDataValue(pcs) + "]" +
                       ";\nCalculatedHash" + "[" + HashValue(ProviderEPCSDataValue(pcs)) + "]" +
                       ";\nProviderDigestValue" + "[" + digestValueV + "]" +
                       "\n;ProviderX509Data" + "[" + x509DataV + "]" +

                       ExplainVerifySignature(HashValue(ProviderEPCSDataValue(pcs)), x509DataV, signatureValueV, false);
            }

            // verify Vouch Signature [VouchSignature]
            string x509DataVouch = px.GetElementValue<string>("//VouchSignature/DigitalSignature/X509Data", String.Empty);
            string signatureValueVouch = px.GetElementValue<string>("//VouchSignature/DigitalSignature/SignatureValue", String.Empty);
            string digestValueVouch = px.GetElementValue<string>("//VouchSignature/DigitalSignature/DigestValue", String.Empty);
            if ((!String.IsNullOrEmpty(x509DataVouch)) || (!String.IsNullOrEmpty(signatureValueVouch)))
            {
                if (!VerifySignature(digestValueVouch, x509DataVouch, signatureValueVouch, false))
                {
                    return "VouchEPCS DigitalSignatureXML does not validate" +

                           ";\n\nVouchDigestValue" + "[" + digestValueVouch + "]" +
                           ";\nVouchSignatureValue" + "[" + signatureValueVouch + "]" +
                           ";\nVouchX509Data" + "[" + x509DataVouch + "]" +

                           ExplainVerifySignature(digestValueVouch, x509DataVouch, signatureValueVouch, false);
                }
            }

            // if there are no parameters on the Provider with respect to EPCS, for example, no DEA number, an EPCS signature is not applicable
            if (String.IsNullOrEmpty(pcs.DEA))
            {
                return "ProviderEPCS.DEA is null or empty";
            }

            return String.Empty;
        }
        /// <summary>
        /// Mirrors VerifySignature step by step and returns text naming the step that failed, or an
        /// empty string. Bad base64 or certificate bytes throw from the decoding calls instead of
        /// producing text.
        /// </summary>
        public static string ExplainVerifySignature(string digestValue, string publicKey, string digitalSignature, bool verifyDateTime = true)
        {
            if (String.IsNullOrEmpty(digestValue) || String.IsNullOrEmpty(publicKey) || String.IsNullOrEmpty(digitalSignature))
            {
                return "\nVerifySignature: Empty digestValue, publicKey, digitalSignature";
            }
            X509Certificate2 x509Cert = new X509Certificate2(Convert.FromBase64String(publicKey));

            RSACryptoServiceProvider rsaKey = x509Cert.PublicKey.Key as RSACryptoServiceProvider;
            if (rsaKey == null)
            {
                return "\nVerifySignature: RSACryptoServiceProvider is null";
            }
            if (!EPCSNet.VerifyPublicKey(x509Cert, verifyDateTime))
            {
                return "\nVerifySignature: Public Key does not verify;" +
                        " " + ExplainVerifyPublicKey(x509Cert, verifyDateTime);
            }
            if (!rsaKey.VerifyHash(Convert.FromBase64String(digestValue),
                                   CryptoConfig.MapNameToOID("SHA1"),
                                   Convert.FromBase64String(digitalSignature)))
            {
                return "\nVerifySignature: Hash does not verify; ";
            }
            return String.Empty;
        }
        /// <summary>
        /// Mirrors VerifyPublicKey and returns an empty string exactly where that method returns
        /// true. Otherwise it describes the failure: chain build errors, a missing anchor with
        /// every chain element listed, or the issuer class plus every Subject Alternative Name
        /// entry.
        /// </summary>
        public static string ExplainVerifyPublicKey(X509Certificate2 cert, bool verifyDateTime = true)
        {
            X509Certificate2 authority = EPCSNet.GetAuthorityCertificate();

            X509Chain ch = new X509Chain();
            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            ch.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            // With verifyDateTime false the chain is evaluated at the certificate's own NotBefore,
            // so expiry after signing does not fail it.
            ch.ChainPolicy.VerificationTime = verifyDateTime ? DateTime.Now : cert.NotBefore;
            ch.ChainPolicy.UrlRetrievalTimeout = TimeSpan.Zero;
            ch.ChainPolicy.ExtraStore.Add(authority);

            // cannot check current date nor modify system clock with certificate not valid yet, so ok
            if (!ch.Build(cert))
            {
                // Each chain status becomes "information (status)". When the build fails without
                // status entries, the text falls back to "Unknown errors.".
                string[] errors = (from x in ch.ChainStatus select String.Format("{0} ({1})", x.StatusInformation.Trim(), x.Status)).ToArray();
                string certificateErrorsString = "Unknown errors.";
                if (errors != null && errors.Length > 0)
                {
                    certificateErrorsString = String.Join(", ", errors);
                }
                return "\nVerifyPublicKey: Invalid Chain" + " - [" + ch.ChainPolicy.VerificationTime + "]" + " [" + certificateErrorsString + "]";
            }

            StringBuilder sb = new StringBuilder();

            // The chain must contain either the embedded authority certificate or an element with
            // the fixed thumbprint whose issuer text also contains the listed name parts.
            if (!ch.ChainElements.Cast<X509ChainElement>().Any(x =>
                (x.Certificate.Thumbprint == authority.Thumbprint) ||
                ((x.Certificate.Thumbprint == "97D2C796C9B55840138FF83723BE6E12FE586DA8") &&
                 (x.Certificate.Issuer.Contains("CN=IdenTrust Global Common Root CA 1")) &&
                 (x.Certificate.Issuer.Contains("O=IdenTrust")) &&
                 (x.Certificate.Issuer.Contains("C=US")))))
            {
                sb.Append("\nVerifyPublicKey: Thumbprint Not Found" + " [" + authority.Thumbprint + "]");
                IEnumerator chainElements = ch.ChainElements.GetEnumerator();
                while (chainElements.MoveNext())
                {
                    X509ChainElement obj = (X509ChainElement)chainElements.Current;
                    sb.Append("\nChain: [" + obj.Certificate.Issuer + "]" + " - [" + obj.Certificate.Thumbprint + "]");
                }
                return sb.ToString();
            }

            // The issuer test is a substring match, so an issuer that passes the server test below
            // also enters this block. Here an RFC822 entry containing '@' is enough to succeed.
            if (cert.Issuer.Contains("CN=IGC") && cert.Issuer.Contains("OU=IdenTrust"))
            {
                X509Extension extension = cert.Extensions["Subject Alternative Name"];
                if (extension != null)
                {
                    // Relies on the single-line text form of the extension, split on commas into
                    // entries such as "RFC822 Name=..." or "DNS Name=...".
                    string[] asn = new AsnEncodedData(extension.Oid, extension.RawData).Format(false).ToString().Trim().Split(',').Select(x => x.Trim()).ToArray();
                    foreach (string ep in asn)
                    {
                        if (ep.StartsWith("RFC822 Name="))
                        {
                            // arbitrary user names
                            if (ep.Substring("RFC822 Name=".Length).Contains("@"))
                            {
                                return String.Empty;
                            }
                        }
                    }
                }
            }

            // Server certificates pass only when a DNS Name entry, compared in lower case, equals
            // the one fixed name.
            if (cert.Issuer.Contains("CN=IGC Server CA 1") && cert.Issuer.Contains("OU=IdenTrust Global Common") && cert.Issuer.Contains("O=IdenTrust"))
            {
                X509Extension extension = cert.Extensions["Subject Alternative Name"];
                if (extension != null)
                {
                    string[] asn = new AsnEncodedData(extension.Oid, extension.RawData).Format(false).ToString().Trim().Split(',').Select(x => x.Trim()).ToArray();
                    foreach (string ep in asn)
                    {
                        if (ep.StartsWith("DNS Name="))
                        {
                            string dnsName = ep.Substring("DNS Name=".Length).ToLower();
                            if (dnsName == "srx.signing.example")
                            {
                                return String.Empty;
                            }
                        }
                    }
                }
            }

            // Labels the issuer class for the report, then lists the SAN entries that failed to
            // match above.
            if (cert.Issuer.Contains("CN=IGC") && cert.Issuer.Contains("OU=IdenTrust"))
            {
                sb.Append("\nVerifyPublicKey: Token Certificate Issuer" + " [" + cert.Issuer + "]");
            }
            else if (cert.Issuer.Contains("CN=IGC Server CA 1") && cert.Issuer.Contains("OU=IdenTrust Global Common") && cert.Issuer.Contains("O=IdenTrust"))
            {
                sb.Append("\nVerifyPublicKey: Server Signing Certificate Issuer" + " [" + cert.Issuer + "]");
            }
            else
            {
                sb.Append("\nVerifyPublicKey: Unmatched Certificate Issuer" + " [" + cert.Issuer + "]");
            }
            X509Extension ext = cert.Extensions["Subject Alternative Name"];
            if (ext == null)
            {
                return sb.ToString() + "\nASN: X509Extension is null;";
            }
            string[] ss = new AsnEncodedData(ext.Oid, ext.RawData).Format(false).ToString().Trim().Split(',').Select(x => x.Trim()).ToArray();
            foreach (string s in ss)
            {
                if (s.StartsWith("RFC822 Name="))
                {
                    sb.Append("\nRFC822=[" + s + "];");
                }
                else
                {
                    sb.Append("\nASN=[" + s + "];");
                }
            }
            sb.Append("\nASN RawData: " + "[" + new AsnEncodedData(ext.Oid, ext.RawData).Format(false) + "]");
            return sb.ToString();
        }
        /// <summary>
        /// Validates a medication's stored signature. The XPaths search anywhere, so the first
        /// DigitalSignature element supplies all three values. The stored digest must verify, and
        /// so must a fresh hash from EPCSNetMedication.MedicationDataValue. verifyDateTime is true
        /// here, so the certificate must be valid at the current time.
        /// </summary>
        public static bool ValidateMedicationSignature(cyviRix.Prm.BusinessObject.RelVisitMedication rvm)
        {
            if (rvm.IsDBNullValue("DigitalSignatureXML"))
            {
                return false;
            }

            XDocument px = XDocument.Parse(rvm.DigitalSignatureXML);

            // verify Medication Signature [ProviderSignature]
            string x509DataM = px.GetElementValue<string>("//DigitalSignature/X509Data", String.Empty);
            if (String.IsNullOrEmpty(x509DataM))
            {
                return false;
            }
            string signatureValueM = px.GetElementValue<string>("//DigitalSignature/SignatureValue", String.Empty);
            if (String.IsNullOrEmpty(signatureValueM))
            {
                return false;
            }
            string digestValueM = px.GetElementValue<string>("//DigitalSignature/DigestValue", String.Empty);
            if (String.IsNullOrEmpty(digestValueM))
            {
                return false;
            }
            // verify Provider is enabled with an authorized keying service
            if (!VerifySignature(digestValueM, x509DataM, signatureValueM, true))
            {
                return false;
            }

            // verify the MedicationEPCS data hash
            if (!VerifySignature(HashValue(EPCSNetMedication.MedicationDataValue(rvm)), x509DataM, signatureValueM, true))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns the SID of the user with this uid. A missing user, an empty SID or an empty
        /// login each throw EPCSNetSignatureException with the same message.
        /// </summary>
        protected static string SignerSID(ObjectContext objectContext, Guid userPRMUid)
        {
            UserPRM signerUser = new UserPRMFactory(objectContext).FindObject(userPRMUid);
            if (signerUser == null)
            {
                throw new EPCSNetSignatureException("Provider user not found");
            }
            if (String.IsNullOrEmpty(signerUser.SID))
            {
                throw new EPCSNetSignatureException("Provider user not found");
            }
            if (String.IsNullOrEmpty(signerUser.Login))
            {
                throw new EPCSNetSignatureException("Provider user not found");
            }
            return signerUser.SID;
        }
        /// <summary>
        /// Builds the exact string that enable and amend signatures cover. The fields are joined
        /// with no separators, then a second run repeats SID, uid, last name, first name,
        /// authentication user name and DEA without the user name. Guid.ToString gives the
        /// lower-case hyphenated form. Any change to the order, formatting or fields changes the
        /// hash, and every stored signature then fails verification.
        /// </summary>
        private static string ProviderEPCSDataValue(ProviderEPCSInfo pcs, string authenticationUserName = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ProviderSID(pcs));
            sb.Append(pcs.ProviderUid.ToString());
            sb.Append(EPCSNet.ProviderUserName(pcs));
            sb.Append(EPCSNet.ProviderLastName(pcs));
            sb.Append(EPCSNet.ProviderFirstName(pcs));
            // An empty or null override falls back to the record's AuthenticationUserName, so an
            // amendment with no user name hashes like the base record.
            sb.Append(!string.IsNullOrEmpty(authenticationUserName) ? authenticationUserName : pcs.AuthenticationUserName);
            sb.Append(pcs.DEA);
            sb.Append(ProviderSID(pcs));
            sb.Append(pcs.ProviderUid.ToString());
            sb.Append(EPCSNet.ProviderLastName(pcs));
            sb.Append(EPCSNet.ProviderFirstName(pcs));
            sb.Append(!string.IsNullOrEmpty(authenticationUserName) ? authenticationUserName : pcs.AuthenticationUserName);
            sb.Append(pcs.DEA);
            return sb.ToString();
        }
        /// <summary>
        /// Delegates to the device, building it first if needed.
        /// </summary>
        public DateTime? CertificateExpirationDate()
        {
            return Device.CertificateExpirationDate();
        }
        /// <summary>
        /// Signs every entry of dataToSign through the device, passing the server context, the
        /// Corepoint client and the subclass challenge text; the device returns the resulting XML
        /// elements.
        /// </summary>
        protected List<XElement> SignTwoFactorAuthentication(Dictionary<Guid, string> dataToSign)
        {
            return
                Device.XmlSignData(_serverContext, CorepointClientUtil, dataToSign, ChallengeText());
        }
        /// <summary>
        /// Turns a remote error type name and message back into a local exception. An empty type
        /// means no error and returns normally. The three known names map to their exception types,
        /// and any other name is raised as a plain Exception whose message starts with the type
        /// name.
        /// </summary>
        public static void RethrowRemoteSignatureException(string exceptionType, string exceptionMessage)
        {
            if (String.IsNullOrEmpty(exceptionType))
            {
                return;
            }
            if (exceptionType == "EPCSNetPRMLoginException")
            {
                throw new EPCSNetPRMLoginException(exceptionMessage);
            }
            if (exceptionType == "EPCSNetTFALoginException")
            {
                throw new EPCSNetTFALoginException(exceptionMessage);
            }
            if (exceptionType == "EPCSNetSignatureException")
            {
                throw new EPCSNetSignatureException(exceptionMessage);
            }
            // rethrow generic exception
            throw new Exception(exceptionType + ": " + exceptionMessage);
        }
        /// <summary>
        /// Returns false for empty input, a non-RSACryptoServiceProvider key or a certificate that
        /// fails VerifyPublicKey. Otherwise it checks the base64 signature against the base64
        /// digest as a SHA1 hash, so digestValue must decode to the 20-byte hash, as HashValue
        /// produces. Malformed base64 or certificate bytes throw instead of returning false.
        /// </summary>
        public static bool VerifySignature(string digestValue, string publicKey, string digitalSignature, bool verifyDateTime = true)
        {
            if (String.IsNullOrEmpty(digestValue) || String.IsNullOrEmpty(publicKey) || String.IsNullOrEmpty(digitalSignature))
            {
                return false;
            }
            X509Certificate2 x509Cert = new X509Certificate2(Convert.FromBase64String(publicKey));

            // The as-cast yields null for keys exposed as another RSA type or for non-RSA keys,
            // and that is reported as a failed verification.
            RSACryptoServiceProvider rsaKey = x509Cert.PublicKey.Key as RSACryptoServiceProvider;
            if (rsaKey == null)
            {
                return false;
            }
            if (!EPCSNet.VerifyPublicKey(x509Cert, verifyDateTime))
            {
                return false;
            }
            return rsaKey.VerifyHash(Convert.FromBase64String(digestValue),
                                     CryptoConfig.MapNameToOID("SHA1"),
                                     Convert.FromBase64String(digitalSignature));
        }

        /// <summary>
        /// Decodes the embedded DER certificate each time it is called, so each caller gets a new
        /// X509Certificate2 instance.
        /// </summary>
        public static X509Certificate2 GetAuthorityCertificate()
        {
            // IdenTrust Global Common Root CA 1
            // https://secure.identrust.com/certificates/policy/IGC/index.html
            string authority = "MIIFhzCCA2+gAwIBAgIQCgFCgAAAAUUjzX/QAAAAAjANBgkqhkiG9w0BAQsFADBNMQswCQYDVQQGEwJVUzESMBAGA1UEChMJ" +
                               "SWRlblRydXN0MSowKAYDVQQDEyFJZGVuVHJ1c3QgR2xvYmFsIENvbW1vbiBSb290IENBIDEwHhcNMTQwMTE2MTgwNTA1WhcN" +
                               "MzQwMTE2MTgwNTA1WjBNMQswCQYDVQQGEwJVUzESMBAGA1UEChMJSWRlblRydXN0MSowKAYDVQQDEyFJZGVuVHJ1c3QgR2xv" +
                               "YmFsIENvbW1vbiBSb290IENBIDEwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQDjVKkz1FWCKulaRdFUa7lbcivq" +
                               "6Hghs7pgCX/aeRPlkCa3A1Gm8qng+JbYglKibzDzg3GI20Awwm5QTyzZcFY0d9D2ZuHyIXgpzjJBM9u07Augg7QchB9eiRJa" +
                               "I0BAhy22TJaAEm3noJdrfeG4891S9KMrWZd/FOZQ8ScFknPz1mgjSwxrllJ2UMS2jZ8yEZfwE1wb/lTa8TjhXuBwtnmsx8Ed" +
                               "YqQAYPSMI50+wQM/0d9GOkQzot/T/ICCh6M8+6YJsJ3DHsJNHsfmbGIUdbSdrG+ekQfYJJ8iX21knCGVsmSdySrrS4nHgnYQ" +
                               "rmx2+1S94+LiwKGuuyicV8kV4i5fy1u9QaneI0V5xUdq7Cd886oqlApqcrdwS/f3TGm4rW3RTss50XygTglO8Gg7nwMWZd3G" +
                               "3U5HzBZKqkdvK+xxDSyLPEJ1tPeRzhKn2DDh88THEA7c7wnRNL+bLl2GdZdV72X4c1EP1uu6RT/Yz1kyjTznUgj/zwY1N8mM" +
                               "5Sld1juD6SSngL1OrM4ZM/8VkT+ryQIQOd9Uswgq02Wh8JH/nnrSJ/FTJys1/bQXrRbPQjawceH19noS4lv7QTYfE284Y2rK" +
                               "Sad7D74pl9k0JOyMMTAh9DWLns6xfY/MZuwA2R8FjtbrGYl66gFXpYJpAd566z0MHKZiLqnrb98AIDkOkQIDAQABo2MwYTAO" +
                               "BgNVHQ8BAf8EBAMCAQYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQU+PmLL3+QQ5+P5owstUm4T5KLFnQwHwYDVR0jBBgw" +
                               "FoAU+PmLL3+QQ5+P5owstUm4T5KLFnQwDQYJKoZIhvcNAQELBQADggIBAHMJpNlJnzf4TgIs/nTDjdgnUKXMi57Hq97icL39" +
                               "qChtoLfDFTcT2d36EBgrmsmDS6wHOTU7WRsSVOZlJTxxYrsp8uCVuQofrUPPvCMnT/hXiK2u7NHmGdjBpmV0WbUNrEIBQ5qr" +
                               "5nSvj7cElfG4e9rY9UfmY5uSxe9uP4YM9+xeIcthzBTl5E3QRa6+37SgcUMu3Zku9wxclxtNFmF7tuwBqtBILqMeWXloFbq+" +
                               "djLGOKypkLFEOL3CAOpHIuiyRpeqSXei4wCsSlphBrCQDTrwJd8Kq4ltXJikCrycvql7e/01FQljuAjf65xKmaN1loB6Ac7S" +
                               "81E6omcLeYv1ViU5mYrHezusQJmsh688z8K2VqVWyVsjl2RGdsAFCNsRPekI9Kqy54AN6eQ0zt4mS+nZxFH7WKkNWhn53qCx" +
                               "0U8RuKD3yU4ZMzdFYq55F5YgVheB4sreltLQ5FyCYgDhKMCLFM/BS0xljVEU1M1v0GFbZ50F2wIDQtHmmc2QY1sARZ/PCaHg" +
                               "V+a+Iqjih/sXMmW1kUSyq/RHZyBBPYgReMF/Ey0JJlgnNhghyaskWOJL4jpVVmde3j6BnEJfXtbuxZiaH9WVYQcM8ckhwXuP" +
                               "GmIDlBVq2rZnS7BTswAW9AwqO6fzlbgYgJ6Em9V1uMhiVHPEu7FLO+3OmERMoLCNKZDZ";

            return new X509Certificate2(Convert.FromBase64String(authority));
        }
        /// <summary>
        /// Accepts a certificate only when the chain builds, reaches one of the two accepted
        /// anchors, and the certificate's issuer and Subject Alternative Name match one of the two
        /// patterns below; everything else returns false.
        /// </summary>
        public static bool VerifyPublicKey(X509Certificate2 cert, bool verifyDateTime = true)
        {
            X509Certificate2 authority = EPCSNet.GetAuthorityCertificate();

            // Revocation is not checked and no URLs are fetched, so the result depends only on the
            // certificate, the machine stores and the authority added to ExtraStore.
            // AllowUnknownCertificateAuthority lets a chain ending at a root missing from the
            // machine store still build, and the anchor check below then requires the expected
            // root.
            X509Chain ch = new X509Chain();
            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            ch.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            // With verifyDateTime false, checking at NotBefore lets stored signatures keep
            // verifying after the certificate expires.
            ch.ChainPolicy.VerificationTime = verifyDateTime ? DateTime.Now : cert.NotBefore;
            ch.ChainPolicy.UrlRetrievalTimeout = TimeSpan.Zero;
            ch.ChainPolicy.ExtraStore.Add(authority);

            // cannot check current date nor modify system clock with certificate not valid yet, so ok
            if (!ch.Build(cert))
            {
                return false;
            }
            if (!ch.ChainElements.Cast<X509ChainElement>().Any(x =>
                (x.Certificate.Thumbprint == authority.Thumbprint) ||
                ((x.Certificate.Thumbprint == "97D2C796C9B55840138FF83723BE6E12FE586DA8") &&
                 (x.Certificate.Issuer.Contains("CN=IdenTrust Global Common Root CA 1")) &&
                 (x.Certificate.Issuer.Contains("O=IdenTrust")) &&
                 (x.Certificate.Issuer.Contains("C=US")))))
            {
                return false;
            }

            // Because this is a substring test, an issuer that fits the server pattern also enters
            // here first; it succeeds at this point only if it has an RFC822 entry containing '@'.
            if (cert.Issuer.Contains("CN=IGC") && cert.Issuer.Contains("OU=IdenTrust"))
            {
                X509Extension extension = cert.Extensions["Subject Alternative Name"];
                if (extension != null)
                {
                    string[] asn = new AsnEncodedData(extension.Oid, extension.RawData).Format(false).ToString().Trim().Split(',').Select(x => x.Trim()).ToArray();
                    foreach (string ep in asn)
                    {
                        if (ep.StartsWith("RFC822 Name="))
                        {
                            // arbitrary user names
                            if (ep.Substring("RFC822 Name=".Length).Contains("@"))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // Server-signing certificates pass only when a DNS Name entry, compared in lower case,
            // equals the single fixed name.
            if (cert.Issuer.Contains("CN=IGC Server CA 1") && cert.Issuer.Contains("OU=IdenTrust Global Common") && cert.Issuer.Contains("O=IdenTrust"))
            {
                X509Extension extension = cert.Extensions["Subject Alternative Name"];
                if (extension != null)
                {
                    string[] asn = new AsnEncodedData(extension.Oid, extension.RawData).Format(false).ToString().Trim().Split(',').Select(x => x.Trim()).ToArray();
                    foreach (string ep in asn)
                    {
                        if (ep.StartsWith("DNS Name="))
                        {
                            string dnsName = ep.Substring("DNS Name=".Length).ToLower();
                            if (dnsName == "srx.signing.example")
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Hashes the ASCII bytes of the text with SHA1 and returns base64. The digest is always 20
        /// bytes, so the result is always 28 characters. Characters outside ASCII become '?' before
        /// hashing, so names differing only in such characters hash the same.
        /// </summary>
        public static string HashValue(string dataValue)
        {
            using (SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider())
            {
                return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(dataValue)));
            }
        }
     
        /// <summary>
        /// Returns null for null or empty input, so an empty password field leaves no password
        /// stored. Otherwise it copies each character and seals the string read-only.
        /// </summary>
        public static SecureString ConvertToSecureString(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return null;
            }
            SecureString ss = new SecureString();
            foreach (char c in s)
            {
                ss.AppendChar(c);
            }
            ss.MakeReadOnly();
            return ss;
        }
        /// <summary>
        /// A null SecureString gives an empty string. The unmanaged copy is zeroed and freed in the
        /// finally block whether or not the conversion succeeds.
        /// </summary>
        public static String ConvertToUnsecureString(SecureString ss)
        {
            if (ss == null)
            {
                return String.Empty;
            }
            IntPtr bstr = IntPtr.Zero;
            try
            {
                bstr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(ss);
                return Marshal.PtrToStringUni(bstr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(bstr);
            }
        }
        /// <summary>
        /// Shorthand for an audit entry with empty details.
        /// </summary>
        protected void AuditEntry(string AuditType, string AuditSubType)
        {
            AuditEntry(AuditType, AuditSubType, String.Empty);
        }
        /// <summary>
        /// Sends one audit record and returns only when the response status is "success". Every
        /// failure is rethrown as EPCSNetAuditException carrying only the original message: a
        /// missing customer number, a send error, an unparsable reply or a non-success status. This
        /// includes the EPCSNetSignatureException thrown inside the try.
        /// </summary>
        public virtual void AuditEntry(string AuditType, string AuditSubType, string AuditDetails)
        {
            try
            {
                if (String.IsNullOrEmpty(_customerNumber))
                {
                    throw new EPCSNetSignatureException("Error in writing to EPCS Audit log: " +
                                                        "CustomerNumber is not set");
                }

                // The subclass audit document is embedded as escaped text in the contents element,
                // and each record gets a new RequestId.
                XDocument xRecordAudit = XDocument.Parse("<request/>");
                xRecordAudit.Root.Add(
                    new XElement("action", "RecordAudit"),
                    new XElement("RequestId", Guid.NewGuid().ToString()),
                    new XElement("contents", AuditEntryEPCS(AuditType, AuditSubType, AuditDetails).ToString()));

                string result = String.Empty;
                // Review entries use the timeout variant with 30000. Review is written from
                // MarkReviewed and ClickWindowsLogin, which can run while the two-factor step is
                // starting.
                if (AuditSubType == EPCSNet.AuditSubTypeEnum.Review.ToString())
                {
                    // wait longer for timeout for 2FA
                    result =
                        CorepointClientUtil.SendSyncCorepointMessageWithTimeout(_serverContext,
                                                                                "eRxAuditRecord",
                                                                                xRecordAudit.ToString(),
                                                                                30000);
                }
                else
                {
                    result =
                        CorepointClientUtil.SendSyncCorepointMessage(_serverContext,
                                                                     "eRxAuditRecord",
                                                                     xRecordAudit.ToString());
                }
                XDocument xResult;
                try
                {
                    xResult = XDocument.Parse(result);
                }
                catch (Exception)
                {
                    throw new EPCSNetAuditException("Exception in processing response: " + result);
                }
                // A missing status element reads as empty and counts as failure; the response
                // contents text is added to the message.
                if (xResult.GetElementValue<string>("//response/status", String.Empty) != "success")
                {
                    throw new EPCSNetSignatureException("Error in writing to EPCS Audit log." +
                                                        "  " + xResult.GetElementValue<string>("//response/contents", String.Empty));
                }
            }
            catch (Exception ex)
            {
                throw new EPCSNetAuditException(ex.Message);
            }
        }
        /// <summary>
        /// The member names are sent as audit subtype strings through ToString, so renaming a
        /// member changes what is recorded; Review also selects the longer send timeout.
        /// </summary>
        public enum AuditSubTypeEnum
        {
            Review,
            Ready,
            Signed,
            Queued,
            Grant,
            GrantComplete,
            Revoke,
            RevokeComplete,
            Amend,
            AmendComplete,
            Send,
            Response,
            FailPRMLogin,
            FailTFALogin,
            FailReady,
            FailSign,
            FailQueued,
            FailGrant,
            FailRevoke,
            FailAmend,
            FailSignSend,
            FailSend,
            FailResponse
        }
        /// <summary>
        /// Writes the Review audit entry with the subclass label; failures surface as
        /// EPCSNetAuditException.
        /// </summary>
        public void MarkReviewed()
        {
            AuditEntry(AuditLabel, AuditSubTypeEnum.Review.ToString());
        }
         /// <summary>
         /// Builds the signing form as an HTML table. Every element id is suffixed with
         /// EPCSNetPropertyName, and the onclick and onkeyup handlers call EnterPinType,
         /// EnterWindowsAuthenticationPassword, EnterAuthenticationPassword, EnterAuthenticationPin
         /// and ClickWindowsLogin on a page object of that name, so the argument must name that
         /// object. A different signer gets a PRM login row first, with the device fields read-only
         /// until the login succeeds.
         /// </summary>
         public string GenerateSignatureHTML(string EPCSNetPropertyName)
        {
            // Collects every defined pin type; the radio buttons below filter them with
            // DeviceIsSelectable.
            var availablePinTypes = new List<AppService.Core.Models.EPCS.PinTypeEnum>();
            foreach (AppService.Core.Models.EPCS.PinTypeEnum pinType in Enum.GetValues(typeof(AppService.Core.Models.EPCS.PinTypeEnum)))
            {
                availablePinTypes.Add(pinType);
            }
            StringBuilder html = new StringBuilder();
            // When the logged-on user is the signer, the Review audit is written when the form is
            // built. A different signer's Review entry is written later by ClickWindowsLogin after
            // a successful login. An audit failure returns a short error fragment instead of the
            // form.
            if (!RequireWindowsAuthentication)
            {
                // mark printversion
                try
                {
                    MarkReviewed();
                }
                catch (Exception e)
                {
                    return "<p>Exception writing EPCS Audit entry.  Unable to request signature at this time. <br> (" + e.Message + ")";
                }
            }
            // With no device and no second user to log in, there is nothing to collect, so no form
            // is emitted.
            if (!RequireWindowsAuthentication && (PinType == AppService.Core.Models.EPCS.PinTypeEnum.EPCS_None))
            {
                return String.Empty;
            }
            html.Append("<table class='blueHeader std' cellpadding='0' cellspacing='0' width='100%'>");
            html.Append("<tr height='26'>");
            html.Append("<td nowrap class='std' align='center' colspan='5'>");
            html.Append("<font size='+1'>" + HTMLDisplayTitle + "</font>");
            html.Append("</td>");
            html.Append("</tr>");
            // When a subclass requires a button, the three signing rows start hidden and this
            // button hides itself and reveals them.
            if (HTMLRequireButton)
            {
                html.Append("<tr id='RowRequest1" + EPCSNetPropertyName + "' height='26'>");
                html.Append("<td class='std' align='center' colspan='5'>");
                html.Append("&nbsp;");
                html.Append("</td>");
                html.Append("</tr>");
                html.Append("<tr height='26'>");
                html.Append("<td id='RowRequest2" + EPCSNetPropertyName + "' nowrap class='std' align='center' colspan='5'>");
                html.Append("<input type='button'"
                             + " onclick='document.getElementById(\"RowRequest1" + EPCSNetPropertyName + "\").style.visibility=\"hidden\";document.getElementById(\"RowRequest2" + EPCSNetPropertyName + "\").style.visibility=\"hidden\";document.getElementById(\"RowRequest1" + EPCSNetPropertyName + "\").style.display=\"none\";document.getElementById(\"RowRequest2" + EPCSNetPropertyName + "\").style.display=\"none\";"
                                      + "document.getElementById(\"RowSign1" + EPCSNetPropertyName + "\").style.visibility=\"visible\";document.getElementById(\"RowSign2" + EPCSNetPropertyName + "\").style.visibility=\"visible\";document.getElementById(\"RowSign3" + EPCSNetPropertyName + "\").style.visibility=\"visible\";"
                                      + "document.getElementById(\"RowSign1" + EPCSNetPropertyName + "\").style.display=\"block\";document.getElementById(\"RowSign2" + EPCSNetPropertyName + "\").style.display=\"block\";document.getElementById(\"RowSign3" + EPCSNetPropertyName + "\").style.display=\"block\";'"
                                    + " value='Provider Review and Sign'"
                                    + " />");
                html.Append("</td>");
                html.Append("</tr>");
            }

            // The signing rows start hidden when either the request button or the agreement
            // checkbox must be used first to reveal them.
            html.Append("<tr id='RowSign1" + EPCSNetPropertyName + "' height='26' style='" + ((HTMLRequireButton || HTMLDisplayEPCSAgreement ? "visibility:hidden;display:none;" : "visibility:visible;display:block;")) + "'>");
            html.Append("<td nowrap class='std' align='right'>");
            html.Append("<font color='white'>Provider: &nbsp;");
            html.Append("</td>");
            html.Append("<td nowrap class='std' align='left'>");
            // The signer's name is HTML-encoded both as the value and as the title of the
            // read-only box.
            html.Append("<input type='text' id='signerName" + EPCSNetPropertyName + "' name='signerName" + EPCSNetPropertyName + "' readonly style='background-color:#C1C1C1' value='" + System.Net.WebUtility.HtmlEncode(_signerFirstName + " " + _signerLastName) + "' title='" + System.Net.WebUtility.HtmlEncode(_signerFirstName + " " + _signerLastName) + "' size='33' />");
            html.Append("</td>");
            html.Append("<td nowrap class='std' align='right'>");
            html.Append("&nbsp; &nbsp;");
            html.Append("</td>");
            html.Append("<td nowrap class='std' align='right'>");
            if (PinType != AppService.Core.Models.EPCS.PinTypeEnum.EPCS_None)
            {
                html.Append("<font color='white'>EPCS PIN Type: &nbsp;");
                html.Append("</td>");
                html.Append("<td nowrap class='std' align='left' nowrap>");
                foreach (AppService.Core.Models.EPCS.PinTypeEnum pinCode in availablePinTypes)
                {
                    if (EPCSNetDevice.DeviceIsSelectable(pinCode))
                    {
                        // One radio button per selectable pin type, with the current PinType
                        // checked. They are disabled while a different signer still has to log in.
                        // Clicking one sets the pin type on the page object, clears the device
                        // password and pin fields, and shows or hides each according to
                        // DeviceHasPassword and DeviceHasPin for that type.
                        html.Append(
                           "<input type='radio'" +
                                " id='" + pinCode.ToString() + "Check" + EPCSNetPropertyName + "'" +
                                " name='codeType" + EPCSNetPropertyName + "'" +
                                " value='" + pinCode.ToString() + "'" +
                                " " + ((PinType == pinCode) ? "checked " : String.Empty) +
                                (RequireWindowsAuthentication ? "disabled " : String.Empty) +
                                "onclick='" + EPCSNetPropertyName + ".EnterPinType(this.value);document.getElementById(\"devicePass" + EPCSNetPropertyName + "\").value=\"\";" +
                                    "document.getElementById(\"deviceDiv1" + EPCSNetPropertyName + "\").style.visibility=\"" + (EPCSNetDevice.DeviceHasPassword(pinCode) ? "visible" : "hidden") + "\";document.getElementById(\"deviceDiv2" + EPCSNetPropertyName + "\").style.visibility=\"" + (EPCSNetDevice.DeviceHasPassword(pinCode) ? "visible" : "hidden") + "\";document.getElementById(\"deviceDiv1" + EPCSNetPropertyName + "\").style.display=\"" + (EPCSNetDevice.DeviceHasPassword(pinCode) ? "block" : "none") + "\";document.getElementById(\"deviceDiv2" + EPCSNetPropertyName + "\").style.display=\"" + (EPCSNetDevice.DeviceHasPassword(pinCode) ? "block" : "none") + "\";" +
                                    "document.getElementById(\"deviceCode" + EPCSNetPropertyName + "\").value=\"\";" + 
                                    "document.getElementById(\"deviceDiv3" + EPCSNetPropertyName + "\").style.visibility=\"" + (EPCSNetDevice.DeviceHasPin(pinCode) ? "visible" : "hidden") + "\";document.getElementById(\"deviceDiv4" + EPCSNetPropertyName + "\").style.visibility=\"" + (EPCSNetDevice.DeviceHasPin(pinCode) ? "visible" : "hidden") + "\";document.getElementById(\"deviceDiv3" + EPCSNetPropertyName + "\").style.display=\"" + (EPCSNetDevice.DeviceHasPin(pinCode) ? "block" : "none") + "\";document.getElementById(\"deviceDiv4" + EPCSNetPropertyName + "\").style.display=\"" + (EPCSNetDevice.DeviceHasPin(pinCode) ? "block" : "none") + "\";" +
                                "'/>");
                        html.Append(" " + EPCSNetDevice.DevicePinTypeName(pinCode) + " &nbsp; &nbsp; ");
                    }
                }
            }
            html.Append("</td>");
            html.Append("</tr>");

            html.Append("<tr id='RowSign2" + EPCSNetPropertyName + "' height='26' style='" + ((HTMLRequireButton || HTMLDisplayEPCSAgreement ? "visibility:hidden;display:none;" : "visibility:visible;display:block;")) + "'>");
            html.Append("<td nowrap class='std' align='right'>");
            if (RequireWindowsAuthentication)
            {
                html.Append("<font color='white'>PRM Password: &nbsp;");
            }
            html.Append("</td>");
            html.Append("<td nowrap class='std' align='left'>");
            // The PRM password box exists only for a different signer, and each keystroke sends
            // the full value to EnterWindowsAuthenticationPassword.
            if (RequireWindowsAuthentication)
            {
                html.Append("<input type='password' id='WindowsAuthenticationPassword" + EPCSNetPropertyName + "' name='WindowsAuthenticationPassword" + EPCSNetPropertyName + "'"
                                  + " onkeyup='" + EPCSNetPropertyName + ".EnterWindowsAuthenticationPassword(this.value);'"
                                  + " size='33' />");
            }
            html.Append("</td>");
            html.Append("<td nowrap class='std' align='right'>");
            html.Append("&nbsp; &nbsp;");
            html.Append("</td>");
            if (PinType != AppService.Core.Models.EPCS.PinTypeEnum.EPCS_None)
            {
                html.Append("<td nowrap class='std' align='right'>");
                html.Append("<div id='deviceDiv1" + EPCSNetPropertyName + "' style='" + (EPCSNetDevice.DeviceHasPassword(PinType) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + "'>");
                html.Append("<font color='white'>Password: &nbsp;");
                html.Append("</div>");
                html.Append("</td>");
                html.Append("<td nowrap class='std' align='left'>");
                html.Append("<div id='deviceDiv2" + EPCSNetPropertyName + "' style='" + (EPCSNetDevice.DeviceHasPassword(PinType) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + "'>");
                // Read-only and greyed while a different signer has not logged in; every keystroke
                // passes the whole field value to EnterAuthenticationPassword.
                html.Append("<input type='password' id='devicePass" + EPCSNetPropertyName + "' name='devicePass" + EPCSNetPropertyName + "' "
                                 + (RequireWindowsAuthentication ? "readonly " : String.Empty)
                                 + (RequireWindowsAuthentication ? "style='background-color:#C1C1C1' " : "style='background-color:white' ")
                                 + "onkeyup='" + EPCSNetPropertyName + ".EnterAuthenticationPassword(this.value);'"
                                 + " size='33' />");
                html.Append("</div>");
                html.Append("</td>");
            }
            html.Append("</tr>");

            html.Append("<tr id='RowSign3" + EPCSNetPropertyName + "' height='26' style='" + ((HTMLRequireButton || HTMLDisplayEPCSAgreement ? "visibility:hidden;display:none;" : "visibility:visible;display:block;")) + "'>");
            html.Append("<td nowrap class='std' align='right'>");
            html.Append("</td>");
            html.Append("<td nowrap class='std' align='left'>");
            if (RequireWindowsAuthentication)
            {
                // The login button runs ClickWindowsLogin and treats an empty return as success.
                // It then hides itself, locks the PRM password, unlocks the device fields, adds
                // the subclass HTMLLoginEnable script and reveals the notice row; any other return
                // is shown in an alert.
                html.Append("<input type='button'"
                                 + " onclick='"
                                     + "loginError = " + EPCSNetPropertyName + ".ClickWindowsLogin();"
                                     + "if (loginError == \"\") "
                                     + "{"
                                         + "this.style.visibility=\"hidden\";this.style.display=\"none\";"
                                         + "document.getElementById(\"WindowsAuthenticationPassword" + EPCSNetPropertyName + "\").readOnly=true;"
                                         + "document.getElementById(\"USBCheck" + EPCSNetPropertyName + "\").disabled=false;"
                                         + "document.getElementById(\"OTPCheck" + EPCSNetPropertyName + "\").disabled=false;"
                                         + "document.getElementById(\"devicePass" + EPCSNetPropertyName + "\").readOnly=false;"
                                         + "document.getElementById(\"deviceCode" + EPCSNetPropertyName + "\").readOnly=false;"
                                         + "document.getElementById(\"WindowsAuthenticationPassword" + EPCSNetPropertyName + "\").style.backgroundColor=0xC1C1C1;"
                                         + "document.getElementById(\"devicePass" + EPCSNetPropertyName + "\").style.backgroundColor=\"white\";"
                                         + "document.getElementById(\"deviceCode" + EPCSNetPropertyName + "\").style.backgroundColor=\"white\";"
                                         + HTMLLoginEnable
                                         + (String.IsNullOrEmpty(HTMLDisplayNotice) ? String.Empty : "document.getElementById(\"RowSignNotice" + EPCSNetPropertyName + "\").style.visibility=\"visible\";")
                                         + (String.IsNullOrEmpty(HTMLDisplayNotice) ? String.Empty : "document.getElementById(\"RowSignNotice" + EPCSNetPropertyName + "\").style.display=\"block\";")
                                     + "} else {alert(\"Provider PRM Login failure.  Unable to request provider signature. \" + loginError);}"
                                 + "'"
                                 + " value='PRM Login'"
                                 + " />");
            }
            html.Append("</td>");
            html.Append("<td nowrap class='std' align='right'>");
            html.Append("&nbsp; &nbsp;");
            html.Append("</td>");
            if (PinType != AppService.Core.Models.EPCS.PinTypeEnum.EPCS_None)
            {
                html.Append("<td nowrap class='std' align='right'>");
                html.Append("<div id='deviceDiv3" + EPCSNetPropertyName + "' style='" + (EPCSNetDevice.DeviceHasPin(PinType) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + "'>");
                html.Append("<font color='white'>Pin Code: &nbsp;");
                html.Append("</div>");
                html.Append("</td>");
                html.Append("<td nowrap class='std' align='left'>");
                html.Append("<div id='deviceDiv4" + EPCSNetPropertyName + "' style='" + (EPCSNetDevice.DeviceHasPin(PinType) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + "'>");
                html.Append("<input type='text' id='deviceCode" + EPCSNetPropertyName + "' name='deviceCode" + EPCSNetPropertyName + "' "
                                + (RequireWindowsAuthentication ? "readonly " : String.Empty)
                                + (RequireWindowsAuthentication ? "style='background-color:#C1C1C1' " : "style='background-color:white' ")
                                + "onkeyup='" + EPCSNetPropertyName + ".EnterAuthenticationPin(this.value);'"
                                + " size='33' />");
                html.Append("</div>");
                html.Append("</td>");
            }
            html.Append("</tr>");
            if (HTMLDisplayEPCSAgreement)
            {
                // Reads SignerProviderEPCSInfo.Context, so the agreement path depends on the
                // ProviderEPCSInfo constructor. The agreement text comes from the product
                // parameter with this fixed id and is inserted as HTML; a missing parameter leaves
                // it blank.
                ListProductParameter product = new ListProductParameterFactory(SignerProviderEPCSInfo.Context).FindObject(new Guid("28F89E81-8FE5-444E-9ED3-483BD77FB97E"));
                html.Append("<tr id='RowSignAgreement2" + EPCSNetPropertyName + "' height='26'>");
                html.Append("<td class='std' align='center' colspan='5'>");
                html.Append("&nbsp;");
                html.Append("</td>");
                html.Append("</tr>");
                html.Append("<tr id='RowSignAgreement2" + EPCSNetPropertyName + "' height='26' style='visibility:visible;display:block;'>");
                html.Append("<td class='std' style='font-size:small' align='left' colspan='5'>");
                html.Append(product == null ? String.Empty : product.StringValue);
                html.Append("<p>");
                // Clicking the checkbox keeps it checked and reveals the three hidden signing
                // rows.
                html.Append("<input type='checkbox' id='RowSignAgreementCheckbox" + EPCSNetPropertyName + "' onclick='document.getElementById(\"RowSignAgreementCheckbox" + EPCSNetPropertyName + "\").checked=\"true\";document.getElementById(\"RowSignAgreementCheckbox" + EPCSNetPropertyName + "\").readonly=\"true\";document.getElementById(\"RowSignAgreementCheckbox" + EPCSNetPropertyName + "\").enabled=\"true\";"
                                  + "document.getElementById(\"RowSign1" + EPCSNetPropertyName + "\").style.visibility=\"visible\";document.getElementById(\"RowSign2" + EPCSNetPropertyName + "\").style.visibility=\"visible\";document.getElementById(\"RowSign3" + EPCSNetPropertyName + "\").style.visibility=\"visible\";"
                                  + "document.getElementById(\"RowSign1" + EPCSNetPropertyName + "\").style.display=\"block\";document.getElementById(\"RowSign2" + EPCSNetPropertyName + "\").style.display=\"block\";document.getElementById(\"RowSign3" + EPCSNetPropertyName + "\").style.display=\"block\";'"
                                + " />");
                html.Append(" Provider agrees to meet these requirements");
                html.Append("</p>");
                html.Append("</td>");
                html.Append("</tr>");
                html.Append("<tr id='RowSignAgreement2" + EPCSNetPropertyName + "' height='26'>");
                html.Append("<td class='std' align='center' colspan='5'>");
                html.Append("&nbsp;");
                html.Append("</td>");
                html.Append("</tr>");
            }
            if (!String.IsNullOrEmpty(HTMLDisplayNotice))
            {
                // The notice HTML is inserted as given. It starts hidden for a different signer
                // and is revealed by the login button.
                html.Append("<tr id='RowSignNotice" + EPCSNetPropertyName + "' height='26' style='" + (RequireWindowsAuthentication ? "visibility:hidden;display:none;" : "visibility:visible;display:block;") + "'>");
                html.Append("<td class='std' align='left' colspan='5'>");
                html.Append(HTMLDisplayNotice);
                html.Append("</td>");
                html.Append("</tr>");
            }
            html.Append("</table>");
            return html.ToString();
        }
        /// <summary>
        /// Extra script run after a successful PRM login; empty unless a subclass overrides it.
        /// </summary>
        protected virtual string HTMLLoginEnable { get { return String.Empty; } }
        /// <summary>
        /// Subclass switch for the initial review-and-sign button; GenerateSignatureHTML also uses
        /// it to decide whether the signing rows start hidden.
        /// </summary>
        protected virtual bool HTMLRequireButton { get { return false; } }
        /// <summary>
        /// Subclass switch for the agreement text and checkbox, which also start the signing rows
        /// hidden.
        /// </summary>
        protected virtual bool HTMLDisplayEPCSAgreement { get { return false; } }
        protected abstract string HTMLDisplayTitle { get; }
        /// <summary>
        /// Returning null or empty omits the notice row and its reveal script.
        /// </summary>
        protected abstract string HTMLDisplayNotice { get; }
        /// <summary>
        /// Checks the signer's password through the ServerWindowsAuthentication.AuthenticateUser
        /// server task, using the logged-on user's domain and the signer's user name. The result is
        /// an empty string on success or a message for the page. The tuple carries success, a
        /// remote exception type and its message.
        /// </summary>
        public string ClickWindowsLogin()
        {
            try
            {
                Tuple<bool, string, string> ServerResult =
                    SyncTaskManagerClient.StartSyncTaskWithMethod<Tuple<bool, string, string>>(_serverContext,
                                                                                               typeof(ServerWindowsAuthentication),
                                                                                               "AuthenticateUser",
                                                                                               _loggedOnUserDomain,
                                                                                               _signerUserName,
                                                                                               EPCSNet.ConvertToUnsecureString(_WindowsAuthenticationPassword),
                                                                                               String.Empty);
                // Rethrows a remote error locally; the catch below turns it into the returned
                // message, so callers never see the exception.
                EPCSNet.RethrowRemoteSignatureException(ServerResult.Item2, ServerResult.Item3);
                if (!ServerResult.Item1)
                {
                    return "Incorrect PRM Login";
                }
            }
            catch (Exception e)
            {
                return "Exception in PRM Login: " + e.Message;
            }
            try
            {
                // After a successful login the Review audit entry is written here, because
                // GenerateSignatureHTML skips it for a different signer. A write failure is
                // reported as text, and the page then does not unlock the device fields.
                AuditEntry(AuditLabel, AuditSubTypeEnum.Review.ToString());
            }
            catch (Exception e)
            {
                return "Exception writing EPCS Audit entry.  Unable to request signature at this time. (" + e.Message + ")";
            }
            return String.Empty;
        }
        /// <summary>
        /// Enum.Parse is case-sensitive and throws for an unknown name; the page sends the enum
        /// member name from the radio-button value.
        /// </summary>
        public void EnterPinType(string pinType)
        {
            PinType = (AppService.Core.Models.EPCS.PinTypeEnum)Enum.Parse(typeof(AppService.Core.Models.EPCS.PinTypeEnum), pinType);
        }
        /// <summary>
        /// Replaces any earlier password; an empty field stores null, which counts as no password.
        /// </summary>
        public void EnterWindowsAuthenticationPassword(string WindowsAuthenticationPassword)
        {
            _WindowsAuthenticationPassword = EPCSNet.ConvertToSecureString(WindowsAuthenticationPassword);
        }
        /// <summary>
        /// Passed to the current device. After a pin type change this is the device built for the
        /// new type.
        /// </summary>
        public void EnterAuthenticationPassword(string AuthenticationPassword)
        {
            Device.EnterAuthenticationPassword(AuthenticationPassword);
        }
        /// <summary>
        /// Passed to the current device, which is built first if none exists.
        /// </summary>
        public void EnterAuthenticationPin(string AuthenticationPin)
        {
            Device.EnterAuthenticationPin(AuthenticationPin);
        }
    }
}
