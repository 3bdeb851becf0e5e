/*
 * Client side of a remoting link to a DDSClientRemotingServerImpl. Init loads remoting settings
 * from DDSClientServices.config beside this assembly, gets a tcp proxy on port 8085 of the given
 * host, and configures the client security sink attached to that proxy. The four
 * DDSClientPeerServices_ methods send delete, restore, backup and primary-server requests through
 * that one proxy, which is the only state they share. Init must succeed first; until then each of
 * those methods returns a fixed value without calling out. Exceptions from the remote call become
 * the DDS_ESOFTIPC error text, so callers always get a string back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Collections;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using F2FSSPIImpl;
using F2FRemSecSink;
using DorsaLix;


namespace DDSClientServices
{
	public class DDSClientPeerRemotingServices
	{
		/// <summary>
		/// Proxy set by Init. It stays null if creation threw, and every forwarding method checks
		/// for that before calling.
		/// </summary>
		private DDSClientRemotingServerImpl m_RemotingServerImplObj;

		//Security Info
		private bool   m_bTCP;
		private string m_szSecurityPackage;
		private bool   m_bCustomServerPrincipalNameEnabled;
		private bool   m_bCustomServerPrincipalNameChecked;
		private string m_szServerPrincipalName;
		private string m_szAuthLevel;
		private string m_szImpersonationLevel;
		private bool   m_bLogging;
		private string m_szLogDirectory;

		/// <summary>
		/// Sets the values that CreateDDSClientRemotingServerImpl turns into sink properties: NTLM
		/// package, per-call authentication, Impersonate level, no custom principal name, logging
		/// off and tcp transport.
		/// </summary>
		public DDSClientPeerRemotingServices()
		{
			m_bTCP                             = true;
			m_szSecurityPackage                = "NTLM";
			m_bCustomServerPrincipalNameEnabled = false;
			m_bCustomServerPrincipalNameChecked = false;
			m_szServerPrincipalName            = "";
			m_szAuthLevel                      = "Call";
			m_szImpersonationLevel             = "Impersonate"; 
			m_bLogging = false;
			m_szLogDirectory                   = "";
		}

		public bool Init ( String szIP, ref String szErrorMsg )
		{
			bool bSuccess = false;

			try 
			{
				//Establish a communication channel
				// use .config file
                DirectoryInfo di = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);
                // Location is the assembly file's path, so Parent is its folder; the config file
                // is looked up there and not in the working directory.
                string szCurrentDir = di.Parent.FullName;
                String szPath = String.Format("{0}\\{1}", szCurrentDir, "DDSClientServices.config");
				try
				{
                    // A missing or bad config file is ignored and the proxy is still built over
                    // whatever channels are already registered. A channel without the security
                    // sink then fails in CreateDDSClientRemotingServerImpl.
                    RemotingConfiguration.Configure(szPath);
				}
				catch( Exception )
				{
				}

				// Create the object
				m_RemotingServerImplObj = CreateDDSClientRemotingServerImpl( szIP, "8085" );
				// Reached only if the proxy was built and its sink configured. Any throw before
				// this leaves bSuccess false and puts the exception text in szErrorMsg.
				bSuccess = true;
			}
			catch( Exception e )
			{
                szErrorMsg = e.ToString();
                Console.WriteLine(e.ToString());
			}

			return bSuccess;
		}


		/// <summary>
		/// Builds the proxy and copies the security settings onto its client sink. It throws on an
		/// unrecognized package, authentication level or impersonation string.
		/// </summary>
		private DDSClientRemotingServerImpl CreateDDSClientRemotingServerImpl(String szServerHost, String szPort) {

			DDSClientRemotingServerImpl retvalDDSClientRemotingObj;

			String svcLocator;
			if (m_bTCP) {
				svcLocator = String.Format("tcp://{0}:{1}/DDSClientServices/DDSClientRemotingServerImpl.rem", szServerHost, szPort);
			}
			else {
				svcLocator = String.Format("http://{0}/Microsoft.Samples.Runtime.Remoting.Security.Sample.OpenFile/Foo.rem", szServerHost);
			}
			// Activator.GetObject only builds a proxy and does not contact the server, so an
			// unreachable host shows up on the first remote call and not here.
			retvalDDSClientRemotingObj = (DDSClientRemotingServerImpl) Activator.GetObject(typeof(DDSClientRemotingServerImpl), "tcp://"+szServerHost+":8085/DDSClientRemotingServerImpl");
			IDictionary props = ChannelServices.GetChannelSinkProperties(retvalDDSClientRemotingObj);
			// The sink is found in the proxy's channel sink properties under the SecuritySinkKey
			// type. If there is no such entry, clientSecSink is null, the next assignment throws,
			// and Init reports the error.
			IClientSecurity clientSecSink =  (IClientSecurity) props[typeof(F2FRemSecSink.SecuritySinkKey)];


			//
			// Set genral security properties
			//  
			// Security package
			if (m_szSecurityPackage == "Negotiate") 
			{
				clientSecSink.SecurityPackage = Credential.Package.Negotiate;
			}
			else if (m_szSecurityPackage == "Kerberos" ) 
			{
				clientSecSink.SecurityPackage = Credential.Package.Kerberos;
			}
			else if (m_szSecurityPackage == "NTLM" ) 
			{
				clientSecSink.SecurityPackage = Credential.Package.NTLM;
			}
			else
			{
				throw new Exception("CreateFoo: Unknown security package"); 
			}

			// Server principal name
			String szServerPrincipalName = null;
			// A custom principal name is used only when both flags are set; otherwise the sink
			// receives null.
			if (m_bCustomServerPrincipalNameEnabled && m_bCustomServerPrincipalNameChecked)
			{
				szServerPrincipalName = m_szServerPrincipalName;
			}
			clientSecSink.ServerPrincipalName =  szServerPrincipalName;

			// Authentication level
			if (m_szAuthLevel == "Call")
			{
				clientSecSink.AuthenticationLevel = F2FRemSecSink.SecSink.AuthenticationLevel.Call;
			}
			else if (m_szAuthLevel == "PacketIntegrity")
			{
				clientSecSink.AuthenticationLevel = F2FRemSecSink.SecSink.AuthenticationLevel.PacketIntegrity;
			}
			else if (m_szAuthLevel == "PacketPrivacy")
			{
				clientSecSink.AuthenticationLevel = F2FRemSecSink.SecSink.AuthenticationLevel.PacketPrivacy;
			}
			else
			{
				throw new Exception("CreateFoo: Unknown authentication level");
			}

			// Impersonation level
			if (m_szImpersonationLevel == "Identify")
			{
				clientSecSink.ImpersonationLevel =  F2FRemSecSink.SecSink.ImpersonationLevel.Identify;
			}
			else if (m_szImpersonationLevel == "Impersonate")
			{
				clientSecSink.ImpersonationLevel =  F2FRemSecSink.SecSink.ImpersonationLevel.Impersonate;
			}
			else if (m_szImpersonationLevel == "Delegate")
			{
				clientSecSink.ImpersonationLevel =  F2FRemSecSink.SecSink.ImpersonationLevel.Delegate;
			}
			else
			{
				throw new Exception("CreateFoo: Unknown impersonation level");
			}


			// The same sink object must also implement ILoggingSink, or this cast throws
			// InvalidCastException.
			ILoggingSink loggingSink = (ILoggingSink) clientSecSink;
			if (m_bLogging)
			{
				loggingSink.EnableLogging(m_szLogDirectory);
			}
			else
			{
				loggingSink.DisableLogging();
			}
	
			return retvalDDSClientRemotingObj;
		}

		public string DDSClientPeerServices_DeleteFile(string szData)
		{
			// With no proxy this returns an empty string rather than an error text, unlike
			// DDSClientPeerServices_RestoreFile.
			if (m_RemotingServerImplObj == null)
			{
				// Probably caught exception earlier..
				return "";
			}

			string szError;
			try
			{
				F2FSSPIImpl.Credential.Package securityPackage;
				szError = m_RemotingServerImplObj.DDSClientDeleteFile( szData, out securityPackage );
			}
			catch (Exception )
			{
				// Any exception from the proxy call, including channel or authentication failures,
				// becomes the DDS_ESOFTIPC error string.
				szError = DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ESOFTIPC );
			}

			return szError;
		}

		public string DDSClientPeerServices_RestoreFile(string szData, bool bPreview)
		{
			// Call remote object to queue the file
			if (m_RemotingServerImplObj == null)
			{
				// Probably caught exception earlier...
				return "DDS Error: Remoting services not initialized";
			}

			try
			{
				// The server's reply text is returned unchanged; bPreview decides on the server
				// side whether a preview or a restore job is queued.
				return m_RemotingServerImplObj.DDSClientRestoreFile( szData, bPreview );
			}
			catch( Exception e )
			{
				Console.WriteLine( e.ToString() );
				return DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ESOFTIPC );
			}
		}

		public string DDSClientPeerServices_BackupFile(string szData)
		{
			// Call remote object to queue the file
			if (m_RemotingServerImplObj == null)
			{
				// Probably caught exception earlier..
				return "";
			}


			string szError;
			try
			{
				F2FSSPIImpl.Credential.Package securityPackage;
				szError = m_RemotingServerImplObj.DDSClientBackupFile( szData, out securityPackage );
			}
			catch (Exception )
			{
				// Same mapping as for delete: any exception from the call becomes the DDS_ESOFTIPC
				// text.
				szError = DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ESOFTIPC );
			}

			return szError;
		}


		public string DDSClientPeerServices_GetRemotePrimaryDDSServer()
		{
			if (m_RemotingServerImplObj == null)
			{
				return DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ESOFTIPC );
			}

			// Set to the error text before the call; the catch assigns the same text, so only a
			// completed call changes it.
			String szPrimaryServer = DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ESOFTIPC );
			try
			{
				szPrimaryServer = m_RemotingServerImplObj.DDSClientGetPrimaryDDSServer( );
			}
			catch
			{
				szPrimaryServer = DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ESOFTIPC );
			}

			return szPrimaryServer;
		}


	}
}
