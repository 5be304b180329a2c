/*
 * Turns database values, where null and DBNull both count as missing, into PDS strings, and turns
 * PDS period bounds into query values, with DBNull standing for an open end.
 */
using System;

namespace BAUtil
{
	public class DBUtil
	{
		public static bool IsNull(object o) {
            return o == null || o.GetType()==typeof(System.DBNull);
        }
		
		public static string ToPDS (object oValue, bool bXmlEncode)
		{
			string s = IsNull(oValue) ? "" : Convert.ToString(oValue);
			return bXmlEncode ? Util.XmlEncode(s) : s;
		}
		
		public static string ToPDS (System.Data.SqlClient.SqlDataReader rdr, int nValue, bool bXmlEncode) 
			{return ToPDS(rdr.GetValue(nValue), bXmlEncode);}

		public static string DtToPDS(object oDate)
			{return IsNull(oDate) ? "" : Util.Dt2PDS(Convert.ToDateTime(oDate));}

		public static string DtToPDS(System.Data.SqlClient.SqlDataReader rdr, int nValue) {return DtToPDS(rdr.GetValue(nValue));}
		
		// Transforms period from PDS format (if it is not empty string) to DB-acceptable
		public static void GetQueryPeriod(object oDtFromPDS, object oDtToPDS, out object oDtFrom, out object oDtTo)
		{
			string sDtFromPDS = Util.ToText(oDtFromPDS);
			// A null or empty bound gives DBNull, leaving that end of the period open.
			if ( sDtFromPDS!="" )
			{
				DateTime dtFrom = Util.DtFromPDS(sDtFromPDS);
				oDtFrom = dtFrom.Date;
			}
			else
				oDtFrom = DBNull.Value;

			string sDtToPDS = Util.ToText(oDtToPDS);
			if ( sDtToPDS!="" )
			{
				DateTime dtTo = Util.DtFromPDS(sDtToPDS);
				// Adding 86399.99 seconds, just under one day, moves the upper bound to the end of
				// its day, so records from any time on that day fall inside the period.
				oDtTo = dtTo.Date.AddSeconds(86399.99);
			}
			else
				oDtTo = DBNull.Value;
		}
	}
}
