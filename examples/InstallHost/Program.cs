using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;

namespace InstallHost
{
	/// <summary>
	/// Does InstallUtil's part for the PDSExtenderReg installer: each /key=value argument goes into
	/// Context.Parameters, then Install runs, or Uninstall with /u.
	/// Usage: mono InstallHost.exe [/u] /module=PATH /className=NAME
	/// </summary>
	class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			// Windows finds regasm.exe in InstallUtil's own folder; Mono looks for a program only on PATH.
			Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			bool bUninstall = false;
			PDSExtenderReg.PDSExtenderReg installer = new PDSExtenderReg.PDSExtenderReg();
			installer.Context = new InstallContext();
			foreach (string arg in args)
			{
				if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase)) { bUninstall = true; continue; }
				int eq = arg.IndexOf('=');
				if (arg.StartsWith("/") && eq > 1) installer.Context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
			}
			try
			{
				if (bUninstall) installer.Uninstall(new Hashtable());
				else installer.Install(new Hashtable());
				Console.WriteLine((bUninstall ? "Uninstall" : "Install") + " completed.");
				return 0;
			}
			catch (Exception x)
			{
				Console.WriteLine((bUninstall ? "Uninstall" : "Install") + " failed: " + x.Message);
				return 1;
			}
		}
	}
}
