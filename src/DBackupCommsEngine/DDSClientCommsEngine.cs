/*
 * Client-side operations against a DDS server over a socket the caller has already connected:
 * backing up a file, restoring one to a local path, deleting one, fetching its SD bytes, and
 * asking whether it exists. Every operation follows one exchange pattern. It fills a MsgHeader
 * with the inherited szDDSMsgSignature, a message type and a data type, and sends it, with a
 * "::"-terminated text payload where one is needed. It then reads a single reply header and turns
 * the reply type and lDataSize into a DDSErrors.DDSERROR. Backup is the only multi-step exchange:
 * a store request, then data info, then the file bytes, and each step runs only if the one before
 * it returned success. The class keeps no per-call state, so the caller decides the order of
 * operations on the socket.
 */
using System;

using DorsaLix;

using System.Net.Sockets;
using System.IO;

namespace DBackupCommsEngine
{
	/// <summary>
	/// DBackupCommsEngine - The internals of the comms provider
	/// </summary>
	public class DDSClientCommsEngine : CommsEngine
	{
		public DDSClientCommsEngine()
		{
		}

		/// <summary>
		/// Returns the first non-success code from the three backup steps, or DDSERROR_EXCEPTION if
		/// anything throws, including opening szDataPathname. The size sent in the store request is
		/// the length of the file on disk. The compressedDataSize argument is not read. For
		/// example, szOriginalPathname "C:\a.txt" with szFileInfo "X" produces the info string
		/// "OP=C:\a.txt|X".
		/// </summary>
		public DDSErrors.DDSERROR DoBackupData(Socket socket, string szOriginalPathname, string szDataPathname, long compressedDataSize, string szFileInfo, byte [] byteFileSD)
		{
			// Stays UNABLE_TO_COMMUNICATE only if nothing assigns it, but the first call inside
			// the try always overwrites it.
			DDSErrors.DDSERROR dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;

			// By getting here the new file should have been compressed and is pending sent.
			try
			{
				FileStream fin = new FileStream(szDataPathname, FileMode.Open, FileAccess.Read);

				// Request to store
				dataTransferResultCode = SendStoreRequest(socket, fin.Length);
				if (dataTransferResultCode == DDSErrors.DDSERROR.DDSERROR_SUCCESS)
				{
					// Sequence 2. Data transfer
					// 1. Send data info
					String szInfo = "OP=" + szOriginalPathname;
					szInfo += "|" + szFileInfo;

					dataTransferResultCode = SendDataInfo(socket, szInfo);
					if (dataTransferResultCode == DDSErrors.DDSERROR.DDSERROR_SUCCESS)
					{
						// 2. Send actual data together with the SD information
						dataTransferResultCode = SendFileData(socket, fin, byteFileSD);
					}
				}
				// This is reached on every non-throwing path, whichever step failed, so the stream
				// is closed before the code is returned.
				fin.Close();

			}
			catch
			{
				dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_EXCEPTION;
			}
			return dataTransferResultCode;
		}

		/// <summary>
		/// Asks the server to accept a store of the given size. The server grants it only by
		/// replying with an Ack whose lDataSize is 1. Any other reply type or value gives
		/// STORE_REQUEST_NOT_PERMITTED. If the header send or receive returns false, the result
		/// stays UNABLE_TO_COMMUNICATE.
		/// </summary>
		private DDSErrors.DDSERROR SendStoreRequest(Socket socket, long compressedDataSize)
		{
			DDSErrors.DDSERROR dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;

			try
			{
				MsgHeader msgHeader = new MsgHeader();

				msgHeader.szSignature = szDDSMsgSignature;
				msgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_StoreRequest;
				msgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				// The long size is narrowed to int because the header field is an int.
				msgHeader.lDataSize = (int)compressedDataSize;

				if (SendMsgHeader(socket, msgHeader))
				{
					if (ReceiveMsgHeader(socket, ref msgHeader))
					{
						if (msgHeader.msgType == DBackupMsgType.DBackupMsgType_Ack &&
							msgHeader.lDataSize == 1)
						{
							dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_SUCCESS;
						}
						else 
						{
							System.Diagnostics.Trace.WriteLine("Warning: Store request refused by target DDSServer process");
							dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_STORE_REQUEST_NOT_PERMITTED;
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
				dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_EXCEPTION;
			}
			return dataTransferResultCode;
		}

		/// <summary>
		/// Sends the combined info string as the header payload with "::" appended, and accepts the
		/// same Ack-with-1 reply as the store request. An EndOfStreamException is reported as its
		/// own code, separate from the general exception code.
		/// </summary>
		private DDSErrors.DDSERROR  SendDataInfo(Socket socket, String szInfo) 
		{
			DDSErrors.DDSERROR dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;

			try
			{
				MsgHeader msgHeader = new MsgHeader();

				msgHeader.szSignature = szDDSMsgSignature;
				msgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_DataInfo;
				msgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				msgHeader.lDataSize = szInfo.Length+3;

				if (SendMsgHeader(socket, msgHeader, szInfo+"::"))
				{
					if (ReceiveMsgHeader(socket, ref msgHeader))
					{
						if (msgHeader.msgType == DBackupMsgType.DBackupMsgType_Ack &&
							msgHeader.lDataSize == 1)
						{
							dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_SUCCESS;
						}
						else 
						{
							System.Diagnostics.Trace.WriteLine("Warning: Store request refused by target DDSServer process");
							dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_STORE_REQUEST_NOT_PERMITTED;
						}
					}
				}
			}
			catch (System.IO.EndOfStreamException)
			{
				dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_UNEXPECTED_END_OF_STREAM;
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
				dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_EXCEPTION;
			}
			return dataTransferResultCode;
		}

		/// <summary>
		/// Sends one StoreData header whose lDataSize covers the SD bytes plus the file bytes. It
		/// then streams the SD bytes, if any, followed by the file. For example, a 1000-byte file
		/// with 200 SD bytes announces 1200. The default here is DDSERROR_EXCEPTION rather than
		/// UNABLE_TO_COMMUNICATE, so any failed send, stream or receive returns that code.
		/// </summary>
		private DDSErrors.DDSERROR SendFileData(Socket socket, FileStream fin, byte[] byteSDData) 
		{
			DDSErrors.DDSERROR dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_EXCEPTION;

			try
			{
				// Send a the file via socket communications
				// First send a message to the receiving end to inform that a new packet is
				// to be sent
				MsgHeader msgHeader = new MsgHeader();

				msgHeader.szSignature = szDDSMsgSignature;
				msgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_StoreData;
				msgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				// The sum is built as uint and then cast to int for the header field.
				uint lSize = (uint)fin.Length;
				if (byteSDData != null)
				{
					lSize += (uint)byteSDData.Length;
				}
				msgHeader.lDataSize = (int)lSize;

				if (SendMsgHeader(socket, msgHeader))
				{
					// If we have SD data, then send first
					if ((byteSDData == null) || StreamDataOut(socket, byteSDData))
					{
						// Then send the file
						if (StreamDataOut(socket, fin))
						{
							// Wait for response.
							if (ReceiveMsgHeader(socket, ref msgHeader))
							{
								// Success needs a StoreResult reply carrying 0. A StoreResult with
								// any other value, or any other reply type, is passed back as a
								// server error code.
								if ((msgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_StoreResult) && (msgHeader.lDataSize == 0))
								{
									// If we have got this far - everything must have been sent
									dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_SUCCESS;
								}
								else
								{
									// The server's lDataSize is reinterpreted directly as a
									// DDSERROR value.
									dataTransferResultCode = (DDSErrors.DDSERROR)msgHeader.lDataSize;
									System.Diagnostics.Trace.WriteLine("Warning: Store request refused by target DDSServer process");
								}
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
				dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_EXCEPTION;
			}
			return dataTransferResultCode;
		}

		/// <summary>
		/// Wrapper that reports exceptions to the console. If the inner call throws, the assignment
		/// never happens, so the method returns UNABLE_TO_COMMUNICATE. The outer catch only sees
		/// exceptions raised by the console writes themselves.
		/// </summary>
		public DDSErrors.DDSERROR RestoreDDSFile_Local(Socket sender, string szDDSFilePathname, string szBackupDate, string szTargetPathname) 
		{ 
			DDSErrors.DDSERROR resultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;
			try
			{
				try
				{
					resultCode = RequestDSSFileFromServer(sender, szDDSFilePathname, szBackupDate, szTargetPathname);
				}
				catch(ArgumentNullException ae)
				{
					Console.WriteLine("ArgumentNullException : {0}",ae);
				}
				catch(SocketException se)
				{
					Console.WriteLine("SocketException : {0}",se);
				}
				catch(Exception e)
				{
					Console.WriteLine("Unexpected exception : {0}", e);
				}
			}
			catch (System.Exception s)
			{
				// Just in case.
				System.Diagnostics.Trace.WriteLine("RestoreDDSFile exeception: " +s.ToString());
			}
			return resultCode;
		}
		/// <summary>
		/// Restores a backed-up file into szTargetPathname. The request payload has the FN= and BT=
		/// fields on separate lines, ending with "::". A FileRestoreResponse that is not an error
		/// carries the byte count in lDataSize, and the data is then streamed straight into the
		/// output file. Any outcome other than success deletes the target, so no partial or empty
		/// file is left behind.
		/// </summary>
		private DDSErrors.DDSERROR RequestDSSFileFromServer(Socket socket, string szDDSFilePathname, string szBackupDate, string szTargetPathname)
		{
			DDSErrors.DDSERROR ddsErrorResult = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;
			FileStream fout = null;

			try
			{
				// Open the output file
				fout = new FileStream(szTargetPathname , FileMode.OpenOrCreate, FileAccess.Write);
				// OpenOrCreate keeps the contents of an existing file, so the length is reset to
				// stop a shorter restore from leaving old trailing bytes.
				fout.SetLength(0); // As truncate doesn't seem to be working.

				MsgHeader msgHeader = new MsgHeader();

				msgHeader.szSignature = szDDSMsgSignature;
				msgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_FileRestoreRequest;
				msgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_String;
				// The request header carries 0 here; the pathname and date go in the string
				// payload.
				msgHeader.lDataSize = 0;
				
				String szDDSFileInfo = "FN=" + szDDSFilePathname;
				szDDSFileInfo += "\nBT=" + szBackupDate;
				szDDSFileInfo += "::";

				// Send the request(including the DDS pathnames)
				if (SendMsgHeader(socket, msgHeader, szDDSFileInfo))
				{
					if (ReceiveMsgHeader(socket, ref msgHeader))
					{
						// If the file data is available it'll be passed.
						if (msgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreResponse && !DDSErrors.IsError(msgHeader.lDataSize))
						{
							// This is the default until the stream read succeeds, so a failed read
							// leaves the partial file to be deleted below; an empty file has nothing
							// to read.
							ddsErrorResult = (msgHeader.lDataSize == 0) ? DDSErrors.DDSERROR.DDSERROR_SUCCESS : DDSErrors.DDSERROR.DDSERROR_UNEXPECTED_END_OF_STREAM;
							// This buffer and the MemoryStream wrapped around it are closed and
							// released after the loop; the file data itself goes through
							// StreamDataIn into fout.
							long lChunkSize = 16*1024;
							byte[]  byteIn = new byte[lChunkSize];

							MemoryStream memoryStream = new MemoryStream(byteIn);

							// The update step sets the counter equal to lDataSize, so the body
							// runs once for a non-zero size and not at all for zero.
							for (long lDataSizeRead = 0; lDataSizeRead != msgHeader.lDataSize; lDataSizeRead = msgHeader.lDataSize)
							{
								// Receive the data, writing it to the disk.
								if (StreamDataIn(socket, msgHeader.lDataSize, fout))
								{
									// Only a true return from StreamDataIn turns the earlier
									// end-of-stream default into success.
									ddsErrorResult = DDSErrors.DDSERROR.DDSERROR_SUCCESS;
								}
							}
							// Close the memory stream
							memoryStream.Close();
							byteIn = null;
						}
						else 
						{
							// A refused or error reply stores the server's value as the result,
							// which is always non-success here, so the target is deleted below.
							ddsErrorResult = (DDSErrors.DDSERROR)msgHeader.lDataSize;
							System.Diagnostics.Trace.WriteLine("Warning: Restore request refused by target DDSServer process");
						}
					}
				}
				// Clean up
				fout.Close();

				if (ddsErrorResult != DDSErrors.DDSERROR.DDSERROR_SUCCESS)
				{
					// Then delete it, it's useless.
					System.IO.File.Delete(szTargetPathname);
				}
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.ToString());
				// A socket error in the middle leaves a partial target, deleted as above.
				if (fout != null && ddsErrorResult != DDSErrors.DDSERROR.DDSERROR_SUCCESS)
				{
					fout.Close();
					System.IO.File.Delete(szTargetPathname);
				}
			}
			return ddsErrorResult;
		}

		/// <summary>
		/// Same console-reporting wrapper as the restore entry point. If
		/// RequestDSSDeleteFileFromServer throws, this method returns UNABLE_TO_COMMUNICATE.
		/// </summary>
		public DDSErrors.DDSERROR DeleteDDSFile_Local(Socket socket, string szDDSFilePathname, string szBackupDate, bool bRecycle) 
		{ 
			DDSErrors.DDSERROR resultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;

			try
			{
				try
				{
					resultCode = RequestDSSDeleteFileFromServer(socket, szDDSFilePathname, szBackupDate, bRecycle);
				}
				catch(ArgumentNullException ae)
				{
					Console.WriteLine("ArgumentNullException : {0}",ae);
				}
				catch(SocketException se)
				{
					Console.WriteLine("SocketException : {0}",se);
				}
				catch(Exception e)
				{
					Console.WriteLine("Unexpected exception : {0}", e);
				}
			}
			catch (System.Exception s)
			{
				// Just in case.
				System.Diagnostics.Trace.WriteLine("DDSClientWorkerPoint MAIN EXCEPTION HANDLER: " +s.ToString());
			}
			return resultCode;
		}


		/// <summary>
		/// Sends FN=, BT= and an R= flag of 1 or 0 from bRecycle. Both reply branches return the
		/// server's lDataSize as the code, so the server chooses the result in every case. A
		/// mismatched reply type only adds a trace warning. Exceptions are traced, and the code is
		/// left as UNABLE_TO_COMMUNICATE unless it was assigned first.
		/// </summary>
		private DDSErrors.DDSERROR RequestDSSDeleteFileFromServer(Socket socket, string szDDSFilePathname, string szBackupDate, bool bRecycle)
		{
			DDSErrors.DDSERROR dataTransferResultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;

			try
			{
				MsgHeader msgHeader = new MsgHeader();

				msgHeader.szSignature = szDDSMsgSignature;
				msgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_FileDeleteRequest;
				msgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_String;
				msgHeader.lDataSize = 0;
				
				String szDDSFileInfo = "FN=" + szDDSFilePathname;
				szDDSFileInfo += "\nBT=" + szBackupDate;
				if (bRecycle)
				{
					szDDSFileInfo += "\nR=1";
				}
				else
				{
					szDDSFileInfo += "\nR=0";
				}
				szDDSFileInfo += "::";

				if (SendMsgHeader(socket, msgHeader, szDDSFileInfo))
				{
					if (ReceiveMsgHeader(socket, ref msgHeader))
					{
						if (msgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileDeleteResponse && !DDSErrors.IsError(msgHeader.lDataSize))
						{
							dataTransferResultCode = (DDSErrors.DDSERROR)msgHeader.lDataSize;
						}
						else 
						{
							dataTransferResultCode = (DDSErrors.DDSERROR)msgHeader.lDataSize;
							System.Diagnostics.Trace.WriteLine("Warning: Delete request refused by target DDSServer process");
						}
					}
				}
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.ToString());
			}
			return dataTransferResultCode;
		}
		
		/// <summary>
		/// Fetches the SD bytes for a backed-up file into byteSDData and leaves byteSDData
		/// unchanged if no reply header arrives. A non-error FileSDResponse gives the byte count in
		/// lDataSize, and the bytes are then read in chunks of up to 16 KB. Any other reply fills
		/// byteSDData with the four bytes of the result code, so callers must check the returned
		/// code before treating the array as SD data.
		/// </summary>
		public DDSErrors.DDSERROR GetFileSDData_Local(Socket socket, string szDDSFilePathname, string szBackupDate, ref byte[] byteSDData)
		{
			DDSErrors.DDSERROR resultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;

			try
			{
				MsgHeader msgHeader = new MsgHeader();

				msgHeader.szSignature = szDDSMsgSignature;
				msgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_FileSDRequest;
				msgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_String;
				msgHeader.lDataSize = 0;
				
				String szDDSFileInfo = "FN=" + szDDSFilePathname;
				szDDSFileInfo += "\nBT=" + szBackupDate;
				szDDSFileInfo += "::";

				if (SendMsgHeader(socket, msgHeader, szDDSFileInfo))
				{
					if (ReceiveMsgHeader(socket, ref msgHeader))
					{
						// We should receive back the data, if data was available
						// In this instance the response is the length of data to follow
						if (msgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse && !DDSErrors.IsError(msgHeader.lDataSize))
						{
							// Read the data in chunks so that the buffer only grows with what actually arrives
							MemoryStream sdStream = new MemoryStream();
							// The buffer starts at the smaller of the total and 16 KB. A zero
							// total gives an empty buffer, the loop is skipped, and the method
							// returns an empty array with success.
							byte[] byteChunk = new byte[Math.Min(msgHeader.lDataSize, 16*1024)];
							long lRemaining = msgHeader.lDataSize;
							while (lRemaining > 0)
							{
								// Example for 40000 bytes: the reads are 16384, 16384 and 7232,
								// and a new 7232-byte buffer is made for the last read so that
								// StreamDataIn fills exactly what remains.
								int nToRead = (int)Math.Min(lRemaining, (long)byteChunk.Length);
								if (nToRead != byteChunk.Length)
								{
									byteChunk = new byte[nToRead];
								}
								long nRead = StreamDataIn(socket, byteChunk);
								if (nRead > 0)
								{
									sdStream.Write(byteChunk, 0, (int)nRead);
									lRemaining -= nRead;
								}
								// A short read stops the loop, leaves lRemaining above zero and
								// produces UNEXPECTED_END_OF_STREAM. The bytes that did arrive are
								// still returned.
								if (nRead != nToRead)
								{
									break;
								}
							}
							byteSDData = sdStream.ToArray();
							sdStream.Close();
							bool bReceivedData = (lRemaining == 0);

							resultCode = bReceivedData ? DDSErrors.DDSERROR.DDSERROR_SUCCESS : DDSErrors.DDSERROR.DDSERROR_UNEXPECTED_END_OF_STREAM;
						}
						else
						{
							// Else if the data is not available, then the result code is being returned
							// as the lDataSize of the returning message. So provide a byteSDData equal
							// to length 4 containing the result code value.
							byteSDData = new byte[4];
							// The code is written low byte first. For example, 0x01020304 becomes
							// the bytes 04, 03, 02, 01.
							uint ddsResultCode = (uint)msgHeader.lDataSize;
							for (int i = 0; i != 4; ++i)
							{
								uint byteValue = (ddsResultCode & 0xff);
								byteSDData[i] = (byte)byteValue;
								ddsResultCode = ddsResultCode >> 8;
							}
							resultCode = (DDSErrors.DDSERROR)msgHeader.lDataSize;
						}
					}
				}
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.ToString());
			}
			return resultCode;
		}

		/// <summary>
		/// Console-reporting wrapper that returns UNABLE_TO_COMMUNICATE if the existence query
		/// throws.
		/// </summary>
		public DDSErrors.DDSERROR DDSFileExists(Socket socket, string szDDSFilePathname, string szLastModifiedDate) 
		{ 
			DDSErrors.DDSERROR resultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;

			try
			{
				try
				{
					resultCode = RequestDSSFileExistsFromServer(socket, szDDSFilePathname, szLastModifiedDate);
				}
				catch(ArgumentNullException ae)
				{
					Console.WriteLine("ArgumentNullException : {0}",ae);
				}
				catch(SocketException se)
				{
					Console.WriteLine("SocketException : {0}",se);
				}
				catch(Exception e)
				{
					Console.WriteLine("Unexpected exception : {0}", e);
				}
			}
			catch (System.Exception s)
			{
				// Just in case.
				System.Diagnostics.Trace.WriteLine("DDSClientWorkerPoint MAIN EXCEPTION HANDLER: " +s.ToString());
			}
			return resultCode;
		}

		/// <summary>
		/// Sends FN= and MT= (the last-modified date) and returns the server's lDataSize as the
		/// code whatever the reply type is, so the server decides the existence answer. Only a
		/// missing reply or an exception keeps UNABLE_TO_COMMUNICATE.
		/// </summary>
		private DDSErrors.DDSERROR RequestDSSFileExistsFromServer(Socket socket, string szDDSFilePathname, string szLastModifiedDate)
		{
			DDSErrors.DDSERROR resultCode = DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE;

			try
			{
				MsgHeader msgHeader = new MsgHeader();

				msgHeader.szSignature = szDDSMsgSignature;
				msgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_FileExistsRequest;
				msgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_String;
				msgHeader.lDataSize = 0;
				
				String szDDSFileInfo = "FN=" + szDDSFilePathname;
				szDDSFileInfo += "\nMT=" + szLastModifiedDate;
				szDDSFileInfo += "::";

				if (SendMsgHeader(socket, msgHeader, szDDSFileInfo))
				{
					if (ReceiveMsgHeader(socket, ref msgHeader))
					{
						if (msgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse && !DDSErrors.IsError(msgHeader.lDataSize))
						{
							resultCode = (DDSErrors.DDSERROR)msgHeader.lDataSize;
						}
						else 
						{
							resultCode = (DDSErrors.DDSERROR)msgHeader.lDataSize;
						}
					}
				}
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.ToString());
			}
			return resultCode;
		}
	}
}
