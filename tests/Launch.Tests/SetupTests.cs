/*
 * Tests MainForm's setup steps end to end. One test installs an MSDE instance, deletes its
 * database files, runs Launch.exe under mono and checks that the files come back. The other points
 * each step at setup scripts that exit with 1 and expects every step to return false. Answer
 * closes the form that an attach call shows and keeps its caption, and the Services fixture stops
 * the running services once the class is done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Launch.Tests
{
	/// <summary>
	/// Stops every running service when the tests are done.
	/// </summary>
	public class Services : IDisposable
	{
		public void Dispose()
		{
			foreach (ServiceController sc in ServiceController.GetServices())
			{
				if (sc.Status == ServiceControllerStatus.Running)
				{
					sc.Stop();
				}
			}
		}
	}

	public class SetupTests : IClassFixture<Services>
	{
		string Caption;

		// Runs the call, closing the message box that it shows and keeping its caption
		private bool Answer(Func<bool> Call)
		{
			// This is the WinForms timer, so it ticks only while a message loop runs, such as the
			// one of a dialog shown inside Call.
			Timer timer = new Timer();

			timer.Interval = 500;
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms)
				{
					// Caption is set only when a tick finds an open form, so it stays null if none
					// appeared.
					Caption = form.Text;
					form.Close();
					break;
				}
			};
			timer.Start();

			try
			{
				return Call();
			}
			finally
			{
				timer.Stop();
			}
		}

		[Fact]
		public void DemoIsSetUp()
		{
			Assert.True(MainForm.InstallMSDEInstance("AXMSDE001", "YOUR_SA_PASSWORD"));

			string DataPath = Path.Combine(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\AXMSDE001\\Setup").GetValue("SQLDataRoot").ToString(), "Data");

			File.Delete(Path.Combine(DataPath, "AXDB_Data.MDF"));
			File.Delete(Path.Combine(DataPath, "AXDB_Log.LDF"));

			Process P = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Application.StartupPath, "Launch.exe") + "\"") { UseShellExecute = false });
			// Allows 120000 ms, two minutes; the process is killed on timeout so it does not
			// outlive the test.
			bool Ended = P.WaitForExit(120000);

			if (! Ended)
			{
				P.Kill();
			}

			Assert.True(Ended);
			Assert.True(File.Exists(Path.Combine(DataPath, "AXDB_Data.MDF")));
			Assert.True(File.Exists(Path.Combine(DataPath, "AXDB_Log.LDF")));
			Assert.False(Answer(() => MainForm.AttachDatabase("AXMSDE001", "AXDB")));
			Assert.Equal("An error occured", Caption);
		}

		[Fact]
		public void ErrorsStopTheSetup()
		{
			string Folder = Path.Combine(Path.GetTempPath(), "Launch.Tests");

			Directory.CreateDirectory(Path.Combine(Folder, "Setup", "MSDE"));
			File.WriteAllText(Path.Combine(Folder, "Setup", "setup.exe"), "#!/bin/sh\nexit 1\n");
			File.WriteAllText(Path.Combine(Folder, "Setup", "MSDE", "setup.exe"), "#!/bin/sh\nexit 1\n");
			// Marks the scripts executable so that they can be started as setup.exe.
			Process.Start("chmod", "-R +x \"" + Folder + "\"").WaitForExit();

			Assert.False(MainForm.InstallAxapta(Folder));
			Assert.False(MainForm.LaunchMSDESetup("AXMSDE002", "YOUR_SA_PASSWORD", Folder));
			Assert.False(Answer(() => MainForm.AttachDatabase("AXMSDE002", "AXDB")));
			Assert.Equal("An error occured", Caption);
		}
	}
}
