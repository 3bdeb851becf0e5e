/*
 * Passes one request and its reply between two processes through a 4096-byte named shared-memory
 * buffer, guarded by named mutexes and events. Both sides call OpenIPC first, with the creating
 * side passing true, and CloseIPC last. The requester calls SignalBackupRequired, which prefixes a
 * tick-count job ID and a newline, writes the request, sets the new-data event and waits for the
 * completion event. The serving side calls GetData to read the request and its job ID. It then
 * calls SetCompletionData, which overwrites the buffer with the reply only while the job ID still
 * matches, then sets the completion event. Replies are either a null-terminated string or a 4-byte
 * length followed by bytes, and the reader must use the overload of the same kind.
 */
using System;
using System.Runtime.InteropServices;

namespace DDSSendToHelperLibrary
{
    /// <summary>
    /// Managed mirror of the Win32 SECURITY_ATTRIBUTES structure, laid out sequentially so it can
    /// be passed by reference to CreateMutex, CreateEvent and CreateFileMapping.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Size of the structure in bytes; set from Marshal.SizeOf before the structure is passed.
        /// </summary>
        public uint nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    public class SendToIPC
    {
        /// <summary>
        /// Guards the contents of the shared buffer; every holder waits at most 10 s for it and
        /// keeps it only while copying.
        /// </summary>
        IntPtr m_BufferMutex = System.IntPtr.Zero;
        /// <summary>
        /// Set only on the creating side by CreateFileMapping, and kept open until CloseIPC so the
        /// named mapping stays alive.
        /// </summary>
        IntPtr m_MMFHandle = System.IntPtr.Zero;
        /// <summary>
        /// Handle from OpenFileMapping on both sides; the view is mapped through it.
        /// </summary>
        IntPtr m_FileMappingHandle = System.IntPtr.Zero;
        /// <summary>
        /// Base of the mapped 4096-byte view; every read and write goes through it, so OpenIPC must
        /// succeed before any other call.
        /// </summary>
        IntPtr m_FMPtr = System.IntPtr.Zero;
        /// <summary>
        /// Manual-reset event set by the requester once a request is in the buffer; GetData resets
        /// it.
        /// </summary>
        IntPtr m_NewDataWaitingEventHandle = System.IntPtr.Zero;
        /// <summary>
        /// Auto-reset event set by SetCompletionData; a successful wait clears it again.
        /// </summary>
        IntPtr m_CompletionCodeWaitingEventHandle = System.IntPtr.Zero;
        /// <summary>
        /// Serializes whole exchanges between requesters; it is held for the full length of
        /// SignalBackupRequired.
        /// </summary>
        IntPtr m_IPCAccessMutex = System.IntPtr.Zero;
        /// <summary>
        /// 0 normally and 1 after SignalCancel; the string SignalBackupRequired polls it and sets
        /// it back to 0, as does OpenIPC.
        /// </summary>
        int m_iTerminateFlag = 0;

        private const int BufferSize = 4096;
        /// <summary>
        /// 2048 chars; the read loops stop here when no terminator is found, so they never run past
        /// the view.
        /// </summary>
        private const int BufferChars = BufferSize / sizeof(char);

        public SendToIPC()
        {
        }

        /// <summary>
        /// Creates or opens the named mutexes and events and, when bCreate is set, the
        /// paging-file-backed mapping; returns false if any of them cannot be made. Objects made
        /// before a failure stay in the fields, and CloseIPC closes them.
        /// </summary>
        private bool InitKernelObjects( bool bCreate )
        {
            //
            // Allocate a security descriptor and initialize it without a DACL, so
            // that the objects take the creator's default one: the creating user
            // and the system, not every user
            //
            IntPtr securityDescriptor = (IntPtr)Win32.LocalAlloc(Win32.LPTR,
                Win32.SECURITY_DESCRIPTOR_MIN_LENGTH);
            if (securityDescriptor == IntPtr.Zero)
            {
                return false;
            }

            if (!Win32.InitializeSecurityDescriptor(securityDescriptor, Win32.SECURITY_DESCRIPTOR_REVISION))
            {
                Win32.LocalFree(securityDescriptor);

                return false;
            }

            if (!Win32.SetSecurityDescriptorDacl(securityDescriptor, false, (IntPtr)0, false))
            {
                Win32.LocalFree(securityDescriptor);

                return false;
            }

            bool bufferMapped = false;

            //
            // Create the kernel objects; create a mutex for accessing the 
            // buffer, a MMF for communication, and events for signalling
            // when new data and a new completion code is available.
            //
            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
            sa.nLength = (uint)Marshal.SizeOf( sa );
            sa.lpSecurityDescriptor = securityDescriptor;
            // Handles become inheritable by child processes.
            sa.bInheritHandle = true;
            
            // Both mutexes are named and start unowned, so a second process using the same name
            // gets the existing object; this is how both sides share them.
            m_BufferMutex = Win32.CreateMutex( ref sa, false, "DDS_SendToBufferMutex");
            m_IPCAccessMutex = Win32.CreateMutex(ref sa, false, "DDS_IPCAccessMutex");
            if (m_BufferMutex != IntPtr.Zero && m_IPCAccessMutex != System.IntPtr.Zero)
            {
                // Manual-reset and initially clear, so it stays set until GetData calls
                // ResetEvent.
                m_NewDataWaitingEventHandle = Win32.CreateEvent(ref sa, true, false, "DDS_SendToNewDataWaitingEvent");
                if (m_NewDataWaitingEventHandle != IntPtr.Zero)
                {
                    // Auto-reset and initially clear: one satisfied wait clears it.
                    m_CompletionCodeWaitingEventHandle = Win32.CreateEvent(ref sa, false, false, "DDS_SendToCompletionCodeWaitingEvent");
                    if (m_CompletionCodeWaitingEventHandle != IntPtr.Zero)
                    {
                        if(bCreate)
                        {
                            // A file handle of 0xFFFFFFFF backs the mapping with the paging file
                            // instead of a disk file; the size is 0 high and 4096 low bytes.
                            m_MMFHandle = Win32.CreateFileMapping(0xFFFFFFFF, ref sa, Win32.PAGE_READWRITE, 0, BufferSize, "DDS_SendToBufferName");
                            bufferMapped = m_MMFHandle != IntPtr.Zero;
                        }
                        else
                        {
                            // The opening side relies on the creator having made the mapping;
                            // OpenIPC returns false later if no mapping of that name exists.
                            bufferMapped = true;
                        }
                    }
                }
            }
            else
            {
                // Only a failure to create the mutexes prints an error code.
                uint dwError = Win32.GetLastError();
                System.Console.WriteLine("Error {0}", dwError);
            }
            // The descriptor is needed only while the objects are created, so it is freed on every
            // path once they exist.
            if (securityDescriptor != IntPtr.Zero)
            {
                Win32.LocalFree(securityDescriptor);
                securityDescriptor = System.IntPtr.Zero;
            }

            return bufferMapped;
        }
        /// <summary>
        /// Creates the kernel objects, clears any pending cancel, then opens the mapping by name
        /// and maps a writable 4096-byte view into m_FMPtr. Returns false when the objects cannot
        /// be made or no mapping of that name exists.
        /// </summary>
        public bool OpenIPC(bool bCreate)
        {
            bool ret = false;

            if (!InitKernelObjects(bCreate))
            {
                return false;
            }

            System.Threading.Interlocked.Exchange(ref m_iTerminateFlag, 0); // reset the loop-terminate flag

            //
            // Map the memory, controlled by the MMF
            //
            m_FileMappingHandle = Win32.OpenFileMapping(Win32.FILE_MAP_WRITE, 
                false, "DDS_SendToBufferName");
            
            if (m_FileMappingHandle != IntPtr.Zero)
            {
                m_FMPtr = Win32.MapViewOfFile(m_FileMappingHandle, Win32.FILE_MAP_WRITE,
                    0, 0, BufferSize);
                ret = true;
            }

            return ret;
        }
        /// <summary>
        /// Unmaps the view before closing the mapping handles, then closes the events and mutexes.
        /// Each handle is zeroed after closing and only non-zero ones are closed, so a second call
        /// or a call after a partial OpenIPC closes nothing twice.
        /// </summary>
        public bool CloseIPC()
        {
            bool ret = false;

            if (m_FMPtr != System.IntPtr.Zero)
            {
                Win32.UnmapViewOfFile(m_FMPtr);
                m_FMPtr = System.IntPtr.Zero;
            }
            if (m_FileMappingHandle != IntPtr.Zero)
            {
                Win32.CloseHandle(m_FileMappingHandle);
                m_FileMappingHandle = System.IntPtr.Zero;
            }
            if (m_MMFHandle != IntPtr.Zero)
            {
                Win32.CloseHandle(m_MMFHandle);
                m_MMFHandle = System.IntPtr.Zero;
            }
            if (m_NewDataWaitingEventHandle != IntPtr.Zero)
            {
                Win32.CloseHandle(m_NewDataWaitingEventHandle);
                m_NewDataWaitingEventHandle = System.IntPtr.Zero;
            }
            if (m_CompletionCodeWaitingEventHandle != IntPtr.Zero)
            {
                Win32.CloseHandle(m_CompletionCodeWaitingEventHandle);
                m_CompletionCodeWaitingEventHandle = System.IntPtr.Zero;
            }
            if (m_BufferMutex != IntPtr.Zero)
            {
                Win32.CloseHandle(m_BufferMutex);
                m_BufferMutex = System.IntPtr.Zero;
            }
            if (m_IPCAccessMutex != IntPtr.Zero)
            {
                Win32.CloseHandle(m_IPCAccessMutex);
                m_IPCAccessMutex = System.IntPtr.Zero;
            }

            ret = true;

            return ret;
        }
        /// <summary>
        /// Moves the flag only from 0 to 1, so repeated calls leave it at 1, the value the wait
        /// loop in the string SignalBackupRequired tests for.
        /// </summary>
        public void SignalCancel()
        {
            if (m_iTerminateFlag == 0)
            {
                System.Threading.Interlocked.Increment(ref m_iTerminateFlag);
            }
        }
        /// <summary>
        /// Takes the exchange mutex, then the buffer mutex, writes the request, releases the buffer
        /// mutex and sets the new-data event. It then waits for the completion event in 2-second
        /// slices and reads the reply under the buffer mutex again. Returns true only with
        /// szCompletionData set, and each failure path releases the mutexes it holds.
        /// </summary>
        public bool SignalBackupRequired(string szData, ref string szCompletionData)
        {
            bool ret = false;

            // 1200 * 100 = 120000 ms, i.e. two minutes for another requester's exchange to finish.
            if (Win32.WaitForSingleObject(m_IPCAccessMutex, 1200 * 100) != Win32.WAIT_OBJECT_0)
            {
                return false;
            }

            if (Win32.WaitForSingleObject(m_BufferMutex, 1000 * 10) != Win32.WAIT_OBJECT_0)
            {
                Win32.ReleaseMutex(m_IPCAccessMutex);

                return false;
            }

            unsafe
            {
                char* p = (char*)m_FMPtr.ToPointer();

                // prepend the current ticks as the job id
                szData = DateTime.Now.Ticks.ToString() + "\n" + szData;
                // The request and its terminator must fit in 4096 bytes, so at most 2047 chars
                // including the prefix; an 18-digit tick count and the newline take 19, which
                // leaves 2028 chars for the caller's data.
                if ((szData.Length + 1) * sizeof(char) > BufferSize)
                {
                    Win32.ReleaseMutex(m_BufferMutex);
                    Win32.ReleaseMutex(m_IPCAccessMutex);
                    return false;
                }
               
                //write the data, null terminated; the buffer holds 4096 bytes
                for (int i = 0; i != szData.Length; ++i)
                {
                    *p++ = szData[i];
                }
                *p = '\0';
                //we are done copying the data, release the mutex, so the
                //data can be read after it is signalled that it is there.
                Win32.ResetEvent( m_CompletionCodeWaitingEventHandle );
                // The completion event was cleared just before this, so a signal left from an
                // earlier exchange cannot end the wait below; the buffer mutex is freed first
                // because GetData must take it to read.
                Win32.ReleaseMutex(m_BufferMutex);

                //signal that we are waiting for a backup
                Win32.SetEvent(m_NewDataWaitingEventHandle);
                
                p = (char*)m_FMPtr.ToPointer();
                
                //wait in intervals of 2 seconds, 6 minutes in total, to get the completion
                uint unTimeout = 2;
                uint loopCounter = 60 / unTimeout * 6; // = 180
                // Converts seconds to milliseconds for WaitForSingleObject.
                unTimeout *= 1000;
                // CompareExchange replaces this 1 with 2 only when m_iTerminateFlag also equals 1,
                // which is the state after SignalCancel.
                int ourFlag = 1;
                bool completed = false;
                while ( loopCounter-- > 0 )
                {
                    if (Win32.WaitForSingleObject(m_CompletionCodeWaitingEventHandle, unTimeout) == Win32.WAIT_OBJECT_0)
                    {
                        completed = true;
                        break;
                    }
                    // we are waiting in intervals, thus we have to be aware if the caller wants to stop
                    System.Threading.Interlocked.CompareExchange(ref ourFlag, 2, m_iTerminateFlag);                   
                    if (ourFlag == 2)
                    {                       
                        // Clearing the flag lets the next call wait normally again.
                        System.Threading.Interlocked.Exchange(ref m_iTerminateFlag, 0); // reset the loop-terminate flag
                        Win32.ReleaseMutex(m_IPCAccessMutex);
                        return false;
                    }
                }            
               
                // if we wait for it more than 6 minutes there is a problem with the helper so
                // we are unblocking and returning
                if (!completed)
                {
                    Win32.ReleaseMutex(m_IPCAccessMutex);
                    return false;
                }

                //result data contains completion code, write to szCompletionData
                if (Win32.WaitForSingleObject(m_BufferMutex, 1000 * 10) != Win32.WAIT_OBJECT_0)
                {
                    Win32.ReleaseMutex(m_IPCAccessMutex);

                    return false;
                }
                p = (char*)m_FMPtr.ToPointer();
                
                System.Text.StringBuilder cc = new System.Text.StringBuilder(1024 * 4);
                // Reads at most 2048 chars and stops at the first null, so a reply with no
                // terminator is cut off at the end of the view.
                for (int n = 0; n < BufferChars && *p != '\0'; ++n, ++p)
                {
                    cc.Append(*p);
                }
                
                szCompletionData = cc.ToString();
                
                Win32.ReleaseMutex(m_BufferMutex);
                ret = true;
            }
            
            // allow others accessing the ipc
            Win32.ReleaseMutex(m_IPCAccessMutex);
            
            return ret;
        }
        /// <summary>
        /// Follows the same request path as the string overload. It then waits once for up to 1200
        /// * 1000 ms, 20 minutes, without checking for cancel, and reads the reply as a 4-byte
        /// length followed by that many bytes. byteData is empty on failure, and also when the
        /// stored length is out of range, in which case the method still returns true.
        /// </summary>
        public bool SignalBackupRequired(string szData, out byte[] byteData)
        {
            bool ret = false;

            byteData = new byte[0];

            // 120000 ms, the same wait as in the string overload.
            if (Win32.WaitForSingleObject(m_IPCAccessMutex, 120*1000) != Win32.WAIT_OBJECT_0)
            {
                return false;
            }

            if (Win32.WaitForSingleObject(m_BufferMutex, 1000 * 10) != Win32.WAIT_OBJECT_0)
            {
                Win32.ReleaseMutex(m_IPCAccessMutex);

                return false;
            }

            unsafe
            {
                char* p = (char*)m_FMPtr.ToPointer();

                // prepend the current ticks as the job id
                szData = DateTime.Now.Ticks.ToString() + "\n" + szData;
                if ((szData.Length + 1) * sizeof(char) > BufferSize)
                {
                    Win32.ReleaseMutex(m_BufferMutex);
                    Win32.ReleaseMutex(m_IPCAccessMutex);
                    return false;
                }

                //write the data, null terminated; the buffer holds 4096 bytes
                for (int i = 0; i != szData.Length; ++i)
                {
                    *p++ = szData[i];
                }
                *p = '\0';
                //we are done copying the data, release the mutex, so the
                //data can be read after it is signalled that it is there.
                Win32.ResetEvent(m_CompletionCodeWaitingEventHandle);
                Win32.ReleaseMutex(m_BufferMutex);

                //signal that we are waiting for a backup
                Win32.SetEvent(m_NewDataWaitingEventHandle);
                
                // SignalCancel has no effect on this single wait.
                if (Win32.WaitForSingleObject(m_CompletionCodeWaitingEventHandle, 1200 * 1000) != Win32.WAIT_OBJECT_0)
                {
                    Win32.ReleaseMutex(m_IPCAccessMutex);
                    return false;
                }

                //result data contains completion code, write to byteData
                if (Win32.WaitForSingleObject(m_BufferMutex, 1000 * 10) != Win32.WAIT_OBJECT_0)
                {
                    Win32.ReleaseMutex(m_IPCAccessMutex);

                    return false;
                }
                byte* pByte = (byte*)m_FMPtr.ToPointer();

                int* pLength = (int*)pByte;
                //extract length of result from buffer
                int iResult = *pLength;
                pByte += 4;
                // Accepts lengths from 0 to 4092 so the copy stays inside the view; a stored
                // length of 5000, for example, leaves byteData empty.
                if (iResult <= BufferSize - sizeof(int) && iResult >= 0)
                {
                    byteData = new byte[iResult];
                    if (iResult > 0)
                    {
                        unsafe
                        {
                            fixed (byte* bPtr = &(byteData[0]))
                            {
                                for (int i = 0; i != iResult; i++)
                                {
                                    bPtr[i] = *pByte++;
                                }
                            }
                        }
                    }
                }

                Win32.ReleaseMutex(m_BufferMutex);
                ret = true;
            }
            // allow others accessing the ipc
            Win32.ReleaseMutex(m_IPCAccessMutex);

            return ret;
        }
        /// <summary>
        /// Waits up to dwTimeout ms for a request, then reads the null-terminated text under the
        /// buffer mutex. The text is split at the first newline into lJobID and szData. Without a
        /// newline the whole text is returned and lJobID keeps its value. The job ID read here is
        /// the one to pass to SetCompletionData.
        /// </summary>
        public bool GetData(ref string szData, uint dwTimeout, ref long lJobID)
        {
            // wait for the new data signal
            if (Win32.WaitForSingleObject(m_NewDataWaitingEventHandle, dwTimeout) != Win32.WAIT_OBJECT_0)
            {
                return false;
            }

            // The event is manual-reset; left set, the next GetData would return at once and read
            // the same request again.
            Win32.ResetEvent(m_NewDataWaitingEventHandle);

            bool ret = false;

            if (Win32.WaitForSingleObject(m_BufferMutex, 1000 * 10) != Win32.WAIT_OBJECT_0)
            {
                return false;
            }

            unsafe
            {
                char* p = (char*)m_FMPtr.ToPointer();
                System.Text.StringBuilder cc = new System.Text.StringBuilder(4096 + 1 + 1);
                for (int n = 0; n < BufferChars && *p != '\0'; ++n, ++p)
                {
                    cc.Append(*p);
                }
                szData = cc.ToString();
                // extract the jobid
                int index = szData.IndexOf("\n");
                if (index != -1)
                {
                    lJobID = Convert.ToInt64(szData.Substring(0, index));
                    szData = szData.Substring(index + 1);
                }
                Win32.ReleaseMutex(m_BufferMutex);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Reads the job ID as chars up to the first newline. The bytes right after the newline are
        /// taken as a 4-byte length followed by that many payload bytes.
        /// </summary>
        public bool GetData(out byte[] byteData, uint dwTimeout, ref long lJobID)
        {
            // wait for the new data signal
            if (Win32.WaitForSingleObject( m_NewDataWaitingEventHandle, dwTimeout) != Win32.WAIT_OBJECT_0)
            {
                byteData = new byte[0];
                return false;
            }

            Win32.ResetEvent(m_NewDataWaitingEventHandle);

            bool ret = false;

            if (Win32.WaitForSingleObject(m_BufferMutex, 1000 * 10) != Win32.WAIT_OBJECT_0)
            {
                byteData = new byte[0];
                return false;
            }

            unsafe
            {
                char* p = (char*)m_FMPtr.ToPointer();
                System.Text.StringBuilder cc = new System.Text.StringBuilder(4096 + 1 + 1);
                int n = 0;
                for (; n < BufferChars && *p != '\n' && *p != '\0'; ++n, ++p)
                {
                    cc.Append(*p);
                }
                // Steps past the newline; n now counts the job-ID chars plus the newline, so 18
                // digits give n = 19.
                p++;
                n++;
                cc.Append( '\0' );

                // convert to a jobid
                lJobID = Convert.ToInt64(cc.ToString());

                byte* pByte = (byte*)p;
                int* pLength = (int*)pByte;
                // Byte offset of the length field: n = 19 gives 38, so the length occupies bytes
                // 38 to 41.
                int iOffset = n * sizeof(char);
                // The length is read only when it lies wholly inside the view, otherwise -1 is
                // used. With no newline, for example, n reaches 2049, the offset is 4098 and the
                // result is empty.
                int iResult = iOffset + sizeof(int) <= BufferSize ? *pLength : -1;
                pByte += 4;
                // The payload must end inside the view: at offset 38 it may be at most 4096 - 38 -
                // 4 = 4054 bytes.
                if (iResult >= 0 && iResult <= BufferSize - iOffset - sizeof(int))
                {
                    byteData = new byte[iResult];
                    if (iResult > 0)
                    {
                        unsafe
                        {
                            fixed (byte* bPtr = &(byteData[0]))
                            {
                                for (int i = 0; i != iResult; i++)
                                {
                                    bPtr[i] = *pByte++;
                                }
                            }
                        }
                    }
                }
                else
                {
                    byteData = new byte[0];
                }

                Win32.ReleaseMutex(m_BufferMutex);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Overwrites the request with the null-terminated reply only while the job ID at the start
        /// of the buffer still equals lJobID, then sets the completion event. A different ID, for
        /// example from a newer request, leaves the buffer untouched and returns false.
        /// </summary>
        public bool SetCompletionData(string szData, long lJobID)
        {
            bool ret = false;

            // At most 2047 chars, so the terminator still fits in 4096 bytes.
            if ((szData.Length + 1) * sizeof(char) > BufferSize)
            {
                return false;
            }

            if (Win32.WaitForSingleObject(m_BufferMutex, 1000 * 10) != Win32.WAIT_OBJECT_0)
            {
                return false;
            }

            // compare the jobids
            unsafe
            {
                char* p = (char*)m_FMPtr.ToPointer();
                System.Text.StringBuilder cc = new System.Text.StringBuilder(4096 + 1 + 1);
                for (int n = 0; n < BufferChars && *p != '\0'; ++n, ++p)
                {
                    cc.Append(*p);
                }

                string szTmp = cc.ToString();
                int index = szTmp.IndexOf("\n");
                long lJobTmpID = 0;
                if (index != -1)
                {
                    // An unparsable ID leaves lJobTmpID at 0, which matches only a lJobID of 0.
                    try
                    {
                        lJobTmpID = Convert.ToInt64(szTmp.Substring(0, index));
                    }
                    catch
                    {
                    }
                    ret = lJobID == lJobTmpID;
                }

                if (ret)
                {
                    p = (char*)m_FMPtr.ToPointer();
                    for (int i = 0; i != szData.Length; ++i)
                    {
                        *p++ = szData[i];
                    }
                    *p = '\0';
                }
            }

            Win32.ReleaseMutex(m_BufferMutex);

            // Set only after the buffer mutex is released, so the woken requester can take that
            // mutex to read the reply.
            if (ret)
            {
                Win32.SetEvent(m_CompletionCodeWaitingEventHandle);
            }

            return ret;
        }

        /// <summary>
        /// Reads the job ID up to the first newline or null. On a match, the buffer is overwritten
        /// from its start with a 4-byte length and the bytes, which is the layout the byte
        /// SignalBackupRequired reads.
        /// </summary>
        public bool SetCompletionData(byte[] byteData, long lJobID)
        {
            bool ret = false;

            // 4092 bytes plus the 4-byte length fill the 4096-byte view exactly.
            if (byteData.Length > BufferSize - sizeof(int))
            {
                return false;
            }

            if (Win32.WaitForSingleObject(m_BufferMutex, 1000 * 10) != Win32.WAIT_OBJECT_0)
            {
                return false;
            }

            // compare the jobids
            unsafe
            {
                char* p = (char*)m_FMPtr.ToPointer();
                System.Text.StringBuilder cc = new System.Text.StringBuilder(4096 + 1 + 1);
                for (int n = 0; n < BufferChars && *p != '\n' && *p != '\0'; ++n, ++p)
                {
                    cc.Append(*p);
                }

                string szTmp = cc.ToString();
                long lJobTmpID = 0;
                // Unlike the string variant, the ID is compared even when no newline was found, so
                // a buffer holding only digits can also match.
                try
                {
                    lJobTmpID = Convert.ToInt64(szTmp);
                }
                catch
                {
                }
                ret = lJobID == lJobTmpID;

                if (ret)
                {
                    // The reply overwrites the request from offset 0, including its job ID.
                    byte* pByte = (byte*)m_FMPtr.ToPointer();
                    //write the length as an int, followed by the data
                    int* pLong = (int*)(pByte);
                    *pLong = byteData.Length;
                    pLong++;
                    pByte = (byte*)pLong;
                    for (int i = 0; i != byteData.Length; ++i)
                    {
                        *pByte++ = byteData[i];
                    }
                }
            }

            Win32.ReleaseMutex(m_BufferMutex);

            if (ret)
            {
                Win32.SetEvent(m_CompletionCodeWaitingEventHandle);
            }

            return ret;
        }
    }
}
