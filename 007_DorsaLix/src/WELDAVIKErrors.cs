using System;

namespace DorsaLix
{
	/// <summary>
	/// This class contains the list of errors within a LANBAK System
	/// </summary>
	public class WELDAVIKErrors
	{
		public WELDAVIKErrors()
		{
		}
		
		/// <summary>
		/// Enumeration of errors
		/// </summary>
		public enum DDSERROR
		{
			/// <summary>
			/// Zero is success and every failure is negative, which IsError(int) relies on; new
			/// failure codes must stay below zero.
			/// </summary>
			SUCCESS						 = 0,
			GENERAL_ERROR				 = -1,
			ACCESS_DENIED				 = -2, 
			CLIENT_NOT_FOUND			 = -3,
			xxx							 = -4,
			DECRYPT_FAILED				 = -5,
			REMOTING_CALL_FAILED		 = -6,
			IPC_OPEN_FAILED				 = -7,
			IO_ERROR					 = -8,
			INTERNAL_ERROR				 = -9,
			SERVER_REFUSED_REQUEST		 = -10,
			SERVER_BUSY					 = -11,
			OUT_OF_LICENSES				 = -12,
			/// <summary>
			/// No member has the value -13, so it is reported as an invalid code.
			/// </summary>
			SERVER_NOT_FOUND			 = -14,

			PERMISSIONS_CHECK_FAILED = -15,
			FILE_TOO_BIG				 = -16,
			PATH_TOO_LONG				 = -17,
			FILE_NOT_FOUND				 = -18,
			ENCRYPT_FAILED				 = -19,
			RESTORE_FAILED				 = -20,
			DECOMPRESSION_FAILED = -21,
			SHARING_VIOLATION = -22
		}
		
		/// <summary>
		/// Return the Error Code as an error string
		/// </summary>
		/// <param name="error">Error Code</param>
		/// <returns>An error message that can be used to show a user</returns>
		public static string GetErrorString(DDSERROR error)
		{
			switch(error)
			{
				// The success text lacks the "WELDAVIK Error - " prefix, so IsError(string) returns
				// false for it.
				case WELDAVIKErrors.DDSERROR.SUCCESS:
					return "Success.";
				case WELDAVIKErrors.DDSERROR.GENERAL_ERROR:
					return "WELDAVIK Error - General error.";
				case WELDAVIKErrors.DDSERROR.ACCESS_DENIED:
					return "WELDAVIK Error - Access denied: You do not have the correct permissions to perform this operation.";
				case WELDAVIKErrors.DDSERROR.CLIENT_NOT_FOUND:
					return "WELDAVIK Error - Unable to find the remote LANBAK Client.";
				case WELDAVIKErrors.DDSERROR.DECRYPT_FAILED:
					return "WELDAVIK Error - Decryption failed.";
				case WELDAVIKErrors.DDSERROR.DECOMPRESSION_FAILED:
					return "WELDAVIK Error - Decompression failed.";
				case WELDAVIKErrors.DDSERROR.REMOTING_CALL_FAILED:
					return "WELDAVIK Error - Invalid remote user account or remote service not found.";
				case WELDAVIKErrors.DDSERROR.IPC_OPEN_FAILED:
					return "WELDAVIK Error - IPC Open failed.";
				case WELDAVIKErrors.DDSERROR.IO_ERROR:
					return "WELDAVIK Error - General IO error.";
				case WELDAVIKErrors.DDSERROR.INTERNAL_ERROR:
					return "WELDAVIK Error - Internal error.";
				case WELDAVIKErrors.DDSERROR.SERVER_REFUSED_REQUEST:
					return "WELDAVIK Error - The server refused the request - Do you have enough licenses?";
				case WELDAVIKErrors.DDSERROR.SERVER_BUSY:
					return "WELDAVIK Error - The server is busy.";
				case WELDAVIKErrors.DDSERROR.OUT_OF_LICENSES:
					return "WELDAVIK Error - Not enough licenses.";
				case WELDAVIKErrors.DDSERROR.SERVER_NOT_FOUND:
					return "WELDAVIK Error - Server not found.";
				case WELDAVIKErrors.DDSERROR.PERMISSIONS_CHECK_FAILED:
					return "WELDAVIK Error - Unable to check permissions.  Access is denied.";
				case WELDAVIKErrors.DDSERROR.FILE_TOO_BIG:
					return "WELDAVIK Error - The file is too big.";
				case WELDAVIKErrors.DDSERROR.PATH_TOO_LONG:
					return "WELDAVIK Error - The path is too long.";
				case WELDAVIKErrors.DDSERROR.FILE_NOT_FOUND:
					return "WELDAVIK Error - File not found.";
				case WELDAVIKErrors.DDSERROR.ENCRYPT_FAILED:
					return "WELDAVIK Error - File encryption or compression failed.  Possibly out of local temp drive space.";
				case WELDAVIKErrors.DDSERROR.RESTORE_FAILED:
					return "WELDAVIK Error - File restore failed.  Try restoring without file permissions or check free disk space.";
				case WELDAVIKErrors.DDSERROR.SHARING_VIOLATION:
					return "WELDAVIK Error - Sharing violation.  Unable to backup the file as it is currently in use.";
				default:
					// Values with no case here, such as -4 (xxx), -13 or any positive number, fall
					// to this message, which still carries the error prefix.
					return "WELDAVIK Error - Invalid Error Code";
			}
		}		
	
		/// <summary>
		/// Returns if the string is an error message
		/// </summary>
		/// <param name="sz">message string</param>
		/// <returns>Returns true if an error message, else false.</returns>
		public static bool IsError(string sz)
		{
			// Null or empty also counts as an error, so a caller that gets no message back treats
			// it as a failure. The prefix must sit at index 0; text that merely contains it later
			// is not an error. Every failure string from GetErrorString starts with this exact
			// prefix, so changing it there breaks this check.
			if (sz == null || sz == "" || sz.IndexOf("WELDAVIK Error - ") == 0)
				return true;
			return false;
		}

		/// <summary>
		/// Returns if the value is an error code or not
		/// </summary>
		/// <param name="lErrorCode">Error Code</param>
		/// <returns>true - LErrorCode is an error code otherwise false.</returns>
		public static bool IsError(int lErrorCode)
		{
			// Any negative value is an error, including numbers not in DDSERROR such as -13 or
			// -100; zero and all positive values are not errors.
			if (lErrorCode < 0)
				return true;
			return false;
		}
	}
}
