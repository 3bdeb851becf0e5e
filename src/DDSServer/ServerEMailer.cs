/*
 * Sends service notices by email and writes each one to a log file. The constructor reads the SMTP
 * server, recipient list and sender address from a registry key, keeping defaults when the key or
 * a value is missing. Each public Send method passes a subject and body to SendEMail, which adds
 * the common subject prefix and header. SendEMail then logs the message and tries delivery,
 * provided recipients are configured.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Web.Mail;

namespace DDSServer
{
	public class ServerEMailer
	{
		private string m_szSMTPServer;
		private string m_szNotificationEmailAddresses = null;
		private string m_szComputerName = "";
		private string m_szFromAddress = "";
		public ServerEMailer()
		{
			// The sender defaults to a fixed name at this machine's name; a non-empty registry
			// value replaces the whole address.
			m_szComputerName = System.Windows.Forms.SystemInformation.ComputerName;
			m_szFromAddress = "LANBak_Server@"+m_szComputerName;

			try
			{
				// Get the email notification setting
				string szKey = "Software\\TelroLin Software\\LANBak\\LANBak Server\\";
				bool bOpenReadOnly = true;
				string szEntryName = "SMTPServer";
				object objEntryVal = "";

				// OpenSubKey returns null for a missing key, so the next call throws. The catch
				// then keeps every default, and with no recipients no mail is sent.
				RegistryKey key = Registry.LocalMachine.OpenSubKey(szKey, bOpenReadOnly);

				objEntryVal = key.GetValue(szEntryName);

				if (objEntryVal != null)
				{
					m_szSMTPServer = objEntryVal.ToString();
				}

				objEntryVal = key.GetValue("NotificationToEMailAddresses");
				// Check for null
				if (objEntryVal != null)
				{
					m_szNotificationEmailAddresses = objEntryVal.ToString();
				}
				objEntryVal = key.GetValue("NotificationDomain");
				// The whole sender address; an empty one (the manager allows it) keeps the default
				if (objEntryVal != null && objEntryVal.ToString() != "")
				{
					m_szFromAddress = objEntryVal.ToString();
				}

				key.Close();
			}
			catch
			{
			}
		}
		private string GetSubjectStart()
		{
			return "LANBak Server ("+m_szComputerName+") - ";
		}
		private string GetHeader()
		{
			return "LANBak Server.\r\n\r\n";
		}
		private string GetFooter()
		{
			return "";
		}
		/// <summary>
		/// Static, so code without an instance can log too. Each call appends to a file in the
		/// Windows directory: two blank lines, a timestamped header, then the text. The file is
		/// closed in finally, and write errors are ignored.
		/// </summary>
		public static void WriteLogEntry(string sz)
		{
			// We write to the log file anyway
			StreamWriter sw = null;
			try
			{
				string szLogDir = System.Environment.GetEnvironmentVariable("windir");
				sw = new StreamWriter(szLogDir+"\\LANBakServer.log", true);

				DateTime dt = DateTime.Now;
				sw.WriteLine();
				sw.WriteLine();
				sw.WriteLine(dt.ToShortDateString()+" "+dt.ToShortTimeString()+" - SERVER NOTIFICATION");
				sw.WriteLine();
				sw.WriteLine(sz);
			}
			catch
			{
			}
			finally
			{
				if (sw != null)
				{
					sw.Close();
				}
			}
		}

		private bool SendEMail(string szSubject, string szBody, string szTo, string szFrom)
		{
			// Only issue the mail if we have an address
			if (m_szNotificationEmailAddresses == null)
			{
				return false;
			}

			bool bRetVal = false;
			try
			{
				// Construct the message
				MailMessage msg = new MailMessage();
				msg.From = szFrom;
				msg.To = szTo;
				msg.Subject = GetSubjectStart()+szSubject;
				msg.Body = GetHeader()+szBody+GetFooter();
				msg.BodyFormat = MailFormat.Text;

				string szLog = msg.Subject+"\r\n\r\n"+msg.Body;

				// Logged before sending, so the entry exists even when delivery later fails.
				WriteLogEntry(szLog);

				// SmtpMail.SmtpServer is static and shared across the process; when no server was
				// configured, the value already set on SmtpMail stays in effect.
				if (m_szSMTPServer != null)
				{
					SmtpMail.SmtpServer = m_szSMTPServer;
				}

				// Issue the SMTP request
				SmtpMail.Send(msg);
				// Send failures are swallowed by the catch below and show up only as a false
				// return.
				bRetVal = true;
			}
			catch
			{
			}
			return bRetVal;
		}

		public bool SendServerStartEMail()
		{
			return SendEMail("Server Started.", "The LANBak Server service has started correctly.", m_szNotificationEmailAddresses, m_szFromAddress);
		}
		public bool SendServerStopEMail()
		{
			return SendEMail("Server Stopped.", "The LANBak Server service has stopped.", m_szNotificationEmailAddresses, m_szFromAddress);
		}
		public bool SendDiskFullEMail()
		{
			return SendEMail("Out of space", "The LANBak Server service has determined that the allocated backup space is full and is now discarding primary file versions.\r\n\r\nTo ensure all backed up data is available, either increase the storage limits using LANBak Server Manager or move the backup set to a larger disk.\r\n\r\nBackup operations are still continuing but older files are being purged.", m_szNotificationEmailAddresses, m_szFromAddress);
		}
	}
}
