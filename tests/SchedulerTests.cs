/*
 * Runs the scheduler service in this process through DDSSchedulerMain.Start and Stop, with
 * ddsclient.ini written into the test data folder and the scheduler's registry values set before
 * each start. RunOnce clears the stored ini stamp and next trigger and sets the randomize minutes
 * to 0, so Start runs a job at once, then polls the registry until that run stores its next
 * trigger. Tests check that stored time, the scheduler's log or the worker's private trigger, and
 * SchedulerRunTests checks the server's listing through SendToTests.Stored.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using DDSScheduler;
using Microsoft.Win32;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// The scheduler service's jobs through DDSSchedulerMain, as its service host starts it. A
	/// StartRandomizeMinutes under 10 is used as is for the first trigger (0: run at once).
	/// </summary>
	public class SchedulerTests
	{
		/// <summary>
		/// Key under HKEY_LOCAL_MACHINE holding the scheduler's ini stamp, randomize minutes and
		/// next trigger; Reg reads it and the tests write it through TestEnv.SetValues.
		/// </summary>
		const string KEY = @"Software\TelroLin Software\LANBak\LANBak Scheduler";

		/// <summary>
		/// Overwrites ddsclient.ini in the data folder with newline-separated Name=Value lines and
		/// returns its path, so each test's settings replace the previous test's.
		/// </summary>
		static string Ini(string szLines)
		{
			string szIni = Path.Combine(TestEnv.DataDir, "ddsclient.ini");
			File.WriteAllText(szIni, szLines);
			return szIni;
		}

		/// <summary>
		/// Returns the value as a string, or null when it is absent; the key itself must already
		/// exist, as the result of OpenSubKey is used without a null check.
		/// </summary>
		static string Reg(string szName)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY);
			object o = key.GetValue(szName, null);
			key.Close();
			return o == null ? null : o.ToString();
		}

		static string Log()
		{
			string szLog = Path.Combine(TestEnv.DataDir, "LANBakScheduler.log");
			return File.Exists(szLog) ? File.ReadAllText(szLog) : "";
		}

		/// <summary>
		/// Starts the scheduler for a run at once and waits until the run has written its next trigger.
		/// </summary>
		public static DDSSchedulerMain RunOnce(string szIniLines)
		{
			Ini(szIniLines);
			// An empty stamp, an empty next trigger and 0 randomize minutes make the first trigger
			// immediate, so the job runs right after Start.
			TestEnv.SetValues(KEY, "DDSClientIniStamp", "", "StartRandomizeMinutes", "0", "NextTriggerTime", "");
			DDSSchedulerMain main = new DDSSchedulerMain();
			string szErr = "";
			Assert.True(main.Start(Environment.MachineName, ref szErr));
			// Polls every 100 ms, up to 1200 times (about two minutes), until a non-empty next
			// trigger is stored; a null value also ends the loop, and the method returns either
			// way, leaving the check to the caller.
			for(int i = 0; i < 1200 && Reg("NextTriggerTime") == ""; i++)
				Thread.Sleep(100);
			return main;
		}

		static DateTime Trigger(DDSSchedulerMain main)
		{
			// Reads the private worker and then its trigger by field name; callers read it after
			// Start and before Stop.
			object worker = typeof(DDSSchedulerMain).GetField("m_ddsScheduleWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
			return (DateTime)typeof(DDSScheduleWorker).GetField("m_dtTriggerTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
		}

		[Fact]
		public void NoClientServiceIsLoggedAndNothingHangs()
		{
			string szDir = TestEnv.NewDir("sched-noclient");
			// No ClientFixture here, so no client service runs: the job must still log the watched
			// folder, lower-cased, and the missing service, and store a next trigger.
			DDSSchedulerMain main = RunOnce("WatchDir=" + szDir + "\nScheduler_StartTime=1:00\nScheduler_Interval=Daily\nScheduler_RandomizeHours=0\n");
			main.Stop();
			Assert.NotEqual("", Reg("NextTriggerTime"));
			Assert.Contains("Backing up: " + szDir.ToLower(), Log());
			Assert.Contains("LANBak Client service not installed or not started.", Log());
		}

		[Fact]
		public void NextTriggerTimeRules()
		{
			string[] aPeriods = { "Daily", "Weekdays", "Weekly" };
			foreach(string szPeriod in aPeriods)
			{
				DDSSchedulerMain main = RunOnce("WatchDir=" + TestEnv.NewDir("sched-rules") + "\nScheduler_StartTime=7:45\nScheduler_Interval=" + szPeriod + "\nScheduler_RandomizeHours=0\n");
				DateTime dtToday = DateTime.Now.Date;
				main.Stop();
				DateTime dtNext = DateTime.Parse(Reg("NextTriggerTime"));
				// Weekly expects 7 days on, Daily and Weekdays one day on; for Weekdays a Saturday
				// moves 2 days and a Sunday 1, so a run on Friday expects Monday 7:45.
				DateTime dtExpected = dtToday.AddDays(szPeriod == "Weekly" ? 7 : 1);
				if(szPeriod == "Weekdays" && dtExpected.DayOfWeek == DayOfWeek.Saturday)
					dtExpected = dtExpected.AddDays(2);
				else if(szPeriod == "Weekdays" && dtExpected.DayOfWeek == DayOfWeek.Sunday)
					dtExpected = dtExpected.AddDays(1);
				Assert.Equal(dtExpected.AddHours(7).AddMinutes(45), dtNext.AddSeconds(-dtNext.Second));
			}
		}

		[Fact]
		public void ChangedIniForcesANearRun()
		{
			string szIni = Ini("WatchDir=" + TestEnv.NewDir("sched-ini") + "\nScheduler_Interval=Daily\n");
			string szLater = DateTime.Now.AddDays(3).ToString();
			// The stamp is the ini's last write time in ticks, so it matches the file just written
			// and the stored trigger three days on must be kept.
			TestEnv.SetValues(KEY, "DDSClientIniStamp", File.GetLastWriteTime(szIni).Ticks.ToString(), "StartRandomizeMinutes", "90", "NextTriggerTime", szLater);
			DDSSchedulerMain main = new DDSSchedulerMain();
			string szErr = "";
			main.Start(Environment.MachineName, ref szErr);
			DateTime dtKept = Trigger(main);
			main.Stop();
			Assert.Equal(szLater, dtKept.ToString());

			// An hour-older write time makes the stamp differ, so the next start drops the stored
			// date, picks a trigger 10 to 90 minutes away and stores the new stamp.
			File.SetLastWriteTime(szIni, DateTime.Now.AddHours(-1));
			DateTime dtBefore = DateTime.Now;
			main = new DDSSchedulerMain();
			main.Start(Environment.MachineName, ref szErr);
			DateTime dtNear = Trigger(main);
			main.Stop();
			Assert.InRange(dtNear, dtBefore.AddMinutes(10), DateTime.Now.AddMinutes(90));
			Assert.Equal(File.GetLastWriteTime(szIni).Ticks.ToString(), Reg("DDSClientIniStamp"));
		}
	}
	/// <summary>
	/// A scheduled run against the client service's parts and a server (ClientFixture).
	/// </summary>
	public class SchedulerRunTests : IClassFixture<ClientFixture>
	{
		private ClientFixture m_fx;

		public SchedulerRunTests(ClientFixture fx)
		{
			m_fx = fx;
		}

		[Fact]
		public void ScheduledRunStoresWatchFolderButExcluded()
		{
			string szDir = TestEnv.NewDir("Sched-Run");
			string[] aNames = { "a.txt", "sub/b.txt", "c.tmp", "excl/d.txt" };
			foreach(string szName in aNames)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(szDir, szName)));
				File.WriteAllText(Path.Combine(szDir, szName), szName);
			}
			DDSSchedulerMain main = SchedulerTests.RunOnce("WatchDir=" + szDir + "\nExcludedFileType=.tmp\nExcludedFolder=" + szDir + "/excl\nScheduler_StartTime=1:00\nScheduler_Interval=Daily\nScheduler_RandomizeHours=0\n");
			string szLog = Path.Combine(TestEnv.DataDir, "LANBakScheduler.log");
			// Waits up to 30 s for the scheduler's own log to be listed on the server, taken as
			// the sign that the run has finished.
			for(int i = 0; i < 300 && !SendToTests.Stored(m_fx, szLog); i++)
				Thread.Sleep(100);
			main.Stop();

			Assert.True(SendToTests.Stored(m_fx, Path.Combine(szDir, "a.txt")));
			Assert.True(SendToTests.Stored(m_fx, Path.Combine(szDir, "sub/b.txt")));
			Assert.False(SendToTests.Stored(m_fx, Path.Combine(szDir, "c.tmp")));
			Assert.False(SendToTests.Stored(m_fx, Path.Combine(szDir, "excl/d.txt")));
			Assert.True(SendToTests.Stored(m_fx, szLog));
			string szLogText = File.ReadAllText(szLog);
			Assert.Contains("Backing up: " + szDir, szLogText);
			Assert.Contains("Excluding folder: " + szDir + "/excl", szLogText);
			// Only a.txt and sub/b.txt count: c.tmp is dropped by its type and excl/d.txt by its
			// folder.
			Assert.Contains("Successfully backed up 2 files.", szLogText);
		}

		[Fact]
		public void BackupManagerSkipsAnUnreadableFolderAndFailsARefusedFile()
		{
			string szDir = TestEnv.NewDir("sched-mgr");
			Directory.CreateDirectory(Path.Combine(szDir, "gone"));
			File.WriteAllText(Path.Combine(szDir, "a.txt"), "a");
			BackupManager manager = new BackupManager(Environment.MachineName);
			manager.m_eventReadyToBackup += delegate {};
			manager.m_eventProgress += delegate {};
			manager.m_eventBeforeBackup += delegate { return true; };
			manager.m_eventBeforeFolderBackup += delegate { return true; };
			// The subfolder is gone by the time it is read: it is skipped, the rest backed up.
			manager.m_eventBeforeFolderScan += delegate(object o, BackupManagerProgressEventArgs e) { Directory.Delete(e.m_szPathname.TrimEnd('\\')); return true; };
			string szError = "";
			Assert.True(manager.DoBackupRequest(szDir, ref szError), szError);
			Assert.True(SendToTests.Stored(m_fx, Path.Combine(szDir, "a.txt")));
			// A file the client service refuses (held open for writing) is a failure.
			string szOpen = Path.Combine(szDir, "b.txt");
			using(new FileStream(szOpen, FileMode.Create, FileAccess.Write))
				Assert.False(manager.DoBackupRequest(szOpen, ref szError));
		}
	}
}
