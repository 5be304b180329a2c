/*
 * Exercises the extension end to end: each test builds a PDSInfoEx context that carries the shared
 * fixture's connection string, passes a Request XML to FenriNex.XMLRequestEx, loads the returned
 * Reply and checks its STATUS, its tasks or its errors. Some tests read MSP_WEB_* tables straight
 * through Database to confirm what a talrerenTasksSet call stored. Two tests call Extender and
 * Database directly to check request parsing and connection-string handling. All tests in the
 * class use one fixture instance, so they run against the same database process and see each
 * other's writes.
 */
using System;
using System.Xml;
using Microsoft.ProjectServer.Extension;
using Xunit;

namespace Tests
{
	public class PdsExtensionTests : IClassFixture<ProjectServerDbFixture>
	{
		readonly ProjectServerDbFixture m_db;

		/// <summary>
		/// xUnit builds the fixture once for the class and passes that same instance to every test
		/// object.
		/// </summary>
		public PdsExtensionTests(ProjectServerDbFixture db) { m_db = db; }

		/// <summary>
		/// Only the user name and PDSConnect vary; the fixed UserID 7, DBType 2, BasePath and
		/// cookie c are the values ExtenderParsesRequestPropertiesAndContext reads back.
		/// </summary>
		string Context(string user, string connect)
		{
			return "<PDSInfoEx><UserName>" + user + "</UserName><UserGUID>G</UserGUID><UserID>7</UserID><PDSConnect>"
				+ connect + "</PDSConnect><BasePath>http://pds/</BasePath><DBType>2</DBType><SOAPRequestCookie>c</SOAPRequestCookie></PDSInfoEx>";
		}

		/// <summary>
		/// Runs a request as the given user against the fixture database and parses the reply, so a
		/// reply that is not well-formed XML makes the test fail.
		/// </summary>
		XmlDocument Call(string request, string user, out short handled)
		{
			// The flag starts at -1, so after the call it holds whatever XMLRequestEx wrote
			// through the ref parameter.
			handled = -1;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(new FenriNex().XMLRequestEx(request, Context(user, m_db.Connect), ref handled));
			return doc;
		}

		/// <summary>
		/// Used by tests that expect a processed request, so every such call also asserts
		/// REQUEST_HANDLED.
		/// </summary>
		XmlDocument Call(string request, string user)
		{
			short handled;
			XmlDocument doc = Call(request, user, out handled);
			Assert.Equal(Extender.REQUEST_HANDLED, handled);
			return doc;
		}

		/// <summary>
		/// Joins the WassnID of every Task in document order with single spaces, for example "1 2 3
		/// 4"; a reply with no tasks gives "".
		/// </summary>
		static string Ids(XmlDocument reply)
		{
			string s = "";
			foreach (XmlNode n in reply.SelectNodes("//Task/WassnID")) s += n.InnerText + " ";
			return s.Trim();
		}

		/// <summary>
		/// Opens a fresh connection for each query and closes it in finally, even when the query
		/// throws.
		/// </summary>
		object Scalar(string sql)
		{
			Database db = new Database(m_db.Connect);
			try { return db.ExecuteScalarQuery(sql); }
			finally { db.CloseConnection(); }
		}

		[Fact]
		public void TasksGetListsValidUnfinishedAssignmentsOfTheUser()
		{
			XmlDocument reply = Call("<Request><talrerenTasksGet/></Request>", "ann");
			Assert.Equal("0", reply.SelectSingleNode("/Reply/STATUS").InnerText);
			// Of ann's six seeded assignments, 5 has no remaining work and is 100 percent complete
			// and 6 carries the deleted flag, so both are left out; 4 has already ended but is
			// still listed.
			Assert.Equal("1 2 3 4", Ids(reply));
			XmlNode task = reply.SelectSingleNode("//Task");
			Assert.Equal("now", task["Name"].InnerText);
			Assert.Equal("P1", task["Project"].InnerText);
			Assert.Equal("Mgr", task["Manager"].InnerText);
			Assert.Equal("100", task["ProjectID"].InnerText);
			Assert.Null(task["StartDate"]);
		}

		[Fact]
		public void CurrentOnlyKeepsAssignmentsWithinTheLookAheadWindow()
		{
			// The seeded look-ahead is 10 days, so row 2, starting in 10 days, stays in, while row
			// 3, starting in 11 days, and the ended row 4 drop out.
			Assert.Equal("1 2", Ids(Call("<Request><talrerenTasksGet><CurrentOnly>true</CurrentOnly></talrerenTasksGet></Request>", "ann")));
		}

		[Fact]
		public void TasksSetRecordsDailyAndRemainingWorkReadBackByGet()
		{
			// Cat's TaskUID 1 is assignment 8. The two ActualWork entries use different date
			// formats, and both are stored, giving 3 + 5 = 8 actual work.
			XmlDocument reply = Call("<Request><talrerenTasksSet><Tasks><Task><ProjectID>100</ProjectID><TaskUID>1</TaskUID>"
				+ "<RemainingWork>4</RemainingWork><ActualWork date='2026-01-05'>3</ActualWork><ActualWork date='06.01.2026'>5</ActualWork>"
				+ "</Task></Tasks></talrerenTasksSet></Request>", "cat");
			Assert.Empty(reply.SelectNodes("//TaskError"));
			XmlNode task = Call("<Request><talrerenTasksGet/></Request>", "cat").SelectSingleNode("//Task[TaskUID='1']");
			Assert.Equal("4", task["RemainingWork"].InnerText);
			Assert.Equal(8.0, Convert.ToDouble(Scalar("SELECT ASSN_ACT_WORK FROM MSP_WEB_ASSIGNMENTS WHERE WASSN_ID = 8")));

			// the same day again replaces that day's work; no RemainingWork keeps the remaining work
			Call("<Request><talrerenTasksSet><Tasks><Task><ProjectID>100</ProjectID><TaskUID>1</TaskUID>"
				+ "<ActualWork date='2026-01-05'>1</ActualWork></Task></Tasks></talrerenTasksSet></Request>", "cat");
			// Resending the first day with 1 replaces its 3, so actual work becomes 1 + 5 = 6 and
			// the day rows stay at two.
			Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT ASSN_ACT_WORK FROM MSP_WEB_ASSIGNMENTS WHERE WASSN_ID = 8")));
			Assert.Equal(4.0, Convert.ToDouble(Scalar("SELECT ASSN_REM_WORK FROM MSP_WEB_ASSIGNMENTS WHERE WASSN_ID = 8")));
			Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM MSP_WEB_WORK WHERE WASSN_ID = 8")));

			// RemainingWork alone is recorded too
			Call("<Request><talrerenTasksSet><Tasks><Task><ProjectID>100</ProjectID><TaskUID>1</TaskUID>"
				+ "<RemainingWork>2</RemainingWork></Task></Tasks></talrerenTasksSet></Request>", "cat");
			Assert.Equal(2.0, Convert.ToDouble(Scalar("SELECT ASSN_REM_WORK FROM MSP_WEB_ASSIGNMENTS WHERE WASSN_ID = 8")));
			Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT ASSN_ACT_WORK FROM MSP_WEB_ASSIGNMENTS WHERE WASSN_ID = 8")));
		}

		[Fact]
		public void TaskErrorsAreReportedPerTaskAndRollBackOnlyThatTask()
		{
			// Tasks 2, 3 and 4 each carry one bad value: a non-numeric RemainingWork, a negative
			// ActualWork and an unparseable date. Task 1 is valid.
			XmlDocument reply = Call("<Request><talrerenTasksSet><Tasks>"
				+ "<Task><ProjectID>100</ProjectID><TaskUID>2</TaskUID><RemainingWork>x</RemainingWork><ActualWork date='2026-01-05'>1</ActualWork></Task>"
				+ "<Task><ProjectID>100</ProjectID><TaskUID>3</TaskUID><ActualWork date='2026-01-05'>2</ActualWork><ActualWork date='2026-01-06'>-1</ActualWork></Task>"
				+ "<Task><ProjectID>100</ProjectID><TaskUID>4</TaskUID><ActualWork date='2026-01-05'>2</ActualWork><ActualWork date='5 Jan'>1</ActualWork></Task>"
				+ "<Task><ProjectID>100</ProjectID><TaskUID>1</TaskUID><ActualWork date='2026-02-01'>7</ActualWork></Task>"
				+ "</Tasks></talrerenTasksSet></Request>", "cat");
			XmlNodeList errors = reply.SelectNodes("//TaskError");
			// One TaskError per failing task, in request order, and none for task 1.
			Assert.Equal(3, errors.Count);
			Assert.Equal("2", errors[0]["TaskUID"].InnerText);
			Assert.Equal("23", errors[0]["Code"].InnerText);
			Assert.Contains("RemainingWork", errors[0]["Message"].InnerText);
			Assert.Contains("ActualWork parameter", errors[1]["Message"].InnerText);
			Assert.Contains("ActualWork.date", errors[2]["Message"].InnerText);
			// Assignments 9 to 11 are cat's tasks 2 to 4, so no MSP_WEB_WORK row may remain for
			// them, including the valid first ActualWork entries of tasks 3 and 4.
			Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM MSP_WEB_WORK WHERE WASSN_ID IN (9, 10, 11)")));
			// Task 1's entry is kept although it follows the failing tasks.
			Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM MSP_WEB_WORK WHERE WASSN_ID = 8 AND WWORK_VALUE = 7")));
		}

		[Fact]
		public void DebugEchoesTheRequestAndTheContext()
		{
			XmlDocument reply = Call("<Request><talrerenDebug/></Request>", "anyone");
			Assert.Equal("<Request><talrerenDebug/></Request>", reply.SelectSingleNode("/Reply/talrerenDebug/sXML").InnerText);
			// The context comes back exactly as it was sent, connection string included.
			Assert.Equal(Context("anyone", m_db.Connect), reply.SelectSingleNode("/Reply/talrerenDebug/sPDSInfoEx").InnerText);
		}

		[Fact]
		public void BadRequestsGetTheirStatusAndHandledFlag()
		{
			short handled;
			// An unknown command gives 10001 and REQUEST_NOT_HANDLED, which is why the overload
			// without the handled assertion is used here.
			XmlDocument reply = Call("<Request><talrerenNothing/></Request>", "ann", out handled);
			Assert.Equal("10001", reply.SelectSingleNode("/Reply/STATUS").InnerText);
			Assert.Equal(Extender.REQUEST_NOT_HANDLED, handled);

			// Request XML that is not well-formed gives 10002 with an XML parse message.
			reply.LoadXml(new FenriNex().XMLRequestEx("<Request>", Context("ann", m_db.Connect), ref handled));
			Assert.Equal("10002", reply.SelectSingleNode("/Reply/STATUS").InnerText);
			Assert.Contains("XML parse", reply.SelectSingleNode("/Reply/Error").InnerText);
			Assert.Equal(Extender.REQUEST_NOT_HANDLED, handled);
			// A root other than Request also gives 10002; only the raw reply string is checked
			// here.
			string sReply = new FenriNex().XMLRequestEx("<Other><talrerenDebug/></Other>", Context("ann", m_db.Connect), ref handled);
			Assert.Contains("<STATUS>10002</STATUS>", sReply);

			// A user with no MSP_WEB_RESOURCES row gets 101.
			reply = Call("<Request><talrerenTasksGet/></Request>", "nobody");
			Assert.Equal("101", reply.SelectSingleNode("/Reply/STATUS").InnerText);
			// Ben exists but his global permission row differs from ann's and cat's, and he gets
			// 102 even for an empty task list.
			reply = Call("<Request><talrerenTasksSet><Tasks/></talrerenTasksSet></Request>", "ben");
			Assert.Equal("102", reply.SelectSingleNode("/Reply/STATUS").InnerText);
			Assert.Contains("doesn`t have", reply.SelectSingleNode("//Error").InnerText);
		}

		[Fact]
		public void ExtenderParsesRequestPropertiesAndContext()
		{
			Extender ext = new Extender();
			short handled = 0;
			// Each child of the command element becomes a request property. The context is only
			// parsed here, so a connection string the test never opens will do.
			Assert.False(ext.IsRequestError("<Request><cmd><A>1</A><A>2</A><B/></cmd></Request>", Context("u", "Data Source=x"), ref handled));
			Assert.Equal(Extender.REQUEST_HANDLED, handled);
			Assert.Equal("cmd", ext.Command);
			Assert.Equal("1", ext.RequestProperty("A"));
			// The index counts repeated elements from 1: index 2 is the second A, and index 3 is
			// beyond the two present.
			Assert.Equal("2", ext.RequestProperty("A", 2));
			Assert.True(ext.IsRequestProperty("A", 2));
			Assert.False(ext.IsRequestProperty("A", 3));
			// A property that is not present reads as an empty string, not null.
			Assert.Equal("", ext.RequestProperty("C"));
			Assert.Equal(7L, ext.UserID);
			Assert.Equal(2L, ext.DatabaseType);
			Assert.Equal("Data Source=x", ext.PDSConnect);
			Assert.Equal("http://pds/", ext.BasePath);
			Assert.Equal("c", ext.SOAPRequestCookie);

			// Both an empty request and a Request with no command element are errors; the message
			// shown is from the second call.
			Assert.True(ext.IsRequestError("", Context("u", ""), ref handled));
			Assert.True(ext.IsRequestError("<Request/>", Context("u", ""), ref handled));
			Assert.Equal("Extender method not specified", ext.ErrorMessage);
		}

		[Fact]
		public void DatabaseTakesItsConnectionFromPDSConnectInAnyOrder()
		{
			// Relies on the fixture's order: Data Source, Initial Catalog, User ID, then Password.
			string[] parts = m_db.Connect.Split(';');
			Database db = new Database(parts[3] + ";" + parts[2] + ";" + parts[1] + ";" + parts[0]);
			Assert.Equal(10L, Convert.ToInt64(db.ExecuteScalarQuery("SELECT WADMIN_LOOKAHEAD FROM MSP_WEB_ADMIN")));
			db.CloseConnection();

			// a key with an empty value at the end
			db = new Database(parts[0] + ";" + parts[2] + ";" + parts[3] + ";" + "Initial Catalog=");
			// With parts[1] left out, the connection string ends in Initial Catalog with an empty
			// value, and the query still returns the seeded look-ahead of 10.
			Assert.Equal(10L, Convert.ToInt64(db.ExecuteScalarQuery("SELECT WADMIN_LOOKAHEAD FROM MSP_WEB_ADMIN")));
			db.CloseConnection();
		}
	}
}
