/*
 * Turns an authenticated identity into a principal for the remoting sink: OnAuthenticate wraps the
 * incoming identity in a CustomPrincipal, whose role check grants only the role "Employee".
 */
using System;
using System.Security.Principal;

using F2FRemSecSink;

namespace DDSClientServices
{
    public class AuthenticationHandler : IWindowsAuthentication
    {        

        public AuthenticationHandler()
        {
        }

        public void OnAuthenticate(IIdentity identity, out IPrincipal user)
        {
            user = new CustomPrincipal(identity);
        }
        
    }

    public class CustomPrincipal : IPrincipal
    {
        private IIdentity _identity;
        public CustomPrincipal(IIdentity identity)
        {
            _identity = identity;
        }

        public IIdentity Identity
        {
            get
            {
                return _identity;
            }
        }

        public bool IsInRole(string role)
        {
            bool bReturn = false;
            
            // string.Equals here is ordinal and case-sensitive, so "employee" or a null role
            // returns false.
            if (string.Equals("Employee", role))
                bReturn = true;

            return bReturn;            
        }
    }   
}
