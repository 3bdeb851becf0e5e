/*
 * Runs a small TCP server on its own thread that serves requests from programs on this machine to
 * map a share name to a local path, or to restore or back up a file through the client service.
 * Start launches the listener thread. That thread reads the port, opens one SendToIPC channel and
 * then serves connections one at a time, each through a fresh DDSClientMiniServerCommsEngine. The
 * engine reads a message header, picks a handler by message type and rewrites that same header
 * into the reply. Stop closes the shared listener socket, which ends the accept loop, and then
 * joins the thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using DorsaLix;
using DDSClientServices;
using DDSInteropServices;
using DDSSendToHelperLibrary;

namespace DDSClient
{
	/// <summary>
	/// Mini server that handles admin type client requests.
	/// </summary>
	public class DDSClientMiniServer
	{
		/// <summary>
		/// Set by Start and cleared by Stop; while it is non-null, a second Start does nothing.
		/// </summary>
		private Thread			oThread = null;
		/// <summary>
		/// Created and nulled by the listener thread but closed by Stop from another thread;
		/// closing it is the only way the blocking Accept loop ends.
		/// </summary>
		private Socket			listener = null;

		public DDSClientMiniServer()
		{
		}

		public void Start()
		{

			if(oThread != null)
				return;

			// The listener runs on a foreground thread, so it keeps the process alive until Stop
			// ends it.
			oThread = new Thread(new ThreadStart(this.DDSClientMiniServerListener));
			// The spin that follows returns once the thread is running or has already finished, so
			// Start never returns before the thread has begun.
			oThread.Start();
			while(!oThread.IsAlive && !oThread.Join(0));
		}

		public void Stop()
		{
			// This must happen before the Join: closing the socket makes the pending Accept throw,
			// so the loop exits; otherwise Join would wait forever.
			if(listener != null)
				listener.Close();

			if(oThread != null)
			{
				// Waits for the listener to close its IPC channel, so a later Start begins from a
				// clean state.
				oThread.Join();
				oThread = null;
			}

			Trace.WriteLine( "\nDDSServer::Stop exiting..." );
			
		}

		//---------------------------------------------------------------
		// Function         : DDSClientMiniServerListener()
		// Notes			: Mini Server for dealing with admin type client requests
		// If add any Listeners or change listener port make sure to update the Setup MSI
		//---------------------------------------------------------------
		public void DDSClientMiniServerListener()
		{
			// Default port, used when the registry gives no MiniServerPort value.
			int iPort = 11001;
			string regSubKey  = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
			bool writable = false;
			RegistryKey key = null;

			// Now open the DDS subkeys so we can read our config values
			try
			{
				// If the key is missing, key is null and the next line throws; the catch keeps the
				// default port.
				key = Registry.LocalMachine.OpenSubKey(regSubKey, writable);
				object iPortObj = key.GetValue("MiniServerPort");
				if(iPortObj != null)
					iPort = Convert.ToInt32(iPortObj);
				key.Close();
			}
			catch
			{
				// Do nothing because an exception will throw if the registry key does not exist
			}


			// One IPC channel serves every connection on this thread and is closed only after the
			// accept loop ends.
			SendToIPC ipcSendTo = new SendToIPC();
			ipcSendTo.OpenIPC(true);

			//
			// Create an IP end point so we can accept connections from clients wanting to backup 
			// Bind this to our listening socket
			//
			IPHostEntry IPHost = Dns.Resolve(Dns.GetHostName());
			// Binds to the first resolved address of this host rather than to every interface, so
			// a local caller must connect to that address. IsLocalCaller depends on this.
			IPAddress serverIP = IPHost.AddressList[0];
			IPEndPoint hostEndPoint = new IPEndPoint(serverIP,iPort);

			// Create the Socket for TCP service.
			//
			listener = new Socket (AddressFamily.InterNetwork,
				SocketType.Stream, ProtocolType.Tcp );

			try
			{
				listener.Bind( hostEndPoint );
				// A backlog of 10 holds callers waiting while the single thread serves the current
				// connection.
				listener.Listen(10);
				// Requests are handled one after another on this thread, so a slow caller delays
				// everyone queued behind it.
				while (true)
				{
					// get and process connection request
					Socket s = listener.Accept();

					// A caller that breaks off or sends a bad request ends its own connection only
					try
					{
						DDSClientMiniServerCommsEngine commsEngine = new DDSClientMiniServerCommsEngine();
						// The returned success flag is not used; replies and failures are already
						// handled inside the engine.
						commsEngine.DoServiceRequest(s,ipcSendTo);
						
						s.Shutdown(SocketShutdown.Both);
					}
					catch (Exception e)
					{
						// An exception here skips Shutdown, but the close below still runs and the
						// loop goes on accepting.
						Trace.WriteLine (e.ToString());
					}

					// close the socket connection
					s.Close();
				}
			}
			catch (Exception e)
			{
				// Just output the error here and exit as we cannot restart the server
				Trace.WriteLine (e.ToString());
			}

			// Reached when Bind fails or when Stop closes the socket under Accept.
			listener.Close();
			listener = null;
			Trace.WriteLine( "\nDDSServer Listener exiting..." );
			ipcSendTo.CloseIPC();
		}
	}


	//-------------------------------------------------------
	// This class extends the CommsEngine base class and thus has specific Msg Processing methods
	//-------------------------------------------------------
	public class DDSClientMiniServerCommsEngine : DBackupCommsEngine.CommsEngine
	{
		public DDSClientMiniServerCommsEngine() : base()
		{
		}

		///<summary>
		///Select the callers command and send back the completion status and the output data back to the caller
		///</summary>
		///<param name="socket">This is the network connection to the caller</param>
		///<returns>bool</returns>
		public bool DoServiceRequest(Socket socket, SendToIPC ipcSendTo)
		{
			// The same header object is read into, then overwritten by the handler and sent back
			// as the reply.
			MsgHeader msgHeader = new MsgHeader();

			bool			ok = false;

			ok = ReceiveMsgHeader(socket, ref msgHeader);
			if(ok == true)
			{
				// A type not listed here gets no reply, and the result of the header read is
				// returned unchanged.
				switch(msgHeader.msgType)
				{
					case DBackupMsgType.DBackupMsgType_DDSClient_NativeDriveRequest: 
						ok = HandleNativeDriveRequest(ref msgHeader, socket, msgHeader.lDataSize);
						break;

					case DBackupMsgType.DBackupMsgType_DDSClient_Peer_RestoreFileRequest: 
						ok = HandleFileRestoreRequest(ref msgHeader, socket, msgHeader.lDataSize, ipcSendTo);
						break;

					case DBackupMsgType.DBackupMsgType_DDSClient_Peer_BackupFileRequest: 
						ok = HandleFileBackupRequest(ref msgHeader, socket, msgHeader.lDataSize, ipcSendTo);
						break;
				}
			}

			return ok;
		}

		//--------------------------------------------------
		// Native Drive Request Handling
		//--------------------------------------------------
		private bool HandleNativeDriveRequest(ref MsgHeader msgHeader, Socket socket, long dataSize)
		{
			// Whatever the outcome, the caller gets exactly one reply header.
			bool				ok = false;
			string				szShareName = "";

			// Get the Drive Share Name and then get path for it
			if( (szShareName = StreamDataIn(socket)) != null)
			{
				CDDSLocalInteropServicesClass localInterop = new CDDSLocalInteropServicesClass();
				string path;

				// A zero return is taken as success.
				if(localInterop.GetLocalPathFromShareName(szShareName, out path) == 0)
				{
					// Setup to Return to the caller
					msgHeader.lDataSize		= 1;
					// A data size of 1 marks a string payload, sent with a trailing "::"
					// terminator.
					msgHeader.szSignature	= szDDSMsgSignature;
					msgHeader.msgType		= DBackupMsgType.DBackupMsgType_DDSClientMiniServer_NativeDriveResponse;
					msgHeader.dataType		= DBackupMsgDataType.DBackupMsgDataType_String;
					
					// Return the path to the caller
					ok = SendMsgHeader(socket, msgHeader, path+@"::");
				}
				else
				{
					// Setup to Return to the caller
					msgHeader.lDataSize		= 0; 
					// A data size of 0 with a literal type tells the caller that the lookup
					// failed.
					msgHeader.szSignature	= szDDSMsgSignature;
					msgHeader.msgType		= DBackupMsgType.DBackupMsgType_DDSClientMiniServer_NativeDriveResponse;
					msgHeader.dataType		= DBackupMsgDataType.DBackupMsgDataType_Literal;
					
					// Return a 0 to the caller as the pkt size
					ok = SendMsgHeader(socket, msgHeader);
				}
			}
			else
			{
				// Setup to Return to the caller
				msgHeader.lDataSize		= 0; 
				// Unreadable request data gets the same failure reply as a failed lookup.
				msgHeader.szSignature	= szDDSMsgSignature;
				msgHeader.msgType		= DBackupMsgType.DBackupMsgType_DDSClientMiniServer_NativeDriveResponse;
				msgHeader.dataType		= DBackupMsgDataType.DBackupMsgDataType_Literal;
					
				// Return a 0 to the caller as the pkt size
				ok = SendMsgHeader(socket, msgHeader);
			}

			return ok;
		}

		//-----------------------------------------------------
		// Interface Request Handling
		//-----------------------------------------------------
		#region Interface Request Handling
		// The client service restores and backs up for whoever asks, as this connection names no
		// user: only a caller on this machine, which reaches the address we listen on from that
		// same address, may have it do so. Other hosts get the failure reply.
		private static bool	IsLocalCaller(Socket socket)
		{
			return ((IPEndPoint)socket.RemoteEndPoint).Address.Equals(((IPEndPoint)socket.LocalEndPoint).Address);
		}

		private bool		HandleFileRestoreRequest(ref MsgHeader msgHeader, Socket socket, long dataSize, SendToIPC ipcSendTo)
		{			
			// Get the caller's request
			bool			ok = false;
			string			szRawData;
			string			szData = "";

			// A payload of two characters or fewer, or an unreadable one, gets no reply at all and
			// the method returns false.
			if( (szRawData = StreamDataIn(socket)) != null && szRawData.Length > 2)
			{
				// Strips the "::" terminator: "C:\a.txt::" has ':' at its second-to-last position,
				// so the last two characters are dropped, leaving "C:\a.txt".
				if(szRawData[szRawData.Length - 2] == ':')
					szData = szRawData.Substring(0, szRawData.Length - 2);
				else
				    szData = szRawData;

				// Communicate with Client Service
				string szRestoredFilename = "";
				// The short circuit means a non-local caller never reaches the client service and
				// falls straight to the failure reply.
				ok = IsLocalCaller(socket) && AskClientServiceToRestoreFile(szData, ipcSendTo, out szRestoredFilename);
				if(ok == true)
				{
			
					// Setup to Return to the caller
					msgHeader.lDataSize		= 1;
					msgHeader.szSignature	= szDDSMsgSignature;
					msgHeader.msgType		= DBackupMsgType.DBackupMsgType_DDSClientMiniServer_Peer_RestoreFileResponse;
					msgHeader.dataType		= DBackupMsgDataType.DBackupMsgDataType_String;
					
					// Return the restored filename to the caller
					ok = SendMsgHeader(socket, msgHeader, szRestoredFilename+@"::");
				}
				else
				{
					// Setup to Return to the caller
					msgHeader.lDataSize		= 0; 
					msgHeader.szSignature	= szDDSMsgSignature;
					msgHeader.msgType		= DBackupMsgType.DBackupMsgType_DDSClientMiniServer_Peer_RestoreFileResponse;
					msgHeader.dataType		= DBackupMsgDataType.DBackupMsgDataType_Literal;
					
					// Return a 0 to the caller as the pkt size
					ok = SendMsgHeader(socket, msgHeader);
				}

			}
			return ok;
		}

		public bool AskClientServiceToRestoreFile(string szData, SendToIPC ipcSendTo, out string szRestoredFilename)
		{
			bool				ok = false;
			// The job keyword and the request data are joined by a newline into one IPC message.
			string				szMsg = "RESTORE_JOB\n"+szData;
			string				szCompletionData = "";

			// Success needs both a delivered signal and completion data that DDSErrors does not
			// flag as an error.
			if((ok = ipcSendTo.SignalBackupRequired(szMsg, ref szCompletionData) == true) && !DDSErrors.IsError(szCompletionData))
			{
				// On success, the completion data is passed on as the restored file name.
				szRestoredFilename = szCompletionData;
				ok = true;
			}
			else
			{
				// The out value is always assigned, so the caller sends an empty payload on
				// failure.
				szRestoredFilename = "";
				ok = false;
			}

			return ok;
		}

		private bool		HandleFileBackupRequest(ref MsgHeader msgHeader, Socket socket, long dataSize, SendToIPC ipcSendTo)
		{			
			// Get the caller's request
			bool			ok = false;
			string			szRawData;
			string			szData = "";

			// Same framing rules as the restore path: payloads of two characters or fewer get no
			// reply, and a trailing "::" is removed.
			if( (szRawData = StreamDataIn(socket)) != null && szRawData.Length > 2)
			{
				if(szRawData[szRawData.Length - 2] == ':')
					szData = szRawData.Substring(0, szRawData.Length - 2);
				else
				    szData = szRawData;

				// Communicate with Client Service
				string szCompletionData = "";
				// Only a local caller may trigger a backup. Any other host gets the zero-size
				// failure reply.
				ok = IsLocalCaller(socket) && AskClientServiceToBackupFile(szData, ipcSendTo, out szCompletionData);
				if(ok == true)
				{
			
					// Setup to Return to the caller
					msgHeader.lDataSize		= 1;
					msgHeader.szSignature	= szDDSMsgSignature;
					msgHeader.msgType		= DBackupMsgType.DBackupMsgType_DDSClientMiniServer_Peer_BackupFileResponse;
					msgHeader.dataType		= DBackupMsgDataType.DBackupMsgDataType_String;
					
					// Return the completion data to the caller
					ok = SendMsgHeader(socket, msgHeader, szCompletionData + @"::");
				}
				else
				{
					// Setup to Return to the caller
					msgHeader.lDataSize		= 0; 
					msgHeader.szSignature	= szDDSMsgSignature;
					msgHeader.msgType		= DBackupMsgType.DBackupMsgType_DDSClientMiniServer_Peer_BackupFileResponse;
					msgHeader.dataType		= DBackupMsgDataType.DBackupMsgDataType_Literal;
					
					// Return a 0 to the caller as the pkt size
					ok = SendMsgHeader(socket, msgHeader);
				}
			}

			return ok;
		}

		public bool AskClientServiceToBackupFile(string szData, SendToIPC ipcSendTo, out string szCompletionData)
		{
			bool				ok = false;
			// Differs from the restore request only in the job keyword, so the client service
			// tells them apart by the first line.
			string				szMsg = "BACKUP_JOB\n"+szData;
			string				szResult = "";

			// A completion that DDSErrors flags as an error turns into a plain failure, and its
			// text is not passed back to the caller.
			if((ok = ipcSendTo.SignalBackupRequired(szMsg, ref szResult) == true) && !DDSErrors.IsError(szResult))
			{
				szCompletionData = szResult;
				ok = true;
			}
			else
			{
				szCompletionData = "";
				ok = false;
			}

			return ok;
		}
		#endregion
	}
}
