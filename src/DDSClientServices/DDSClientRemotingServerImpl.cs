/*
 * Server object published through .NET remoting that turns client requests into jobs for a backup
 * engine reached over the SendToIPC channel. Each file request reads the caller's security
 * context, opens the IPC channel, checks the caller's access to the named file against a security
 * descriptor fetched from the engine, then sends a tagged job text such as "BACKUP_JOB\n" plus the
 * path and returns the engine's reply. The Win32 declarations and mapping structs exist for that
 * check, which runs AccessCheck against the current thread token. m_ipcSendTo is shared by all
 * requests, and every normal return after a successful OpenIPC calls CloseIPC.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using F2FSSPIImpl;
using F2FRemSecSink;
using DDSSendToHelperLibrary;
using System.IO;
using System.Runtime.InteropServices;
using DorsaLix;


namespace DDSClientServices
{
	/// <summary>
	/// Matches the Win32 mapping of four DWORD rights that AccessCheck uses to turn generic bits
	/// into specific ones. Sequential layout keeps the field order for marshaling.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct _GENERIC_MAPPING 
	{
		public UInt32 GenericRead;
		public UInt32 GenericWrite;
		public UInt32 GenericExecute;
		public UInt32 GenericAll;
	};

	/// <summary>
	/// Fixed-size buffer for AccessCheck's privilege output: two DWORDs plus 2048 inline DWORDs, so
	/// Marshal.SizeOf gives 8 + 2048*4 = 8200 bytes. ValidateSecurity passes that size as the
	/// buffer length.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct _PRIVILEGE_SET 
	{
		public UInt32  PrivilegeCount;
		public UInt32  Control;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=2048)] 
		public UInt32[] Privilege;
	};


	class Win32AccessCheck
	{
		public const UInt32 INVALID_HANDLE_VALUE =  0xffffffff;

		/// <summary>
		/// Custom right bits, used with the generic mapping built in ValidateSecurity.
		/// </summary>
		public const uint ACCESS_READ	 = 1;
		public const uint ACCESS_WRITE	 = 2;
		public const uint ACCESS_DELETE = 0x00010000;	// the standard DELETE right


		public const uint TOKEN_ALL_ACCESS = 0xF01FF;

		[DllImport("Kernel32.dll")]   /* Winbase.h && Kernel32.lib && Kernel32.dll */
		public static extern IntPtr GetCurrentThread(); 

		[DllImport("Advapi32.dll")] /* WinBase.h && Advapi32.lib && Advapi32.dll*/
		public static extern bool OpenThreadToken(IntPtr ThreadHandle, 
			uint DesiredAccess, 
			bool OpenAsSelf, 
			ref IntPtr TokenHandle
			);

		[DllImport("Kernel32.dll")] /*  WinBase.h  && Kernel32.lib && Kernel32.dll */
		public static extern bool    CloseHandle(IntPtr hObject); 

		/// <summary>
		/// The security descriptor is passed as a raw pointer to bytes pinned by ValidateSecurity;
		/// AccessStatus receives whether the requested rights were granted.
		/// </summary>
		[DllImport("Advapi32.dll")] /* WinBase.h && Advapi32.lib && Advapi32.dll */
		public static unsafe extern bool AccessCheck( 
			byte *pSecurityDescriptor, 
			IntPtr ClientToken, 
			uint /* DWORD */ DesiredAccess, 
			ref _GENERIC_MAPPING GenericMapping, 
			ref _PRIVILEGE_SET PrivilegeSet, 
			ref uint/* DWORD */ PrivilegeSetLength, 
			ref uint/* DWORD */ GrantedAccess, 
			ref bool AccessStatus 
			);

		[DllImport("Kernel32.DLL", SetLastError=true)]
		public static extern uint GetLastError();
	}

	/// 
	/// This is the remote object that is being made available through .Net remoting
	/// 
	public class DDSClientRemotingServerImpl  : System.MarshalByRefObject
	{
		/// <summary>
		/// Shared by every request on this object; each request opens it before use and closes it
		/// afterwards.
		/// </summary>
		private DDSSendToHelperLibrary.SendToIPC m_ipcSendTo = new DDSSendToHelperLibrary.SendToIPC();

		public DDSClientRemotingServerImpl()
		{
		}

		/// <summary>
		/// Reads the IServerSecurity stored in the call context under "SecurityCallContext" and
		/// returns its package and caller name, plus the name of the current thread's Windows
		/// identity. If the entry is missing or of another type, the exception is caught, the
		/// outputs get Negotiate and empty names, and false is returned.
		/// </summary>
		private bool Impersonate( out F2FSSPIImpl.Credential.Package securityPackage, out string szCallerIdentity, out string szThreadIdentity )
		{
			bool bSuccess = false;

			try
			{
                IServerSecurity iss = (F2FRemSecSink.IServerSecurity)CallContext.GetData("SecurityCallContext");

				securityPackage = iss.SecurityPackage;
				szCallerIdentity = iss.CallerName;

				WindowsIdentity wi = WindowsIdentity.GetCurrent();
				szThreadIdentity = wi.Name;

				bSuccess = true;
			}
			catch(Exception )
			{
				securityPackage = F2FSSPIImpl.Credential.Package.Negotiate;
				szCallerIdentity = "";
				szThreadIdentity = "";
			}

			return bSuccess;
		}

		public string DDSClientDeleteFile(string szData, out F2FSSPIImpl.Credential.Package securityPackage)
		{
			// Impersonate caller
			string szCallerIdentity;
			string szThreadIdentity;
			// Fails the request before any IPC when no security context came with the call.
			if (!Impersonate( out securityPackage, out szCallerIdentity, out szThreadIdentity ))
			{
				return "DDS Error: Impersonation failed in DDSCleintDeleteFile";
			}

			// Open IPC to the backup engine.
			// open the appropriate IPC channel
			if (!m_ipcSendTo.OpenIPC(true))
			{
				return DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ECONNFAILED );;
			}

			// ValidateSecurity sends its own job over the channel, so it must run after OpenIPC;
			// "delete" asks for the standard DELETE right.
			DDSErrors.DDSERROR retval = ValidateSecurity(szData,"delete");
			if( retval != DDSErrors.DDSERROR.DDS_NOERROR )
			{
				m_ipcSendTo.CloseIPC();
				return DorsaLix.DDSErrors.GetErrorString( retval);
			}

			// The job text is the tag line followed by the caller's data, for example
			// "DELETE_JOB\nC:\\a.txt" for the path C:\\a.txt.
			string szBackupData = "DELETE_JOB\n" + szData;
			string szReturnInfo = "";

			bool bRetval;

			bRetval = m_ipcSendTo.SignalBackupRequired( szBackupData, ref szReturnInfo );

			// The engine's reply text is what gets returned, error or not; bRetval only classifies
			// it.
			if (bRetval && !DorsaLix.DDSErrors.IsError( szReturnInfo) )
			{
				bRetval = true;
			}
			else
			{
				bRetval = false;
			}


			m_ipcSendTo.CloseIPC();

			return szReturnInfo;
		}

		public string DDSClientRestoreFile(string szData, bool bPreview)
		{
			F2FSSPIImpl.Credential.Package securityPackage;
			string szCallerIdentity;
			string szThreadIdentity;
			if (!Impersonate( out securityPackage, out szCallerIdentity, out szThreadIdentity ))
			{
				return "DDS Error: Impersonation failed in DDSCleintDeleteFile";
			}

			// Open IPC to the backup engine.
			// open the appropriate IPC channel
			if (!m_ipcSendTo.OpenIPC(true))
			{
				return DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ECONNFAILED );;
			}


			DDSErrors.DDSERROR retval = ValidateSecurity(szData,"read");
			if( retval != DDSErrors.DDSERROR.DDS_NOERROR )
			{
				m_ipcSendTo.CloseIPC();
				return DorsaLix.DDSErrors.GetErrorString( retval);
			}

			string szBackupData;
			// bPreview only picks the job tag; both kinds of job need read access alone.
			if( bPreview == true )
			{
				szBackupData = "PREVIEW_JOB\n";
			}
			else
			{
				szBackupData = "RESTORE_JOB\n";
			}

			szBackupData += szData;
			
			// Starts as an error text, so unless SignalBackupRequired assigns szReturnInfo, the
			// caller gets an error string rather than an empty one.
			string szReturnInfo = "DDS Error: Pre-IPC Send To";
			bool bRetval;
			bRetval = m_ipcSendTo.SignalBackupRequired( szBackupData, ref szReturnInfo );

			if (bRetval && !DorsaLix.DDSErrors.IsError( szReturnInfo ) )
			{
				bRetval = true;
			}
			else
			{
				bRetval = false;
			}


			m_ipcSendTo.CloseIPC();

			return szReturnInfo;
		}


		public string DDSClientBackupFile(string szData, out F2FSSPIImpl.Credential.Package securityPackage)
		{
			// Impersonate caller
			string szCallerIdentity;
			string szThreadIdentity;

			if (!Impersonate( out securityPackage, out szCallerIdentity, out szThreadIdentity ))
			{
				return "DDS Error: Impersonation failed in DDSClientBackupFile";
			}

			// Check that we actually have read access for the file
			FileStream fs = null;
			try
			{
				// Opening the file for read under the thread's identity is a direct check done
				// before the descriptor-based one. Access denial maps to DDS_EACCESS; any other
				// failure, such as a missing file, maps to DDS_EFILEOPEN.
				fs = File.Open( szData, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				fs.Close();
			}
			catch( UnauthorizedAccessException unauthorizedException )
			{
				Console.WriteLine( unauthorizedException.ToString() );
				return DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_EACCESS );
			}
			catch (Exception e)
			{
				Console.WriteLine( e.ToString() );
				return DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_EFILEOPEN );
			}


			// Open IPC to the backup engine.
			// open the appropriate IPC channel
			if (!m_ipcSendTo.OpenIPC(true))
			{
				return DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ECONNFAILED );
			}

			DDSErrors.DDSERROR retval = ValidateSecurity(szData,"read");
			if( retval != DDSErrors.DDSERROR.DDS_NOERROR )
			{
				m_ipcSendTo.CloseIPC();
				return DorsaLix.DDSErrors.GetErrorString( retval);
			}

			String szBackupData = "BACKUP_JOB\n" + szData;
			String szReturnInfo = "";
				
			bool bRetval;
			bRetval = m_ipcSendTo.SignalBackupRequired( szBackupData, ref szReturnInfo );

			if (bRetval && !DorsaLix.DDSErrors.IsError( szReturnInfo ) )
			{
				bRetval = true;
			}
			else
			{
				bRetval = false;
			}

			m_ipcSendTo.CloseIPC();

			return szReturnInfo;
		}

		/// <summary>
		/// Returns DDS_NOERROR only when the engine reports no descriptor or AccessCheck grants
		/// dwDesiredAccess. If the descriptor request itself fails, the starting
		/// DDS_EGENERALFAILURE is returned.
		/// </summary>
		private DDSErrors.DDSERROR ValidateSecurity(string szData,string szSecType)
		{
			//Let's find out the type of the job and the file name to read
			DDSErrors.DDSERROR retvalue = DDSErrors.DDSERROR.DDS_EGENERALFAILURE;
			UInt32/*DWORD*/ dwDesiredAccess = 0;
			_GENERIC_MAPPING genericMap = new _GENERIC_MAPPING();
	
			//Windows generic access writes should be set, but no execute writes.
			genericMap.GenericRead = Win32AccessCheck.ACCESS_READ;
			genericMap.GenericWrite = Win32AccessCheck.ACCESS_WRITE;
			genericMap.GenericExecute = 0;
			// GenericAll maps to read|write = 3; generic execute maps to no rights.
			genericMap.GenericAll = Win32AccessCheck.ACCESS_READ | Win32AccessCheck.ACCESS_WRITE;
	
			//We will convert szSecType to a bit mask to send to AccessCheck(). This means the app's job has to
			//initially declare what security it wants. AccessCheck() will determine if this security is granted.
			if (szSecType.IndexOf("read")!=-1)
			{
				// The checks are not exclusive and each assignment replaces the previous one, so
				// the last matching word wins: "read write" yields ACCESS_WRITE, and a type
				// containing none of the words leaves 0.
				dwDesiredAccess=Win32AccessCheck.ACCESS_READ;
			}
			if (szSecType.IndexOf("write")!=-1)
			{
				dwDesiredAccess=Win32AccessCheck.ACCESS_WRITE;
			}
			if (szSecType.IndexOf("delete")!=-1)
			{
				dwDesiredAccess=Win32AccessCheck.ACCESS_DELETE;
			}

			// Asks the engine for the file's security descriptor, which comes back as raw bytes in
			// bdata.
			string szBackupData = "GETFILESD_JOB\n" + szData;
			Byte [] bdata=null;
			//Get the security descriptor for this file from the backup service
			bool bRetVal =m_ipcSendTo.SignalBackupRequired(szBackupData,out bdata) ;

			if (bRetVal==true)
			{
				// The reply has three shapes: empty means the file has no access control, exactly
				// 4 bytes carry an error code, and any other length is used as the descriptor
				// itself.
				if ((bdata.Length>0) && (bdata.Length!=4))//4 means returned error code
				{
					// OpenThreadToken is called with OpenAsSelf true, so opening the token is
					// checked against the process identity. If the thread holds no token the call
					// fails and the result is DDS_EACCESSINIT.
					IntPtr hThread = Win32AccessCheck.GetCurrentThread();
					IntPtr hToken = IntPtr.Zero;
					//Open the caller's thread.
					if (Win32AccessCheck.OpenThreadToken(hThread, Win32AccessCheck.TOKEN_ALL_ACCESS, true, ref hToken) == true)
					{
						_PRIVILEGE_SET privSet = new _PRIVILEGE_SET();
						privSet.PrivilegeCount = 0;
						UInt32 privSetSize = (UInt32)Marshal.SizeOf(privSet);
						UInt32 dwGrantedAccess= 0;

						unsafe
						{
							//pin the sd array
							fixed(Byte *pArry=&(bdata[0]))
							{
								// bRetVal is reused as AccessStatus: the call's own return value
								// says whether the check ran, and bRetVal says whether access was
								// granted.
								if (Win32AccessCheck.AccessCheck(pArry, hToken, dwDesiredAccess, ref genericMap, 
									ref privSet, ref privSetSize, ref  dwGrantedAccess, ref bRetVal) == true)
								{
									if (bRetVal == true)//caller has access
									{
										retvalue = DDSErrors.DDSERROR.DDS_NOERROR;
									}
									else//caller does not have access
									{
										retvalue = DDSErrors.DDSERROR.DDS_EACCESS;
									}
								}
								else
								{
									UInt32 nError = Win32AccessCheck.GetLastError();
									retvalue = DDSErrors.DDSERROR.DDS_EACCESSINIT;
								}
							}
						}

						// The token handle is closed on every path where it was opened.
						Win32AccessCheck.CloseHandle(hToken);
					}
					else
					{
						retvalue = DDSErrors.DDSERROR.DDS_EACCESSINIT;
					}
				}
				else
				{
					if (bdata.Length==0)
					{
						//if bdata.Length==0, then it means the "protected" file has no access control.
						//This is not an error though...
						retvalue = DDSErrors.DDSERROR.DDS_NOERROR;
					}
					else//means we got back 4 bytes of the specific error
					{
						uint nErrorType = 0;
						int ii;
						uint uiTmp = 0;
						// Bytes are read from index 3 down, with a shift after each except the
						// last, so the code is little-endian: {0x05,0,0,0} gives 5 and {0,1,0,0}
						// gives 256.
						for(ii=3;ii>=0;ii--)
						{
							uiTmp = bdata[ii];
							nErrorType |= (uiTmp & 0x000000FF);
							if(ii!=0)
							{
								nErrorType = nErrorType << 8;
							}
						}

						int nError = (int) nErrorType;
						// The code is cast straight to DDSERROR, so the engine's numbers must
						// match that enum.
						retvalue = (DDSErrors.DDSERROR) nError;
					}
				}
			}

			return retvalue;
		}
		/// <summary>
		/// Unlike the file requests, this needs no caller context or access check; it sends a fixed
		/// INFO_JOB query and returns the reply text.
		/// </summary>
		public string DDSClientGetPrimaryDDSServer( )
		{
			if (!m_ipcSendTo.OpenIPC(true))
			{
				return DorsaLix.DDSErrors.GetErrorString( DDSErrors.DDSERROR.DDS_ECONNFAILED);
			}

			String szBackupData = "INFO_JOB\nPrimaryServer";
			String szReturnInfo = "";
				
			bool bRetval;
			bRetval = m_ipcSendTo.SignalBackupRequired( szBackupData, ref szReturnInfo );

			if (bRetval)
			{
				if (!DorsaLix.DDSErrors.IsError( szReturnInfo ) == true)
				{
					bRetval = true;
				}
				else
				{
					bRetval = false;
				}
			}

			m_ipcSendTo.CloseIPC();


			return szReturnInfo;
		}
	}
}
