/*
 * Implements a COM-visible Project Server extension that answers XML requests about the calling
 * user's task assignments. XMLRequestEx validates the request and dispatches on Command to a
 * reader, a writer or a debug echo. Both the reader and the writer first resolve the user to a
 * resource ID and check a global permission through talrerenCheckUser. Reply text is built through
 * the inherited ReplyStart/ReplyText/ReplyProperty/ReplyEnd sequence. Failures are turned into
 * TalrerenError and returned as error replies. Named SQL statements are read from the assembly's
 * embedded resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using BAUtil;

namespace Microsoft.ProjectServer.Extension
{
    /// <summary>
    /// Every request enters through XMLRequestEx; the other members are private helpers reached
    /// from it.
    /// </summary>
    [ComVisibleAttribute(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.AutoDual)]
    [Guid("201DF6C1-944D-4cd2-872B-0E48D3FF25E8")]
    public class FenriNex : Extender
    {
      //------------------------------------------------------------------------------
      class TalrerenError : System.Exception
      //------------------------------------------------------------------------------
      {
        /// <summary>
        /// The code passed to Extender.ReplyError; in the writer it is also copied into each
        /// TaskError element.
        /// </summary>
        public readonly int nErrCode;

        //--------------------------------------------------------------------------------
        public TalrerenError(int _nErrCode, string sErrMessage) : base(sErrMessage)
        //--------------------------------------------------------------------------------
        {
          nErrCode = _nErrCode;
        }
        //--------------------------------------------------------------------------------
        public TalrerenError(Exception x) :
          base("Unpredicted error occured: " + x.Message + '\n' + x.StackTrace)
        //--------------------------------------------------------------------------------
        {
          // Every unexpected exception wrapped here gets the same code, with the inner message and
          // stack trace folded into Message.
          nErrCode = 507;
        }

        //----------------------------------------------------------------------------
        public static void Throw(int _nErrCode, string sErrMessage)
        //----------------------------------------------------------------------------
        {
            // Lets a check raise an error in a single statement; the caller's catch then decides
            // how it is reported.
            throw new TalrerenError(_nErrCode, sErrMessage);
        }
        //--------------------------------------------------------------------------------
        public string reply(Extender ext)
        //--------------------------------------------------------------------------------
        {
          // Turns the error into the reply string returned to the client, using this error's code
          // and message.
          return ext.ReplyError(nErrCode, Message);
        }
      }
    //---------------------------------------------------------------------
		static readonly ResourceManager s_res;
    //--------------------------------------------------------------------
    static FenriNex()
    //------------------------------------------------------------------
    {
      // The SQL_ statements come from the first manifest resource of this assembly. If the
      // assembly has no resources, rsrcs[0] throws here and the type cannot be used.
      System.Reflection.Assembly assembly = typeof(FenriNex).Assembly;
      string[] rsrcs = assembly.GetManifestResourceNames();
      s_res = new System.Resources.ResourceManager(rsrcs[0].Replace(".resources", ""), assembly);
    }

    //----------------------------------------------------------------------------
    //----------------------------------------------------------------------------
		[ComVisibleAttribute(true)]
    public string XMLRequestEx(string sXML, string sPDSInfoEx, ref short nHandled)
    //----------------------------------------------------------------------------
    //----------------------------------------------------------------------------
    {
      // An invalid request is rejected before Command is read.
      if (IsRequestError(sXML, sPDSInfoEx, ref nHandled))
        return ReplyInvalidRequestError();
      
      switch (Command)
      {
        // PDSConnect is used as the connection string for every database call of the request.
        case "talrerenTasksGet": return talrerenTasksGet(PDSConnect);
        case "talrerenTasksSet": return talrerenTasksSet(PDSConnect);
        case "talrerenDebug": return talrerenDebug(sXML, sPDSInfoEx);
      }
      // Any command not matched above produces the unknown-request reply.
      return ReplyUnknownRequestError(ref nHandled);
    }

    //--------------------------------------------------------------------------------
    private string talrerenTasksGet(string sCon)
    //--------------------------------------------------------------------------------
    {
      // db stays null until the connection is created, so the finally block closes only a
      // connection that exists.
      Database db = null;
      try
      {
        // The user and permission check runs before any assignment query, so a failure here
        // returns an error reply without reading tasks.
        int nWresID = talrerenCheckUser(sCon);
        // Only the exact string "true" turns on the date filter; any other value or a missing
        // property leaves all open tasks in.
        bool bCurrentOnly = RequestProperty("CurrentOnly") == "true";
        db = new Database(sCon);

        DateTime today = System.DateTime.Today;
        DateTime dtCloseDate = new System.DateTime();
        // Example: with a lookahead of 7, the window ends at today plus 7.9999999 days, i.e. the
        // last moment of the seventh day ahead. dtCloseDate keeps its default value unless
        // CurrentOnly is set.
        if (bCurrentOnly)
          dtCloseDate = today.AddDays(Convert.ToInt32(db.ExecuteScalarQuery("select wadmin_lookahead from msp_web_admin")) + .9999999);

        System.Data.SqlClient.SqlDataReader rd = null;
        string sql = "exec MSP_PDS_GetAvailableAssignments '" + nWresID + "', '', '', '', '', 0, 2, 3";
        // The call is first tried with eight arguments. If that fails it is retried with an extra
        // trailing 0, and if both fail the error quotes both attempts and their messages.
        try
        {
          rd = db.ExecuteDataReaderQuery(sql);
        }
        catch (Exception x1)
        {
          try
          {
            rd = db.ExecuteDataReaderQuery(sql + ", 0"); // there are different versions of this stored procedure
          }
          catch (Exception x2)
          {
            throw new Exception(string.Format("Couldn`t determine assignments for the resource wres_id={0} by using both\r\n\"{1}\"\r\n\r\n - error was: {2}\r\n\r\nand:\r\n\"{3}\"\r\n\r\n - error was: {4}",
              nWresID, sql, x1.Message, sql + ", 0", x2.Message));
          }
        }
        // Builds a comma list from the first column. Example: rows 5 and 9 give "5,9,", and the
        // trailing comma is cut off before the list is used.
        string sASSNs = "";
        while (rd.Read())
          sASSNs += System.Convert.ToString(rd.GetValue(0)) + ",";
        rd.Close();
        
        // Parameters persist on the Database object between queries, so they are cleared before
        // each new parameter set.
        db.ParameterClear();
        db.Parameter("@wres_id", SqlDbType.Int, nWresID);
        rd = db.ExecuteDataReaderQuery(s_res.GetString("SQL_GET_VALID_ASSIGNMENTS"));
        // Used as a set: only the keys matter, and a repeated assignment ID just overwrites the
        // same entry.
        Hashtable htValidAssignments = new Hashtable();
        while (rd.Read())
        {
          int nAssnId = System.Convert.ToInt32(rd.GetValue(0));
          htValidAssignments[nAssnId] = null;
        }
        rd.Close();

        ReplyStart();
        ReplyText("<Tasks>");

        // With no assignments, no data query runs and the reply is an empty Tasks element.
        if (sASSNs != "")
        {
          db.ParameterClear();
          db.Parameter("@assns", SqlDbType.NVarChar, sASSNs.Substring(0, sASSNs.Length - 1));
          rd = db.ExecuteDataReaderQuery("exec MSP_PDS_AssignmentsGetData @assns");
          SortedList columns = null;
          while (rd.Read())
          {
            // The ordinal map is built once, from the first row. Because SortedList orders by
            // ordinal, properties are emitted in the reader's column order, not in the order
            // written below.
            if (columns == null)
            {
              columns = new SortedList(8);
              columns[rd.GetOrdinal("WASSN_ID")]            = "WassnID";
              columns[rd.GetOrdinal("TASK_NAME")]           = "Name";
              columns[rd.GetOrdinal("PROJ_NAME")]           = "Project";
              columns[rd.GetOrdinal("PROJECTMANAGERNAME")]  = "Manager";
              columns[rd.GetOrdinal("ASSN_REM_WORK")]       = "RemainingWork";
              columns[rd.GetOrdinal("WPROJ_ADMINPROJECT")]  = "IsAdminProject";
              columns[rd.GetOrdinal("ASSN_START_DATE")]     = "StartDate";
              columns[rd.GetOrdinal("ASSN_FINISH_DATE")]    = "FinishDate";
              columns[rd.GetOrdinal("WRES_ID")]             = "WresID";
              columns[rd.GetOrdinal("PROJ_ID")]             = "ProjectID";
              columns[rd.GetOrdinal("TASK_UID")]            = "TaskUID";
              columns[rd.GetOrdinal("ASSN_PCT_WORK_COMPLETE")] = "PctComp";
            }
            // Each row is re-keyed by its reply name, so later checks read values by name instead
            // of by ordinal.
            SortedList row = new SortedList(columns.Count);
            foreach (int nCol in columns.Keys)
              row[columns[nCol]] = rd.GetValue(nCol);

            // Rows whose assignment ID was not returned by the valid-assignments query are dropped
            // silently.
            if (htValidAssignments.ContainsKey(System.Convert.ToInt32(row["WassnID"])))
            {
              if (bCurrentOnly)
              {
                try
                {
                  // A task is kept only if it overlaps the window from today to dtCloseDate.
                  // Example: a task starting after the close date, or finishing before today, is
                  // skipped. A missing or unconvertible date also skips the row.
                  if (System.Convert.ToDateTime(row["StartDate"]) > dtCloseDate || System.Convert.ToDateTime(row["FinishDate"]) < today)
                    continue;
                }
                catch (Exception)
                { continue; }
              }
              try
              {
                // Tasks at 100 percent complete are left out, as are rows whose percentage cannot
                // be converted.
                if (System.Convert.ToInt32(row["PctComp"]) == 100)
                  continue;
              }
              catch (Exception) { continue; }
              
              ReplyText("<Task>");
              foreach (string sCol in columns.Values)
              {
                // The dates are used only for filtering and are never sent in the reply.
                if (sCol == "StartDate" || sCol == "FinishDate") continue;
                ReplyProperty(sCol, System.Convert.ToString(row[sCol]));
              }
              ReplyText("</Task>"); 
            }
          }
          rd.Close();
        }
        ReplyText("</Tasks>");
        return ReplyEnd();
      }
      catch (Exception x)
      {
        // A TalrerenError keeps its own code; anything else is wrapped so the client always gets
        // an error reply and never a thrown exception.
        if (x is TalrerenError) return ((TalrerenError)x).reply(this);
        return new TalrerenError(x).reply(this); 
      }
      finally
      {
        if (db != null) db.CloseConnection();
      }
    }
    //--------------------------------------------------------------------------------
    private string talrerenTasksSet(string sCon)
    //--------------------------------------------------------------------------------
    {
      try
      {
        int nWresID = talrerenCheckUser(sCon);

        // Each Task element is handled on its own. A failure in one is reported as a TaskError and
        // the loop goes on, so the reply lists only the tasks that failed.
        XmlNodeList tasks = RawParamsNode.SelectNodes("Tasks/Task");
        ReplyStart();
        ReplyText("<TaskErrors>");
        foreach (XmlNode task in tasks)
        {
          string sProjectID = Util.GetXmlText(task, "ProjectID");
          string sTaskUID = Util.GetXmlText(task, "TaskUID");

          // Only TalrerenError is caught here. talrerenTaskSet wraps every other exception into
          // one, so any per-task failure lands in this handler.
          try
          { talrerenTaskSet(sCon, nWresID, sProjectID, sTaskUID, task); }

          catch (TalrerenError x)
          {
            ReplyText("<TaskError>");
            ReplyProperty("ProjectID", sProjectID);
            ReplyProperty("TaskUID", sTaskUID);
            ReplyProperty("Code", System.Convert.ToString(x.nErrCode));
            ReplyProperty("Message", x.Message);
            ReplyText("</TaskError>");
          }
        }
        ReplyText("</TaskErrors>");
        return ReplyEnd();
      }
      catch (Exception x)
      {
        if (x is TalrerenError) return ((TalrerenError)x).reply(this);
        return new TalrerenError(x).reply(this);
      }
    }
    //--------------------------------------------------------------------------------
    private void talrerenTaskSet(string sCon, int nWresID, string sProjectID, string sTaskUID, XmlNode task)
    //--------------------------------------------------------------------------------
    {
      Database db = null;
      bool bHasTrans = false;
      try
      {
        // Each task gets its own Database object, so the outcome of one task does not depend on
        // another.
        db = new Database(sCon, true);

        string sNewRemWork = Util.GetXmlText(task, "RemainingWork", ""); 
        // RemainingWork must parse as an integer, but the value sent to the database is converted
        // to decimal.
        if (sNewRemWork != "")
        {
          try { Convert.ToInt32(sNewRemWork); }
          catch (Exception)
          { TalrerenError.Throw(23, "Incorrect RemainingWork parameter - " + sNewRemWork); }
        }
        XmlNodeList actWorks = task.SelectNodes("ActualWork");
        // A task with neither actual work nor remaining work is skipped. bHasTrans is still false,
        // so the finally block closes the connection with false.
        if (actWorks.Count == 0 && sNewRemWork == "") return;

        db.ParameterClear();
        db.Parameter("@wres_id", SqlDbType.Int, nWresID);
        db.Parameter("@proj_id", SqlDbType.Int, Convert.ToInt32(sProjectID));
        db.Parameter("@task_uid", SqlDbType.Int, Convert.ToInt32(sTaskUID));

        // Finds this user's assignment on the given project and task; the ActualWork and
        // RemainingWork updates below both use this ID.
        int nWAssnID = Convert.ToInt32(db.ExecuteScalarQuery(s_res.GetString("SQL_GET_RES_TASK_ASSIGNMENT")));
        foreach (XmlNode actWork in actWorks)
        {
          string sActWork = actWork.InnerText;
          // A negative value is sent into the same catch as a non-numeric one, so both give error
          // 23.
          try
          { if (Convert.ToInt32(sActWork) < 0) throw new BAError(""); }
          catch (Exception)
          { TalrerenError.Throw(23, "Incorrect ActualWork parameter - " + sActWork); }
      
          string sWorkDate = Util.GetXmlAttr(actWork, "date", false);
          DateTime dtWorkDate = System.DateTime.Now;
          // The date must be in either "yyyy-MM-dd" or "dd.MM.yyyy" format. Any other form raises
          // error 23, so the default of Now is always replaced or never used.
          try
          { dtWorkDate = System.DateTime.ParseExact(sWorkDate, "yyyy-MM-dd", null); }
          catch (Exception)
          {
            try { dtWorkDate = System.DateTime.ParseExact(sWorkDate, "dd.MM.yyyy", null); }
            catch (Exception)
            { TalrerenError.Throw(23, "Incorrect ActualWork.date attribute - " + sWorkDate); }
          }
      
          // One daily-work update runs per ActualWork element, in document order.
          db.ParameterClear();
          db.Parameter("@wres_id", SqlDbType.Int, nWresID);
          db.Parameter("@wassn_id", SqlDbType.Int, nWAssnID);
          db.Parameter("@dt_work", SqlDbType.DateTime, dtWorkDate);
          db.Parameter("@act_work", SqlDbType.Decimal, Convert.ToDecimal(sActWork));
          db.ExecuteScalarQuery(s_res.GetString("SQL_UPDATE_DAILY_WORK"));
        }

        db.ParameterClear();
      	db.Parameter("@wres_id", SqlDbType.Int, nWresID);
        db.Parameter("@wassn_id", SqlDbType.Int, nWAssnID);
        // When RemainingWork is absent, a database null is passed instead of a number.
        db.Parameter("@rem_work", SqlDbType.Decimal, sNewRemWork != "" ? (object)Convert.ToDecimal(sNewRemWork) : DBNull.Value);
        db.ExecuteScalarQuery(s_res.GetString("SQL_UPDATE_ASSIGNMENT_WORK"));

        // Set only after every statement has succeeded, so CloseConnection receives true on full
        // success and false after any failure or early return.
        bHasTrans = true;
      }
      catch (Exception x)
      {
        // A TalrerenError is rethrown as it is; any other exception is wrapped so the caller's
        // per-task handler catches it.
        if (x is TalrerenError) throw x;
        throw new TalrerenError(x);
      }
      finally
      {
        if (db != null) db.CloseConnection(bHasTrans);
      }
    }
    //--------------------------------------------------------------------------------
    private int talrerenCheckUser(string sCon)
    //--------------------------------------------------------------------------------
    {
      Database db = null;
      try
      {
        db = new Database(sCon);
        db.ParameterClear();
        db.Parameter("@res_name", System.Data.SqlDbType.NVarChar, UserName);
        // Looks up the resource by the request's user name. Column 0 is read as the resource ID
        // and column 1 as the GUID used for the permission check.
        SqlDataReader rd = db.ExecuteDataReaderQuery("exec MSP_WEB_SP_QRY_GetAllResourceForName @res_name");
        if (!rd.Read())
          TalrerenError.Throw(101, "User " + UserName + " was not found");

        int nWresID = Convert.ToInt32(rd.GetValue(0));
        string sRESGUID = Convert.ToString(rd.GetValue(1));
        rd.Close();

        db.ParameterClear();
        db.Parameter("@res_guid", System.Data.SqlDbType.NVarChar, sRESGUID);
        // The permission query must return a row whose first value is exactly 1; no row, or any
        // other value, raises code 102.
        rd = db.ExecuteDataReaderQuery("exec MSP_WEB_SP_SEC_CheckSPGlobalPermission @res_guid, 201, 0");
        if (!rd.Read())
          TalrerenError.Throw(102, "Error checking user permissions");
        int nCanUse = System.Convert.ToInt32(rd.GetValue(0));
        if (nCanUse != 1)
          TalrerenError.Throw(102, "User " + UserName + " doesn`t have neccessary permissions - MSP_WEB_SP_SEC_CheckSPGlobalPermission returned " + nCanUse);
        rd.Close();

        return nWresID;
      }
      finally
      {
        // There is no catch here: errors propagate to the calling handler, and only the connection
        // is closed.
        if (db != null) db.CloseConnection();
      }
    }

    //--------------------------------------------------------------------------------
    string talrerenDebug(string sXML, string sPDSInfoEx)
    //--------------------------------------------------------------------------------
    {
      // Echoes the raw request XML and PDS info back as reply properties.
      ReplyStart();
      ReplyProperty("sXML", sXML);
      ReplyProperty("sPDSInfoEx", sPDSInfoEx);
      return ReplyEnd();
    }
    //--------------------------------------------------------------------------------
    private string replyException(System.Exception x)
    //--------------------------------------------------------------------------------
    {
      // Walks the whole InnerException chain, appending each message and stack trace, and replies
      // with code 9000.
      string sMessage =
        "Unpredicted exception occured: " + x.Message + '\n' + x.StackTrace + '\n';
      while (x.InnerException != null)
      {
        x = x.InnerException;
        sMessage +=
          "Inner exception: " + x.Message + '\n' + x.StackTrace + '\n';
      }
      return ReplyError(9000, sMessage);
    }
  }
}
