// Stand-in for Project Server's SQL Server database. It listens on 127.0.0.1, speaks the TDS that
// the SqlClient of this machine's Mono speaks, and runs every statement on SQLite (Mono.Data.Sqlite).
// The stored procedures that the extension calls are defined in schema.sql as SQL over its tables.
//
// Usage: mono ProjectServerDb.exe [port] [data.sql ...]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace ProjectServerDb
{
	class Procedure
	{
		public string[] Params;
		public string Body;
	}

	class DbError : Exception
	{
		public readonly int Number;
		public DbError(int number, string message) : base(message) { Number = number; }
	}

	class Program
	{
		static string s_dbFile;
		static readonly Dictionary<string, Procedure> s_procs = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);

		static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
			s_dbFile = Path.Combine(Path.GetTempPath(), "ProjectServerDb-" + Guid.NewGuid().ToString("N") + ".db");
			AppDomain.CurrentDomain.ProcessExit += delegate { File.Delete(s_dbFile); };
			string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
			using (SqliteConnection con = Open())
			{
				Load(con, File.ReadAllText(Path.Combine(dir, "schema.sql")));
				for (int i = 1; i < args.Length; i++)
					Load(con, File.ReadAllText(args[i]));
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("ProjectServerDb listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread t = new Thread(() => new Session(client).Run());
				t.IsBackground = true;
				t.Start();
			}
		}

		internal static SqliteConnection Open()
		{
			SqliteConnection con = new SqliteConnection("Data Source=" + s_dbFile + ";Version=3;Default Timeout=30");
			con.Open();
			return con;
		}

		// Runs a script split on GO lines; CREATE PROCEDURE chunks are kept as procedures.
		static void Load(SqliteConnection con, string script)
		{
			Regex proc = new Regex(@"^\s*CREATE\s+PROCEDURE\s+(\w+)(.*?)\s+AS\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			foreach (string chunk in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline))
			{
				if (chunk.Trim() == "") continue;
				Match m = proc.Match(chunk);
				if (m.Success)
				{
					List<string> ps = new List<string>();
					foreach (Match p in Regex.Matches(m.Groups[2].Value, @"@\w+")) ps.Add(p.Value);
					s_procs[m.Groups[1].Value] = new Procedure { Params = ps.ToArray(), Body = m.Groups[3].Value };
				}
				else
					using (SqliteCommand cmd = new SqliteCommand(chunk, con)) cmd.ExecuteNonQuery();
			}
		}

		// Runs one statement text: an EXEC of a stored procedure, or SQL run as it is on SQLite.
		internal static List<object> Execute(SqliteConnection con, string sql, Dictionary<string, object> pars, out int affected)
		{
			// Only text that starts with EXEC is taken as a procedure call, and its arguments are
			// positional. A named argument such as @p = 1 is looked up whole as a variable and
			// fails with 137, and an EXEC later in a batch goes to SQLite as it is; SQL Server
			// accepts both.
			Match m = Regex.Match(sql, @"^\s*exec(?:ute)?\s+(\w+)\s*(.*?)[\s;]*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			if (m.Success)
			{
				string name = m.Groups[1].Value;
				Procedure proc;
				if (!s_procs.TryGetValue(name, out proc))
					throw new DbError(2812, "Could not find stored procedure '" + name + "'.");
				List<object> args = ParseArgs(m.Groups[2].Value, pars);
				if (args.Count > proc.Params.Length)
					throw new DbError(8144, "Procedure or function " + name + " has too many arguments specified.");
				if (args.Count < proc.Params.Length)
					throw new DbError(201, "Procedure or function '" + name + "' expects parameter '" + proc.Params[args.Count] + "', which was not supplied.");
				Dictionary<string, object> bound = new Dictionary<string, object>();
				for (int i = 0; i < args.Count; i++) bound[proc.Params[i]] = args[i];
				return Run(con, proc.Body, bound, out affected);
			}
			// Any other text runs as SQLite SQL, so T-SQL syntax that SQLite lacks fails here,
			// where SQL Server would run it.
			return Run(con, sql, pars, out affected);
		}

		static List<object> Run(SqliteConnection con, string sql, Dictionary<string, object> pars, out int affected)
		{
			List<object> results = new List<object>();
			using (SqliteCommand cmd = new SqliteCommand(sql, con))
			{
				foreach (KeyValuePair<string, object> p in pars)
					if (sql.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0)
						cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value ?? DBNull.Value));
				using (SqliteDataReader rd = cmd.ExecuteReader())
				{
					do
					{
						if (rd.FieldCount == 0) continue;
						string[] names = new string[rd.FieldCount];
						for (int i = 0; i < names.Length; i++) names[i] = rd.GetName(i);
						List<object[]> rows = new List<object[]>();
						while (rd.Read())
						{
							object[] row = new object[names.Length];
							rd.GetValues(row);
							rows.Add(row);
						}
						results.Add(new object[] { names, rows });
					} while (rd.NextResult());
					affected = rd.RecordsAffected;
				}
			}
			return results;
		}

		// Arguments of an EXEC: @parameters, N'...' or '...' strings, NULL and numbers.
		static List<object> ParseArgs(string text, Dictionary<string, object> pars)
		{
			List<object> args = new List<object>();
			foreach (Match a in Regex.Matches(text, @"\s*(N?'(?:[^']|'')*'|[^,]+)\s*(,|$)"))
			{
				string s = a.Groups[1].Value.Trim();
				if (s == "") continue;
				if (s.StartsWith("@"))
				{
					object v;
					if (!pars.TryGetValue(s, out v))
						throw new DbError(137, "Must declare the scalar variable \"" + s + "\".");
					args.Add(v);
				}
				else if (s.EndsWith("'"))
					args.Add(s.Substring(s.IndexOf('\'') + 1, s.Length - s.IndexOf('\'') - 2).Replace("''", "'"));
				else if (s.Equals("NULL", StringComparison.OrdinalIgnoreCase))
					args.Add(null);
				else if (Regex.IsMatch(s, @"^-?\d+$"))
					args.Add(long.Parse(s, CultureInfo.InvariantCulture));
				else
					args.Add(double.Parse(s, CultureInfo.InvariantCulture));
			}
			return args;
		}
	}

	// One client connection: TDS packets in, tokens out.
	class Session
	{
		readonly TcpClient m_client;
		readonly NetworkStream m_stream;
		SqliteConnection m_con;
		SqliteTransaction m_tran;
		long m_tranId;
		int m_packetSize = 4096;
		MemoryStream m_out = new MemoryStream();

		public Session(TcpClient client)
		{
			m_client = client;
			m_stream = client.GetStream();
		}

		public void Run()
		{
			try
			{
				byte type;
				bool reset;
				byte[] msg;
				while ((msg = ReadMessage(out type, out reset)) != null)
				{
					if (reset) Rollback();
					switch (type)
					{
					case 0x12: PreLogin(); break;
					case 0x10: Login(msg); break;
					case 0x01: Batch(msg); break;
					case 0x03: Rpc(msg); break;
					case 0x0E: TransactionManager(msg); break;
					case 0x06: Done(0xFD, 0x20, 0); break;
					}
					Flush();
				}
			}
			catch (Exception x)
			{
				if (!(x is IOException)) Console.Error.WriteLine("ProjectServerDb: " + x.Message);
			}
			finally
			{
				Rollback();
				if (m_con != null) m_con.Dispose();
				m_client.Close();
			}
		}

		#region packets
		byte[] ReadMessage(out byte type, out bool reset)
		{
			MemoryStream body = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			reset = false;
			bool first = true;
			while (true)
			{
				if (!ReadFull(header, 8)) return null;
				if (first) { type = header[0]; reset = (header[1] & 0x08) != 0; first = false; }
				int len = (header[2] << 8 | header[3]) - 8;
				byte[] data = new byte[len];
				if (!ReadFull(data, len)) return null;
				body.Write(data, 0, len);
				if ((header[1] & 0x01) != 0) return body.ToArray();
			}
		}

		bool ReadFull(byte[] buf, int len)
		{
			int got = 0;
			while (got < len)
			{
				int n = m_stream.Read(buf, got, len - got);
				if (n <= 0) return false;
				got += n;
			}
			return true;
		}

		void Flush()
		{
			byte[] data = m_out.ToArray();
			m_out = new MemoryStream();
			int max = m_packetSize - 8, pos = 0, id = 1;
			do
			{
				int len = Math.Min(max, data.Length - pos);
				byte[] pkt = new byte[len + 8];
				pkt[0] = 0x04;
				pkt[1] = (byte)(pos + len >= data.Length ? 0x01 : 0x00);
				pkt[2] = (byte)((len + 8) >> 8);
				pkt[3] = (byte)(len + 8);
				pkt[6] = (byte)id++;
				Array.Copy(data, pos, pkt, 8, len);
				m_stream.Write(pkt, 0, pkt.Length);
				pos += len;
			} while (pos < data.Length);
		}
		#endregion

		#region writing tokens
		void B(int b) { m_out.WriteByte((byte)b); }
		void U16(int v) { B(v); B(v >> 8); }
		void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
		void U64(long v) { U32(v); U32(v >> 32); }
		void Bytes(byte[] b) { m_out.Write(b, 0, b.Length); }
		void BVarChar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

		void Done(int token, int status, long count)
		{
			B(token);
			U16(status);
			U16(0);
			U64(count);
		}

		void Error(int number, string message)
		{
			byte[] text = Encoding.Unicode.GetBytes(message);
			B(0xAA);
			U16(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4);
			U32(number);
			B(1);
			B(16);
			U16(message.Length);
			Bytes(text);
			B(0);
			B(0);
			U32(1);
		}

		void EnvChange(int type, byte[] newValue, byte[] oldValue)
		{
			B(0xE3);
			U16(1 + 1 + newValue.Length + 1 + oldValue.Length);
			B(type);
			B(newValue.Length); Bytes(newValue);
			B(oldValue.Length); Bytes(oldValue);
		}

		void EnvChange(int type, string newValue, string oldValue)
		{
			B(0xE3);
			U16(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
			B(type);
			BVarChar(newValue);
			BVarChar(oldValue);
		}

		// A result set: the type of each column is taken from its values (integers, reals, dates, text).
		void ResultSet(string[] names, List<object[]> rows)
		{
			char[] kinds = new char[names.Length];
			for (int c = 0; c < names.Length; c++)
			{
				char k = ' ';
				foreach (object[] row in rows)
				{
					object v = row[c];
					char vk = v is DBNull || v == null ? ' ' : v is long || v is int || v is bool ? (Fits(v) ? 'i' : 'l')
						: v is double || v is decimal || v is float ? 'f' : v is DateTime ? 'd' : 's';
					if (vk == ' ' || vk == k) continue;
					// Unlike SQL Server, which uses declared column types, this infers them from
					// the values. An int column holding a value beyond Int32 goes out as bigint,
					// mixed numbers as float, any other mix as text, and an empty or all-null
					// column as text.
					k = k == ' ' ? vk : (k == 'i' && vk == 'l') || (k == 'l' && vk == 'i') ? 'l'
						: "ilf".IndexOf(k) >= 0 && "ilf".IndexOf(vk) >= 0 ? 'f' : 's';
				}
				kinds[c] = k == ' ' ? 's' : k;
			}
			B(0x81);
			U16(names.Length);
			for (int c = 0; c < names.Length; c++)
			{
				U32(0);
				U16(0x01);
				switch (kinds[c])
				{
				case 'i': B(0x26); B(4); break;
				case 'l': B(0x26); B(8); break;
				case 'f': B(0x6D); B(8); break;
				case 'd': B(0x6F); B(8); break;
				default: B(0xE7); U16(8000); Bytes(Collation); break;
				}
				BVarChar(names[c]);
			}
			foreach (object[] row in rows)
			{
				B(0xD1);
				for (int c = 0; c < names.Length; c++)
				{
					object v = row[c];
					bool isNull = v == null || v is DBNull;
					switch (kinds[c])
					{
					case 'i': if (isNull) B(0); else { B(4); U32(Convert.ToInt32(v)); } break;
					case 'l': if (isNull) B(0); else { B(8); U64(Convert.ToInt64(v)); } break;
					case 'f': if (isNull) B(0); else { B(8); U64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); } break;
					case 'd':
						if (isNull) B(0);
						else
						{
							DateTime dt = (DateTime)v;
							B(8);
							U32((dt.Date - new DateTime(1900, 1, 1)).Days);
							U32((long)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
						}
						break;
					default:
						if (isNull) U16(0xFFFF);
						else
						{
							string s = Convert.ToString(v, CultureInfo.InvariantCulture);
							// Text is cut to 4000 characters, whereas SQL Server returns a whole
							// nvarchar(max) value.
							if (s.Length > 4000) s = s.Substring(0, 4000);
							U16(s.Length * 2);
							Bytes(Encoding.Unicode.GetBytes(s));
						}
						break;
					}
				}
			}
			Done(0xFD, 0x11, rows.Count);
		}

		static bool Fits(object v)
		{
			long l = Convert.ToInt64(v);
			return l >= int.MinValue && l <= int.MaxValue;
		}

		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		#endregion

		#region requests
		void PreLogin()
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
			byte[] opts = { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF };
			Bytes(opts);
			Bytes(new byte[] { 11, 0, 0, 0, 0, 0 });
			B(2);
			B(0);
			B(0);
		}

		void Login(byte[] msg)
		{
			m_packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(msg, 8)));
			string db = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
			// Any login is accepted without reading the user or password, unlike SQL Server. The
			// database name is only echoed back, and every session shares one SQLite file.
			m_con = Program.Open();
			EnvChange(1, db, "master");
			EnvChange(7, Collation, new byte[0]);
			byte[] name = Encoding.Unicode.GetBytes("ProjectServerDb");
			B(0xAD);
			U16(1 + 4 + 1 + name.Length + 4);
			B(1);
			Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			B(name.Length / 2);
			Bytes(name);
			Bytes(new byte[] { 11, 0, 0, 0 });
			EnvChange(4, m_packetSize.ToString(), "4096");
			Done(0xFD, 0, 0);
		}

		static int SkipHeaders(byte[] msg)
		{
			return (int)BitConverter.ToUInt32(msg, 0);
		}

		void Batch(byte[] msg)
		{
			int pos = SkipHeaders(msg);
			string sql = Encoding.Unicode.GetString(msg, pos, msg.Length - pos);
			Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), 0xFD);
		}

		void Execute(string sql, Dictionary<string, object> pars, int doneToken)
		{
			try
			{
				int affected;
				foreach (object[] rs in Program.Execute(m_con, sql, pars, out affected))
					ResultSet((string[])rs[0], (List<object[]>)rs[1]);
				Done(doneToken, affected >= 0 ? 0x10 : 0, Math.Max(affected, 0));
			}
			catch (DbError x)
			{
				Error(x.Number, x.Message);
				Done(doneToken, 0x02, 0);
			}
			catch (Exception x)
			{
				Error(50000, x.Message);
				Done(doneToken, 0x02, 0);
			}
		}

		// An RPC request: sp_executesql (proc id 10) with the statement, the declarations and named values.
		void Rpc(byte[] msg)
		{
			int pos = SkipHeaders(msg);
			int nameLen = BitConverter.ToUInt16(msg, pos); pos += 2;
			string proc;
			if (nameLen == 0xFFFF) { proc = BitConverter.ToUInt16(msg, pos) == 10 ? "sp_executesql" : "?"; pos += 2; }
			else { proc = Encoding.Unicode.GetString(msg, pos, nameLen * 2); pos += nameLen * 2; }
			pos += 2;
			List<object> positional = new List<object>();
			Dictionary<string, object> pars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			while (pos < msg.Length)
			{
				int n = msg[pos++];
				string name = Encoding.Unicode.GetString(msg, pos, n * 2);
				pos += n * 2 + 1;
				object v = ReadValue(msg, ref pos);
				if (name == "") positional.Add(v); else pars[name] = v;
			}
			// Other procedures run through EXEC with their named values in the dictionary's order,
			// bound by position, and values sent without a name are dropped; SQL Server binds
			// named values by name.
			if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && positional.Count > 0)
				Execute(Convert.ToString(positional[0]), pars, 0xFF);
			else
				Execute("exec " + proc + " " + string.Join(", ", new List<string>(pars.Keys).ToArray()), pars, 0xFF);
			B(0x79);
			U32(0);
			Done(0xFE, 0, 0);
		}

		static object ReadValue(byte[] msg, ref int pos)
		{
			byte type = msg[pos++];
			switch (type)
			{
			case 0x26: case 0x68: case 0x6D: case 0x6F:
			{
				pos++;
				int len = msg[pos++];
				int at = pos;
				pos += len;
				if (len == 0) return null;
				if (type == 0x6D) return len == 8 ? BitConverter.ToDouble(msg, at) : BitConverter.ToSingle(msg, at);
				if (type == 0x6F)
				{
					DateTime dt = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(msg, at))
						.AddMilliseconds(Math.Round(BitConverter.ToUInt32(msg, at + 4) / 0.3));
					return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				}
				return len == 1 ? msg[at] : len == 2 ? BitConverter.ToInt16(msg, at) : len == 4 ? BitConverter.ToInt32(msg, at) : BitConverter.ToInt64(msg, at);
			}
			case 0x6A: case 0x6C:
			{
				pos++;
				pos++;
				int scale = msg[pos++];
				int len = msg[pos++];
				int at = pos;
				pos += len;
				if (len == 0) return null;
				decimal d = 0;
				for (int i = len - 1; i >= 1; i--) d = d * 256 + msg[at + i];
				for (int i = 0; i < scale; i++) d /= 10;
				return (double)(msg[at] == 1 ? d : -d);
			}
			case 0xE7: case 0xEF: case 0xA7: case 0xAF:
			{
				int max = BitConverter.ToUInt16(msg, pos);
				pos += 2 + 5;
				Encoding enc = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
				if (max == 0xFFFF)
				{
					long total = BitConverter.ToInt64(msg, pos);
					pos += 8;
					if (total == -1) return null;
					MemoryStream ms = new MemoryStream();
					int chunk;
					while ((chunk = BitConverter.ToInt32(msg, pos)) != 0)
					{
						ms.Write(msg, pos + 4, chunk);
						pos += 4 + chunk;
					}
					pos += 4;
					return enc.GetString(ms.ToArray());
				}
				int len = BitConverter.ToUInt16(msg, pos);
				pos += 2;
				if (len == 0xFFFF) return null;
				string s = enc.GetString(msg, pos, len);
				pos += len;
				return s;
			}
			case 0x63:
			{
				pos += 4 + 5;
				int len = BitConverter.ToInt32(msg, pos);
				pos += 4;
				if (len == -1) return null;
				string s = Encoding.Unicode.GetString(msg, pos, len);
				pos += len;
				return s;
			}
			default:
				throw new IOException("Unsupported parameter type 0x" + type.ToString("X2"));
			}
		}

		// Transaction manager requests: begin (5), commit (7) and rollback (8) of the connection's transaction.
		void TransactionManager(byte[] msg)
		{
			int pos = SkipHeaders(msg);
			int request = BitConverter.ToUInt16(msg, pos);
			byte[] id = BitConverter.GetBytes(m_tranId);
			if (request == 5)
			{
				m_tran = m_con.BeginTransaction();
				id = BitConverter.GetBytes(++m_tranId);
				EnvChange(8, id, new byte[0]);
			}
			else if (request == 7 || request == 8)
			{
				if (m_tran != null)
				{
					if (request == 7) m_tran.Commit(); else m_tran.Rollback();
					m_tran = null;
				}
				EnvChange(request == 7 ? 9 : 10, new byte[0], id);
			}
			Done(0xFD, 0, 0);
		}

		void Rollback()
		{
			if (m_tran != null) m_tran.Rollback();
			m_tran = null;
		}
		#endregion
	}
}
