// Stand-in for the Windows service control manager (the framework's System.ServiceProcess), used off Windows:
// the services are the keys under HKLM\SYSTEM\CurrentControlSet\Services, each run as its ImagePath; the id of a
// running service's process is kept in a file in the temp folder.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	public class ServiceController
	{
		private string ImagePath;
		private string PidFile;

		private ServiceController(string ServiceName, string ImagePath)
		{
			this.ServiceName = ServiceName;
			this.ImagePath = ImagePath;
			this.PidFile = Path.Combine(Path.GetTempPath(), ServiceName + ".pid");
		}

		public string ServiceName { get; private set; }

		public ServiceControllerStatus Status
		{
			get
			{
				return (GetProcess() != null) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
			}
		}

		public static ServiceController[] GetServices()
		{
			List<ServiceController> services = new List<ServiceController>();
			RegistryKey rkey = Registry.LocalMachine.OpenSubKey ("SYSTEM\\CurrentControlSet\\Services");

			if (rkey != null)
			{
				foreach (string Name in rkey.GetSubKeyNames())
				{
					RegistryKey rkey2 = rkey.OpenSubKey (Name);
					// ServiceName takes the DisplayName value here, unlike the framework, where it
					// is the registry key name and DisplayName is a separate property.
					services.Add(new ServiceController(rkey2.GetValue("DisplayName", Name).ToString(), rkey2.GetValue("ImagePath", "").ToString()));
				}
			}

			return services.ToArray();
		}

		public void Start()
		{
			string[] Command = ImagePath.Split(new char[] {' '}, 2);
			ProcessStartInfo Info = new ProcessStartInfo(Command[0], (Command.Length > 1) ? Command[1] : "");

			Info.UseShellExecute = false;
			File.WriteAllText(PidFile, Process.Start(Info).Id.ToString());
		}

		public void Stop()
		{
			Process P = GetProcess();

			if (P != null)
			{
				P.Kill();
				P.WaitForExit();
			}

			File.Delete(PidFile);
		}

		private Process GetProcess()
		{
			try
			{
				Process P = Process.GetProcessById(int.Parse(File.ReadAllText(PidFile)));

				// A process started after the file was written only took over the id of the service's one
				if (P.HasExited || P.StartTime > File.GetLastWriteTime(PidFile).AddSeconds(1))
				{
					return null;
				}

				return P;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
