/*
 * Defines the product's error codes and turns them into text for users. Every code is zero for
 * success or a negative number for a failure, so IsError(int) can judge a raw code by its sign
 * alone. GetErrorString gives each failure a message starting with "WELDAVIK Error - ", and
 * IsError(string) checks a returned message for that prefix. Callers that pass results around as
 * strings, such as the client's IPC job replies, can then tell an error text from a result value
 * without sending a separate code.
 */
using System;

namespace DorsaLix
{
	/// <summary>
	/// This class contains the list of errors within a LANBAK System
	/// </summary>
	public class DDSErrors
	{
		public DDSErrors()
		{
		}
		
		/// <summary>
		/// Enumeration of errors
		/// </summary>
		public enum DDSERROR
		{
			/// <summary>
			/// Five members share zero: this one, NoErrorSeen, DDSERROR_SUCCESS, ERROR_SUCCESS and
			/// DDS_NOERROR. Being one value, they all compare equal and all reach the SUCCESS case
			/// in GetErrorString.
			/// </summary>
			SUCCESS						 = 0,
			GENERAL_ERROR				 = -1,
			ACCESS_DENIED				 = -2, 
			CLIENT_NOT_FOUND			 = -3,
			/// <summary>
			/// -4 has no case in GetErrorString, so its text is the default "Invalid Error Code"
			/// message.
			/// </summary>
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
			/// No member has the value -13. An int of -13 cast to DDSERROR falls to the default
			/// text and still counts as an error by its sign.
			/// </summary>
			SERVER_NOT_FOUND			 = -14,

			PERMISSIONS_CHECK_FAILED = -15,
			FILE_TOO_BIG				 = -16,
			PATH_TOO_LONG				 = -17,
			FILE_NOT_FOUND				 = -18,
			ENCRYPT_FAILED				 = -19,
			RESTORE_FAILED				 = -20,
			DECOMPRESSION_FAILED = -21,
			/// <summary>
			/// The client job processor keys its retry queue on this code. A monitored file that
			/// returns it is queued again after a wait instead of being dropped.
			/// </summary>
			SHARING_VIOLATION = -22,
			NoErrorSeen = 0,
			DDSERROR_SUCCESS = 0,
			ERROR_SUCCESS = 0,
			DDS_NOERROR = 0,
			ServerLicenseFail = -23,
			BackupDataReceiveFail = -24,
			/// <summary>
			/// Suppose every server tried for a backup fails and at least one of them reports this
			/// code. The client job processor then returns SERVER_BUSY instead, so senders wait and
			/// try again.
			/// </summary>
			BackupDataChannelLocked = -25,
			PathOrFileNotFound = -26,
			BackupDataWriteFail = -27,
			FolderDataRetrieveFail = -28,
			FolderChannelLocked = -29,
			FileRestoreFail = -30,
			FileRestoreChannelLocked = -31,
			FileDeleteFail = -32,
			FileDeleteChannelLocked = -33,
			FileNotExists = -34,
			FileExistsChannelLocked = -35,
			PathNotFound = -36,
			DDSERROR_UNABLE_TO_COMMUNICATE = -37,
			DDSERROR_EXCEPTION = -38,
			DDSERROR_UNEXPECTED_END_OF_STREAM = -39,
			DDSERROR_STORE_REQUEST_NOT_PERMITTED = -40,
			ERROR_INTERNAL_ERROR = -41,
			ERROR_FILE_COULD_NOT_BE_RESTORED = -42,
			ERROR_DECOMPRESSION_ERROR = -43,
			ERROR_PREPROCESS_DATA_FOR_RESTORE_FAILED = -44,
			DDS_ECONNFAILED = -45,
			DDS_EACCESS = -46,
			DDS_EFILEOPEN = -47,
			DDS_EGENERALFAILURE = -48,
			DDS_EACCESSINIT = -49,
			DDS_ESOFTIPC = -50
		}
		
		/// <summary>
		/// Return the Error Code as an error string
		/// </summary>
		/// <param name="error">Error Code</param>
		/// <returns>An error message that can be used to show a user</returns>
		public static string GetErrorString(DDSERROR error)
		{
			// Cases match by value, so an alias of zero such as DDSERROR_SUCCESS also gives
			// "Success.". An int cast to DDSERROR that matches no member reaches default.
			switch(error)
			{
				// The success text lacks the "WELDAVIK Error - " prefix, so IsError(string) returns
				// false for it.
				case DDSErrors.DDSERROR.SUCCESS:
					return "Success.";
				case DDSErrors.DDSERROR.GENERAL_ERROR:
					return "WELDAVIK Error - General error.";
				case DDSErrors.DDSERROR.ACCESS_DENIED:
					return "WELDAVIK Error - Access denied: You do not have the correct permissions to perform this operation.";
				case DDSErrors.DDSERROR.CLIENT_NOT_FOUND:
					return "WELDAVIK Error - Unable to find the remote LANBAK Client.";
				case DDSErrors.DDSERROR.DECRYPT_FAILED:
					return "WELDAVIK Error - Decryption failed.";
				case DDSErrors.DDSERROR.DECOMPRESSION_FAILED:
					return "WELDAVIK Error - Decompression failed.";
				case DDSErrors.DDSERROR.REMOTING_CALL_FAILED:
					return "WELDAVIK Error - Invalid remote user account or remote service not found.";
				case DDSErrors.DDSERROR.IPC_OPEN_FAILED:
					return "WELDAVIK Error - IPC Open failed.";
				case DDSErrors.DDSERROR.IO_ERROR:
					return "WELDAVIK Error - General IO error.";
				case DDSErrors.DDSERROR.INTERNAL_ERROR:
					return "WELDAVIK Error - Internal error.";
				case DDSErrors.DDSERROR.SERVER_REFUSED_REQUEST:
					return "WELDAVIK Error - The server refused the request - Do you have enough licenses?";
				case DDSErrors.DDSERROR.SERVER_BUSY:
					return "WELDAVIK Error - The server is busy.";
				case DDSErrors.DDSERROR.OUT_OF_LICENSES:
					return "WELDAVIK Error - Not enough licenses.";
				case DDSErrors.DDSERROR.SERVER_NOT_FOUND:
					return "WELDAVIK Error - Server not found.";
				case DDSErrors.DDSERROR.PERMISSIONS_CHECK_FAILED:
					return "WELDAVIK Error - Unable to check permissions.  Access is denied.";
				case DDSErrors.DDSERROR.FILE_TOO_BIG:
					return "WELDAVIK Error - The file is too big.";
				case DDSErrors.DDSERROR.PATH_TOO_LONG:
					return "WELDAVIK Error - The path is too long.";
				case DDSErrors.DDSERROR.FILE_NOT_FOUND:
					return "WELDAVIK Error - File not found.";
				case DDSErrors.DDSERROR.ENCRYPT_FAILED:
					return "WELDAVIK Error - File encryption or compression failed.  Possibly out of local temp drive space.";
				case DDSErrors.DDSERROR.RESTORE_FAILED:
					return "WELDAVIK Error - File restore failed.  Try restoring without file permissions or check free disk space.";
				case DDSErrors.DDSERROR.SHARING_VIOLATION:
					return "WELDAVIK Error - Sharing violation.  Unable to backup the file as it is currently in use.";
				case DDSErrors.DDSERROR.ServerLicenseFail:
					return "WELDAVIK Error - The server licence check failed.";
				case DDSErrors.DDSERROR.BackupDataReceiveFail:
					return "WELDAVIK Error - The server failed to receive the backup data.";
				case DDSErrors.DDSERROR.BackupDataChannelLocked:
					return "WELDAVIK Error - The server backup data channel is locked.";
				case DDSErrors.DDSERROR.PathOrFileNotFound:
					return "WELDAVIK Error - Path or file not found on the server.";
				case DDSErrors.DDSERROR.BackupDataWriteFail:
					return "WELDAVIK Error - The server failed to write the backup data.";
				case DDSErrors.DDSERROR.FolderDataRetrieveFail:
					return "WELDAVIK Error - The server failed to retrieve the folder data.";
				case DDSErrors.DDSERROR.FolderChannelLocked:
					return "WELDAVIK Error - The server folder channel is locked.";
				case DDSErrors.DDSERROR.FileRestoreFail:
					return "WELDAVIK Error - The server failed to restore the file.";
				case DDSErrors.DDSERROR.FileRestoreChannelLocked:
					return "WELDAVIK Error - The server file restore channel is locked.";
				case DDSErrors.DDSERROR.FileDeleteFail:
					return "WELDAVIK Error - The server failed to delete the file.";
				case DDSErrors.DDSERROR.FileDeleteChannelLocked:
					return "WELDAVIK Error - The server file delete channel is locked.";
				case DDSErrors.DDSERROR.FileNotExists:
					return "WELDAVIK Error - The file does not exist on the server.";
				case DDSErrors.DDSERROR.FileExistsChannelLocked:
					return "WELDAVIK Error - The server file exists channel is locked.";
				case DDSErrors.DDSERROR.PathNotFound:
					return "WELDAVIK Error - Path not found on the server.";
				case DDSErrors.DDSERROR.DDSERROR_UNABLE_TO_COMMUNICATE:
					return "WELDAVIK Error - Unable to communicate with the server.";
				case DDSErrors.DDSERROR.DDSERROR_EXCEPTION:
					return "WELDAVIK Error - An exception occurred.";
				case DDSErrors.DDSERROR.DDSERROR_UNEXPECTED_END_OF_STREAM:
					return "WELDAVIK Error - Unexpected end of stream.";
				case DDSErrors.DDSERROR.DDSERROR_STORE_REQUEST_NOT_PERMITTED:
					return "WELDAVIK Error - The server did not permit the store request.";
				// INTERNAL_ERROR (-9) and this -41 give the same "Internal error." text, so a
				// message cannot always be mapped back to a single code.
				case DDSErrors.DDSERROR.ERROR_INTERNAL_ERROR:
					return "WELDAVIK Error - Internal error.";
				case DDSErrors.DDSERROR.ERROR_FILE_COULD_NOT_BE_RESTORED:
					return "WELDAVIK Error - The file could not be restored.";
				case DDSErrors.DDSERROR.ERROR_DECOMPRESSION_ERROR:
					return "WELDAVIK Error - Decompression error.";
				case DDSErrors.DDSERROR.ERROR_PREPROCESS_DATA_FOR_RESTORE_FAILED:
					return "WELDAVIK Error - Preparing the data for restore failed.";
				case DDSErrors.DDSERROR.DDS_ECONNFAILED:
					return "WELDAVIK Error - Connection failed.";
				case DDSErrors.DDSERROR.DDS_EACCESS:
					return "WELDAVIK Error - Access denied.";
				case DDSErrors.DDSERROR.DDS_EFILEOPEN:
					return "WELDAVIK Error - Unable to open the file.";
				case DDSErrors.DDSERROR.DDS_EGENERALFAILURE:
					return "WELDAVIK Error - General failure.";
				case DDSErrors.DDSERROR.DDS_EACCESSINIT:
					return "WELDAVIK Error - Unable to initialise the access check.";
				case DDSErrors.DDSERROR.DDS_ESOFTIPC:
					return "WELDAVIK Error - Unable to reach the LANBak Client service.";
				// The default text also carries the prefix, so an unknown code still tests as an
				// error in IsError(string).
				default:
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
			// Null and empty count as errors, and the prefix must start at index 0. "WELDAVIK
			// Error - File not found." is an error, while "Success.", a restored target path or a
			// server name returned by an IPC job is not. An empty primary server name from an
			// INFO_JOB would therefore test as an error.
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
			// Only the sign decides, so 0 and every positive value are not errors and every member
			// from -1 to -50 is. Example: IsError((int)DDSERROR.SERVER_BUSY) is IsError(-11),
			// which returns true.
			if (lErrorCode < 0)
				return true;
			return false;
		}
	}
}
