// Stand-in for the .NET Framework's regasm.exe, for the calls that the installer makes:
//   regasm "<module>" /codebase   registers each public COM-visible class that has a Guid
//   regasm "<module>" /u          removes those registrations
// Registrations are written under HKEY_CLASSES_ROOT (CLSID\{guid} and the ProgId key), which Mono
// keeps in files (MONO_REGISTRY_PATH names the machine store).
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegAsm
{
	class Program
	{
		static int Main(string[] args)
		{
			string module = null;
			bool unregister = false;
			foreach (string a in args)
				if (a.Equals("/u", StringComparison.OrdinalIgnoreCase) || a.Equals("/unregister", StringComparison.OrdinalIgnoreCase)) unregister = true;
				else if (!a.StartsWith("/") || a.IndexOf('/', 1) >= 0 || a.IndexOf('.') >= 0) module = a;	// a path, not an option
			if (module == null)
			{
				Console.WriteLine("RegAsm : error RA0000 : No input file has been specified");
				return 100;
			}
			Assembly asm;
			try { asm = Assembly.LoadFrom(module); }
			catch (Exception x)
			{
				Console.WriteLine("RegAsm : error RA0000 : Unable to locate input assembly '" + module + "' or one of its dependencies. " + x.Message);
				return 100;
			}
			int count = 0;
			foreach (Type t in asm.GetExportedTypes())
			{
				GuidAttribute guid = (GuidAttribute)Attribute.GetCustomAttribute(t, typeof(GuidAttribute));
				if (!t.IsClass || t.IsAbstract || guid == null || !IsComVisible(t))
					continue;
				string clsid = "{" + new Guid(guid.Value).ToString().ToUpper() + "}";
				ProgIdAttribute progIdAttr = (ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute));
				string progId = progIdAttr != null ? progIdAttr.Value : t.FullName;
				if (unregister)
				{
					Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + clsid, false);
					Registry.ClassesRoot.DeleteSubKeyTree(progId, false);
				}
				else
				{
					using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progId))
					{
						key.SetValue("", t.FullName);
						using (RegistryKey sub = key.CreateSubKey("CLSID")) sub.SetValue("", clsid);
					}
					using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid))
					{
						key.SetValue("", t.FullName);
						using (RegistryKey sub = key.CreateSubKey("ProgId")) sub.SetValue("", progId);
						using (RegistryKey sub = key.CreateSubKey("InprocServer32"))
						{
							sub.SetValue("", "mscoree.dll");
							sub.SetValue("ThreadingModel", "Both");
							sub.SetValue("Class", t.FullName);
							sub.SetValue("Assembly", asm.FullName);
							sub.SetValue("RuntimeVersion", asm.ImageRuntimeVersion);
							sub.SetValue("CodeBase", asm.CodeBase);
						}
					}
				}
				count++;
			}
			if (count == 0)
				Console.WriteLine("RegAsm : warning RA0000 : No types were registered");
			else
				Console.WriteLine(unregister ? "Types un-registered successfully" : "Types registered successfully");
			return 0;
		}

		// ComVisible on the class, else on the assembly; visible when neither says.
		static bool IsComVisible(Type t)
		{
			ComVisibleAttribute v = (ComVisibleAttribute)Attribute.GetCustomAttribute(t, typeof(ComVisibleAttribute), false)
				?? (ComVisibleAttribute)Attribute.GetCustomAttribute(t.Assembly, typeof(ComVisibleAttribute));
			return v == null || v.Value;
		}
	}
}
