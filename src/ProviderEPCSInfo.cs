using System;
using Neo.Core;

namespace cyviRix.EPCS
{
    /// <summary>
    /// The EPCS fields of a provider, copied from its ProviderEPCS record by EPCSNet.ProviderEPCSToInfo.
    /// </summary>
    public class ProviderEPCSInfo
    {
        public ObjectContext Context { get; set; }
        public bool IsCreated { get; set; }
        public Guid ProviderUid { get; set; }
        public string AuthenticationUserName { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string DEA { get; set; }
        public string DigitalSignatureXML { get; set; }
    }
}
