/*
 * Frames messages over a connected TCP socket. Each message starts with a header: a
 * length-prefixed signature string, then three 32-bit fields for message type, data size and data
 * type, written by BinaryWriter and read back by BinaryReader in that order. Subclasses fill a
 * MsgHeader and send it with SendMsgHeader, optionally followed by UTF-16 text ending in "::".
 * They then wait for the peer's header with ReceiveMsgHeader and read any body with a StreamDataIn
 * overload. Readers and writers wrap the caller's socket without owning it, so the socket stays
 * open between steps.
 */
using System;
using System.Threading;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Diagnostics;
using DorsaLix;

namespace DBackupCommsEngine
{
	/// <summary>
	/// Summary for Win32 error code constants
	/// Not all, but quite a few useful ones anyway
	/// </summary>
	class Win32ErrorCodes
	{
        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_FILE_NOT_FOUND = 2;
        public const uint ERROR_PATH_NOT_FOUND = 3;
        public const uint ERROR_BUSY = 0xaa; // The requested resource is in use.
    }

	/// <summary>
	/// Summary description for CommsEngine.
	/// </summary>
	public class CommsEngine
	{
        /// <summary>
        /// Every header begins with this string, and both ReceiveMsgHeader overloads accept a
        /// header only when the received signature equals it exactly, so both ends must use the
        /// same value.
        /// </summary>
        protected string szDDSMsgSignature = "F2FDDS";

        public enum DBackupMsgDataType
        {
            DBackupMsgDataType_String = 0,
            DBackupMsgDataType_Byte = 1,
            DBackupMsgDataType_Literal = 2
        }

    
        /// <summary>
        /// The numeric values travel on the wire as UInt32, so they must match on both ends;
        /// callers compare the reply type they read against the one their request expects.
        /// </summary>
        public enum DBackupMsgType
        {
			DBackupMsgType_Ack = 0,// Reply from message, just an acknowledgement thar message was received

			// DDS Backup API DSS client Message Numbers
			DBackupMsgType_DDSClient_StoreRequest = 1,// Initiate storage request with target DDSServer
			DBackupMsgType_DDSClient_DataInfo = 2,// Send the data info segment
			DBackupMsgType_DDSClient_StoreData = 3,// Send the store data segment
            DBackupMsgType_DDSServer_StoreResult = 4,// interim target DDSServer reply

            DBackupMsgType_DDSClient_FolderInfoRequest = 5,

            DBackupMsgType_DDSServer_FolderInfoResponse = 6,
            DBackupMsgType_DDSServer_FolderInfoDataSend = 7,

			DBackupMsgType_DDSClient_FileRestoreRequest = 8,

			DBackupMsgType_DDSServer_FileRestoreResponse = 9,
			DBackupMsgType_DDSServer_FileRestoreDataSend = 10,

            DBackupMsgType_DDSClient_FileDeleteRequest = 11,

            DBackupMsgType_DDSServer_FileDeleteResponse = 12,

            DBackupMsgType_DDSClient_FolderDeleteRequest = 13,

            DBackupMsgType_DDSServer_FolderDeleteResponse = 14,

            DBackupMsgType_DDSClient_NativeDriveRequest = 15,

            DBackupMsgType_DDSClientMiniServer_NativeDriveResponse = 16,

            DBackupMsgType_DDSClient_Peer_RestoreFileRequest = 17,

            DBackupMsgType_DDSClientMiniServer_Peer_RestoreFileResponse = 18,

            DBackupMsgType_DDSClient_Peer_BackupFileRequest = 19,

            DBackupMsgType_DDSClientMiniServer_Peer_BackupFileResponse = 20,

            DBackupMsgType_DDSClient_FileSDRequest = 21,

            DBackupMsgType_DDSServer_FileSDResponse = 22,
            DBackupMsgType_DDSServer_FileSDResponse_DataSend = 23,

            DBackupMsgType_DDSClient_FileExistsRequest = 24,

            DBackupMsgType_DDSServer_FileExistsResponse = 25
        }

        /// <summary>
        /// Field order here matches the order of writing and reading. Being a struct, it is passed
        /// by ref so parsed values reach the caller.
        /// </summary>
        protected struct MsgHeader
        {
            public string szSignature;
            public DBackupMsgType msgType;
            public Int32 lDataSize;
            public DBackupMsgDataType dataType;
        }

        /// <summary>
        /// Polls until a header with the expected signature arrives or the wait runs out. A
        /// signature that doesn't match is consumed and skipped, and polling goes on, leaving the
        /// rejected string in msgHeader.szSignature. Any exception, such as a connection dropped
        /// mid-header, is swallowed and gives false.
        /// </summary>
        protected bool ReceiveMsgHeader(Socket sender, ref MsgHeader msgHeader)
        {
            bool bResult = false;

            NetworkStream netStream = null;
            BinaryReader binReader = null;
            try
            {
                netStream = new NetworkStream(sender, false);
                binReader = new BinaryReader(netStream);
                // wait for a short time waiting for a message to arrive from the server
                int iTimeout = 6000;
                // 6000 passes with a 100 ms sleep each give a wait of about 600 seconds.
                while (iTimeout-- != 0)
                {
                    if(netStream.DataAvailable == true)
                    {
                        // ReadString blocks until the whole string has arrived, so DataAvailable
                        // only decides when to start reading, not whether the full header is
                        // there.
                        msgHeader.szSignature = binReader.ReadString();
                        if (msgHeader.szSignature == szDDSMsgSignature)
                        {
                            msgHeader.msgType = (CommsEngine.DBackupMsgType)binReader.ReadUInt32();
                            msgHeader.lDataSize = binReader.ReadInt32();
                            msgHeader.dataType = (DBackupMsgDataType)binReader.ReadUInt32();
                            bResult = true;
                            break;
                        }
                    }
                    Thread.Sleep(100);
                }
            }
            catch(Exception )
            {
            }

            // Closing the reader also closes the NetworkStream, but that stream doesn't own the
            // socket, so the connection stays open for the body that follows.
            if(binReader != null)
            {
                binReader.Close();
            }
            if(netStream != null)
            {
                netStream.Close();
            }

            if(bResult == false)
            {
                Trace.WriteLine("ERROR: Returning FALSE from ReceiveMsgHeader");
            }
            return bResult;
        }

        /// <param name="buffer">The buffer to read from</param>
        /// <param name="dataLengthInBuffer">The length of the received data in the buffer</param>
        /// <param name="msgHeader">The msg header structure - output only</param>
        protected bool ReceiveMsgHeader(byte[] buffer, int dataLengthInBuffer, ref MsgHeader msgHeader)
        {
            // Parses a header from bytes already received, without touching a socket; only the
            // first dataLengthInBuffer bytes are wrapped, so stale data later in the buffer is
            // never read.
            bool bResult = false;

            // A header on the wire is 19 bytes: the length-prefixed signature (1 + 6) and three
            // 32-bit fields. A short buffer still ends in EndOfStreamException below.
            if(dataLengthInBuffer < 1 + szDDSMsgSignature.Length + 12)
            {
                return false;
            }

            MemoryStream memStream = null;
            BinaryReader binReader = null;
            try
            {
                memStream = new MemoryStream(buffer, 0, dataLengthInBuffer);
                binReader = new BinaryReader(memStream);

                msgHeader.szSignature = binReader.ReadString();
                if (msgHeader.szSignature == szDDSMsgSignature)
                {
                    msgHeader.msgType = (CommsEngine.DBackupMsgType)binReader.ReadUInt32();
                    msgHeader.lDataSize = binReader.ReadInt32();
                    msgHeader.dataType = (DBackupMsgDataType)binReader.ReadUInt32();
                    bResult = true;
                }
            }
            catch(EndOfStreamException )
            {
                // A header cut off within the given length ends here and gives false without
                // logging.
                bResult = false;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            if(binReader != null)
            {
                binReader.Close();
            }
            if(memStream != null)
            {
                memStream.Close();
            }
            return bResult;
        }

        /// <summary>
        /// Writes the layout ReceiveMsgHeader reads. lDataSize is only a number here; any body it
        /// announces must be sent separately once this returns true.
        /// </summary>
        protected bool SendMsgHeader(Socket sender, MsgHeader msgHeader)
        {
            bool bResult = false;

            NetworkStream netStream = null;
            BinaryWriter binWriter = null;
            try
            {
                netStream = new NetworkStream(sender, false);
                binWriter = new BinaryWriter(netStream);
                binWriter.Write(msgHeader.szSignature);
                binWriter.Write((UInt32)msgHeader.msgType);
                binWriter.Write(msgHeader.lDataSize);
                binWriter.Write((UInt32)msgHeader.dataType);
                bResult = true;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            if(binWriter != null)
            {
                binWriter.Close();
            }
            if(netStream != null)
            {
                netStream.Close();
            }

            return bResult;
        }

        /// <summary>
        /// Appends szExtraData as raw UTF-16LE bytes with no length prefix, so the receiver finds
        /// its end only through the "::" callers add. A 10-character argument plus "::" adds 24
        /// bytes. Callers leave lDataSize at 0, as this text isn't counted there.
        /// </summary>
        protected bool SendMsgHeader(Socket sender, MsgHeader msgHeader, String szExtraData)
        {
            bool bResult = false;

            NetworkStream netStream = null;
            BinaryWriter binWriter = null;
            try
            {
                netStream = new NetworkStream(sender, false);
                binWriter = new BinaryWriter(netStream);
                binWriter.Write(msgHeader.szSignature);
                binWriter.Write((UInt32)msgHeader.msgType);
                binWriter.Write(msgHeader.lDataSize);
                binWriter.Write((UInt32)msgHeader.dataType);

                binWriter.Write(Encoding.Unicode.GetBytes(szExtraData));
                bResult = true;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            if(binWriter != null)
            {
                binWriter.Close();
            }
            if(netStream != null)
            {
                netStream.Close();
            }

            return bResult;
        }

        /// <summary>
        /// Serializes a header into the caller's buffer and returns the bytes written, the offset
        /// where a body can follow; with the six-character signature that is 19. A MemoryStream
        /// over an existing array can't grow, so a too-short buffer throws inside the try and gives
        /// 0.
        /// </summary>
        protected long MsgHeaderToByteBuffer(byte[] buffer, MsgHeader msgHeader)
        {
            long seekPos = 0;
            MemoryStream memStream = null;
            BinaryWriter binWriter = null;
            try
            {
                memStream = new MemoryStream(buffer);
                binWriter = new BinaryWriter(memStream);
                binWriter.Write(msgHeader.szSignature);
                binWriter.Write((UInt32)msgHeader.msgType);
                binWriter.Write(msgHeader.lDataSize);
                binWriter.Write((UInt32)msgHeader.dataType);

                seekPos = binWriter.Seek(0, SeekOrigin.Current);
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            if(binWriter != null)
            {
                binWriter.Close();
            }
            if(memStream != null)
            {
                memStream.Close();
            }

            return seekPos;
        }

        /// <summary>
        /// Sends from the stream's current position to its end in 4096-byte chunks, so the caller
        /// positions it first. Always returns true; read and send errors propagate as exceptions.
        /// </summary>
        protected bool StreamDataOut(Socket sender, Stream stream)
        {
            int numBytesRead = 0;
            byte[] bytes = new byte[4096];

            // Read a chunk of bytes from the datastream and write them to the client sockect
            while ((numBytesRead = stream.Read(bytes, 0, 4096)) != 0)
            {
                sender.Send(bytes, numBytesRead, SocketFlags.None);
            }

            return true;
        }

        protected bool StreamDataOut(Socket sender, byte[] byteData)
        {
            sender.Send(byteData, byteData.Length, SocketFlags.None);

            return true;
        }

        /// <summary>
        /// Copies exactly rxDataSize bytes into stream. Returns false if the peer closes first,
        /// leaving partial data in stream; a size of 0 or less returns true at once. Exceptions are
        /// not caught.
        /// </summary>
        protected bool StreamDataIn(Socket receiver, Int64 rxDataSize, Stream stream)
        {
            bool bResult = true;

            int bytesReceived = 0;
            byte[] bytes = new byte[4096];
            Int64 totalBytesReceived = 0;
            while (totalBytesReceived < rxDataSize)
            {
                // Asking for no more than the remainder keeps the next message's bytes in the
                // socket; for 10000 the reads are 4096, 4096 and 1808.
                bytesReceived = receiver.Receive(bytes, (int)Math.Min((Int64)bytes.Length, rxDataSize - totalBytesReceived), SocketFlags.None);
                if (bytesReceived == 0)
                {
                    bResult = false;
                    break;
                }
                stream.Write(bytes, 0, bytesReceived);
                totalBytesReceived += bytesReceived;
            }
            return bResult;
        }

        /// <summary>
        /// Decodes a received chunk of UTF-16 text. The decoder keeps the odd last byte of a
        /// chunk for the next one, so a character split across two receives comes out whole.
        /// </summary>
        protected static string DecodeText(Decoder decoder, byte[] bytes, int index, int count)
        {
            // GetCharCount leaves the decoder's state unchanged, so GetChars sees the same pending
            // byte. A 5-byte chunk yields 2 chars and holds the fifth byte for the next call.
            char[] chars = new char[decoder.GetCharCount(bytes, index, count)];
            decoder.GetChars(bytes, index, count, chars, 0);
            return new string(chars);
        }

        /// <summary>
        /// Receives UTF-16 text in chunks of up to 1024 bytes until "::" appears or the peer
        /// closes, and returns the text before the first "::". Anything after it in the same chunk
        /// is dropped, so the text itself must not contain "::". On an exception the text gathered
        /// so far is returned untrimmed.
        /// </summary>
        protected String StreamDataIn(Socket receiver)
        {
            String szReceivedData = "";
            try
            {
                Int32 bytesReceived;
                Int32 nEndTokenIndex;
                Int32 strLen;
                byte[] bytes;
                Decoder decoder = Encoding.Unicode.GetDecoder();

                //
                // Make sure that the we have received the total data bytes e.g. match up with the end of string token
                // Keep checking bytes as they arrive until all data received
                //
                do
                {
                    bytes = new byte[1024];
                    bytesReceived = receiver.Receive(bytes);
                    szReceivedData += DecodeText(decoder, bytes, 0, bytesReceived);
                    // Searching all text decoded so far finds a terminator even when it is split
                    // across two receives.
                    nEndTokenIndex = szReceivedData.IndexOf("::");
                    strLen = nEndTokenIndex;
                    // A zero-byte receive means the peer closed; the text so far is returned,
                    // trimmed only if it held "::".
                    if (bytesReceived == 0)
                    {
                        break;
                    }
                }
                while (nEndTokenIndex <= -1);

                // Here strLen is the endoffset for the data, e.g. remove the "::" ending from the string
                if (strLen > -1)
                {
                    szReceivedData = szReceivedData.Substring(0, strLen);
                }
            }
            catch(Exception )
            {
            }

            return szReceivedData;
        }

        /// <summary>
        /// Makes one Receive and returns how many bytes arrived, possibly fewer than buffer.Length.
        /// An empty buffer, a closed connection or any exception gives 0.
        /// </summary>
        protected int StreamDataIn(Socket receiver, byte[] buffer)
        {
            if(buffer.Length == 0)
            {
                return 0;
            }

            int bytesReceived = 0;
            try
            {
                bytesReceived = receiver.Receive(buffer);
            }
            catch(Exception )
            {
            }

            return bytesReceived;
        }

        protected void StreamTextToBuffer(string szFolderData, Int64 lTextLengthToStreamToBuffer, Int64 lOffsetInString, ref MemoryStream bufferstream)
        {
        }
    }
}
