/*
 * Sends browser-side requests and reads their replies: a folder listing, a folder delete, and the
 * local drive letter behind a share. Each request builds a header with the matching Client message
 * type, sends its argument as "::"-terminated UTF-16 text, waits for the reply header, checks its
 * type and then reads any body. GetDDSFolderData works on the caller's connected socket. The other
 * two public methods open their own TCP connection to a port read from the registry, run one
 * request, then shut it down. Failures are logged and returned as "" or false.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Xml.Serialization;
using Microsoft.Win32;
using DorsaLix;

namespace DBackupCommsEngine
{
	/// <summary>
	/// DDSClient communication engine for handling requests for and from DDSBrowser process
	/// </summary>
	public class DDSBrowserCommsEngine : CommsEngine
	{
		/// <summary>
		/// Leaves the socket open for the caller; the result is "" whenever the request fails,
		/// because RequestFolderInfoFromRemoteServer turns its own exceptions into an empty string.
		/// </summary>
		public string GetDDSFolderData(Socket socket, string szFullFolderPath)
		{
		    string szResult = "";

		    try
		    {
				try
				{

                    szResult = RequestFolderInfoFromRemoteServer(socket, szFullFolderPath);
                    
				}
				catch(System.ArgumentNullException ae)
				{
					Console.WriteLine("ArgumentNullException : {0}",ae.ToString());
				}
				catch(SocketException se)
				{
					Console.WriteLine("SocketException : {0}",se.ToString());
				}
				catch(Exception e)
				{
					Console.WriteLine("Unexpected exception : {0}", e.ToString());
				}
			}
		    catch(Exception ex)
		    {
			    Trace.WriteLine("DDSClientWorkerPoint MAIN EXCEPTION HANDLER: " + ex.ToString());
		    }
		    // Logged on every return, whether or not the request succeeded.
		    Trace.WriteLine("DDSClientWorkerPoint exiting");
            
            return szResult;
		}

        /// <summary>
        /// Sends the folder path and expects a FolderInfoResponse whose lDataSize is the byte
        /// length of a UTF-16 listing; a value flagged by DDSErrors.IsError, or a negative one, is
        /// refused. Any failure, including a body cut short by the peer, gives "".
        /// </summary>
        private string RequestFolderInfoFromRemoteServer(Socket socket, String szFullFolderPath)
        {
            String szResult = "";

            try
            {
                // Set up the outbound store request header
                MsgHeader outMsg = new MsgHeader();
                outMsg.szSignature = szDDSMsgSignature;
                outMsg.msgType = DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest;
                outMsg.dataType = DBackupMsgDataType.DBackupMsgDataType_String;
                outMsg.lDataSize = 0;// There is no trailing data, just the message header

                // The "::" ending marks where the path stops, since SendMsgHeader writes it with
                // no length prefix.
                String szMsg = szFullFolderPath + "::";

                if(SendMsgHeader(socket, outMsg, szMsg) == true)
                {
                    // Expect a reply
                    if(ReceiveMsgHeader(socket, ref outMsg) == true)
                    {
                        if(outMsg.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoResponse
                            && DDSErrors.IsError(outMsg.lDataSize) == false
                            && outMsg.lDataSize >= 0)
                        {
                            // Proceed with the data transfer
							
                            MemoryStream dataInfoStream = new MemoryStream();

							// Reading exactly lDataSize bytes leaves the socket at the start of
							// whatever the server sends next.
							if(StreamDataIn(socket, outMsg.lDataSize, dataInfoStream) == true)
							{
								// GetBuffer returns the whole backing array, which can be longer
								// than the data, so decoding stops at Length; a 200-byte body
								// gives 100 characters.
								szResult = Encoding.Unicode.GetString(dataInfoStream.GetBuffer(), 0, (int)dataInfoStream.Length);
							}

                            dataInfoStream.Close();
                        }
                        else
                        {
                            Trace.WriteLine("Warning: Store request refused by target DDSServer process");
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Trace.WriteLine(e.ToString());
                szResult = "";
            }

            return szResult;
        }

		/// <summary>
		/// Connects to szIP, sends one folder delete request and closes the connection, using the
		/// first address Dns.Resolve returns. The port is the ClientPort value under the client's
		/// HKLM settings key, or 11000 when that value is absent. If the key is missing, OpenSubKey
		/// returns null, GetValue throws, and the outer handler returns false without connecting.
		/// </summary>
		public bool DeleteDDSFolder(string szIP, string szDDSFilePath)
		{
		    bool bSuccessful = false;

		    try
		    {
                Int32 nPort = 11000;

                string sKey = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
                bool bWriteAccess = false;
                RegistryKey targetKey = Registry.LocalMachine.OpenSubKey(sKey, bWriteAccess);
                // Convert.ToInt32 accepts the value whether it is stored as a DWORD or as a
                // numeric string.
                object objDSSClientPort = targetKey.GetValue("ClientPort");
                if (objDSSClientPort != null)
                {
                    nPort = Convert.ToInt32(objDSSClientPort);
                }
                targetKey.Close();

                IPHostEntry hostEntry = Dns.Resolve(szIP);
                IPAddress ip = hostEntry.AddressList[0];
                IPEndPoint remoteEP = new IPEndPoint(ip, nPort);
                Socket socket;
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); 
                }

		        try
		        {
				    {
                        socket.Connect(remoteEP);
                    }

                    // Here do the tasks
                    bSuccessful = RequestDSSDeleteFolderFromServer(socket, szDDSFilePath);
		        }
		        catch(System.ArgumentNullException ae)
		        {
			        Console.WriteLine("ArgumentNullException : {0}",ae.ToString());
		        }
		        catch(SocketException se)
		        {
			        Console.WriteLine("SocketException : {0}",se.ToString());
		        }
		        catch(Exception e)
		        {
			        Console.WriteLine("Unexpected exception : {0}", e.ToString());
		        }

		        // Shutdown and Close are in separate try blocks so a Shutdown that throws, for
		        // example on a socket that never connected, doesn't keep the socket from being
		        // closed.
		        try
		        {
                    socket.Shutdown(SocketShutdown.Both);
		        }
		        catch(Exception ex)
		        {
			        Trace.WriteLine("ERROR: Exception in DDSClientWorkerPoint - sender.Shutdown: " + ex.ToString());
		        }

		        try
		        {
                    socket.Close();
		        }
		        catch(Exception ex)
		        {
			        Trace.WriteLine("ERROR: Exception in DDSClientWorkerPoint - sender.Close: " + ex.ToString());
		        }
		    }
		    catch(Exception ex)
		    {
			    Trace.WriteLine("DDSClientWorkerPoint MAIN EXCEPTION HANDLER: " + ex.ToString());
		    }
		    Trace.WriteLine("DDSClientWorkerPoint exiting");
            
            return bSuccessful;
		}

        /// <summary>
        /// Sends the path with an FN= prefix and the "::" terminator, e.g. FN=C:\Data:: for
        /// C:\Data. Success needs the FolderDeleteResponse type and no error reported by
        /// DDSErrors.IsError; exceptions are logged and give false.
        /// </summary>
        private bool RequestDSSDeleteFolderFromServer(Socket socket, String szDDSFilePath)
        {
            bool bSuccessful = false;

            try
            {
                // Set up the outbound request header
                MsgHeader outMsg = new MsgHeader();
                outMsg.szSignature = szDDSMsgSignature;
                outMsg.msgType = DBackupMsgType.DBackupMsgType_DDSClient_FolderDeleteRequest;
                outMsg.dataType = DBackupMsgDataType.DBackupMsgDataType_String;
                outMsg.lDataSize = 0;// There is no trailing data, just the message header

                String szDDSFilePathMsg = "FN=" + szDDSFilePath;
                szDDSFilePathMsg += "::";

                if(SendMsgHeader(socket, outMsg, szDDSFilePathMsg) == true)
                {
                    // Expect a reply
                    if(ReceiveMsgHeader(socket, ref outMsg) == true)
                    {
                        if(outMsg.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FolderDeleteResponse
                            && DDSErrors.IsError(outMsg.lDataSize) == false)
                        {
                            // The reply has no body; lDataSize itself is the result, and only
                            // NoErrorSeen (0) means the folder was deleted.
                            bSuccessful = (outMsg.lDataSize == 0);
                        }
                        else
                        {
                            Trace.WriteLine("Warning: Folder delete request refused by target DDSServer process");
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            return bSuccessful;
        }

		/// <summary>
		/// Same connect, request, shutdown and close sequence as DeleteDDSFolder, but against the
		/// MiniServerPort value, defaulting to 11001. szDriveLetter is assigned only on success and
		/// otherwise keeps the caller's value.
		/// </summary>
		public bool GetDDSClientNativeDriveLetter(string szIP, string szShare, ref string szDriveLetter)
		{
		    bool bSuccessful = false;

		    try
		    {

                Int32 nPort = 11001;

                string sKey = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
                bool bWriteAccess = false;
                RegistryKey targetKey = Registry.LocalMachine.OpenSubKey(sKey, bWriteAccess);
                object objDSSClientPort = targetKey.GetValue("MiniServerPort");
                if (objDSSClientPort != null)
                {
                    nPort = Convert.ToInt32(objDSSClientPort);
                }
                targetKey.Close();

                IPHostEntry hostEntry = Dns.Resolve(szIP);
                IPAddress ip = hostEntry.AddressList[0];
                IPEndPoint remoteEP = new IPEndPoint(ip, nPort);
                Socket socket;
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); 
                }

		        try
		        {
                    {
                        socket.Connect(remoteEP);
                    }

			        // Here do the tasks
                    bSuccessful = RequestDSSClientNativeDriveLetter(socket, szShare, ref szDriveLetter);
		        }
		        catch(System.ArgumentNullException ae)
		        {
			        Console.WriteLine("ArgumentNullException : {0}",ae.ToString());
		        }
		        catch(SocketException se)
		        {
			        Console.WriteLine("SocketException : {0}",se.ToString());
		        }
		        catch(Exception e)
		        {
			        Console.WriteLine("Unexpected exception : {0}", e.ToString());
		        }

		        try
		        {
                    socket.Shutdown(SocketShutdown.Both);
		        }
		        catch(Exception ex)
		        {
			        Trace.WriteLine("ERROR: Exception in DDSClientWorkerPoint - sender.Shutdown: " + ex.ToString());
		        }

		        try
		        {
                    socket.Close();
		        }
		        catch(Exception ex)
		        {
			        Trace.WriteLine("ERROR: Exception in DDSClientWorkerPoint - sender.Close: " + ex.ToString());
		        }
		    }
		    catch(Exception ex)
		    {
			    Trace.WriteLine("DDSClientWorkerPoint MAIN EXCEPTION HANDLER: " + ex.ToString());
		    }
		    Trace.WriteLine("DDSClientWorkerPoint exiting");
            
            return bSuccessful;
		}

        /// <summary>
        /// Sends the share name with the "::" terminator. In the reply lDataSize is a flag, not a
        /// length: only a NativeDriveResponse with exactly 1 counts, and the letter then follows as
        /// "::"-terminated text.
        /// </summary>
        private bool RequestDSSClientNativeDriveLetter(Socket socket, String szShare, ref String szDriveLetter)
        {
            bool bSuccessful = false;

            try
            {
                // Set up the outbound request header
                MsgHeader outMsg = new MsgHeader();
                outMsg.szSignature = szDDSMsgSignature;
                outMsg.msgType = DBackupMsgType.DBackupMsgType_DDSClient_NativeDriveRequest;
                outMsg.dataType = DBackupMsgDataType.DBackupMsgDataType_String;
                outMsg.lDataSize = 0;// There is no trailing data, just the message header

                String szMsg = szShare;
                szMsg += "::";

                if(SendMsgHeader(socket, outMsg, szMsg) == true)
                {
                    // Expect a reply
                    if(ReceiveMsgHeader(socket, ref outMsg) == true)
                    {
                        if(outMsg.msgType == DBackupMsgType.DBackupMsgType_DDSClientMiniServer_NativeDriveResponse
                            && outMsg.lDataSize == 1)
                        {
                            // Success is decided by the header alone; if the peer closes before
                            // sending text, an empty string is returned with true.
                            bSuccessful = true;

                            szDriveLetter = StreamDataIn(socket);
                        }
                        else
                        {
                            Trace.WriteLine("Warning: Restore request refused by target DDSServer process");
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            return bSuccessful;
        }
    }
}
