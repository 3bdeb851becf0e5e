/*
 * Checks the SendToIPC channel across two processes: this process opens the processor side, and a
 * requester program compiled at run time with mcs and run under mono sends two jobs and prints
 * what each call returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using DDSSendToHelperLibrary;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// SendToIPC between two processes, as a program hands a job to the client service: this test
	/// process is the job processor (OpenIPC(true), GetData, SetCompletionData), a small program it
	/// compiles is the requester (OpenIPC(false), SignalBackupRequired).
	/// </summary>
	public class SendToIPCTests
	{
		/// <summary>
		/// Sends args[0] expecting a text answer, then args[1] expecting bytes, printing each as
		/// result|answer with the bytes as hyphenated hex; prints no processor and stops when
		/// OpenIPC(false) fails.
		/// </summary>
		private const string RequesterSource = @"
using System;
using DDSSendToHelperLibrary;
class Requester
{
	static void Main(string[] args)
	{
		SendToIPC ipc = new SendToIPC();
		if(!ipc.OpenIPC(false)) { Console.WriteLine(""no processor""); return; }
		string szAnswer = """";
		byte[] bAnswer;
		Console.WriteLine(ipc.SignalBackupRequired(args[0], ref szAnswer) + ""|"" + szAnswer);
		Console.WriteLine(ipc.SignalBackupRequired(args[1], out bAnswer) + ""|"" + BitConverter.ToString(bAnswer));
		ipc.CloseIPC();
	}
}";

		/// <summary>
		/// Compiles the requester into a fresh folder against the library beside the loaded
		/// SendToIPC assembly, and sets MONO_PATH so it loads that library at run time; only
		/// args[0] and args[1] are passed.
		/// </summary>
		private static Process StartRequester(params string[] args)
		{
			string szBin = Path.GetDirectoryName(typeof(SendToIPC).Assembly.Location);
			string szDir = TestEnv.NewDir("ipc");
			File.WriteAllText(Path.Combine(szDir, "Requester.cs"), RequesterSource);
			Process mcs = Process.Start(new ProcessStartInfo("mcs", "-r:\"" + Path.Combine(szBin, "DDSSendToHelperLibrary.dll")
				+ "\" -out:\"" + Path.Combine(szDir, "Requester.exe") + "\" \"" + Path.Combine(szDir, "Requester.cs") + "\"") { UseShellExecute = false });
			mcs.WaitForExit();
			Assert.Equal(0, mcs.ExitCode);

			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(szDir, "Requester.exe") + "\" \"" + args[0] + "\" \"" + args[1] + "\"");
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.EnvironmentVariables["MONO_PATH"] = szBin;
			return Process.Start(psi);
		}

		[Fact]
		public void RequestsFromAnotherProcessReachTheProcessorAndTheirAnswersComeBack()
		{
			SendToIPC ipc = new SendToIPC();
			Assert.True(ipc.OpenIPC(true));
			try
			{
				// Its named objects are the creating user's (and root's), not every user's
				Process stat = Process.Start(new ProcessStartInfo("sh", "-c 'stat -c %a /dev/shm/w32-DDS_*'") { UseShellExecute = false, RedirectStandardOutput = true });
				// stat prints one mode per object matching the pattern; with newlines turned into
				// spaces, exactly five objects, each 600, are expected.
				Assert.Equal("600 600 600 600 600", stat.StandardOutput.ReadToEnd().Trim().Replace('\n', ' '));

				Process requester = StartRequester("BACKUP_JOB\n/home/a.txt", "GETFILESD_JOB\nsrv\n$ROOT\\m\\home\\a.txt");
				string szData = "";
				long lJobID = 0;
				// Jobs arrive in the order sent; the job ID filled in here tells SetCompletionData
				// which waiting request to answer.
				Assert.True(ipc.GetData(ref szData, 60000, ref lJobID));
				Assert.Equal("BACKUP_JOB\n/home/a.txt", szData);
				Assert.True(ipc.SetCompletionData("stored", lJobID));

				Assert.True(ipc.GetData(ref szData, 60000, ref lJobID));
				Assert.Equal("GETFILESD_JOB\nsrv\n$ROOT\\m\\home\\a.txt", szData);
				Assert.True(ipc.SetCompletionData(new byte[] { 1, 2, 250 }, lJobID));

				string szOutput = requester.StandardOutput.ReadToEnd();
				requester.WaitForExit();
				// FA is 250 in hex; both lines show the requester's calls returned True with the
				// answers set above.
				Assert.Equal("True|stored\nTrue|01-02-FA\n", szOutput);
			}
			finally
			{
				ipc.CloseIPC();
			}
		}

		[Fact]
		public void ProcessorWaitGivesUpAfterItsTimeoutAndARequesterFindsNoProcessorOnceItClosed()
		{
			SendToIPC ipc = new SendToIPC();
			Assert.True(ipc.OpenIPC(true));
			string szData = "";
			long lJobID = 0;
			Stopwatch sw = Stopwatch.StartNew();
			Assert.False(ipc.GetData(ref szData, 300, ref lJobID));
			// 250 ms allows for timer slack against the 300 ms timeout.
			Assert.True(sw.ElapsedMilliseconds >= 250);
			ipc.CloseIPC();

			Process requester = StartRequester("BACKUP_JOB\n/home/a.txt", "INFO_JOB\nPrimaryServer");
			string szOutput = requester.StandardOutput.ReadToEnd();
			requester.WaitForExit();
			Assert.Equal("no processor\n", szOutput);
		}
	}
}
