/*
 * Drives the PDSExtenderReg installer and its FrmWsdl dialog in-process, against a registry kept
 * in a folder of the test output and a temporary WSDL file. Each test starts with the extension
 * key emptied and a WSDL whose soap:address names port 81. Answer hooks Application.Idle to fill
 * in the dialog's path and port and press Ok or Cancel, and to close any other window while
 * recording its title in m_message. The tests then check the rewritten location, the
 * PDSExtensionEx values under the key and the CLSID entry, including what a failed or cancelled
 * install leaves behind.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using PDSExtenderReg;
using Xunit;

namespace Tests
{
	/// <summary> Joins PDSExtenderReg as examples/InstallHost does, with a registry store and files of its own. </summary>
	[Collection("Installer")]
	public class InstallerTests : IDisposable
	{
		// named as the installer names it, so that this process shares Mono's handle of the key
		const string KEY = @"SOFTWARE\Microsoft\Office\11.0\MS Project\WebClient Server\ProjectServer\";
		const string CLASS = "Microsoft.ProjectServer.Extension.FenriNex";
		const string CLSID = @"CLSID\{201DF6C1-944D-4CD2-872B-0E48D3FF25E8}";
		/// <summary>
		/// CodeBase is a URI, so it is turned into a local path. The module and the registry folder
		/// are then looked up next to the test assembly.
		/// </summary>
		static readonly string s_bin = Path.GetDirectoryName(new Uri(typeof(InstallerTests).Assembly.CodeBase).LocalPath);
		static readonly string s_module = Path.Combine(s_bin, "MicrosoftProjectServerExtension.dll");
		readonly string m_wsdl = Path.GetTempFileName();
		string m_message;

		static InstallerTests()
		{
			// Runs before this class touches the registry, so the registry folder starts empty and
			// MONO_REGISTRY_PATH points Mono's registry at it. s_bin goes first on PATH, so
			// programs started by name are found in the test output before anywhere else.
			string registry = Path.Combine(s_bin, "registry");
			if (Directory.Exists(registry)) Directory.Delete(registry, true);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			Environment.SetEnvironmentVariable("PATH", s_bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		}

		public InstallerTests()
		{
			// Only the values are deleted, and the key itself stays, so every test starts with an
			// empty extension list.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY))
				foreach (string name in key.GetValueNames()) key.DeleteValue(name);
			File.WriteAllText(m_wsdl, "<definitions xmlns='http://schemas.xmlsoap.org/wsdl/' xmlns:soap='http://schemas.xmlsoap.org/wsdl/soap/'>"
				+ "<service><port><soap:address location='http://pds:81/ProjectServer/pds.wsdl'/></port></service></definitions>");
		}

		public void Dispose()
		{
			File.Delete(m_wsdl);
		}

		static RegistryKey Key() { return Registry.LocalMachine.OpenSubKey(KEY, true); }

		string Location()
		{
			return System.Text.RegularExpressions.Regex.Match(File.ReadAllText(m_wsdl), "location=[\"']([^\"']*)").Groups[1].Value;
		}

		// Answers the dialog as a user would: path and port, then Ok (or Cancel); a message box is
		// closed and the dialog then cancelled.
		void Answer(string path, string port, bool ok, Action run)
		{
			int step = 0;
			m_message = null;
			EventHandler idle = delegate
			{
				// Copied into an ArrayList because closing a form changes Application.OpenForms
				// during the loop. Any visible window other than FrmWsdl is taken to be a message
				// box.
				foreach (Form f in new ArrayList(Application.OpenForms))
					if (f.Visible && !(f is FrmWsdl)) { m_message = f.Text; f.Close(); return; }
				foreach (Form f in new ArrayList(Application.OpenForms))
				{
					if (!f.Visible) continue;
					// The first visible dialog gets the path, the port and the chosen button. If
					// it is still shown on a later idle, its input was rejected, and Cancel ends
					// it so that ShowDialog returns.
					if (step++ == 0)
					{
						f.Controls["edWsdlPath"].Text = path;
						f.Controls["edPort"].Text = port;
						((Button)f.Controls[ok ? "butOk" : "butCancel"]).PerformClick();
					}
					else
						((Button)f.Controls["butCancel"]).PerformClick();
					return;
				}
			};
			Application.Idle += idle;
			// run executes on this thread and the dialog's modal loop raises Idle, so the handler
			// acts while the dialog is open. The handler is removed even when run throws.
			try { run(); }
			finally { Application.Idle -= idle; }
		}

		static PDSExtenderReg.PDSExtenderReg Installer(params string[] args)
		{
			PDSExtenderReg.PDSExtenderReg installer = new PDSExtenderReg.PDSExtenderReg();
			installer.Context = new InstallContext();
			foreach (string arg in args)
				installer.Context.Parameters[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
			return installer;
		}

		void Install(params string[] args)
		{
			Answer(m_wsdl, "8080", true, () => Installer(args).Install(new Hashtable()));
		}

		[Fact]
		public void InstallThenUninstallRegistersAndRemovesTheExtension()
		{
			using (RegistryKey key = Key())
			{
				key.SetValue("PDSExtensionEx1", "Other.One");
				key.SetValue("PDSExtensionEx3", "Other.Three");
			}
			Install("module=" + s_module, "className=" + CLASS);
			// Port 8080 from the dialog replaced 81 in the WSDL location.
			Assert.Equal("http://pds:8080/ProjectServer/pds.wsdl", Location());
			// With Ex1 and Ex3 already taken, the class lands in PDSExtensionEx4, not in the gap
			// at Ex2.
			using (RegistryKey key = Key()) Assert.Equal(CLASS, key.GetValue("PDSExtensionEx4"));
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(CLSID + @"\InprocServer32"))
				Assert.Equal(CLASS, key.GetValue("Class"));

			Install("module=" + s_module, "className=" + CLASS);
			// Still three values after a second install, so the class was not added twice.
			using (RegistryKey key = Key()) Assert.Equal(3, key.GetValueNames().Length);

			Installer("module=" + s_module, "className=" + CLASS).Uninstall(new Hashtable());
			// Uninstall removes only the value naming this class, along with the CLSID key, and
			// keeps the other extensions.
			using (RegistryKey key = Key()) Assert.Equal(new[] {"PDSExtensionEx1", "PDSExtensionEx3"}, key.GetValueNames());
			Assert.Null(Registry.ClassesRoot.OpenSubKey(CLSID));
		}

		[Fact]
		public void MissingParametersOrCancelledDialogStopBeforeRegistering()
		{
			// No Answer hook is set, so these calls must throw before any dialog is shown, or the
			// test would hang.
			Exception x = Assert.Throws<Exception>(() => Installer("module=" + s_module).Install(new Hashtable()));
			Assert.Contains("Missed mandatory installer parameters", x.Message);
			x = Assert.Throws<Exception>(() => Installer("className=" + CLASS).Uninstall(new Hashtable()));
			Assert.Contains("Missed mandatory installer parameters", x.Message);

			Answer(m_wsdl, "8080", false, () => x = Assert.Throws<Exception>(() => Installer("module=" + s_module, "className=" + CLASS).Install(new Hashtable())));
			Assert.Contains("wasn`t updated", x.Message);
			// Cancel leaves the WSDL at port 81 and writes nothing to the registry.
			Assert.Equal("http://pds:81/ProjectServer/pds.wsdl", Location());
			using (RegistryKey key = Key()) Assert.Empty(key.GetValueNames());
			Assert.Null(Registry.ClassesRoot.OpenSubKey(CLSID));
		}

		[Fact]
		public void RegasmOutputWithoutTheMarkerFailsInstallButNotUninstall()
		{
			string bad = Path.GetTempFileName();
			try
			{
				Exception x = null;
				// An empty temp file stands in as the module, so the registration output lacks the
				// success marker and the install throws.
				Answer(m_wsdl, "", true, () => x = Assert.Throws<Exception>(() => Installer("module=" + bad, "className=" + CLASS).Install(new Hashtable())));
				Assert.Contains("none of markers: \"Types registered successfully\"", x.Message);
				using (RegistryKey key = Key())
				{
					Assert.Empty(key.GetValueNames());
					// A value naming the class is planted so that uninstall has something to
					// remove, even with the bad module.
					key.SetValue("PDSExtensionEx1", CLASS);
				}
				Installer("module=" + bad, "className=" + CLASS).Uninstall(new Hashtable());
				using (RegistryKey key = Key()) Assert.Empty(key.GetValueNames());
			}
			finally { File.Delete(bad); }
		}

		/// <summary>
		/// Port 80 or a blank port gives a location with no port at all.
		/// </summary>
		[Theory]
		[InlineData("8080", "http://pds:8080/ProjectServer/pds.wsdl")]
		[InlineData("80", "http://pds/ProjectServer/pds.wsdl")]
		[InlineData(" ", "http://pds/ProjectServer/pds.wsdl")]
		public void DialogOkRewritesThePort(string port, string location)
		{
			DialogResult result = DialogResult.None;
			Answer(m_wsdl, port, true, () => result = new FrmWsdl().ShowDialog());
			Assert.Equal(DialogResult.OK, result);
			Assert.Equal(location, Location());
		}

		[Fact]
		public void DialogLeavesTheFileAsItWasOnBadPortOrLocation()
		{
			string before = File.ReadAllText(m_wsdl);
			DialogResult result = DialogResult.None;
			// A non-numeric port brings up a message box. Answer closes it, records its title and
			// then cancels the dialog, and the file is left untouched.
			Answer(m_wsdl, "port", true, () => result = new FrmWsdl().ShowDialog());
			Assert.NotEqual(DialogResult.OK, result);
			Assert.NotNull(m_message);
			Assert.Equal(before, File.ReadAllText(m_wsdl));

			// A location that no longer ends in pds.wsdl is refused even with a valid port.
			File.WriteAllText(m_wsdl, before.Replace("pds.wsdl", "service.asmx"));
			before = File.ReadAllText(m_wsdl);
			Answer(m_wsdl, "8080", true, () => result = new FrmWsdl().ShowDialog());
			Assert.NotEqual(DialogResult.OK, result);
			Assert.Equal(before, File.ReadAllText(m_wsdl));
		}
	}
}
