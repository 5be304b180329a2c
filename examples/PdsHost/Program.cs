using System;
using System.IO;
using Microsoft.ProjectServer.Extension;

namespace PdsHost
{
	/// <summary>
	/// Does the PDS's part for the extension: passes a request and the PDSInfoEx context to
	/// FenriNex.XMLRequestEx and prints the reply and the handled flag.
	/// Usage: mono PdsHost.exe request.xml context.xml
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: PdsHost.exe <request.xml> <PDSInfoEx context.xml>");
				return 2;
			}
			short nHandled = 0;
			FenriNex ext = new FenriNex();
			string sReply = ext.XMLRequestEx(File.ReadAllText(args[0]), File.ReadAllText(args[1]), ref nHandled);
			Console.WriteLine(sReply);
			Console.WriteLine("handled: " + nHandled);
			return 0;
		}
	}
}
