/*
 * Kernel32 high-resolution timer calls; a count difference divided by the frequency gives elapsed
 * seconds.
 */
using System.Runtime.InteropServices;				// For DllImport

namespace DDSClientServices
{
	class Win32
	{
		[DllImport("Kernel32.dll")]
		public static extern bool QueryPerformanceCounter(ref long liCount); 
		[DllImport("Kernel32.dll")]
		public static extern bool QueryPerformanceFrequency(ref long liFreq); 
	}
}
