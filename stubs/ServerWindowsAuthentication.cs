// Stand-in for the application server's Windows domain sign-in: checks a domain, user name and password
// against the Windows accounts that the server context holds, in place of the domain controller.
using System;
using System.Linq;
using cyviRix.Framework.Context;

namespace cyviRix.Framework.Security.Authorization
{
    public class ServerWindowsAuthentication
    {
        private readonly PRMServerContext _serverContext;

        public ServerWindowsAuthentication(PRMServerContext serverContext)
        {
            _serverContext = serverContext;
        }

        /// <summary>
        /// Item1: whether the sign-in succeeded; Item2 and Item3: the type name and message of an exception
        /// for the caller to rethrow, empty where there is none. The last argument is not used here.
        /// </summary>
        public Tuple<bool, string, string> AuthenticateUser(string domain, string userName, string password, string options)
        {
            bool authenticated = _serverContext.WindowsAccounts.Any(a =>
                String.Equals(a.Item1, domain, StringComparison.OrdinalIgnoreCase) &&
                String.Equals(a.Item2, userName, StringComparison.OrdinalIgnoreCase) &&
                a.Item3 == password);
            return Tuple.Create(authenticated, String.Empty, String.Empty);
        }
    }
}
