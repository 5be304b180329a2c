using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Configuration.Install;	
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PDSExtenderReg
{
	/// <summary>
	/// Needs the installer parameters module and className. Install and Uninstall both throw
	/// without them.
	/// </summary>
	[RunInstaller(true)]
	public class PDSExtenderReg : System.Configuration.Install.Installer
	{
		#region installer parameters names

		public const string PAR_MODULE = "module";
		public const string PAR_CLASS_NAME = "className";

		#endregion

		#region instance members

		private string m_sModule = null;
		private string m_sClassName = null;

		#endregion

		#region component designer

		private System.ComponentModel.Container components = null;

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		
		#endregion

		#region constructors

		public PDSExtenderReg()
		{
			
			InitializeComponent();

			// назначаем рабочей директорией путь к выполняемому файлу
			// на этом основании расчитываем все относительные пути (на dll)
			// Relative module paths given to regasm and File.Open resolve against the folder of
			// this assembly.
			Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		}

		#endregion

		#region premitives

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion
		
		#region installer impl

		/// <summary>
		/// During the Install, Commit, Rollback, and Uninstall phases, the methods that the installation utility invokes on an Installer instance appear in the following order (called multiple times for multiple installers).
		/// </summary>
		/// <param name="stateSaver">An <see cref='Hashtable'/> used to save information needed to perform a commit, rollback, or uninstall operation. </param>
		public override void Install(System.Collections.IDictionary stateSaver)
		{
			// The WSDL dialog runs before registration. Cancelling it throws, so nothing is
			// registered and no registry value is written.
			base.Install(stateSaver);

			// считываем и проверяем параметры установки
			readParams();

			// обнова pds.wsdl
			updateWsdl();

			// регистрация/обновление типа
			doCmd("regasm.exe","\""+m_sModule+"\" /codebase",false,"Types registered successfully","Типы зарегестрированы успешно");

			// запись параметра в реестр
			checkRegKey(true);

		}


		public override void Uninstall(System.Collections.IDictionary stateSaver)
		{
			base.Uninstall(stateSaver);

			// считываем и проверяем параметры установки
			readParams();

			// принудительное закрытие процессов, лочащих dll
			killLockingProcesses();

			// дерегистрация
			doCmd("regasm.exe","\""+m_sModule+"\" /u",false);

			// запись параметра в реестр
			checkRegKey(false);
		}

		#endregion

		#region operations

		/// <summary>
		/// записывает в реестр информацию об установленном расширении
		/// </summary>
		/// <param name="bInstall"></param>
		private void checkRegKey(bool bInstall)
		{
			string sRegKey = @"SOFTWARE\Microsoft\Office\11.0\MS Project\WebClient Server\ProjectServer\";
			RegistryKey key = Registry.LocalMachine.OpenSubKey(sRegKey,true);
			if (key == null) 
				error("Couldn`t open registry key HKLM\\"+sRegKey);

			try
			{
				// ищем в реестре имя класса
				// при этом попутно ищем номер свободного параметра
				string[] aNvs = key.GetValueNames(); 
				// New values take the highest numeric suffix plus one. With PDSExtensionEx1 and
				// PDSExtensionEx3 holding other classes, the new value is PDSExtensionEx4. With none,
				// it is PDSExtensionEx1. Every value name starting with the prefix must end in a
				// number.
				int nParameterIndex = -1;
				string sParameterName = "PDSExtensionEx";
				bool bFound = false;
				foreach (string sNv in aNvs)
					if (sNv.StartsWith(sParameterName)) 
					{
						if (Convert.ToString(key.GetValue(sNv)) == m_sClassName) 
						{
							// если найден параметр
							// когда выполняется обновление, ничего делать не надо
							// если уадляется, параметр удаляется
							bFound = true;
							// Stops at the first value holding this class. On install that means
							// nothing is written.
							if (!bInstall) key.DeleteValue(sNv); 
							break;
						}
						else nParameterIndex = Math.Max(nParameterIndex,Convert.ToInt32(sNv.Substring(sParameterName.Length)));
					}

				// ели параметер нужно создать
				if (!bFound) 
				{
					if (bInstall) key.SetValue(sParameterName+(nParameterIndex==-1?"1":Convert.ToString(nParameterIndex+1)),m_sClassName);
				}
			}
			finally
			{
				key.Close();
			}
		}


		/// <summary>
		/// updates pds.wsdl by calling dedicated modal form
		/// </summary>
		private void updateWsdl()
		{
			string sCurDir = Environment.CurrentDirectory; // здесь запоминается текущий путь, так как тест через VS.NET менят его, и все настройки вешаются в не корректные места
			FrmWsdl dl = new FrmWsdl();
			if (dl.ShowDialog() != DialogResult.OK) throw new Exception("File PDS.WSDL wasn`t updated - installation can`t continue");
			// Restores the directory that the file dialog may have changed. Reached only when the
			// dialog returned OK.
			Environment.CurrentDirectory = sCurDir;
		}

		/// <summary>
		/// kill w3wp associated with Project Services that locks the module
		/// </summary>
		private void killLockingProcesses()
		{
			// если файла нет, процесс не нужен
			// если есть, он залочен - завершить
			try
			{
				// If the module can be opened exclusively, no process holds it and nothing is
				// stopped.
				FileStream file = File.Open(m_sModule,FileMode.Open,FileAccess.ReadWrite,FileShare.None);
				file.Close();
				return;
			} 
			catch{}
			string sModule = m_sModule.ToLower();
			Process[] aWp = Process.GetProcessesByName("w3wp");
			foreach (Process wp in aWp) 
			{
				// ищем процесс с нужным модулем
				foreach (ProcessModule module in wp.Modules) if (module.ModuleName.ToLower() == sModule) 
				{
					wp.Kill();
					// по окончании должен самостоятельно завершится
					while (!wp.WaitForExit(1000)) MessageBox.Show(
@"Project Server associated w3wp.exe working process (PID="+wp.Id+@") is locking file """+m_sModule+@""", please terminate it to go on with uninstall","Uninstalling MS Project Server PDS Extension",MessageBoxButtons.OK,MessageBoxIcon.Warning);
					break;
				}
			}
		}

		#endregion

		#region misc

		/// <summary>
		/// Выбирает и подготавливает параметры установки
		/// </summary>
		private void readParams()
		{
			// проверяем на непустоту
			if (!Context.Parameters.ContainsKey(PAR_MODULE) || !Context.Parameters.ContainsKey(PAR_CLASS_NAME))
				error("Missed mandatory installer parameters - module or className");
			m_sModule = Context.Parameters[PAR_MODULE];
			m_sClassName = Context.Parameters[PAR_CLASS_NAME];
		}

		
		/// <summary>
		/// Always throws, so callers treat it as leaving the method.
		/// </summary>
		private void error(string sMsg)
		{
			throw new Exception(sMsg);
		}


		/// <summary>
		/// запускает внешнюю процедуру
		/// бросает исключение, если она выврдет что-либо, после чего сбрасывает установку
		/// </summary>
		private void doCmd(string sCmdFile, string sCmdArguments, bool bErrorIfFound, params string[] aFindInOutput)
		{
			ProcessStartInfo psi = new ProcessStartInfo(sCmdFile,sCmdArguments);
			psi.RedirectStandardOutput = true;
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			Process cmd = Process.Start(psi);
			cmd.WaitForExit();
			// With no markers, the command's output is not inspected, as for unregistration.
			if (aFindInOutput.Length == 0) return;
			string sOut = cmd.StandardOutput.ReadToEnd();
			string sFindInCmdOut = "";
			foreach (string sFind in aFindInOutput) 
			{
				// When bErrorIfFound is false, any one marker means success. Install passes both
				// the English and the Russian regasm success text.
				if (sOut.IndexOf(sFind) != -1) 
					if (bErrorIfFound) error("Unpredicted command output - marker \""+sFind+@""" was found, it means an error");
					else return;
				sFindInCmdOut += "\""+sFind+@""", ";
			}
			// Substring drops the trailing ", " left by the loop.
			error("Unpredicted command output - none of markers: "+sFindInCmdOut.Substring(0,sFindInCmdOut.Length-2)+" were found, it means an error");
		}

		#endregion
	}
}
