/*
 * Runs a setup sequence from Main. It checks the registry for the SQL Server instance AXMSDE001
 * and runs the setup executable in the startup folder. If that setup exits with code 0, it shows
 * the wait form and stops the instance's service. It then copies a data and a log file into the
 * instance's data folder, restarts the service and attaches the files as a database over a SQL
 * connection. Each step returns a bool and shows its own error message box, and Main threads that
 * result through BooProceed so a failed step skips the later ones.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.IO;
using System.ServiceProcess;

namespace Launch
{
	/// <summary>
	/// Zusammenfassung für MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MainForm(string[] args)
		{
			//
			// Erforderlich für die Windows Form-Designerunterstützung
			//
			InitializeComponent();
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(304, 16);
			this.button1.Name = "button1";
			this.button1.TabIndex = 0;
			this.button1.Text = "Exit";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 53);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.button1});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.Text = "Microsoft Business Solutions–Axapta 3.0 SP3 Demo";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// LaunchMSDESetup stores its setup's nonzero exit code here as text.
		/// </summary>
		static string MSDEReturn = "";
		/// <summary>
		/// Starts as "0" so Main's check passes unless InstallAxapta records a nonzero exit code
		/// from its setup process.
		/// </summary>
		static string AxaptaReturn = "0";

		/// <summary>
		/// Der Haupteinstiegspunkt für die Anwendung.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			bool	BooProceed = true;
			string	InstanceName = "AXMSDE001";
			string	DatabaseName = "AXDB";
			frmWait frmWait = new frmWait();

			// Keeps the wait form above the setup windows while the copy and attach steps run.
			frmWait.TopMost = true;

			// The instance check comes first, so nothing is launched when the registry key is
			// absent.
			if (! CheckForMSDE (InstanceName))
			{
				MessageBox.Show ("This setup requires MSDE to be installed.\n\nPlease install MSDE and try again.", "Microsoft Axapta Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);

				return;
			}

			if (BooProceed)
				BooProceed = InstallAxapta(Application.StartupPath);

			// Both operands are evaluated; the block runs only when InstallAxapta returned true
			// and left AxaptaReturn at "0".
			if ((BooProceed) & AxaptaReturn.Equals ("0"))
			{
				frmWait.Show();

				// Lets the wait form paint before the blocking copy and attach calls run on this
				// same thread.
				Application.DoEvents();

				if (BooProceed)
					BooProceed = CopyDatabase (InstanceName);

				if (BooProceed)
					BooProceed = AttachDatabase (InstanceName, DatabaseName);

				frmWait.Close();

				Application.DoEvents();
			}

			if (! BooProceed)
			{
				// Shows AxaptaReturn; for example a setup exit code of 2 gives "(2)", while a
				// failure in a later step leaves it at "(0)".
				MessageBox.Show ("An error occured during setup of\nMicrosoft Axapta 3.0 SP3 Demo (" + AxaptaReturn + ").", "Microsoft Axapta Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private static bool CheckForMSDE (string InstanceName)
		{
			try
			{
				RegistryKey			rkey = Registry.LocalMachine;
				// A null key means no Setup subkey exists for this instance and gives false; any
				// exception, such as denied access, also gives false after a message.
				RegistryKey			rkey2 = rkey.OpenSubKey ("SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + InstanceName + "\\Setup");

				if (rkey2 == null)
				{
					// MSDE not installed

					return false;
				}
			}
			catch (Exception ex)
			{

				MessageBox.Show (ex.Message, "Microsoft Axapta Setup");

				return false;
			}	

			return true;
		}


		private static bool CopyDatabase(string InstanceName)
		{
			try
			{
				// Try Database Copy

				RegistryKey			rkey = Registry.LocalMachine;
				RegistryKey			rkey2 = rkey.OpenSubKey ("SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + InstanceName + "\\Setup");
				// SQLDataRoot is the instance's data root; the files go into its Data subfolder.
				string				BasePath = rkey2.GetValue("SQLDataRoot").ToString();
				string				CopyPath = Application.StartupPath + "\\Setup\\Data";
				DirectoryInfo		InfoData = new DirectoryInfo(BasePath);

				// When the data root directory does not exist, nothing is copied and the method
				// still returns true.
				if (InfoData.Exists)
				{
					// Copy Data

					try
					{
						// The service is stopped first so the server does not hold the target
						// files open while they are overwritten.
						StopMSDEInstance (InstanceName);

						// Passing true overwrites any existing files with the same names.
						File.Copy (CopyPath + "\\AXDB_Data.MDF", BasePath + "\\Data\\AXDB_Data.MDF", true);
						File.Copy (CopyPath + "\\AXDB_Log.LDF", BasePath + "\\Data\\AXDB_Log.LDF", true);
						// Setting Normal clears attributes such as read-only that the copies may
						// carry over from the source, so the server can write to them.
						File.SetAttributes (BasePath + "\\Data\\AXDB_Data.MDF", FileAttributes.Normal);
						File.SetAttributes (BasePath + "\\Data\\AXDB_Log.LDF", FileAttributes.Normal);

						StartMSDEInstance(InstanceName);

					}
					catch (System.SystemException syex)
					{
						MessageBox.Show (syex.Message + "\n\nCould not copy database.", "An error occured");
						return false;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, "An error occured");
				return false;
			}	

			return true;
		}

		public static bool AttachDatabase(string InstanceName, string DatabaseName)
		{
			try
			{
				// Get Database Path

				RegistryKey rkey = Registry.LocalMachine;
				RegistryKey rkey2 = rkey.OpenSubKey ("SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + InstanceName + "\\Setup");

				string BasePath = rkey2.GetValue("SQLDataRoot").ToString();
				string MdfFileName = BasePath + "\\Data\\AXDB_Data.mdf";
				string LdfFileName = BasePath + "\\Data\\AXDB_Log.ldf";

				// Connects to the master database of the named instance on the local machine with
				// a SQL login.
				SqlConnection sqlConn = new SqlConnection ("Server=(local)\\" + InstanceName + ";UId=sa;PWD=YOUR_SA_PASSWORD;Database=master");

				try
				{
					sqlConn.Open();
				}
				catch (System.SystemException syex)
				{
					MessageBox.Show (syex.Message + "\n\nCould not connect to database server.", "An error occured");
					return false;
				}

				// Create database

				string SQLCommand = "EXEC sp_attach_db @dbname = @DatabaseName, @filename1 = @MdfFileName, @filename2 = @LdfFileName";
				// sp_attach_db registers the copied data and log files as a database named
				// DatabaseName; the name and paths are bound as parameter values rather than
				// spliced into the SQL text.
				SqlCommand sqlComm = new SqlCommand (SQLCommand,sqlConn);
				sqlComm.Parameters.AddWithValue ("@DatabaseName", DatabaseName);
				sqlComm.Parameters.AddWithValue ("@MdfFileName", MdfFileName);
				sqlComm.Parameters.AddWithValue ("@LdfFileName", LdfFileName);

				try
				{
					sqlComm.ExecuteNonQuery();
				}
				catch (System.SystemException syex)
				{
					MessageBox.Show (syex.Message + "\n\nCould not create database.", "An error occured");
					return false;
				}

				sqlComm.Connection.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, "An error occured");
				return false;
			}

			return true;
		}

		public static bool InstallAxapta(string Path)
		{
			try
			{
				// Start Setup

				Process P2 = new Process();
				P2.StartInfo.FileName = Path + "\\Setup\\setup.exe";
				P2.StartInfo.Arguments = ""; 
				P2.Start();
				// Pauses five seconds after start, then blocks until the setup process ends.
				System.Threading.Thread.Sleep(5000);
				P2.WaitForExit();

				if (P2.ExitCode != 0)
				{
					// For example, exit code 2 makes AxaptaReturn "2", which Main then includes in
					// its error message.
					AxaptaReturn = P2.ExitCode.ToString();
					return false;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, "An error occured");
				return false;
			}

			return true;
		}

		public static bool InstallMSDEInstance(string InstanceName, string InstancePWD)
		{
			bool BooProceed = true;

			try
			{
				// Install MSDE

				BooProceed = LaunchMSDESetup(InstanceName, InstancePWD, Application.StartupPath);

				if (BooProceed)
				{
					// Waits before scanning services so the newly installed instance service has
					// time to appear.
					System.Threading.Thread.Sleep(5000);

					// Check for MSDE installation

					ServiceController[] services = ServiceController.GetServices();

					foreach (ServiceController sc in services)
					{
						// The service name is "MSSQL$" plus the instance name, e.g.
						// "MSSQL$AXMSDE001" for the name Main uses.
						if (sc.ServiceName == "MSSQL$" + InstanceName)
						{
							if (sc.Status != ServiceControllerStatus.Running)
							{
								sc.Start();
							}
						}
					}
				}
				else
					return false;
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, "An error occured (3)");
				return false;
			}

			System.Threading.Thread.Sleep(5000);

			return true;
		}

		public static bool IsProcessRunning (string ProcessName)
		{
			try
			{
				Process[] processes = Process.GetProcessesByName(ProcessName);

				// True only when exactly one process has this name; zero or several give false.
				if (processes.Length != 1)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, "An error occured (7)");
			}

			return true;
		}

		public static bool LaunchMSDESetup(string InstanceName, string SAPwd, string Path)
		{
			try
			{
				// Start Setup

				Process P1 = new Process();
				P1.StartInfo.FileName = Path + "\\Setup\\MSDE\\setup.exe";
				// Produces for example INSTANCENAME="AXMSDE001" SAPWD="…" SECURITYMODE=SQL, with
				// the password passed through unchanged.
				P1.StartInfo.Arguments = "INSTANCENAME=\"" + InstanceName + "\" SAPWD=\"" + SAPwd + "\" SECURITYMODE=SQL";
				P1.Start();

				System.Threading.Thread.Sleep(5000);

				// Polls every five seconds by process name "setup" rather than waiting on P1, so
				// the loop ends once the count of such processes is no longer exactly one.
				while (IsProcessRunning("setup"))
				{
					System.Threading.Thread.Sleep(5000);
				}

				if (P1.ExitCode != 0)
				{
					MSDEReturn = P1.ExitCode.ToString();
					return false;
				}

			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, "An error occured (4)");
				return false;
			}	

			return true;
		}

		private static bool StopMSDEInstance(string InstanceName)
		{
			try
			{
				ServiceController[] services = ServiceController.GetServices();

				foreach (ServiceController sc in services)
				{
					if (sc.ServiceName == "MSSQL$" + InstanceName)
					{
						// Only a running service is stopped; ServiceController.Stop does not wait
						// for the stop to finish, hence the five-second pause afterwards.
						if (sc.Status == ServiceControllerStatus.Running)
						{
							sc.Stop();
						}
					}
				}

				System.Threading.Thread.Sleep(5000);
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, "An error occured (5)");
				return false;
			}	

			return true;
		}

		private static bool StartMSDEInstance(string InstanceName)
		{
			try
			{
				ServiceController[] services = ServiceController.GetServices();

				foreach (ServiceController sc in services)
				{
					if (sc.ServiceName == "MSSQL$" + InstanceName)
					{
						// Only a service that is not running is started; the pause that follows
						// gives it time to come up before the caller continues.
						if (sc.Status != ServiceControllerStatus.Running)
						{
							sc.Start();
						}
					}
				}

				System.Threading.Thread.Sleep(5000);
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, "An error occured (6)");
				return false;
			}	

			return true;
		}
	}
}
