using System;
using System.Text;
using System.IO;

namespace BAUtil
{
	public abstract class Logger
	{
		/// <summary>
		/// Prints a message into the log file with a date/time prefix.
		/// </summary>
		public static void LogInfo(string sMsg)
		{
			Log(sMsg);
		}

		public static void LogError (String sMsg)
		{
			Log("ERROR!!!  "+sMsg);
		}

		private static void Log (String sMsg)
		{
			// LOG_FILE must be set before any logging; the BAError thrown here is outside the try
			// and reaches the caller.
			if (LOG_FILE == null)
				throw new BAError("Log file name was not specified");
			// Any write failure is swallowed so logging never breaks the caller.
			try
			{
				// Opens in append mode and closes each call, also when the write fails, so every
				// message is a separate file write.
				using (StreamWriter logFile = new StreamWriter(LOG_FILE, true, s_enc))
					logFile.Write(Util.DtToStr(DateTime.Now) + " " + sMsg + "\r\n");
			}
			catch ( Exception ) {}
		}

		public static string LOG_FILE = null;

		static Encoding s_enc = new UTF8Encoding();
	}
}
