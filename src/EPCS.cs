/*
 * Declares the shared types for the EPCS code: a one-value amendment kind, four exception classes
 * that carry only a message, and two structs of public fields. Because the structs are value
 * types, each assignment or argument passes a copy, and any field left unset keeps its default:
 * null for strings, false for flags and Guid.Empty for ids.
 */
using AppService.Core.Models.EPCS;
using cyviRix.Prm.BusinessObject;
using System.Runtime.Serialization;

namespace cyviRix.EPCS
{
    public enum AmendTypeEnum
    {
        AddDevice
    }

    /// <summary>
    /// Each of the four exceptions derives directly from System.Exception, so a catch for one type
    /// won't catch the others.
    /// </summary>
    public class EPCSNetPRMLoginException : System.Exception, ISerializable
    {
        public EPCSNetPRMLoginException(string msg) : base(msg)
        {
        }
    }

    public class EPCSNetTFALoginException : System.Exception, ISerializable
    {
        public EPCSNetTFALoginException(string msg) : base(msg)
        {
        }
    }

    public class EPCSNetSignatureException : System.Exception, ISerializable
    {
        public EPCSNetSignatureException(string msg) : base(msg)
        {
        }
    }

    public class EPCSNetAuditException : System.Exception, ISerializable
    {
        public EPCSNetAuditException(string msg) : base(msg)
        {
        }
    }

    public struct EPCSNetDeviceConfiguration
    {
        public PinTypeEnum PinType;
        public string PinTypeName;
        public bool IsSelectable;
        public bool HasPassword;
        public bool HasPin;
    }

    /// <summary>
    /// The logged-on user's fields and the signer's fields are set separately, so the two
    /// identities can differ.
    /// </summary>
    public struct EPCSNetDeviceParameters
    {
        public string CustomerNumber;
        public string SigningInstance;
        public string LoggedOnUserName;
        public string LoggedOnUserDomain;
        public string LoggedOnUserWorkstation;
        public System.Guid UserPRMUid;
        public string UserPRMUserName;
        public string SignerSID;
        public System.Guid SignerUid;
        public string SignerUserName;
        public string SignerLastName;
        public string SignerFirstName;
        public string SignerAuthenticationUserName;
        public string SignerDEA;
        public string DisplayText;
    }
}
