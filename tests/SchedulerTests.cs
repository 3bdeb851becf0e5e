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
		const string KEY = @"Software\TelroLin Software\LANBak\LANBak Scheduler";

		static string Ini(string szLines)
		{
			string szIni = Path.Combine(TestEnv.DataDir, "ddsclient.ini");
			File.WriteAllText(szIni, szLines);
			return szIni;
		}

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
			TestEnv.SetValues(KEY, "DDSClientIniStamp", "", "StartRandomizeMinutes", "0", "NextTriggerTime", "");
			DDSSchedulerMain main = new DDSSchedulerMain();
			string szErr = "";
			Assert.True(main.Start(Environment.MachineName, ref szErr));
			for(int i = 0; i < 1200 && Reg("NextTriggerTime") == ""; i++)
				Thread.Sleep(100);
			return main;
		}

		static DateTime Trigger(DDSSchedulerMain main)
		{
			object worker = typeof(DDSSchedulerMain).GetField("m_ddsScheduleWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
			return (DateTime)typeof(DDSScheduleWorker).GetField("m_dtTriggerTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
		}

		[Fact]
		public void NoClientServiceIsLoggedAndNothingHangs()
		{
			string szDir = TestEnv.NewDir("sched-noclient");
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
			TestEnv.SetValues(KEY, "DDSClientIniStamp", File.GetLastWriteTime(szIni).Ticks.ToString(), "StartRandomizeMinutes", "90", "NextTriggerTime", szLater);
			DDSSchedulerMain main = new DDSSchedulerMain();
			string szErr = "";
			main.Start(Environment.MachineName, ref szErr);
			DateTime dtKept = Trigger(main);
			main.Stop();
			Assert.Equal(szLater, dtKept.ToString());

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
}
