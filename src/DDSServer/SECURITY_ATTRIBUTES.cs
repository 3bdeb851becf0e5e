using System;
using System.Runtime.InteropServices;

namespace DDSServer
{
	/// <summary>
	/// Contains the security attributes for an object.
	/// </summary>  
	[StructLayout(LayoutKind.Sequential)]
	public struct SECURITY_ATTRIBUTES 
	{
		public uint		nLength;
		public IntPtr	lpSecurityDescriptor;
		public bool		bInheritHandle;
	}
}
