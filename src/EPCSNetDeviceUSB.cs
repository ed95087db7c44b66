/*
 * Implements the USB token signing device, which signs locally with the RSA private key of a
 * certificate from the current user's personal store. A certificate qualifies when its issuer
 * carries fixed markers and its subject alternative name e-mail equals the authentication user
 * name. XmlSignData first finds that certificate, then scans the PKCS#11 slots for a token holding
 * a certificate with the same subject, logs into that token with the stored password, and builds
 * one DigitalSignature element per item. CertificatesUSB is the shared filter behind
 * FindFirstCertificateUSB and CertificateExpirationDate, and EncryptString and DecryptString work
 * with the same certificate's key pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using cyviRix.FrameworkBO.Util;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using eToken;
using System.DirectoryServices.AccountManagement;
using cyviRix.Framework.Xml;
using cyviRix.Framework.Context;
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Encryption;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Util;
using cyviRix.Framework.Services;


namespace cyviRix.EPCS
{
  public class EPCSNetDeviceUSB : EPCSNetDevice, IDisposable
  {
    /// <summary>
    /// Copies every context value from parms once; afterwards only the signing instance and the
    /// authentication user name can change, through the two Reset methods.
    /// </summary>
    public EPCSNetDeviceUSB(EPCSNetDeviceParameters parms)
    {
      _customerNumber = parms.CustomerNumber;
      _signingInstance = parms.SigningInstance;
      _loggedOnUserName = parms.LoggedOnUserName;
      _loggedOnUserDomain = parms.LoggedOnUserDomain;
      _loggedOnUserWorkstation = parms.LoggedOnUserWorkstation;
      _userPRMUid = parms.UserPRMUid;
      _userPRMUserName = parms.UserPRMUserName;
      _signerSID = parms.SignerSID;
      _signerUid = parms.SignerUid;
      _signerUserName = parms.SignerUserName;
      _signerLastName = parms.SignerLastName;
      _signerFirstName = parms.SignerFirstName;
      _signerAuthenticationUserName = parms.SignerAuthenticationUserName;
      _signerDEA = parms.SignerDEA;
    }

    /// <summary>
    /// Only a password is held for this device; there is no pin to clear.
    /// </summary>
    public void Dispose()
    {
      _AuthenticationPassword = null;
    }

    /// <summary>
    /// HasPin is false, which matches EnterAuthenticationPin doing nothing for this device.
    /// </summary>
    public static EPCSNetDeviceConfiguration DeviceConfiguration
    {
      get
      {
        return new EPCSNetDeviceConfiguration()
        {
          PinType = AppService.Core.Models.EPCS.PinTypeEnum.USB,
          PinTypeName = "USB",
          IsSelectable = true,
          HasPassword = true,
          HasPin = false,
        };
      }
    }

    #region EPCSNetDevice

    public override PinTypeEnum PinType { get { return PinTypeEnum.USB; } }

    /// <summary>
    /// With a single secret, complete input and partial input are the same test.
    /// </summary>
    public override bool HasAllAuthenticationInput
    {
      get { return _AuthenticationPassword != null; }
    }

    public override bool HasAnyAuthenticationInput
    {
      get { return _AuthenticationPassword != null; }
    }

    /// <summary>
    /// Fails fast when no authentication user name is set, because CertificatesUSB matches
    /// certificates against that name.
    /// </summary>
    public override List<XElement> XmlSignData(PRMServerContext serverContext, ICorepointClientUtil CorepointClientUtil, Dictionary<Guid, string> dataToSign, string challengeText)
    {
      if (string.IsNullOrEmpty(_signerAuthenticationUserName))
        throw new EPCSNetSignatureException("USB Exception. Authentication UserName not set.");

      // Initialize eToken Runtime Environment
      eToken.PKCS11.Initialize("etoken.dll");

      // Passing true asks only for slots with a token present, so an empty array means no token is
      // plugged in.
      PKCS11.Slot[] slots = PKCS11.GetSlotList(true);
      if (slots.Length == 0)
      {
        throw new EPCSNetSignatureException("Please connect a token and try again.");
      }
      // The certificate is located in the Windows store before any token is opened; the slot scan
      // below then matches token certificates against its Subject.
      X509Certificate2 lookingFor = FindFirstCertificateUSB();
      if (lookingFor == null)
      {
        throw new EPCSNetSignatureException("Certificate not found");
      }
      // slot0 starts as the first slot but is only used once found is true; when several slots
      // hold a matching subject, the last one scanned wins.
      PKCS11.Slot slot0 = slots[0];
      bool found = false;
      foreach (PKCS11.Slot slot in slots)
      {
        PKCS11.Session session = null;
        try
        {
          session = PKCS11.OpenSession(slot, PKCS11.CKF.RW_SESSION | PKCS11.CKF.SERIAL_SESSION);
          // Searches token objects of class 1 whose category attribute, given by
          // CKA_CERTIFICATE_CATEGORY, is 0.
          foreach (PKCS11.Object CertificateObject in session.FindObjects(
            new PKCS11.Attribute(PKCS11.CKA.TOKEN, true),
            new PKCS11.Attribute(PKCS11.CKA.CLASS, 1), // CertificateObject
            new PKCS11.Attribute(CKA_CERTIFICATE_CATEGORY, 0) // unspecified category
            ))
          {
            X509Certificate certificate = new X509Certificate((byte[])CertificateObject.Get(session, PKCS11.CKA.VALUE));
            // Subjects are compared as distinguished-name strings, so the match needs identical
            // text, not just an equivalent name.
            if (certificate.Subject == lookingFor.Subject)
            {
              found = true;
              slot0 = slot;
            }
          }
          // Each probing session is closed before the next slot is tried.
          session.Logout();
          session.Close();
        }
        catch (Exception )
        {
          // ignore devices not locally connected
          if (session != null)
          {
            // Any failure on a slot, including failing to open its session, skips that slot rather
            // than aborting the scan.
            session.Close();
          }
        }
      }

      if (!found)
      {
        throw new EPCSNetSignatureException("Unable to locate token device associated with this user.");
      }

      // Open a session with a token
      PKCS11.Session slot0Session = PKCS11.OpenSession(slot0, PKCS11.CKF.RW_SESSION | PKCS11.CKF.SERIAL_SESSION);
      try
      {
        // Login USER in opened session
        int result = slot0Session.Login(PKCS11.CKU.USER, EPCSNet.ConvertToUnsecureString(_AuthenticationPassword));
        // Only CKR.OK continues; every other return code throws EPCSNetTFALoginException. For
        // example, PIN_LOCKED gives "USB Password Locked" and an unlisted code gives the generic
        // message with the number appended. The default label placed before OK does not change
        // this.
        switch (result)
        {
          case PKCS11.CKR.PIN_INCORRECT:
            throw new EPCSNetTFALoginException("Incorrect USB Password");
          case PKCS11.CKR.PIN_INVALID:
            throw new EPCSNetTFALoginException("Invalid USB Password");
          case PKCS11.CKR.PIN_EXPIRED:
            throw new EPCSNetTFALoginException("Expired USB Password");
          case PKCS11.CKR.PIN_LOCKED:
            throw new EPCSNetTFALoginException("USB Password Locked");
          default:
            throw new EPCSNetTFALoginException("Unexpected USB Password Error: " + result);
          case PKCS11.CKR.OK:
            {
              // The signing key comes from the Windows store certificate, not from a PKCS#11
              // object; the token login above always happens first.
              RSACryptoServiceProvider rsaCryptoServiceProvider = lookingFor.PrivateKey as RSACryptoServiceProvider;
              if (rsaCryptoServiceProvider == null)
              {
                throw new EPCSNetSignatureException("Private Certificate not found");
              }
              // The public certificate is exported once as DER and repeated in every signature as
              // X509Data, which the OTP device leaves out.
              string x509DataEncoded = Convert.ToBase64String(
                lookingFor.Export(X509ContentType.Cert));

              List<XElement> signatures = new List<XElement>();
              foreach (var dataKVP in dataToSign)
              {
                // Encoding.ASCII turns any non-ASCII character into '?' before signing, so only
                // ASCII payloads are signed exactly as given; the SHA1 OID selects the hash for
                // SignData.
                string signatureValue = Convert.ToBase64String(rsaCryptoServiceProvider.SignData((Encoding.ASCII.GetBytes(dataKVP.Value)), CryptoConfig.MapNameToOID("SHA1")));

                XDocument signatureXml = XDocument.Parse("<DigitalSignature/>");
                // SignatureDateTime uses DateTime.UtcNow.ToString(), so its text format follows
                // the current culture; DigestValue is computed by EPCSNet.HashValue over the same
                // string that is signed.
                signatureXml.Root.Add(
                  new XElement("SignatureDateTime", DateTime.UtcNow.ToString()),
                  new XElement("SignatureObjectUid", dataKVP.Key),
                  new XElement("CustomerNumber", _customerNumber),
                  new XElement("SigningInstance", _signingInstance),
                  new XElement("DigestValue", EPCSNet.HashValue(dataKVP.Value)),
                  new XElement("SignatureValue", signatureValue),
                  new XElement("X509Data", x509DataEncoded),
                  new XElement("PinType", PinTypeEnum.USB),
                  new XElement("LoggedOnUserName", _loggedOnUserName),
                  new XElement("LoggedOnUserDomain", _loggedOnUserDomain),
                  new XElement("LoggedOnUserWorkstation", _loggedOnUserWorkstation),
                  new XElement("UserPRMUid", _userPRMUid.ToString()),
                  new XElement("SignerSID", _signerSID),
                  new XElement("SignerUid", _signerUid),
                  new XElement("SignerUserName", _signerUserName),
                  new XElement("SignerLastName", _signerLastName),
                  new XElement("SignerFirstName", _signerFirstName),
                  new XElement("SignerAuthenticationUserName", _signerAuthenticationUserName),
                  new XElement("SignerDEA", _signerDEA));

                signatures.Add(signatureXml.Root);
              }
              // An empty dictionary returns an empty list, but only after a successful token
              // login.
              return signatures;
            }
        }
      }
      finally
      {
        // Runs even when Login fails or signing throws, so the session is always released.
        slot0Session.Logout();
        slot0Session.Close();
      }

    }

    /// <summary>
    /// Needs only the certificate's public key, so no token session or login is involved.
    /// </summary>
    private string EncryptUSB(string dataToEncrypt)
    {
      X509Certificate2 lookingFor = FindFirstCertificateUSB();
      if (lookingFor == null)
      {
        throw new EPCSNetSignatureException("Please connect a token with certificate and try again.");
      }

      return EncryptString(lookingFor, dataToEncrypt);
    }

    /// <summary>
    /// Unlike XmlSignData, this logs into the first slot that has a token instead of searching for
    /// the matching subject, and it takes the password as an argument instead of using the stored
    /// one.
    /// </summary>
    private string DecryptUSB(string USBAuthenticationPassword, string dataToDecrypt)
    {
      if (dataToDecrypt == null)
      {
        throw new EPCSNetSignatureException("No data to decrypt.");
      }

      // Initialize eToken Runtime Environment
      eToken.PKCS11.Initialize("etoken.dll");


      PKCS11.Slot[] slots = PKCS11.GetSlotList(true);
      if (slots.Length == 0)
      {
        throw new EPCSNetSignatureException("Please connect a token and try again.");
      }

      // Open a session with a token
      PKCS11.Session session = PKCS11.OpenSession(slots[0], PKCS11.CKF.RW_SESSION | PKCS11.CKF.SERIAL_SESSION);
      try
      {
        // Login USER in opened session
        int result = session.Login(PKCS11.CKU.USER, USBAuthenticationPassword);
        switch (result)
        {
          case PKCS11.CKR.PIN_INCORRECT:
            throw new EPCSNetTFALoginException("Incorrect USB Password");
          case PKCS11.CKR.PIN_INVALID:
            throw new EPCSNetTFALoginException("Invalid USB Password");
          case PKCS11.CKR.PIN_EXPIRED:
            throw new EPCSNetTFALoginException("Expired USB Password");
          case PKCS11.CKR.PIN_LOCKED:
            throw new EPCSNetTFALoginException("USB Password Locked");
          default:
            throw new EPCSNetTFALoginException("Unexpected USB Password Error: " + result);
          case PKCS11.CKR.OK:
            {
              X509Certificate2 lookingFor = FindFirstCertificateUSB();
              if (lookingFor == null)
              {
                throw new EPCSNetSignatureException("Please connect a token with certificate and try again.");
              }

              return DecryptString(lookingFor, dataToDecrypt);
            }
        }
      }
      finally
      {
        session.Logout();
        session.Close();
      }

    }

    /// <summary>
    /// Rebuilt on every read from CurrentUser\My; OpenExistingOnly fails instead of creating the
    /// store if it is missing. A certificate is kept only when its public key is an RSA CSP key,
    /// its issuer contains both markers, an "RFC822 Name=" entry in its formatted SAN equals the
    /// authentication user name ignoring case, and EPCSNet.VerifyPublicKey passes.
    /// </summary>
    private List<X509Certificate2> CertificatesUSB
    {
      get
      {
        List<X509Certificate2> result = new List<X509Certificate2>();
        X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        try
        {
          store.Open(OpenFlags.OpenExistingOnly);

          var enumer = store.Certificates.GetEnumerator();
          while (enumer.MoveNext())
          {
            X509Certificate2 certificateX = enumer.Current;
            try
            {
              if (certificateX.PublicKey.Key is RSACryptoServiceProvider && certificateX.Issuer.Contains("CN=IGC") && certificateX.Issuer.Contains("OU=IdenTrust"))
              {
                X509Extension alt = certificateX.Extensions["Subject Alternative Name"];
                if (alt != null)
                {
                  // The formatted SAN is split on commas and each part trimmed, so "RFC822
                  // Name=A@B, DNS Name=x" yields the entry "RFC822 Name=A@B" and the address "a@b"
                  // after ToLower.
                  foreach (string alts in new System.Security.Cryptography.AsnEncodedData(alt.Oid, alt.RawData).Format(false).ToString().Trim().Split(',').Select(x => x.Trim()))
                    if (alts.StartsWith("RFC822 Name="))
                    {
                      string thisEmailAddress = alts.Substring("RFC822 Name=".Length).ToLower();
                      if (this._signerAuthenticationUserName.ToLower() == thisEmailAddress && EPCSNet.VerifyPublicKey(certificateX, true))
                        result.Add(certificateX);
                    }
                }
              }
            }
            catch (Exception)
            {
            }
          }
        }
        finally
        {
          // The store is closed even when Open or enumeration throws.
          store.Close();
        }
        return result;
      }
    }

    /// <summary>
    /// Returns the first filtered certificate whose private key is an RSA CSP key from the provider
    /// named in the condition and which passes chain validation with Verify(). A certificate whose
    /// private key cannot be read is skipped, and null means none qualifies.
    /// </summary>
    private X509Certificate2 FindFirstCertificateUSB()
    {
      foreach (var certificateX in CertificatesUSB)
      {
        try
        {
          RSACryptoServiceProvider rsap = certificateX.PrivateKey as RSACryptoServiceProvider;
          if (rsap != null && rsap.CspKeyContainerInfo.ProviderName == "eToken Base Cryptographic Provider" && certificateX.Verify())
          {
            return certificateX;
          }
        }
        catch (Exception )
        {
        }
      }

      return null;
    }

    /// <summary>
    /// Chooses an expiration in three passes, returning at the first hit. Pass one uses the same
    /// test as FindFirstCertificateUSB plus a parseable expiration, pass two drops the Verify()
    /// check, and pass three ignores the provider and takes the latest expiration among
    /// certificates already effective. Dates are parsed from culture-formatted local-time strings
    /// with DateTime.TryParse.
    /// </summary>
    public override DateTime? CertificateExpirationDate()
    {
      List<X509Certificate2> certs = CertificatesUSB;

      //first, get the first valid certificate from USB
      foreach (var certificateX in certs)
      {
        try
        {
          RSACryptoServiceProvider rsap = certificateX.PrivateKey as RSACryptoServiceProvider;
          DateTime expirationDate;
          if (rsap != null && rsap.CspKeyContainerInfo.ProviderName == "eToken Base Cryptographic Provider" && certificateX.Verify() && DateTime.TryParse(certificateX.GetExpirationDateString(), out expirationDate))
            return expirationDate; //return immediately
        }
        catch (Exception)
        {
        }
      }

      //next, get first certificate that is not a valid certificate
      foreach (var certificateX in certs)
      {
        try
        {
          RSACryptoServiceProvider rsap = certificateX.PrivateKey as RSACryptoServiceProvider;
          DateTime expirationDate;
          if (rsap != null && rsap.CspKeyContainerInfo.ProviderName == "eToken Base Cryptographic Provider" && DateTime.TryParse(certificateX.GetExpirationDateString(), out expirationDate))
            return expirationDate; //return immediately
        }
        catch (Exception)
        {
        }
      }

      //last, get the latest expiration of the certificates that are already effective
      DateTime? latestStillValidEffectiveDate = null;
      foreach (var certificateX in certs)
      {
        try
        {
          DateTime effectiveDate;
          DateTime expirationDate;
          // Includes certificates that have already expired, so with one certificate expired and
          // another expiring later, the later date is returned.
          if (DateTime.TryParse(certificateX.GetEffectiveDateString(), out effectiveDate) && effectiveDate <= DateTime.Now && DateTime.TryParse(certificateX.GetExpirationDateString(), out expirationDate))
          {
            if (!latestStillValidEffectiveDate.HasValue || latestStillValidEffectiveDate.Value < expirationDate)
              latestStillValidEffectiveDate = expirationDate;
          }
        }
        catch (Exception)
        {
        }
      }

      // Reached only when no filtered certificate is already effective with parseable dates,
      // including when the filtered list is empty.
      if (latestStillValidEffectiveDate.HasValue)
        return latestStillValidEffectiveDate.Value;

      //if the user has no valid certificate, return null

      return null;
    }

    /// <summary>
    /// Encrypts the UTF-8 bytes of the text with the certificate's public key using PKCS#1 v1.5
    /// padding, because fOAEP is false; ASCIIEncoding.UTF8 is simply Encoding.UTF8. RSA caps the
    /// plaintext at the key size in bytes minus 11, so a 2048-bit key accepts at most 245 bytes.
    /// </summary>
    public string EncryptString(X509Certificate2 cert, string plainText)
    {
      if (cert == null)
        throw new EPCSNetSignatureException("Certificate not specified");
      RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey.Key;
      if (rsa == null)
        throw new EPCSNetSignatureException("Certificate not specified");

      byte[] dataToEncrypt = ASCIIEncoding.UTF8.GetBytes(plainText);
      byte[] encryptedData = rsa.Encrypt(dataToEncrypt, false);
      return Convert.ToBase64String(encryptedData);
    }

    /// <summary>
    /// Reverses EncryptString: Base64 decode, RSA decrypt with the private key and the same
    /// padding, then UTF-8 decode. Text that is not valid Base64 throws FormatException.
    /// </summary>
    public string DecryptString(X509Certificate2 cert, string encryptedText)
    {
      if (cert == null)
        throw new EPCSNetSignatureException("Certificate not specified");
      RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PrivateKey;
      if (rsa == null)
        throw new EPCSNetSignatureException("Certificate not specified");

      byte[] encryptedData = Convert.FromBase64String(encryptedText);
      byte[] decryptedData = rsa.Decrypt(encryptedData, false);
      return ASCIIEncoding.UTF8.GetString(decryptedData);
    }

    /// <summary>
    /// The new value appears in signatures built by the next XmlSignData call.
    /// </summary>
    public override void ResetSigningInstance(string signingInstance)
    {
      _signingInstance = signingInstance;
    }

    public override void ResetDeviceAuthenticationUserName(string authenticationUserName)
    {
      _signerAuthenticationUserName = authenticationUserName;
    }

    #endregion EPCSNetDevice

    #region Authenticate
    /// <summary>
    /// Each call replaces any previously entered password.
    /// </summary>
    public override void EnterAuthenticationPassword(string AuthenticationPassword)
    {
      _AuthenticationPassword = EPCSNet.ConvertToSecureString(AuthenticationPassword);
    }

    /// <summary>
    /// Accepted so that all devices share one interface, but ignored because this device has no
    /// pin.
    /// </summary>
    public override void EnterAuthenticationPin(string AuthenticationPin)
    {
    }

    #endregion Authenticate

    #region Variables

    /// <summary>
    /// Attribute type used in the token certificate search in XmlSignData.
    /// </summary>
    private const int CKA_CERTIFICATE_CATEGORY = 135;

    private SecureString _AuthenticationPassword;

    private string _customerNumber = string.Empty;
    private string _signingInstance = string.Empty;
    private string _loggedOnUserName = string.Empty;
    private string _loggedOnUserDomain = string.Empty;
    private string _loggedOnUserWorkstation = string.Empty;
    private Guid _userPRMUid = Guid.Empty;
    private string _userPRMUserName = string.Empty;
    private Guid _signerUid = Guid.Empty;
    private string _signerSID = string.Empty;
    private string _signerUserName = string.Empty;
    private string _signerLastName = string.Empty;
    private string _signerFirstName = string.Empty;
    private string _signerAuthenticationUserName = string.Empty;
    private string _signerDEA = string.Empty;

    #endregion Variables
  }
}
