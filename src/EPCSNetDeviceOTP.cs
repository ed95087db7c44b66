/*
 * Implements the one-time-password signing device, where a remote service computes the signatures
 * and this class only builds the request and decorates the reply. The constructor copies signer
 * and session context from the parameters, the two Enter methods store the secrets as
 * SecureString, and XmlSignData sends both secrets together with every item to sign in a single
 * synchronous request. The reply is checked for failure at three levels, unwrapped, and each
 * returned DigitalSignature element is stamped with the local context fields. XmlSignData checks
 * only the authentication user name up front; it does not consult HasAllAuthenticationInput before
 * placing both secrets in the request.
 */
using System;
using System.Collections.Generic;
using System.Security;
using cyviRix.FrameworkBO.Util;
using System.Security.Cryptography.X509Certificates;
using AppService.Core.Models.EPCS;
using System.Xml.Linq;
using System.Xml.XPath;
using System.DirectoryServices.AccountManagement;
using cyviRix.Framework.Xml;
using cyviRix.Framework.Context;
using cyviRix.Framework.Encryption;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Util;
using cyviRix.Framework.Services;


namespace cyviRix.EPCS
{
  public class EPCSNetDeviceOTP : EPCSNetDevice, IDisposable
  {
    /// <summary>
    /// Copies every context value from parms once; afterwards only the signing instance and the
    /// authentication user name can change, through the two Reset methods.
    /// </summary>
    public EPCSNetDeviceOTP(EPCSNetDeviceParameters parms)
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
    /// Drops the references to both stored secrets, so HasAnyAuthenticationInput reports false
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
      _AuthenticationPassword = null;
      _AuthenticationPin = null;
    }

    /// <summary>
    /// Static description of this device type: OTP asks the user for both a password and a pin,
    /// unlike the USB device whose HasPin is false.
    /// </summary>
    public static EPCSNetDeviceConfiguration DeviceConfiguration
    {
      get
      {
        return new EPCSNetDeviceConfiguration()
        {
          PinType = AppService.Core.Models.EPCS.PinTypeEnum.OTP,
          PinTypeName = "OTP",
          IsSelectable = true,
          HasPassword = true,
          HasPin = true,
        };
      }
    }

    #region EPCSNetDevice

    public override PinTypeEnum PinType { get { return PinTypeEnum.OTP; } }

    /// <summary>
    /// Signing needs both secrets, so complete input means both are set, while any single one
    /// counts as partial input below.
    /// </summary>
    public override bool HasAllAuthenticationInput
    {
      get { return _AuthenticationPassword != null && _AuthenticationPin != null; }
    }

    public override bool HasAnyAuthenticationInput
    {
      get { return _AuthenticationPassword != null || _AuthenticationPin != null; }
    }

    /// <summary>
    /// OTP signs remotely with no locally stored certificate, so there is never an expiration date
    /// to report.
    /// </summary>
    public override DateTime? CertificateExpirationDate()
    {
      return null;
    }

    /// <summary>
    /// Throws EPCSNetSignatureException before any network call when no authentication user name is
    /// set, for example after ResetDeviceAuthenticationUserName with an empty string.
    /// </summary>
    public override List<XElement> XmlSignData(PRMServerContext serverContext, ICorepointClientUtil CorepointClientUtil, Dictionary<Guid, string> dataToSign, string challengeText)
    {
      if (string.IsNullOrEmpty(_signerAuthenticationUserName))
        throw new EPCSNetSignatureException("OTP Exception. Authentication UserName not set.");

      // create authentication xml
      XDocument authenticationXml = XDocument.Parse("<results/>");
      // The secrets leave SecureString only here, as plain text element values inside the request
      // body.
      authenticationXml.Root.Add(
        new XElement("email", _signerAuthenticationUserName),
        new XElement("password", EPCSNet.ConvertToUnsecureString(_AuthenticationPassword)),
        new XElement("pincode", EPCSNet.ConvertToUnsecureString(_AuthenticationPin))
        );

      // add each data to be signed
      foreach (var dataKVP in dataToSign)
      {
        // Adds one DataToSign child per dictionary entry, carrying the Guid key as
        // SignatureObjectUid; an empty dictionary still sends a request holding only the
        // credentials.
        authenticationXml.Root.Add(
          new XElement("DataToSign",
            new XElement("SignatureObjectUid", dataKVP.Key),
            new XElement("data", dataKVP.Value)));
      }

      // Create the actual request document that wraps the authentication xml
      XDocument requestXml = XDocument.Parse("<request/>");
      // The authentication document is added as a string, so contents holds escaped XML text
      // rather than child elements; a fresh RequestId Guid is generated on every call.
      requestXml.Root.Add(
        new XElement("action", "eRxOneTimePassword"),
        new XElement("RequestId", Guid.NewGuid().ToString()),
        new XElement("contents", authenticationXml.ToString())
        );

      // Blocks until the reply arrives; the action name is passed both as an argument and inside
      // the request element.
      string strSoapOutput = CorepointClientUtil.SendSyncCorepointMessage(serverContext, "eRxOneTimePassword", requestXml.ToString());

      XDocument responseXml = XDocument.Parse(strSoapOutput);
      // A missing status element defaults to an empty string and is treated as a failure, just
      // like any status other than success.
      if (responseXml.GetElementValue<string>("//response/status", string.Empty) != "success")
      {
        throw new EPCSNetSignatureException("OTP Exception. " + responseXml.GetElementValue<string>("//response/contents", string.Empty));
      }

      // Throw any exceptions returned by the server
      string errorType = responseXml.GetElementValue<string>("//Exception/Type", string.Empty);
      if (!string.IsNullOrEmpty(errorType))
      {
        string errorDetail = responseXml.GetElementValue<string>("//Exception/Message", string.Empty);
        // Hands the remote exception type and message to the shared helper that maps them to a
        // local exception.
        EPCSNet.RethrowRemoteSignatureException(errorType, errorDetail);
      }

      // The contents element holds a second XML document as text, so it is parsed again and
      // replaces responseXml; an empty contents makes XDocument.Parse throw.
      responseXml = XDocument.Parse(responseXml.GetElementValue<string>("//contents", string.Empty));

      string errorText = responseXml.GetElementValue<string>("//Error", string.Empty);
      if (!string.IsNullOrEmpty(errorText))
      {
        throw new EPCSNetSignatureException("OTP Login Error: " + errorText);
      }

      // Process the signature xml, pushing the DigitalSignature elements up a level
      // NOTE that the x509Data element is not included since OTP does not use a stored certificate.

      List<XElement> result = new List<XElement>();
      foreach (XElement digitalSignatureXml in responseXml.XPathSelectElements("//DigitalSignature"))
      {
        // Inserts CustomerNumber and SigningInstance directly after the second child node, so the
        // first two returned nodes keep their position; this relies on every returned signature
        // having at least two child nodes.
        digitalSignatureXml.FirstNode.NextNode.AddAfterSelf(
          new XElement("CustomerNumber", _customerNumber),
          new XElement("SigningInstance", _signingInstance));
        // The remaining context fields are appended at the end in the same order the USB device
        // writes them; PinType is serialized as the enum name OTP.
        digitalSignatureXml.Add(
          new XElement("PinType", PinTypeEnum.OTP),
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
          new XElement("SignerDEA", _signerDEA)
          );

        // The elements are returned still attached to the parsed response document.
        result.Add(digitalSignatureXml);
      }

      return result;
    }

    /// <summary>
    /// The new value takes effect in signatures produced by the next XmlSignData call, without
    /// rebuilding the device.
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

    public override void EnterAuthenticationPin(string AuthenticationPin)
    {
      _AuthenticationPin = EPCSNet.ConvertToSecureString(AuthenticationPin);
    }
    #endregion Authenticate

    #region Variables
    private SecureString _AuthenticationPassword;
    private SecureString _AuthenticationPin;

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
