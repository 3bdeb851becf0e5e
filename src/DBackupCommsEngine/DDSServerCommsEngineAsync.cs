/*
 * Serves one accepted client socket of a backup store using asynchronous socket calls. Each client
 * message is a fixed-size header followed either by "::"-terminated UTF-16 text or by raw file
 * bytes. ReadCallback hands each completed read to HandleRx, which dispatches on currentState;
 * once a header is complete, ProcessMsgHeader decides how its body is handled. A finished request
 * calls the data store and sends a reply, and HandleSendCallback, keyed on
 * currentMsgHeader.msgType, completes partial sends, streams any payload and then calls Finish. A
 * store needs a DataInfo text first, because that text outlives the ACK and supplies the target
 * path for the StoreData bytes that follow.
 */
namespace DBackupCommsEngine 
{
	using System;
	using System.Diagnostics;
	using System.Net.Sockets;
	using System.IO;
	using System.Text;
    using DorsaLix;
	using F2FDDSDataStore;
	using DDSERROR = DorsaLix.DDSErrors.DDSERROR;
	
	/// <summary>
	/// Holds all state for one connection. Every callback gets this instance back as AsyncState, so
	/// the static callbacks can serve any number of connections.
	/// </summary>
	public class DDSServerCommsEngineAsync : CommsEngine
	{
		//
		// State object for reading client data asynchronously
		//
		private const int BufferSize = 4096;                // Size of receive buffer
		/// <summary>
		/// Count of leading bytes in rxbuffer taken by the header. ProcessStringDataRx and
		/// ProcessStoreData subtract it from iTotalBytesReceived and read the payload starting at
		/// this offset.
		/// </summary>
		private const int MsgHeaderSize = 19;               // Size of message header
		/// <summary>
		/// Shared by every BeginReceive and by every serialised outgoing header. A receive is only
		/// re-armed after a send has completed in HandleSendCallback, so the two never use it at
		/// the same moment.
		/// </summary>
		private byte[] buffer = new byte[BufferSize];			// Receive buffer
		
		/// <summary>
		/// Backing array of bufferstream. While a header is awaited, the header bytes and any body
		/// bytes read along with them accumulate here from offset 0.
		/// </summary>
		private byte[] rxbuffer = new byte[BufferSize];

		private	Socket socket;				                // Client socket.
		/// <summary>
		/// Fixed-capacity MemoryStream over rxbuffer. Its position is where the next header read is
		/// appended, and it is rewound to 0 before each new message. It cannot grow, so everything
		/// read in header state must fit in BufferSize bytes.
		/// </summary>
		private MemoryStream bufferstream;
		/// <summary>
		/// Write stream on the spool file for StoreData bytes. It is closed in WriteBinaryDataToDDS
		/// before the file is handed to the data store, or otherwise in Finish.
		/// </summary>
		private FileStream fout = null;
		/// <summary>
		/// Non-null exactly while a spool file exists. CreateTempFile uses it as the guard against
		/// opening a second file.
		/// </summary>
		private string tempFilePathname = null;
		
		/// <summary>
		/// Accumulated request text. After a DataInfo message it survives the ACK and is consumed
		/// by the next StoreData. Finish resets it to an empty string rather than null.
		/// </summary>
		private	string m_szTextData;
		/// <summary>
		/// UTF-16 (Encoding.Unicode) decoder. One instance serves the whole connection and is
		/// passed to every DecodeText call.
		/// </summary>
		private Decoder m_textDecoder = Encoding.Unicode.GetDecoder();
		/// <summary>
		/// Temp file that RestoreFile writes restored content into. It is deleted by Finish whether
		/// or not the restore succeeded.
		/// </summary>
		private string m_szFRTempPathname;
		/// <summary>
		/// Read stream over that temp file. It is sent to the client one chunk at a time after the
		/// FileRestoreResponse header.
		/// </summary>
		private FileStream m_fRestoredFile = null;

		/// <summary>
		/// Receive-side mode. It decides how HandleRx interprets the next completed read.
		/// </summary>
		public enum States
		{
			State_ReceiveMsgHeader = 0,
			State_ReceiveTextData,
			State_ReceiveBinaryData
		}
		States currentState = States.State_ReceiveMsgHeader;
		/// <summary>
		/// Holds the last received header until a reply is built, and is then overwritten with the
		/// outgoing header. HandleSendCallback reads its msgType to learn what was just sent, and
		/// its lDataSize to learn whether a payload follows.
		/// </summary>
		MsgHeader currentMsgHeader = new MsgHeader();
		/// <summary>
		/// Bytes received for the current message. It includes the header until ProcessStringDataRx
		/// or ProcessStoreData subtract MsgHeaderSize; after that it counts payload bytes only.
		/// </summary>
		private int iTotalBytesReceived = 0;

		/// <summary>
		/// Progress through the current send unit, which is either a header in buffer or a chunk of
		/// m_byteInMemoryTxData. The unit is complete when this equals m_iTotalBytesToTx.
		/// </summary>
		private int m_iTotalBytesTxed = 0;
		private int m_iTotalBytesToTx = 0;
		/// <summary>
		/// Payload for in-memory replies (the folder listing or SD data), or the current file chunk
		/// during a restore.
		/// </summary>
		byte[] m_byteInMemoryTxData = null;
		F2FDDSDataStore.CDDSDataStoreClass m_f2fDDSDataStore = null;
		
		/// <summary>
		/// When false, every request is still answered, but with ServerLicenseFail (or a zero ACK
		/// for StoreRequest) and without touching the data store.
		/// </summary>
		private bool m_bLicenseOK = false;

		public void InitLog()
		{
		}
		
		
		public static void WriteLogEntry(string sz)
		{
		}
		
		/// <summary>
		/// Only stores its arguments. Nothing is read from the socket until DoRecieveBackupData is
		/// called.
		/// </summary>
		public DDSServerCommsEngineAsync(Socket workSocket, F2FDDSDataStore.CDDSDataStoreClass f2fDDSDataStore, bool bLicenseOK)
		{
			WriteLogEntry("DDSServerCommsEngineAsync");
			socket = workSocket;
			m_f2fDDSDataStore = f2fDDSDataStore;
			m_bLicenseOK = bLicenseOK;
		}
		
		/// <summary>
		/// Strips one trailing "::" terminator, so "FN=a::" becomes "FN=a". A string shorter than
		/// two characters, or one without the terminator, is returned unchanged.
		/// </summary>
		private string CleanRxedString(string szIn)
		{
			if(szIn.Length >= 2)
			{
				if((szIn[szIn.Length -1] == ':') && (szIn[szIn.Length-2] == ':'))
				{
					szIn = szIn.Remove(szIn.Length-2, 2);
				}
			}
			return szIn;
		}
				
		
		//*******************************************************
		// CreateTempFile
		//*******************************************************
		private void CreateTempFile()
		{
			WriteLogEntry("CreateTempFile");

			// A second call while a spool file already exists keeps that file and its stream, so
			// no data already written is lost.
			if (tempFilePathname == null)
			{
				// GetTempFileName creates an empty file. FileMode.Create and SetLength(0) then
				// open it for writing with zero length.
				tempFilePathname = Path.GetTempFileName();
				fout = new FileStream(tempFilePathname, FileMode.Create, FileAccess.Write);
				fout.SetLength(0);
			}
		}

		//***********************************************
		// Write bytes out to the temp file opened with
		// CreateTempFile()
		//***********************************************
		private bool WriteBufferToTempFile(byte[] Buffer,
										   int iOffset,
										   int bytesToWrite)
		{
			WriteLogEntry("WriteBufferToTempFile");
			// Reports a failed write by returning false rather than throwing. ProcessStoreData
			// turns false into an exception, and ReceiveMoreBinaryData turns it into a closed
			// connection.
			bool bRet = false;
			try
			{
				fout.Write(Buffer, iOffset, bytesToWrite);
				bRet = true;
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			return bRet;
		}
		
		//********************************************
		// All binary data must be written to the
		// temporary file before calling this function
		// Uses: szTextData global variable for DDS
		// pathname, SID, parent folder, structured
		// storage name
		//********************************************
		private bool WriteBinaryDataToDDS()
		{
			// Expects the DataInfo text in m_szTextData and the complete payload in the spool
			// file. A missing store or malformed text returns false without any reply, which makes
			// HandleRx close the connection. Otherwise the result says whether the StoreResult
			// reply was started.
			WriteLogEntry("WriteBinaryDataToDDS");
			if(m_f2fDDSDataStore == null)
				return false;
			
			// The licence is checked before the text, so an unlicensed client gets
			// ServerLicenseFail even when its text is malformed.
			if(!m_bLicenseOK)
				return SendStoreBackupFailed(DDSERROR.ServerLicenseFail);
			
			if(m_szTextData == null)
				return false;
			
			// The length is checked before cleaning, so the "::" terminator counts toward these
			// four characters.
			if(m_szTextData.Length < 4)
				return false;
			
			m_szTextData = CleanRxedString(m_szTextData);
			
			string szPathname;
			
			// Text before the first '|' carries the target pathname after "OP=", and the rest
			// becomes the metadata string passed to AddFile. For example, "xOP=P|rest" gives
			// pathname "P" and metadata "rest".
			int iIndex = m_szTextData.IndexOf("|");
			if(iIndex == -1)
				return false;
			
			szPathname = m_szTextData.Substring(0,iIndex);
			m_szTextData = m_szTextData.Substring(iIndex + 1);

			iIndex = szPathname.IndexOf("OP=");
			if(iIndex == -1)
				return false;
			
			szPathname = szPathname.Substring(iIndex + 3);
			
			bool bSuccess = false;
			try
			{
			    // The stream is closed and nulled before AddFile, so the data store gets a
			    // finished file and Finish does not close the stream again.
			    long lFileLen = fout.Length;
			    fout.Close();
			    fout = null;
			    
			    long fileTime;
			    // Appends the current local time as a FILETIME split into its high and low 32-bit
			    // halves, both in decimal. For fileTime 0x0000000100000005 the suffix is
			    // "|BT=1:5".
			    System.DateTime thisDateTime = System.DateTime.Now;
			    fileTime = thisDateTime.ToFileTime();
				m_szTextData += ("|BT=" + System.Convert.ToString(fileTime >> 32) + ":" + System.Convert.ToString(fileTime & 0xffffffff));
			    
				uint uiRC = m_f2fDDSDataStore.AddFile(szPathname, tempFilePathname, m_szTextData);
				
				// The spool file is deleted whatever AddFile returned. The path is cleared so
				// Finish does not try to delete it again.
				File.Delete(tempFilePathname);
				tempFilePathname = null;
				if(uiRC == Win32ErrorCodes.ERROR_SUCCESS)
				{
					// Good
					Trace.WriteLine("Server backup OK: " + szPathname);
					bSuccess = SendStoreBackupOK(DDSERROR.NoErrorSeen);
				}
				else
				{
				    // Only ERROR_BUSY and ERROR_PATH_NOT_FOUND get their own codes; any other
				    // store failure is reported as BackupDataReceiveFail.
				    DDSERROR ErrorCode = DDSERROR.BackupDataReceiveFail;
				    
				    if(uiRC == Win32ErrorCodes.ERROR_BUSY)
				    {
				        // channel locked
				        ErrorCode = DDSERROR.BackupDataChannelLocked;
				    }
				    else if(uiRC == Win32ErrorCodes.ERROR_PATH_NOT_FOUND)
				    {
				        // path not found
				        ErrorCode = DDSERROR.PathOrFileNotFound;
				    }
				    bSuccess = SendStoreBackupFailed(ErrorCode);
				}
			}
			catch(Exception e)
			{
				// An exception from closing the stream or from AddFile is reported to the client
				// as BackupDataWriteFail; the connection is not closed.
				Console.WriteLine(e.ToString());
				// Error
				bSuccess = SendStoreBackupFailed(DDSERROR.BackupDataWriteFail);
			}
			return bSuccess;
		}
		
		//***************************
		// Delete the temporary file
		//***************************
		private void DeleteTempFile()
		{
			WriteLogEntry("DeleteTempFile");
			try
			{
				File.Delete(tempFilePathname);
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		//*****************************************************************
		// DoReceiveBackupData - This function should only be called once
		// per connection instance. 
		// It starts the asynchronous reception of client messages.
		//*****************************************************************
		public bool DoRecieveBackupData()
		{
			// Call this once per connection: it arms the first receive, and everything after that
			// runs from the callbacks. It returns true even when arming fails; in that case
			// Finish(true) has already closed the socket.
			WriteLogEntry("DoRecieveBackupData");			
			bool bRxSuccessful = true;
			try
			{
				bufferstream = new MemoryStream(rxbuffer);
	            // Reads land in buffer and are copied elsewhere by the state handlers. The
	            // instance is passed as state so ReadCallback can find it.
	            socket.BeginReceive( buffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), this);
			}
			catch(Exception e)
            {
                Trace.WriteLine("WARNING: Exception in DoRecieveBackupData: " + e.ToString());
                this.Finish(true);
            }
			return bRxSuccessful;
		}

	    //****************************************
	    // ReadCallback
	    //****************************************		
	    public static void ReadCallback(IAsyncResult ar)
	    {
	        WriteLogEntry("ReadCallback"); 
	        // The instance arrives as AsyncState, which is how this static method reaches the
	        // connection's state.
	        DDSServerCommsEngineAsync server = (DDSServerCommsEngineAsync) ar.AsyncState;
	        server.HandleRx(ar);
	    }
	    
	    //*********************************************************
	    // HandleRx
	    //*********************************************************
	    private void HandleRx(IAsyncResult ar)
	    {
	    	// A handler that wants more data must re-arm BeginReceive itself before returning
	    	// true. Any false result or exception from a handler closes the connection through
	    	// Finish(true).
	    	WriteLogEntry("HandleRx");			
	    	bool bContinue = true;
	    	int bytesRead=0;
			try
			{
		    	// Read data from the client socket.
		   		bytesRead = socket.EndReceive(ar);
		   		
		   		switch(currentState)
		   		{
		   		    case States.State_ReceiveMsgHeader:
						//*************************************
						// Attempting to read msg header
		   		        //*************************************
		   		        if(ReadMsgHeader(ar, bytesRead, ref currentMsgHeader, out bContinue))
		   		        {
		   		        	bContinue = ProcessMsgHeader(currentMsgHeader);
		   		        }
		   		        break;

		   		    case States.State_ReceiveTextData:
		   		        bContinue = ReceiveMoreTextData(ar, bytesRead);
		   		        break;
		   		        
					case States.State_ReceiveBinaryData:
						bContinue = ReceiveMoreBinaryData(ar, bytesRead);
		   		        break;
		   		        
		   		    default:
		   		        bContinue = false;
		   		        break;
		   		}
			}
			catch(Exception e)
            {
                Trace.WriteLine("WARNING: Exception in HandleRx: " + e.ToString());
                bContinue = false;
            }
			
			// This is the one place where a failure on the receive side closes the socket.
			if(false == bContinue)
			{
				Trace.WriteLine("ERROR: HandleRx FAILED or connection closed");
				this.Finish(true);
			}
	    }
	    
	    //*************************************************************
	    // ReceiveMoreTextData
	    //*************************************************************
	    private bool ReceiveMoreTextData(IAsyncResult ar,
										   int bytesRead)
		{
	    	WriteLogEntry("ReceiveMoreTextData");			
	    	bool bRet = true;
	    	try
	    	{
				// Appends each decoded chunk to m_szTextData and keeps reading until the whole
				// accumulated text ends with "::". For example, reads of "FN=a\nB" and then
				// "T=b::" trigger HandleEndOfTextReceive only after the second read. The two
				// colons may arrive in different reads.
				if (bytesRead > 0)
				{
		   			iTotalBytesReceived += bytesRead;

		   			if(bytesRead > 0)
					{
						m_szTextData += DecodeText(m_textDecoder, buffer, 0, bytesRead);
					}
					
   					// If char A and B are ':' ...
					if(m_szTextData != null)
					{
						// Text shorter than two characters cannot hold the terminator, so reading
						// continues.
						if(m_szTextData.Length > 1)
						{
							if ((m_szTextData[m_szTextData.Length - 1] == ':') &&
								(m_szTextData[m_szTextData.Length - 2] == ':'))
							{						
								bRet = HandleEndOfTextReceive();
							}
							else
							{
								socket.BeginReceive(buffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), this);
							}
						}
						else
						{
							socket.BeginReceive(buffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), this);
						}
					}
					else
					{
						socket.BeginReceive(buffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), this);
					}
				}
				else
				{
					bRet = false;
				}
	    	}
	    	catch(Exception e)
			{
	    		Trace.WriteLine("WARNING: Exception in ReceiveMoreTextData: " + e.ToString());
	    		bRet = false;
			}
	    	return bRet;
		}
	    
	    
	    private bool HandleEndOfTextReceive()
	    {
	    	// Runs once a request's text is complete and dispatches on the type of the header that
	    	// started it. For DataInfo it only sends an ACK, leaving m_szTextData for the
	    	// StoreData that follows. The other handlers parse the text, call the data store and
	    	// start a reply.
	    	WriteLogEntry("HandleEndOfTextReceive");
	    	bool bRet = false;
	    	
			switch(currentMsgHeader.msgType)
			{				
				case DBackupMsgType.DBackupMsgType_DDSClient_DataInfo:
					bRet = SendACK(true);
					break;

				case DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest:
					bRet = SendDDSFolderInfo();
					break;
					
				case DBackupMsgType.DBackupMsgType_DDSClient_FileRestoreRequest:
					bRet = HandleDDSFileRestoreRequest();
					break;
					
				case DBackupMsgType.DBackupMsgType_DDSClient_FileDeleteRequest:
					bRet = HandleDDSFileDeleteRequest();
					break;
					
				case DBackupMsgType.DBackupMsgType_DDSClient_FolderDeleteRequest:
					bRet = HandleDDSFolderDeleteRequest();
					break;
					
				case DBackupMsgType.DBackupMsgType_DDSClient_FileSDRequest:
					bRet = HandleDDSFileSDRequest();
					break;
					
				case DBackupMsgType.DBackupMsgType_DDSClient_FileExistsRequest:
					bRet = HandleDDSFileExistsRequest();
					break;					
					
				default:
					// Any other type leaves bRet false, which leads HandleRx to close the
					// connection.
					Trace.Assert(false);
					break;
			}
			return bRet;
	    }

	    //********************************************************
	    // ReceiveMoreBinaryData
	    //********************************************************
		private bool ReceiveMoreBinaryData(IAsyncResult ar,
										   int bytesRead)
		{
	    	WriteLogEntry("ReceiveMoreBinaryData");			
	    	bool bRet = true;
	    	try
	    	{
				// Appends every read to the spool file and re-arms until iTotalBytesReceived
				// reaches the header's lDataSize, then hands the file to WriteBinaryDataToDDS,
				// whose reply drives the rest. For example, with lDataSize 10000 and 100 payload
				// bytes in the header read, reads continue until the running total reaches 10000.
				if (bytesRead > 0)
				{
		   			iTotalBytesReceived += bytesRead;

		   			if(WriteBufferToTempFile(buffer, 0, bytesRead))
		   			{
				   		// The comparison uses <, so a final read that reaches or passes lDataSize
				   		// ends the transfer.
				   		if(iTotalBytesReceived < currentMsgHeader.lDataSize)
				   		{
			   				socket.BeginReceive(buffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), this);
					   		bRet = true;
				   		}
				   		else
				   		{
			   				bRet = WriteBinaryDataToDDS();
				   		}
		   			}
		   			else
		   			{
		   				bRet = false;
		   			}
				}
				else
				{
					bRet = false;
				}
	    	}
	    	catch(Exception e)
			{
	    		Trace.WriteLine("WARNING: Exception in ReceiveMoreBinaryData: " + e.ToString());
	    		bRet = false;
			}
	    	return bRet;
		}
		
		//*************************************************
		// ReadMsgHeader
		// - This function checks to see whether
		// the client is asking for info, or trying to send
		// a backup
		//*************************************************
		private bool ReadMsgHeader(IAsyncResult ar, 
								   int bytesRead,
								   ref MsgHeader msgHeader,
								   out bool bRxSuccessful)
		{
			// Appends each read to rxbuffer through bufferstream and asks ReceiveMsgHeader whether
			// a whole header has arrived, filling currentMsgHeader when it has. Until then, the
			// next read asks for at most BufferSize minus the bytes already held.
			WriteLogEntry("ReadMsgHeader");
			bool bRet = false;
			// Stays true when the header is merely incomplete. It turns false only for a zero-byte
			// read or an exception, which tells HandleRx to close the connection.
			bRxSuccessful = true;
			try
			{
				if(0 < bytesRead)
				{
					iTotalBytesReceived += bytesRead;
					bufferstream.Write(buffer, 0, bytesRead);

					if(!ReceiveMsgHeader(rxbuffer, iTotalBytesReceived, ref currentMsgHeader))
					{
						socket.BeginReceive(buffer, 0, BufferSize - iTotalBytesReceived, 0, new AsyncCallback(ReadCallback), this);
					}
					else
					{
						bRet = true;
					}
				}
				else
				{
					bRxSuccessful = false;
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine("WARNING: Exception in ReadMsgHeader: " + e.ToString());
				bRxSuccessful = false;
				bRet = false;
			}
			return bRet;
		}
		
		
		//***********************************************
		// ProcessMsgHeader
		// Return true if process of receive continuing
		//***********************************************
		private bool ProcessMsgHeader(MsgHeader msgHeader)
		{
			// Chooses how the message body is handled from the header type. StoreRequest has no
			// body and gets an immediate ACK, StoreData carries binary bytes, and every other
			// known type carries "::"-terminated text. An unknown type asserts and returns false,
			// which closes the connection.
			WriteLogEntry("ProcessMsgHeader");			
			bool bRet = false;
			switch(msgHeader.msgType)
			{
				//************************************************************
				// Client requests to store a backup
				//************************************************************
				case DBackupMsgType.DBackupMsgType_DDSClient_StoreRequest :
					// Send ACK stating whether they are licensed or not
					bRet = SendACK(m_bLicenseOK);
					break;
					
				//*******************************
				// Client trying to send data
				//*******************************
				case DBackupMsgType.DBackupMsgType_DDSClient_DataInfo:
					// Get string data from client
			   		bRet = ProcessStringDataRx();
					break;

				//*******************************
				// Client trying to send binary data
				//*******************************
				case  DBackupMsgType.DBackupMsgType_DDSClient_StoreData :
		   			bRet = ProcessStoreData();
					break;

				case  DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest:
			   		bRet = ProcessStringDataRx();
					break;

				case DBackupMsgType.DBackupMsgType_DDSClient_FileRestoreRequest:
					bRet = ProcessStringDataRx();
					break;

				case DBackupMsgType.DBackupMsgType_DDSClient_FileDeleteRequest:
					bRet = ProcessStringDataRx();
					break;

				case DBackupMsgType.DBackupMsgType_DDSClient_FolderDeleteRequest:
					bRet = ProcessStringDataRx();
					break;
					
				case DBackupMsgType.DBackupMsgType_DDSClient_FileSDRequest:
					bRet = ProcessStringDataRx();
					break;

				case DBackupMsgType.DBackupMsgType_DDSClient_FileExistsRequest:
					bRet = ProcessStringDataRx();
					break;

				default:
					Trace.WriteLine("Error: ProcessMsgHeader - Invalid msgType");
					Trace.Assert(false);
					break;
			}
			return bRet;
		}
		
		//***************************************************
		// ProcessStringDataRx
		// - Called when full message received containing
		// string data from the client
		//***************************************************
		private bool ProcessStringDataRx()
		{
			// Decodes the payload bytes that came with the header from rxbuffer at offset
			// MsgHeaderSize. If that text is already terminated, the request is handled at once.
			// Otherwise the state switches to State_ReceiveTextData and later reads are appended
			// in ReceiveMoreTextData.
			WriteLogEntry("ProcessStringDataRx");
			bool bRet = true;
			
			// Remove the size of the header, so we just have
			// string data to deal with
			iTotalBytesReceived -= MsgHeaderSize;
			try
			{
				// m_szTextData is replaced only when payload bytes arrived with the header;
				// otherwise it keeps its previous value. For example, 19 header bytes plus 40 text
				// bytes read together leave iTotalBytesReceived at 40, and bytes 19 to 58 of
				// rxbuffer are decoded.
				if(iTotalBytesReceived > 0)
				{
					m_szTextData = DecodeText(m_textDecoder, rxbuffer,
																		   MsgHeaderSize,
																		   iTotalBytesReceived);
				}
				
				if(m_szTextData != null)
				{
					if(m_szTextData.Length > 1)
					{
						if ((m_szTextData[m_szTextData.Length - 1] == ':') &&
							(m_szTextData[m_szTextData.Length - 2] == ':'))
						{						
							bRet = HandleEndOfTextReceive();
						}
						else
						{
							currentState = States.State_ReceiveTextData;
							socket.BeginReceive(buffer, 0, BufferSize - iTotalBytesReceived, 0, new AsyncCallback(ReadCallback), this);
						}
					}
					else
					{
						currentState = States.State_ReceiveTextData;
						socket.BeginReceive(buffer, 0, BufferSize - iTotalBytesReceived, 0, new AsyncCallback(ReadCallback), this);
					}
				}
				else
				{
					currentState = States.State_ReceiveTextData;
					socket.BeginReceive(buffer, 0, BufferSize - iTotalBytesReceived, 0, new AsyncCallback(ReadCallback), this);
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine("WARNING: Exception in ProcessStringDataRx: " + e.ToString());
				bRet = false;
			}
			return bRet;
		}

		//***************************************************
		// ProcessStoreData
		// - Called when full message received containing
		// message data from the client
		//***************************************************
		private bool ProcessStoreData()
		{
			// Creates the spool file, writes the payload bytes that came with the header, then
			// either stores at once or switches to State_ReceiveBinaryData. For example, a
			// 4096-byte first read holds 19 header bytes and 4077 payload bytes. With lDataSize
			// 4077 the store runs here; with 10000 the remaining bytes are read by
			// ReceiveMoreBinaryData.
			WriteLogEntry("ProcessStoreData");
			bool bRet = true;
			
			// Remove the size of the header, so we just have
			// binary data to deal with
			iTotalBytesReceived -= MsgHeaderSize;
			
			try
			{
				CreateTempFile();
				
				if(iTotalBytesReceived > 0)
				{
					// The write failure becomes an exception so that the catch below returns false
					// and HandleRx closes the connection.
					if(!WriteBufferToTempFile(rxbuffer, MsgHeaderSize, iTotalBytesReceived))
						throw new ArgumentNullException();
					
				}
				// Rewinds the header accumulator now that its payload bytes have been copied to
				// the spool file.
				bufferstream.Seek(0, SeekOrigin.Begin);				

    			// The store runs here only when the payload bytes already seen equal lDataSize
    			// exactly; any other count continues in the binary receive state.
    			if(iTotalBytesReceived != currentMsgHeader.lDataSize)
    			{
		   			currentState = States.State_ReceiveBinaryData;
		    		socket.BeginReceive(buffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), this);
    			}
   				else		   				
		   		{
		    		bRet = WriteBinaryDataToDDS();
			   	}
			}
			catch(Exception e)
			{
				Trace.WriteLine("WARNING: Exception in ProcessStoreData: " + e.ToString());
				bRet = false;
			}
			return bRet;
		}

	    //****************************************
	    // SendCallback
	    //****************************************		
		private static void SendCallback(IAsyncResult ar)
		{
			// Exceptions raised while recovering the instance are only logged. HandleSendCallback
			// catches its own failures and closes the connection itself.
			WriteLogEntry("SendCallback");
			try
			{
				DDSServerCommsEngineAsync so = (DDSServerCommsEngineAsync) ar.AsyncState;
				so.HandleSendCallback(ar);
			}
			catch(Exception e)
	        {
	            Trace.WriteLine("WARNING: Exception in SendCallback: " + e.ToString());
	        }
		}
		
		protected bool HandleSendCallback(IAsyncResult ar)
		{
			// Continues whichever send just completed, chosen by currentMsgHeader.msgType, which
			// each Send method set to the type it sent. Header-only replies resend their unsent
			// tail until the totals match, then call Finish(false). Replies with a payload switch
			// msgType to the matching data-send type and stream chunks. An ACK instead goes
			// straight back to header reception.
			WriteLogEntry("HandleSendCallback");
			bool bContinue = false;
			try
			{
				bool bTransitionToRxMode = false;
				
				// EndSend may report fewer bytes than were requested, so the totals are
				// accumulated and compared rather than assumed complete.
				int iBytesSent = socket.EndSend(ar);
				// Increment the total bytes sent counter
				m_iTotalBytesTxed += iBytesSent;

				switch(currentMsgHeader.msgType)
				{
					case DBackupMsgType.DBackupMsgType_DDSServer_StoreResult:
					if(m_iTotalBytesTxed != m_iTotalBytesToTx)
					{
						socket.BeginSend(buffer,
										m_iTotalBytesTxed,
										m_iTotalBytesToTx - m_iTotalBytesTxed,
										0,
										new AsyncCallback(SendCallback),
										this);
					}
					else
					{
						// Nothing to send, close files
						this.Finish(false);
						bContinue = true;
					}
					break;

					case DBackupMsgType.DBackupMsgType_Ack:
						// Was this call used to transmit from memory buffer?
						if(m_iTotalBytesTxed != m_iTotalBytesToTx)
						{
							socket.BeginSend(buffer,
											 	m_iTotalBytesTxed,
												m_iTotalBytesToTx - m_iTotalBytesTxed,
												0,
												new AsyncCallback(SendCallback),
												this);
						}					
						else
						{
	            			// After an ACK the connection returns to reading headers without
	            			// calling Finish. This keeps m_szTextData and the spool file, so a
	            			// DataInfo text can be used by the next StoreData.
	            			bTransitionToRxMode = true;
							bContinue = true;
						}											
						break;

					case DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoDataSend:
						// get the next chunk to be transferred
						if(this.PrepareNextInMemoryBufferChunkForTx())
						{
							// done.
							this.Finish(false);
							bContinue = true;
						}
						break;

					case DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoResponse:
						// Has header been sent?
						if(m_iTotalBytesTxed != m_iTotalBytesToTx)
						{
							socket.BeginSend(buffer,
											 	m_iTotalBytesTxed,
												m_iTotalBytesToTx - m_iTotalBytesTxed,
												0,
												new AsyncCallback(SendCallback),
												this);
						}					
						else
						{
							// lDataSize holds either the payload length or an error code. A
							// payload follows the header only when IsError says it is not an
							// error.
							if(!DDSErrors.IsError(currentMsgHeader.lDataSize))
							{
								// Start Data Transmission
								currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoDataSend;
								// The payload becomes the send unit: the totals reset and the
								// first chunk of up to BufferSize bytes is sent.
								// PrepareNextInMemoryBufferChunkForTx returns true at once only
								// for an empty payload, which finishes the transaction
								// immediately.
								m_iTotalBytesToTx = m_byteInMemoryTxData.Length;
								m_iTotalBytesTxed = 0;
								if(this.PrepareNextInMemoryBufferChunkForTx())
								{	
									// done.
									this.Finish(false);
									bContinue = true;
								}
							}
							else
							{
								// Just send header, transaction complete
								this.Finish(false);
							}
						}
						break;

					case DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreResponse:
						// Has header been sent?
						if(m_iTotalBytesTxed != m_iTotalBytesToTx)
						{
							socket.BeginSend(buffer,
											 	m_iTotalBytesTxed,
												m_iTotalBytesToTx - m_iTotalBytesTxed,
												0,
												new AsyncCallback(SendCallback),
												this);
						}					
						else
						{
							if(!DDSErrors.IsError(currentMsgHeader.lDataSize))
							{
								// Start Data Transmission
								currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreDataSend;
								// Setting both totals to zero marks the current chunk as done,
								// which makes PrepareNextTxFileStreamBufferChunkForTx read the
								// first chunk from the start of m_fRestoredFile.
								m_iTotalBytesToTx = 0;
								m_iTotalBytesTxed = 0;
								if(this.PrepareNextTxFileStreamBufferChunkForTx(m_fRestoredFile))
								{	
									// done.
									this.Finish(false);
									bContinue = true;
								}
							}
							else
							{
								// Just send header, transaction complete
								this.Finish(false);
							}
						}
						break;
						
					case DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreDataSend:
						// Each completed send either resumes the current file chunk or reads the
						// next one. The transfer ends when the read position reaches the file
						// length.
						if(this.PrepareNextTxFileStreamBufferChunkForTx(m_fRestoredFile))
						{
							// done.
							this.Finish(false);
							bContinue = true;
						}
						break;

					case DBackupMsgType.DBackupMsgType_DDSServer_FileDeleteResponse:
						// Was this call used to transmit from memory buffer?
						if(m_iTotalBytesTxed != m_iTotalBytesToTx)
						{
							socket.BeginSend(buffer,
										 	m_iTotalBytesTxed,
											m_iTotalBytesToTx - m_iTotalBytesTxed,
											0,
											new AsyncCallback(SendCallback),
											this);
						}
						else
						{
							// Nothing to send, close files
							this.Finish(false);
							bContinue = true;
						}						
						break;
						
					case DBackupMsgType.DBackupMsgType_DDSServer_FolderDeleteResponse:
						// Was this call used to transmit from memory buffer?
						if(m_iTotalBytesTxed != m_iTotalBytesToTx)
						{
							socket.BeginSend(buffer,
										 	m_iTotalBytesTxed,
											m_iTotalBytesToTx - m_iTotalBytesTxed,
											0,
											new AsyncCallback(SendCallback),
											this);
						}
						else
						{
							// Nothing to send, close files
							this.Finish(false);
							bContinue = true;
						}
						break;
						
					case DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse:
						// Has header been sent?
						if(m_iTotalBytesTxed != m_iTotalBytesToTx)
						{
							socket.BeginSend(buffer,
											 	m_iTotalBytesTxed,
												m_iTotalBytesToTx - m_iTotalBytesTxed,
												0,
												new AsyncCallback(SendCallback),
												this);
						}					
						else
						{
							if(!DDSErrors.IsError(currentMsgHeader.lDataSize))
							{
								// Start Data Transmission
								currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse_DataSend;
								m_iTotalBytesToTx = m_byteInMemoryTxData.Length;
								m_iTotalBytesTxed = 0;
								if(this.PrepareNextInMemoryBufferChunkForTx())
								{	
									// done.
									this.Finish(false);
									bContinue = true;
								}
							}
							else
							{
								// Just send header, transaction complete
								this.Finish(false);
							}
						}
						break;

					case DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse_DataSend:
						// get the next chunk to be transferred
						if(this.PrepareNextInMemoryBufferChunkForTx())
						{
							// done.
							this.Finish(false);
							bContinue = true;
						}
						break;
						
					case DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse:
						// Was this call used to transmit from memory buffer?
						if(m_iTotalBytesTxed != m_iTotalBytesToTx)
						{
							socket.BeginSend(buffer,
											 	m_iTotalBytesTxed,
												m_iTotalBytesToTx - m_iTotalBytesTxed,
												0,
												new AsyncCallback(SendCallback),
												this);
						}
						else
						{
							// Nothing to send, close files
							this.Finish(false);
							bContinue = true;
						}						
						break;
						
					default:
						// Nothing to do, keep-alive
						WriteLogEntry("DEFAULT CASE IN HandleServerSendCallback");
						break;
				}
		            
				// Resets the receive side the same way Finish(false) does, but leaves the text,
				// files and payload in place.
				if(bTransitionToRxMode)
				{
					currentState = States.State_ReceiveMsgHeader;
					iTotalBytesReceived = 0;
					bufferstream.Seek(0, SeekOrigin.Begin);
		            socket.BeginReceive(buffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), this);
		            bContinue = true;
				}
			}
			catch(Exception e)
	        {
				// Transaction Failed.
	        	this.Finish(true);
	            Trace.WriteLine("WARNING: Exception in HandleSendCallback: " + e.ToString());
	        }
			return bContinue;
		}
		
		protected bool PrepareNextInMemoryBufferChunkForTx()
		{
			WriteLogEntry("PrepareNextInMemoryBufferChunkForTx");
			// Returns true once all of m_byteInMemoryTxData has been confirmed sent. Otherwise it
			// starts sending the next chunk of at most BufferSize bytes from offset
			// m_iTotalBytesTxed and returns false. For example, 10000 bytes go out as 4096, 4096
			// and 1808 when each send completes fully; a short send simply resumes from the new
			// offset.
			if(m_iTotalBytesToTx == m_iTotalBytesTxed)
			{
				// Transfer complete
				return true;
			}

			int iTxSize = BufferSize;
			int iTxBytesRemaining = m_iTotalBytesToTx - m_iTotalBytesTxed;
			if(iTxBytesRemaining < iTxSize)
			{
				iTxSize = iTxBytesRemaining;
			}
			
			socket.BeginSend(m_byteInMemoryTxData,
				m_iTotalBytesTxed,
				iTxSize,
				0,
				new AsyncCallback(SendCallback),
				this);
			return false;
		}
		
		protected bool PrepareNextTxFileStreamBufferChunkForTx(FileStream file)
		{
			WriteLogEntry("PrepareNextTxFileStreamBufferChunkForTx");
			int iTxSize = BufferSize;
			// Works one chunk at a time: m_byteInMemoryTxData holds up to BufferSize bytes read
			// from the file, and the totals track progress within that chunk only. When a chunk is
			// fully sent, the next one is read; when the read position equals the file length, the
			// method returns true. For example, a 9000-byte file is read as 4096, 4096 and 808.
			if(m_iTotalBytesToTx == m_iTotalBytesTxed)
			{
				// Yes - Prepare next chunk for transfer
				// Is this the end of the file stream?
				long currentReadPos = file.Seek(0, SeekOrigin.Current);
				if(currentReadPos == file.Length)
				{
					return true;
				}
				// The chunk array is allocated when reading starts at the beginning of the file,
				// and reused for later chunks.
				if(currentReadPos == 0)
				{
					m_byteInMemoryTxData = new byte [BufferSize];				
				}
				
				iTxSize = (int) (file.Length - currentReadPos);
				if(iTxSize > BufferSize)
				{
					iTxSize = BufferSize;
				}
					
				if(m_byteInMemoryTxData == null)
				{
					m_byteInMemoryTxData = new byte [BufferSize];				
				}

				// Read may return fewer bytes than requested, so the count it returns, not
				// iTxSize, becomes the chunk size.
				m_iTotalBytesToTx = file.Read(m_byteInMemoryTxData, 0, iTxSize);				
				m_iTotalBytesTxed = 0;
			}

			// When a partly sent chunk is resumed, iTxSize is still BufferSize, so the remaining
			// count limits the send length.
			int iTxSize1 = iTxSize;
			int iTxBytesRemaining = m_iTotalBytesToTx - m_iTotalBytesTxed;
			
			if(iTxBytesRemaining < iTxSize1)
			{
				iTxSize1 = iTxBytesRemaining;
			}

			socket.BeginSend(m_byteInMemoryTxData,
				m_iTotalBytesTxed,
				iTxSize1,
				0,
				new AsyncCallback(SendCallback),
				this);

			return false;
		}
		
	    //********************************************************
	    // ACK or NAK TO SENDING SIDE
	    //********************************************************
		private bool SendACK(bool bOK)
		{
			WriteLogEntry("SendACK");			
			bool bRet = true;
			try
			{
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_Ack;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				// lDataSize is 1 for a positive ACK and 0 for a negative one; for StoreRequest
				// this carries the licence result. The send completes in the Ack case of
				// HandleSendCallback, which re-arms the header receive without clearing any state.
				currentMsgHeader.lDataSize = (bOK == true) ? 1 : 0;
				long lHdrLength = MsgHeaderToByteBuffer(buffer, currentMsgHeader);				

				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int)lHdrLength;
				socket.BeginSend(buffer,
								 	0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);			
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendACK: " + e.ToString());
	            bRet = false;
	        }
			return bRet;
		}
		
		private bool SendFailACK()
		{
			// Builds the same header as SendACK(false): an Ack with lDataSize 0.
			WriteLogEntry("SendFailACK");			
			bool bRet = true;
			try
			{
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_Ack;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				currentMsgHeader.lDataSize = 0;
				long lHdrLength = MsgHeaderToByteBuffer(buffer, currentMsgHeader);				

				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int)lHdrLength;
				socket.BeginSend(buffer,
								 	0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);			
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendACK: " + e.ToString());
	            bRet = false;
	        }
			return bRet;
		}
		
	    //********************************************************
	    // ACK or NAK TO SENDING SIDE
	    //********************************************************
		protected bool SendStoreBackupOK(DDSERROR error)
		{
			WriteLogEntry("SendStoreBackupOK");
			bool bRet = false;
			try
			{
				// Sends a header-only StoreResult whose lDataSize is the DDSERROR code,
				// NoErrorSeen on success. When the send completes, Finish(false) releases the
				// spool file and waits for the next message.
				bufferstream.Seek(0, SeekOrigin.Begin);
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_StoreResult;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;				
				currentMsgHeader.lDataSize = (int) error;
				long lHdrLength = MsgHeaderToByteBuffer(buffer, currentMsgHeader);				
				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int)lHdrLength;		
				socket.BeginSend(this.buffer,
				 					0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);			
				bRet = true;
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + e.ToString());
	        }
			return bRet;
		}
		
		protected bool SendStoreBackupFailed(DDSERROR error)
		{
			WriteLogEntry("SendStoreBackupFailed");
			Trace.WriteLine("SendStoreBackupFailed");
			
			// Failures use the same StoreResult message; only the code in lDataSize differs.
			return this.SendStoreBackupOK(error);
		}
		
		private bool SendDDSFolderInfo()
		{
			// Builds a text listing of the folder named in the request and sends it as a
			// FolderInfoResponse header followed by the UTF-16 bytes. Each file adds
			// "\nN=name\nT=parent\nS=size", then a "\n"-prefixed date line when one exists, then
			// "\nx". An unlicensed client gets ServerLicenseFail with no listing.
			WriteLogEntry("SendDDSFolderInfo");
			if(!m_bLicenseOK)
				return this.SendDDSFolderData(DDSERROR.ServerLicenseFail, "");
			
			bool bRet = false;
			if(m_szTextData == null)
				return false;
			
			if(m_szTextData.Length < 4)
				return false;

			m_szTextData = CleanRxedString(m_szTextData);

			StringBuilder folderinfo = new StringBuilder(64000);		
			
			// The enumeration is walked with FindFirstFileA and FindNextFileA, and closed with
			// EndFindNextFile, only when BeginFindFiles succeeds.
			uint uiRetCode = m_f2fDDSDataStore.BeginFindFiles(m_szTextData, "");
	        
			string szFileName="";
			string szParent="";
			string szStgName="";
			string szDDSPathname="";
			uint uiStgSize = 0;
			string szDateTime = "";

			if(uiRetCode == Win32ErrorCodes.ERROR_SUCCESS)
			{
				bRet = true;
				bool bMoreFiles = m_f2fDDSDataStore.FindFirstFileA(ref szFileName,
					ref szParent, ref szStgName, ref szDDSPathname,
					ref uiStgSize, ref szDateTime);
				while(bMoreFiles)
				{
					folderinfo.Append("\nN=");
					folderinfo.Append(szFileName);
					
					folderinfo.Append("\nT=");
					folderinfo.Append(szParent);
					
					folderinfo.Append("\nS=");
					folderinfo.Append(uiStgSize.ToString());
					
					// The date line is added only when it is non-empty; "\nx" closes every entry.
					if((szDateTime != null) && (szDateTime != ""))
					{
						folderinfo.Append("\n");
						folderinfo.Append(szDateTime);
					}
					
					folderinfo.Append("\nx");
					
					bMoreFiles = m_f2fDDSDataStore.FindNextFileA(ref szFileName,
						ref szParent, ref szStgName, ref szDDSPathname, 
						ref uiStgSize, ref szDateTime);
				}
				
				m_f2fDDSDataStore.EndFindNextFile("");
			}
			
			if(uiRetCode == Win32ErrorCodes.ERROR_SUCCESS)
			{
				// Send OpenDDS errors to Bkup_client
				bRet = this.SendDDSFolderData(DDSERROR.NoErrorSeen, folderinfo.ToString());
			}
			else
			{	
				// ERROR_BUSY maps to FolderChannelLocked and every other failure to
				// FolderDataRetrieveFail. In both cases no listing is sent.
				DDSErrors.DDSERROR ErrorCode = DDSERROR.FolderDataRetrieveFail;
				if(uiRetCode == Win32ErrorCodes.ERROR_BUSY)
				{
					ErrorCode = DDSERROR.FolderChannelLocked;
				}
				bRet = this.SendDDSFolderData(ErrorCode, "");
			}
			return bRet;
		}
		
		protected bool SendDDSFolderData(DorsaLix.DDSErrors.DDSERROR error,
										 string szFolderData)
		{
			WriteLogEntry("SendDDSFolderData");
			bool bRet = false;
			try
			{
				// The listing is encoded before the header is built so that lDataSize can give its
				// byte length; a 3-character listing, for example, is 6 bytes. On error, lDataSize
				// carries the code instead and HandleSendCallback sends no payload.
				m_byteInMemoryTxData = System.Text.Encoding.Unicode.GetBytes(szFolderData);
				bufferstream.Seek(0, SeekOrigin.Begin);
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoResponse;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;			   	
			   	if(error == DDSERROR.NoErrorSeen)
			   	{
					currentMsgHeader.lDataSize = m_byteInMemoryTxData.Length;
				}
				else
				{
					// Add error code as response
					currentMsgHeader.lDataSize = (int)error;
				}
				long lHdrLength = MsgHeaderToByteBuffer(buffer, currentMsgHeader);				
				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int) lHdrLength;
				socket.BeginSend(this.buffer,
				 					0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);
				
				bRet = true;
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + e.ToString());
	        }
			return bRet;
		}

		private bool HandleDDSFileSDRequest()
		{
			// Reads FN and BT from the request text, asks the data store for the file's SD data
			// and sends it as a FileSDResponse header plus payload. ERROR_BUSY maps to
			// FileRestoreChannelLocked. Every other failure, including text that fails to parse,
			// maps to FileRestoreFail.
			WriteLogEntry("HandleDDSFileSDRequest");
			if(!m_bLicenseOK)
				return this.SendDDSFileSDBinaryData(DDSERROR.ServerLicenseFail);

			bool bDataOK = false;
			if(m_szTextData == null)
				return false;
			
			if(m_szTextData.Length < 4)
				return false;
			
			m_szTextData = CleanRxedString(m_szTextData);

			string szDDSPathname = "";
			string szBackupDate = "";
			DorsaLix.DDSErrors.DDSERROR DDSRetCode = DDSERROR.FileRestoreFail;
			if(this.GetRestoreInfo(m_szTextData, out szDDSPathname, out szBackupDate))
			{
				object returnData = null;
				uint uiErrCode = m_f2fDDSDataStore.GetFileSDData(szDDSPathname, szBackupDate, "", ref returnData);
                if( uiErrCode == Win32ErrorCodes.ERROR_SUCCESS )
				{
					// The store returns the data as an object. It is cast to a byte array and
					// becomes the in-memory payload streamed after the header.
					m_byteInMemoryTxData = (byte[]) returnData;
					DDSRetCode = DDSERROR.NoErrorSeen;
					bDataOK = true;
				}
				else if(uiErrCode == Win32ErrorCodes.ERROR_BUSY )
				{
					DDSRetCode = DDSERROR.FileRestoreChannelLocked;				
				}
			}
			if(bDataOK)
			{
				bDataOK = this.SendDDSFileSDBinaryData(DDSRetCode);
			}
			else
			{
				bDataOK = this.SendDDSFileSDBinaryData(DDSRetCode);
			}

			return bDataOK;
		}		
		
		protected bool SendDDSFileSDBinaryData(DorsaLix.DDSErrors.DDSERROR error)
		{
			// Sends only the header. When lDataSize is not an error code, HandleSendCallback then
			// sends the payload from m_byteInMemoryTxData.
			WriteLogEntry("SendDDSFileSDBinaryData");
			bool bRet = false;
			try
			{
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
			   	if(error == DDSERROR.NoErrorSeen)
			   	{
					currentMsgHeader.lDataSize = m_byteInMemoryTxData.Length;
				}
				else
				{
					// Add error code as response
					currentMsgHeader.lDataSize = (int)error;
				}
				
				long lHdrLength = MsgHeaderToByteBuffer(this.buffer, currentMsgHeader);
				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int) lHdrLength;

				socket.BeginSend(this.buffer,
				 					0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);			

				bRet = true;
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendDDSFileSDBinaryData: " + e.ToString());
	        }			
			return bRet;
		}
		
		
		
		protected bool SendDDSFileBinaryData(DorsaLix.DDSErrors.DDSERROR error)
		{
			// On success, lDataSize is the restored file's length cast to int, and
			// HandleSendCallback then streams the file through
			// PrepareNextTxFileStreamBufferChunkForTx. On error, only the code is sent.
			WriteLogEntry("SendDDSFileBinaryData");			
			bool bRet = false;
			try
			{
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreResponse;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
			   	if(error == DDSERROR.NoErrorSeen)
			   	{
					currentMsgHeader.lDataSize = (int) m_fRestoredFile.Length;
				}
				else
				{
					// Add error code as response
					currentMsgHeader.lDataSize = (int)error;
				}
				
				long lHdrLength = MsgHeaderToByteBuffer(buffer, currentMsgHeader);
				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int) lHdrLength;

				socket.BeginSend(buffer,
				 					0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);			

				bRet = true;
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + e.ToString());
	        }
			return bRet;
		}

		
		
		private bool HandleDDSFileRestoreRequest()
		{
			// Restores the version named by FN and BT into a new temp file, opens it for reading
			// and replies with a FileRestoreResponse. The temp path is recorded before RestoreFile
			// runs, so Finish deletes the file whether or not the restore succeeded.
			WriteLogEntry("HandleDDSFileRestoreRequest");
			if(!m_bLicenseOK)
				return this.SendDDSFileBinaryData(DDSERROR.ServerLicenseFail);

			bool bDataOK = false;
			if(m_szTextData == null)
				return false;
			
			if(m_szTextData.Length < 4)
				return false;
			
			m_szTextData = CleanRxedString(m_szTextData);

			string szDDSPathname = "";
			string szBackupDate = "";
			DorsaLix.DDSErrors.DDSERROR DDSRetCode = DDSERROR.FileRestoreFail;
			if(this.GetRestoreInfo(m_szTextData, out szDDSPathname, out szBackupDate))
			{
				m_szFRTempPathname = System.IO.Path.GetTempFileName();
				uint uiErrCode = m_f2fDDSDataStore.RestoreFile(szDDSPathname, szBackupDate, "", m_szFRTempPathname);
                if( uiErrCode == Win32ErrorCodes.ERROR_SUCCESS )
				{
					try
					{
						m_fRestoredFile = new FileStream(m_szFRTempPathname,
															 FileMode.Open,
															 FileAccess.Read);
						bDataOK = true;
						DDSRetCode = DDSERROR.NoErrorSeen;
					}
					catch
					{
						// A failure to open the restored file is reported as FileRestoreFail; the
						// connection stays open.
						DDSRetCode = DDSERROR.FileRestoreFail;
					}
				} // restore OK
				else if(uiErrCode == Win32ErrorCodes.ERROR_BUSY )
				{
					DDSRetCode = DDSERROR.FileRestoreChannelLocked;				
				}
			}
			if(bDataOK)
			{
				bDataOK = this.SendDDSFileBinaryData(DDSRetCode);
			}
			else
			{
				bDataOK = this.SendDDSFileBinaryData(DDSRetCode);
			}

			return bDataOK;
		}
		
		private bool GetRestoreInfo(string szRawData,
									out string szDDSPathname,
									out string szBackupDate)
		{
			// Parses newline-separated "TAG=value" lines, splitting each at its first '=' so
			// values may themselves contain '='. Success needs two matches in total from FN and BT
			// lines; for example, "FN=a\nBT=b" gives pathname "a" and date "b". Lines without '='
			// and other tags are ignored. A repeated tag overwrites the earlier value and counts
			// again.
			WriteLogEntry("GetRestoreInfo");
			int iNumGoodData = 0;
			szDDSPathname = "";
			szBackupDate = "";
			string [] tags = szRawData.Split('\n');
			for(int i = 0; i != tags.Length; i++)
			{
				int iIndex = tags[i].IndexOf('=');
				if(iIndex != -1)
				{
					string szTag = tags[i].Substring(0, iIndex);
					string szContent = tags[i].Substring(iIndex + 1);
					if(szTag == "FN")
					{
						szDDSPathname = szContent;
						iNumGoodData++;
					}
					else if(szTag == "BT")
					{
						szBackupDate = szContent;
						iNumGoodData++;
					}
				}
			}
			return (iNumGoodData == 2);
		}
		
		private bool HandleDDSFileDeleteRequest()
		{
			// Needs FN, BT and R in the text. R=1 sets bRecycle and any other R value clears it;
			// true is only the starting value passed by ref. ERROR_BUSY maps to
			// FileDeleteChannelLocked and other failures to FileDeleteFail.
			WriteLogEntry("HandleDDSFileDeleteRequest");
			if(!m_bLicenseOK)
				return this.SendDDSFileDeleteResponse(DDSERROR.ServerLicenseFail);

			bool bDataOK = false;
			if(m_szTextData == null)
				return false;
			
			if(m_szTextData.Length < 4)
				return false;
			
			m_szTextData = CleanRxedString(m_szTextData);

			string szDDSPathname = "";
			string szBackupDate = "";
			bool bRecycle = true;
			DorsaLix.DDSErrors.DDSERROR DDSRetCode = DDSERROR.FileDeleteFail;
			if(this.GetDeleteInfo(m_szTextData, out szDDSPathname, out szBackupDate, ref bRecycle))
			{
				uint uiErrorRetCode = this.m_f2fDDSDataStore.DeleteDDSFile(szDDSPathname, szBackupDate, bRecycle);
				if(uiErrorRetCode == Win32ErrorCodes.ERROR_SUCCESS)
				{
					DDSRetCode = DDSERROR.NoErrorSeen;
					bDataOK = true;
				}
				else if(uiErrorRetCode == Win32ErrorCodes.ERROR_BUSY)
				{
					DDSRetCode = DDSERROR.FileDeleteChannelLocked;
				}
				
			}
			if(bDataOK)
			{
				bDataOK = this.SendDDSFileDeleteResponse(DDSRetCode);
			}
			else
			{
				bDataOK = this.SendDDSFileDeleteResponse(DDSRetCode);
			}		
			
			return bDataOK;
		}
		
		private bool GetDeleteInfo(string szRawData,
									out string szDDSPathname,
									out string szBackupDate,
									ref bool bRecycle)
		{
			// Uses the same line parsing as GetRestoreInfo with an extra R tag, and needs three
			// matches. For example, "FN=a\nBT=b\nR=0" succeeds with bRecycle false.
			WriteLogEntry("GetDeleteInfo");
			int iNumGoodData = 0;
			szDDSPathname = "";
			szBackupDate = "";
			string [] tags = szRawData.Split('\n');
			for(int i = 0; i != tags.Length; i++)
			{
				int iIndex = tags[i].IndexOf('=');
				if(iIndex != -1)
				{
					string szTag = tags[i].Substring(0, iIndex);
					string szContent = tags[i].Substring(iIndex + 1);
					if(szTag == "FN")
					{
						szDDSPathname = szContent;
						iNumGoodData++;
					}
					else if(szTag == "BT")
					{
						szBackupDate = szContent;
						iNumGoodData++;
					}
					else if(szTag == "R")
					{
						bRecycle = (szContent == "1");
						iNumGoodData++;
					}
				}
			}
			return (iNumGoodData == 3);
		}
		
		protected bool SendDDSFileDeleteResponse(DorsaLix.DDSErrors.DDSERROR error)
		{
			// Sends a header-only reply whose lDataSize is the DDSERROR code. Its completion in
			// HandleSendCallback calls Finish(false).
			WriteLogEntry("SendDDSFileDeleteResponse");			
			bool bRet = false;
			try
			{
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileDeleteResponse;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				currentMsgHeader.lDataSize = (int) error;
				
				long lHdrLength = MsgHeaderToByteBuffer(buffer, currentMsgHeader);				
				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int) lHdrLength;
				
				socket.BeginSend(buffer,
				 					0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);			
				
				bRet = true;
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendDDSFileDeleteResponse: " + e.ToString());
	        }
			
			return bRet;
		}
		
		private bool HandleDDSFolderDeleteRequest()
		{
			// Deletes the folder named by the FN line. Failures default to FileRestoreFail, and
			// ERROR_BUSY maps to FileDeleteChannelLocked.
			WriteLogEntry("HandleDDSFolderDeleteRequest");
			if(!m_bLicenseOK)
				return this.SendDDSFolderDeleteResponse(DDSERROR.ServerLicenseFail);

			bool bDataOK = false;
			if(m_szTextData == null)
				return false;
			
			if(m_szTextData.Length < 4)
				return false;
			
			m_szTextData = CleanRxedString(m_szTextData);

			string szDDSPathname = "";
			DorsaLix.DDSErrors.DDSERROR DDSRetCode = DDSERROR.FileRestoreFail;
			if(this.GetFolderDeleteInfo(m_szTextData, out szDDSPathname))
			{
				uint uiRetCode = m_f2fDDSDataStore.DeleteDDSFolder(szDDSPathname);
				
				if(uiRetCode == Win32ErrorCodes.ERROR_SUCCESS)
				{
				    DDSRetCode = DDSERROR.NoErrorSeen;
					bDataOK = true;
				}
				else if(uiRetCode == Win32ErrorCodes.ERROR_BUSY)
				{
				    DDSRetCode = DDSERROR.FileDeleteChannelLocked;
				}
				
			}
			if(bDataOK)
			{
				bDataOK = this.SendDDSFolderDeleteResponse(DDSRetCode);
			}
			else
			{
				bDataOK = this.SendDDSFolderDeleteResponse(DDSRetCode);
			}		
			return bDataOK;
		}
		
		private bool GetFolderDeleteInfo(string szRawData,
									out string szDDSPath)
		{
			// Success needs exactly one FN line; other tags are ignored.
			WriteLogEntry("GetFolderDeleteInfo");
			int iNumGoodData = 0;
			szDDSPath = "";
			string [] tags = szRawData.Split('\n');
			for(int i = 0; i != tags.Length; i++)
			{
				int iIndex = tags[i].IndexOf('=');
				if(iIndex != -1)
				{
					string szTag = tags[i].Substring(0, iIndex);
					string szContent = tags[i].Substring(iIndex + 1);
					if(szTag == "FN")
					{
						szDDSPath = szContent;
						iNumGoodData++;
					}
				}
			}
			return (iNumGoodData == 1);
		}
		
		protected bool SendDDSFolderDeleteResponse(DorsaLix.DDSErrors.DDSERROR error)
		{
			// Sends a header-only reply carrying the DDSERROR code. Its completion calls
			// Finish(false).
			WriteLogEntry("SendDDSFolderDeleteResponse");
			
			bool bRet = false;
			try
			{
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FolderDeleteResponse;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
			   	
			   	// Add error code as response
				currentMsgHeader.lDataSize = (int) error;
			   	
				long lHdrLength = MsgHeaderToByteBuffer(buffer, currentMsgHeader);				
				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int) lHdrLength;
				socket.BeginSend(buffer,
				 					0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);			
				bRet = true;
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendDDSFolderDeleteResponse: " + e.ToString());
	        }
			return bRet;
		}
		
		private bool HandleDDSFileExistsRequest()
		{
			// Checks the FN path with the MT modified date against the data store. FileNotExists
			// is the default answer, used for text that fails to parse and for unmapped errors.
			// ERROR_SUCCESS, ERROR_BUSY and ERROR_FILE_NOT_FOUND map to NoErrorSeen,
			// FileExistsChannelLocked and PathNotFound.
			WriteLogEntry("HandleDDSFileExistsRequest");
			
			if(!m_bLicenseOK)
				return this.SendDDSFileExistsResponse(DDSERROR.ServerLicenseFail);
			
			bool bDataOK = false;
			if(m_szTextData == null)
				return false;
			
			if(m_szTextData.Length < 4)
				return false;
			
			m_szTextData = CleanRxedString(m_szTextData);

			string szDDSPathname = "";
			string szModifiedDate = "";
			DorsaLix.DDSErrors.DDSERROR DDSRetCode = DDSERROR.FileNotExists;
			if(this.GetExistsInfo(m_szTextData, out szDDSPathname, out szModifiedDate))
			{
				uint uiRetCode = this.m_f2fDDSDataStore.DoesFileExist(szDDSPathname,
																	  szModifiedDate,
																		"");
				
				if(uiRetCode == Win32ErrorCodes.ERROR_SUCCESS)
				{
					DDSRetCode = DDSERROR.NoErrorSeen;
					bDataOK = true;
				}
				else if(uiRetCode == Win32ErrorCodes.ERROR_BUSY)
				{
					DDSRetCode = DDSERROR.FileExistsChannelLocked;
				}
				else if(uiRetCode == Win32ErrorCodes.ERROR_FILE_NOT_FOUND)
				{
					// DS_ERRORS.DDS_E_PATH_NOT_FOUND
				    DDSRetCode = DDSERROR.PathNotFound;
				}
				
			}
			if(bDataOK)
			{
				bDataOK = this.SendDDSFileExistsResponse(DDSRetCode);
			}
			else
			{
				bDataOK = this.SendDDSFileExistsResponse(DDSRetCode);
			}
			
			return bDataOK;
		}
		
		private bool GetExistsInfo(string szRawData,
			out string szDDSPathname,
			out string szModifiedDate)
		{
			// Works like GetRestoreInfo, except that the second tag is MT instead of BT.
			WriteLogEntry("GetExistsInfo");
			int iNumGoodData = 0;
			szDDSPathname = "";
			szModifiedDate = "";
			string [] tags = szRawData.Split('\n');
			for(int i = 0; i != tags.Length; i++)
			{
				int iIndex = tags[i].IndexOf('=');
				if(iIndex != -1)
				{
					string szTag = tags[i].Substring(0, iIndex);
					string szContent = tags[i].Substring(iIndex + 1);
					if(szTag == "FN")
					{
						szDDSPathname = szContent;
						iNumGoodData++;
					}
					else if(szTag == "MT")
					{
						szModifiedDate = szContent;
						iNumGoodData++;
					}
				}
			}
			return (iNumGoodData == 2);
		}
		protected bool SendDDSFileExistsResponse(DorsaLix.DDSErrors.DDSERROR error)
		{
			// The whole answer is the code in lDataSize: NoErrorSeen means the file exists, and
			// any other code explains why not.
			WriteLogEntry("SendDDSFileExistsResponse");
			
			bool bRet = false;
			try
			{
				currentMsgHeader.szSignature = szDDSMsgSignature;
				currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse;
				currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
			   	
			   	// Add error code as response
				currentMsgHeader.lDataSize = (int) error;

				long lHdrLength = MsgHeaderToByteBuffer(buffer, currentMsgHeader);
				m_iTotalBytesTxed = 0;
				m_iTotalBytesToTx = (int) lHdrLength;
				socket.BeginSend(buffer,
				 					0,
									(int) lHdrLength,
									0,
									new AsyncCallback(SendCallback),
									this);			
				bRet = true;
			}
			catch(Exception e)
	        {
				Trace.WriteLine("WARNING: Exception in SendDDSFileExistsResponse: " + e.ToString());
	        }
			
			return bRet;
		}


		//***********************************************
		// Close down worker thread
		//***********************************************
		private void Finish(bool bCloseSocket)
		{
			// Ends a transaction. With bCloseSocket true, the socket is shut down and closed. In
			// both cases the spool file, the restore file and their temp paths are released, and
			// the text and payload are cleared. With false, the receive state and send totals are
			// reset and a new header receive is armed on the same socket; this is how every
			// completed reply returns to waiting.
			WriteLogEntry("Finish");
			try
			{
				if(bCloseSocket)
				{
					if(socket != null)
					{
						// A client that dropped the connection leaves nothing to shut down; the
						// socket and files are released all the same.
						try
						{
							socket.Shutdown(SocketShutdown.Both);
						}
						catch(Exception e)
						{
							Trace.WriteLine(e.ToString());
						}
						socket.Close();
						socket = null;
					}
				}

				// Each stream is closed before its file is deleted, because File.Delete fails on
				// Windows for a file that is still open without delete sharing.
				if(fout != null)
				{
					fout.Close();
					fout = null;
				}
				if(tempFilePathname != null)
				{
					File.Delete(tempFilePathname);
					tempFilePathname = null;
				}
				if(m_fRestoredFile != null)
				{
					m_fRestoredFile.Close();
					m_fRestoredFile = null;
				}
				if(m_szFRTempPathname != null)
				{
					System.IO.File.Delete(m_szFRTempPathname);
					m_szFRTempPathname = null;
				}
				
				// Leaves an empty string rather than null, which ProcessStringDataRx treats the
				// same as having no text yet.
				m_szTextData = "";
				m_byteInMemoryTxData = null;
				
				if(!bCloseSocket)
				{
					currentState = States.State_ReceiveMsgHeader;
					iTotalBytesReceived = 0;
					bufferstream.Seek(0, SeekOrigin.Begin);
					m_iTotalBytesTxed = 0;
					m_iTotalBytesToTx = 0;
		            // The socket is still set here, because only the bCloseSocket branch nulls it.
		            socket.BeginReceive(buffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), this);			
				}
			}
			
			catch(Exception e)
			{
				// Any exception during cleanup, including one from re-arming the receive, is
				// logged and not rethrown.
				Trace.WriteLine( e.ToString());
			}
		}
	}
}
