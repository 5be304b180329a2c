/*
 * Wraps one SQL Server connection, an optional transaction opened with it, and a single reusable
 * command for running text queries or stored procedures. Callers open the connection through a
 * constructor or OpenConnection, queue parameters with Parameter, then call an Execute method.
 * Each Execute method goes through PrepareQuery or PrepareProcedure, which copy the queued
 * parameters onto the shared command and attach the connection and, when there is one, the
 * transaction. Results come back as scalars, row counts, readers, or strings built from XML or
 * binary data. CloseConnection ends the transaction by commit or rollback and closes the
 * connection.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Data.SqlClient;
using System.Data;
using System.Xml;

namespace Microsoft.ProjectServer.Extension
{
	public class Database
	{
		/// <summary>
		/// Chunk size in bytes used by ReadData when copying a binary column; a 10000-byte value is
		/// read as 4096, 4096 and 1808 bytes.
		/// </summary>
		const int SQLPAGESIZE = 4096;

		SqlConnection connection;
		bool transactional;
		SqlTransaction transaction;
		/// <summary>
		/// Parameters queued by the Parameter overloads persist across executions and are cleared
		/// only by ParameterClear, which OpenConnection also calls, so each later command receives
		/// all of them until they are cleared.
		/// </summary>
		ArrayList parameters = new ArrayList();
		/// <summary>
		/// One command is reused by every Execute method, so its text and parameters reflect only
		/// the latest call.
		/// </summary>
		SqlCommand command = new SqlCommand();

		public Database()
		{
		}

		public Database(string Connection,bool Transactional)
		{
			OpenConnection(Connection,Transactional);
		}

		public Database(string Connection)
		{
			OpenConnection(Connection);
		}

		public Database(string Server,string Catalog,string User,string Password,bool Transactional)
		{
			OpenConnection(Server,Catalog,User,Password,Transactional);
		}

		public void OpenConnection(string Connection)
		{
			OpenConnection(Connection,false);
		}

		/// <summary>
		/// Pulls four values out of a connection string by key and builds a new string from them,
		/// so any other keys in the input are dropped. Keys are found with an exact, case-sensitive
		/// search.
		/// </summary>
		public void OpenConnection(string Connection,bool Transactional)
		{
			string Server   = Isolate(Connection,"Data Source",   "");
			string Catalog  = Isolate(Connection,"Initial Catalog","");
			string User     = Isolate(Connection,"User ID",       "");
			string Password = Isolate(Connection,"Password",      "");

			OpenConnection(Server,Catalog,User,Password,Transactional);
		}

		public void OpenConnection(string Server,string Catalog,string User,string Password,bool Transactional)
		{
			transactional = Transactional;

			connection = new SqlConnection(BuildConnectionString(Server,Catalog,User,Password));

			connection.Open();

			// With a local transaction open, SqlClient rejects commands that lack it, which is why
			// PrepareQuery and PrepareProcedure attach it to the shared command.
			if(transactional)
				transaction = connection.BeginTransaction();

			ParameterClear();
		}

		/// <summary>
		/// Commit or rollback applies only when the connection was opened as transactional;
		/// otherwise the flag is ignored and the connection is just closed.
		/// </summary>
		public void CloseConnection(bool Commit)
		{
			if(transactional)
			{
				if(Commit)
					transaction.Commit();
				else
					transaction.Rollback();
			}

			connection.Close();
		}

		public void CloseConnection()
		{
			// The parameterless form commits.
			CloseConnection(true);
		}

		public void ParameterClear()
		{
			parameters.Clear();
		}

		public void Parameter(string Name,SqlDbType Type,object Value)
		{
			SqlParameter param = new SqlParameter(Name,Type);

			param.Value = Value;

			parameters.Add(param);
		}

		public void Parameter(string Name,SqlDbType Type,int Size,object Value)
		{
			SqlParameter param = new SqlParameter(Name,Type,Size);

			param.Value = Value;

			parameters.Add(param);
		}

		/// <summary>
		/// For output or return parameters: the value starts null and is read back with
		/// ParameterValue after execution.
		/// </summary>
		public void Parameter(string Name,SqlDbType Type,int Size,ParameterDirection Direction)
		{
			SqlParameter param = new SqlParameter(Name,Type,Size);

			param.Direction = Direction;
			param.Value = null;

			parameters.Add(param);
		}

		/// <summary>
		/// Reads from the shared command rather than the queued list, so it reflects the last
		/// executed query or procedure.
		/// </summary>
		public object ParameterValue(string Name)
		{
			return command.Parameters[Name].Value;
		}

		public object ExecuteScalarQuery(string Query)
		{
			PrepareQuery(Query);

			object Returned = command.ExecuteScalar();

			// A database NULL comes back as DBNull and is turned into null here, so IsNull can
			// test it.
			if((Returned != null)&&(Returned.GetType()==typeof(DBNull)))
				return null;

			return Returned;
		}

		public int ExecuteCommandQuery(string Query)
		{
			PrepareQuery(Query);

			return command.ExecuteNonQuery();
		}

		public SqlDataReader ExecuteDataReaderQuery(string Query)
		{
			PrepareQuery(Query);

			// SequentialAccess means the columns of each row must be read in increasing order; the
			// caller owns the returned reader and must close it.
			return command.ExecuteReader(CommandBehavior.SequentialAccess);
		}

		public string ExecuteXmlQuery(string Query)
		{
			PrepareQuery(Query);

			XmlReader Reader = command.ExecuteXmlReader();
			string Text = ReadXml(Reader);

			Reader.Close();

			return Text;
		}

		public XmlTextReader ExecuteXmlTextReaderQuery(string Query)
		{
			PrepareQuery(Query);

			return (XmlTextReader)command.ExecuteXmlReader();
		}

		public object ExecuteScalarProcedure(string ProcedureName)
		{
			PrepareProcedure(ProcedureName);

			object Returned = command.ExecuteScalar();

			if((Returned != null)&&(Returned.GetType()==typeof(DBNull)))
				return null;

			return Returned;
		}

		public int ExecuteCommandProcedure(string ProcedureName)
		{
			PrepareProcedure(ProcedureName);

			return command.ExecuteNonQuery();
		}

		/// <summary>
		/// Returns the first column of the first row, read as binary and decoded into a string by
		/// ReadData.
		/// </summary>
		public string ExecuteDataProcedure(string ProcedureName)
		{
			PrepareProcedure(ProcedureName);

			SqlDataReader Reader = command.ExecuteReader(CommandBehavior.SequentialAccess);

			string Data = ReadData(Reader);

			Reader.Close();

			return Data;
		}

		public SqlDataReader ExecuteDataReaderProcedure(string ProcedureName)
		{
			PrepareProcedure(ProcedureName);

			return command.ExecuteReader(CommandBehavior.SequentialAccess);
		}

		public string ExecuteXmlProcedure(string ProcedureName)
		{
			PrepareProcedure(ProcedureName);

			XmlReader Reader = command.ExecuteXmlReader();
			string Text = ReadXml(Reader);

			Reader.Close();

			return Text;
		}

		public XmlTextReader ExecuteXmlTextReaderProcedure(string ProcedureName)
		{
			PrepareProcedure(ProcedureName);

			return (XmlTextReader)command.ExecuteXmlReader();
		}

		public bool IsNull(object Value)
		{
			if(Value == null)
				return true;

			return false;
		}

		/// <summary>
		/// Returns the ordinal of the first column whose name matches exactly; when none matches it
		/// returns 0, the same as for the first column.
		/// </summary>
		public int DataReaderColumn(SqlDataReader Reader,string Name)
		{
			for(int i=0;i < Reader.FieldCount;i++)
				if(Reader.GetName(i) == Name)
					return i;

			return 0;
		}

		/// <summary>
		/// Writes each remaining row as an ItemName element (default Item) under a Name element,
		/// with one attribute per column: an int Id of 5 and an nvarchar Title of A become &lt;Item
		/// Id="5" Title="A" /&gt;. Only tinyint, int, nvarchar, money and char are converted; other
		/// types write the placeholder text. The reader is closed before returning.
		/// </summary>
		public string DataReaderToXml(SqlDataReader Reader,string Name,string ItemName)
		{
			if(ItemName.Length == 0)
				ItemName = "Item";

			StringBuilder builder = new StringBuilder();
			StringWriter writer = new StringWriter(builder);
			XmlWriter Xml  = new XmlTextWriter(writer);

			Xml.WriteStartElement(Name);

			while(Reader.Read())
			{
				Xml.WriteStartElement(ItemName);

				for(int i=0;i < Reader.FieldCount;i++)
				{
					string Text = "";

					switch(Reader.GetDataTypeName(i))
					{
					case "tinyint":
						Text = Convert.ToString(Reader.GetByte(i));
						break;
					case "int":
						Text = Convert.ToString(Reader.GetInt32(i));
						break;
					case "nvarchar":
						Text = Reader.GetString(i);
						break;
					case "money":
						Text = Convert.ToString(Reader.GetDecimal(i));
						break;
					case "char":
						Text =  Convert.ToString(Reader.GetString(i));
						break;
					default:
						Text = "*** UNKNOWN TYPE ***";
						break;
					}

					Xml.WriteAttributeString(Reader.GetName(i),Text);
				}

				Xml.WriteEndElement();
			}

			Xml.WriteEndElement();
			Reader.Close();

			string Xdoc = builder.ToString();

			Xml.Close();
			writer.Close();

			return Xdoc;
		}

		/// <summary>
		/// Returns the text after the key's equals sign, up to the next semicolon or the end of the
		/// string. With NewParameter empty and Text non-empty the prefix is empty, so only the
		/// value is returned: "Data Source=srv;User ID=u" with key "User ID" gives "u". The result
		/// is "" when the key is missing or not directly followed by an equals sign.
		/// </summary>
		private string Isolate(string Text,string Parameter,string NewParameter)
		{
			string Param = Text.Length == 0 ? Parameter : NewParameter;

			if(NewParameter.Length > 0)
				Param += "=";

			int start = Text.IndexOf(Parameter);

			if(start < 0)
				return "";

			start += Parameter.Length;

			if(Text.Substring(start,1) != "=")
				return "";

			start += 1;
			// An empty value ends at once: "Password=;..." and a trailing "Password=" give "".
			int end  = Text.IndexOf(';',start);

			if(end == -1)
				Param += Text.Substring(start);
			else
				Param += Text.Substring(start,end-start);

			return Param;
		}

		private string BuildConnectionString(string Server,string Catalog,string User,string Password)
		{
			// An empty password switches to Windows authentication; Server s, Catalog c, User u
			// and Password p give "SERVER=s;INITIAL CATALOG=c;user id=u;password=p".
			string Pass = (Password.Length == 0) ? "Integrated Security=SSPI" : "password="+Password;

			return "SERVER="+Server+";"+"INITIAL CATALOG="+Catalog+";"+"user id="+User+";"+Pass;
		}

		private void PrepareParameters(SqlCommand Command)
		{
			// Clearing first lets the same queued parameter objects be added again on each
			// execution instead of piling up in the command.
			Command.Parameters.Clear();

			for(int i=0;i < parameters.Count;i++)
				Command.Parameters.Add(parameters[i]);
		}

		private void PrepareQuery(string Query)
		{
			command.CommandType = CommandType.Text;
			command.CommandText = Query;

			PrepareParameters(command);

			command.Connection = connection;

			if(transactional)
				command.Transaction = transaction;
		}

		private void PrepareProcedure(string ProcedureName)
		{
			command.CommandType = CommandType.StoredProcedure;
			command.CommandText = ProcedureName;

			PrepareParameters(command);

			command.Connection = connection;

			if(transactional)
				command.Transaction = transaction;
		}

		private string ReadData(SqlDataReader Reader)
		{
			// Reads the first row; GetBytes with a null buffer returns the total length in bytes
			// of column 0.
			Reader.Read();

			long length=Reader.GetBytes(0,0,null,0,0);  //get the length of data
			byte[] blob = new byte[length];             //Create a buffer

			long bytesRead = 0;
			long startIndex = 0;

			while(bytesRead < length)
			{
				// startIndex advances by a full page on each pass, while the count requested
				// shrinks for the last, partial page.
				bytesRead += Reader.GetBytes(0,startIndex,blob,(int)startIndex,(int)Math.Min(SQLPAGESIZE,length-startIndex));
				startIndex += SQLPAGESIZE;
			}

			// Encoding.Unicode decodes the bytes as UTF-16 little-endian.
			return Encoding.Unicode.GetString(blob, 0, (int)length);
		}

		private string ReadXml(XmlReader Reader)
		{
			StringBuilder builder = new StringBuilder();

			// The first Read positions on the first node; each ReadOuterXml then consumes one node
			// with its subtree and moves past it, so a result with several top-level elements is
			// joined into one string.
			Reader.Read();

			while(Reader.ReadState != ReadState.EndOfFile)
			{
				builder.Append(Reader.ReadOuterXml());
			}

			return builder.ToString();
		}
	}
}
