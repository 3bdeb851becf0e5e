// STAND-IN: the SSPI wrapper (Windows sign-in) is not to be had here. This holds only the member the
// code uses, the names of the security packages a remoting caller may ask for; nothing signs in.
namespace F2FSSPIImpl
{
	public class Credential
	{
		public enum Package
		{
			Negotiate,
			Kerberos,
			NTLM
		}
	}
}
