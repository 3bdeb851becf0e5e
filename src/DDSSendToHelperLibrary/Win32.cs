/*
 * Declares the kernel32 and advapi32 functions and constants that SendToIPC uses to build a
 * security descriptor, create named mutexes, events and a shared-memory mapping, and wait on them,
 * with handles passed as IntPtr.
 */
using System;
using System.Runtime.InteropServices;

namespace DDSSendToHelperLibrary
{
    //
    // Win32 - Helper class and P/Invoke method declarations
    //
    class Win32
    {
        public const uint PAGE_READWRITE = 0x04;
        public const int FILE_MAP_WRITE = 0x0002;
        /// <summary>
        /// Wait result when the object was signalled; callers treat any other result, including
        /// timeout or an abandoned mutex, as a failed wait.
        /// </summary>
        public const int WAIT_OBJECT_0 = 0;

        //LocalAlloc flags
        public const int LMEM_FIXED = 0x0000;
        public const int LMEM_ZEROINIT = 0x0040;
        /// <summary>
        /// Fixed, zero-filled allocation.
        /// </summary>
        public const int LPTR = (LMEM_FIXED | LMEM_ZEROINIT);

        public const int SECURITY_DESCRIPTOR_MIN_LENGTH = 10000;
        public const int SECURITY_DESCRIPTOR_REVISION = 1;

        //Kernel32
        [DllImport("Kernel32.dll")]
        public static extern IntPtr CreateFileMapping(uint hFile, 
              ref SECURITY_ATTRIBUTES lpAttributes, uint flProtect,
              uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        /// <summary>
        /// Returns IntPtr.Zero when no mapping of that name exists, and OpenIPC treats that as
        /// failure.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern IntPtr OpenFileMapping(uint dwDesiredAccess,
              bool bInheritHandle, string lpName);

        [DllImport("Kernel32.dll")]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject,
           uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow,
           uint dwNumberOfBytesToMap);

        [DllImport("Kernel32.dll")]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("Kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("Kernel32.dll")]
        public static extern IntPtr CreateEvent(ref SECURITY_ATTRIBUTES lpEventAttributes, 
            bool bManualReset, bool bInitialState, string lpName);

        [DllImport("Kernel32.dll")]
        public static extern bool SetEvent(IntPtr hEvent);

        [DllImport("Kernel32.dll")]
        public static extern bool ResetEvent(IntPtr hEvent);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateMutex(ref SECURITY_ATTRIBUTES lpMutexAttributes, 
           bool bInitialOwner, String lpName);

        [DllImport("Kernel32.dll")]
        public static extern bool ReleaseMutex(IntPtr hMutex);

        /// <summary>
        /// dwMilliseconds is the timeout; callers pass values from 2000 to 1200000.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern uint WaitForSingleObject(IntPtr hHandle,
            uint dwMilliseconds);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern uint GetLastError();

        /// <summary>
        /// Returns the allocated address as uint; the caller casts it to IntPtr and tests it for
        /// zero.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern uint LocalAlloc(uint uFlags, uint uBytes);

        [DllImport("Kernel32.dll")]
        public static extern uint LocalFree(IntPtr hMem);

        [DllImport("Advapi32.dll")]
        public static extern bool InitializeSecurityDescriptor(IntPtr pSecurityDescriptor,
            uint dwRevision);

        [DllImport("Advapi32.dll")]
        public static extern bool SetSecurityDescriptorDacl( IntPtr pSecurityDescriptor, 
           bool bDaclPresent, IntPtr pDacl, bool bDaclDefaulted);
    }
}
