using System;

namespace ShellFileVersionsApp
{
	public partial class CustomListNode
	{
		/// <summary>
		/// Reads a DateTime tick count written as a decimal string. Returns false, leaving the time
		/// unchanged, when the string is not a number.
		/// </summary>
		public bool SetTimeFromTicksString( string szTicks, ref DateTime dt )
		{
			long lTicks;
			if ( !Int64.TryParse( szTicks, out lTicks ) )
				return false;

			dt = new DateTime( lTicks );
			return true;
		}
	}
}
