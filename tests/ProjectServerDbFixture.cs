/*
 * Starts ProjectServerDb.exe under mono on a free loopback port with a temporary file of seed SQL,
 * and exposes a connection string for it. The constructor waits for the process's first output
 * line before returning, so tests only run once the database is listening. Dispose stops the
 * process and removes the seed file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
	/// <summary> Starts the database stand-in on a free port with the tests' own data. </summary>
	public class ProjectServerDbFixture : IDisposable
	{
		public readonly string Connect;
		readonly Process m_server;
		/// <summary>
		/// The seed file lives only as long as the fixture; Dispose deletes it.
		/// </summary>
		readonly string m_data = Path.GetTempFileName();

		/// <summary>
		/// Dates are relative to the start of the current day, so the look-ahead and ended cases
		/// keep the same meaning on every run.
		/// </summary>
		const string DATA = @"
INSERT INTO MSP_WEB_ADMIN VALUES (10);
INSERT INTO MSP_WEB_RESOURCES VALUES (1, 'ann', 'G-ANN'), (2, 'ben', 'G-BEN'), (3, 'cat', 'G-CAT');
INSERT INTO MSP_WEB_SECURITY_GLOBAL_PERMISSIONS VALUES ('G-ANN', 201), ('G-BEN', 200), ('G-CAT', 201);
INSERT INTO MSP_WEB_PROJECTS VALUES (10, 100, 'P1', 'Mgr', 0);
INSERT INTO MSP_WEB_ASSIGNMENTS (WASSN_ID, WRES_ID, WPROJ_ID, TASK_UID, TASK_NAME, ASSN_START_DATE, ASSN_FINISH_DATE, ASSN_REM_WORK, ASSN_PCT_WORK_COMPLETE, WASSN_DELETED_IN_PROJ) VALUES
 (1, 1, 10, 1, 'now', datetime('now','start of day','-3 days'), datetime('now','start of day','+3 days'), 10, 0, 0),
 (2, 1, 10, 2, 'within lookahead', datetime('now','start of day','+10 days'), datetime('now','start of day','+20 days'), 10, 0, 0),
 (3, 1, 10, 3, 'beyond lookahead', datetime('now','start of day','+11 days'), datetime('now','start of day','+20 days'), 10, 0, 0),
 (4, 1, 10, 4, 'ended', datetime('now','start of day','-9 days'), datetime('now','start of day','-1 days'), 10, 50, 0),
 (5, 1, 10, 5, 'complete', datetime('now','start of day','-3 days'), datetime('now','start of day','+3 days'), 0, 100, 0),
 (6, 1, 10, 6, 'deleted', datetime('now','start of day','-3 days'), datetime('now','start of day','+3 days'), 10, 0, 1),
 (7, 2, 10, 1, 'ben''s', datetime('now','start of day','-3 days'), datetime('now','start of day','+3 days'), 10, 0, 0),
 (8, 3, 10, 1, 'cat 1', datetime('now','start of day','-3 days'), datetime('now','start of day','+3 days'), 10, 0, 0),
 (9, 3, 10, 2, 'cat 2', datetime('now','start of day','-3 days'), datetime('now','start of day','+3 days'), 10, 0, 0),
 (10, 3, 10, 3, 'cat 3', datetime('now','start of day','-3 days'), datetime('now','start of day','+3 days'), 10, 0, 0),
 (11, 3, 10, 4, 'cat 4', datetime('now','start of day','-3 days'), datetime('now','start of day','+3 days'), 10, 0, 0);
";

		public ProjectServerDbFixture()
		{
			File.WriteAllText(m_data, DATA);
			// Binding to port 0 lets the system choose a free port, which is read and then
			// released for the database process to use.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ProjectServerDbFixture).Assembly.CodeBase).LocalPath), "ProjectServerDb.exe");
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + m_data + "\"");
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			m_server = Process.Start(psi);
			// This blocks until the process writes its first line; a missing line or one without
			// "listening" aborts with its error output.
			string line = m_server.StandardOutput.ReadLine();
			if (line == null || !line.Contains("listening"))
				throw new Exception("the database stand-in did not start: " + line + m_server.StandardError.ReadToEnd());
			// The field order here is what DatabaseTakesItsConnectionFromPDSConnectInAnyOrder
			// splits and reorders.
			Connect = "Data Source=localhost," + port + ";Initial Catalog=ProjectServer;User ID=tester;Password=secret";
		}

		public void Dispose()
		{
			// The process is killed and awaited before its seed file is deleted.
			m_server.Kill();
			m_server.WaitForExit();
			File.Delete(m_data);
		}
	}
}
