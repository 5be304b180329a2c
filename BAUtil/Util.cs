using System;
using System.Web.UI.WebControls;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;

namespace BAUtil
{
	/// <summary> General purpose functions for Breeze Axis Manager </summary>
	public abstract class Util
	{
		public static readonly string NOT_SEL_LST_ITEM_TITLE = "[not selected]";


		#region Working with lists
		/// <summary> Fills a List-derived control by a hashlist </summary>
		public static void FillByHashlist (ListItemCollection colItems, Hashtable hashItems, bool bAddEmpty)
		{
			colItems.Clear();
			if ( bAddEmpty ) AddEmptyListItem(colItems);
			// Sorting by display text orders the items alphabetically.
			SortedList sorted = new SortedList(hashItems.Keys.Count);
			foreach (DictionaryEntry item in hashItems)
			{
				// Items with duplicate display text make SortedList.Add throw; the catch keeps
				// only the first of them.
				try {sorted.Add(item.Value.ToString(), new ListItem(item.Value.ToString(), item.Key.ToString()));}
				catch (Exception ) {}
			}
			foreach (ListItem listItem in sorted.Values) colItems.Add(listItem);
		}
		
		public static void FillByHashlist (ListItemCollection colItems, Hashtable hashItems) {FillByHashlist(colItems, hashItems, true);}

		/// <summary> Adds an empty item to a List-derived control's item collection. 
		/// Useful when the control allows nulls</summary>
		public static void AddEmptyListItem(ListItemCollection colItems) {colItems.Add(new ListItem(NOT_SEL_LST_ITEM_TITLE, ""));}
		

		/// <summary> 
		/// This method serves as the helper for SelectListItemXXX set of functions.
		/// Select a specific item, specified either by title or by index.  
		/// Besides, unselects all other previously selected items.  
		/// </summary>
		/// <param name="sItem"> Item title.  If specified, nItem is ignored</param>
		/// <param name="nItem"> Index of the iten.  Used only if sItem is null.</param>
		/// <param name="bStrict"> Whether to trow an exception in case the item is not found </param>
		static void SelectListItem(ListItemCollection colItems, string sItem, int nItem, bool bStrict)
		{
			// Clearing first leaves nothing selected when a non-strict lookup fails.
			foreach (ListItem li in colItems) li.Selected = false;
			if (sItem != null)
			{
				// sItem is matched against item values, not titles.
				ListItem li = colItems.FindByValue(sItem);
				if (li != null)
					li.Selected = true;
				else if (bStrict)
					throw new ArgumentException("Item "+sItem+" not found in the list control");
			}
			else if (nItem>=0 && nItem<colItems.Count)
				colItems[nItem].Selected = true;
			else if (bStrict)
				throw new ArgumentException("Item index "+nItem+" is out of range for the item collection");
		}
		
		/// <summary> Select a specific item.  Besides, unselects all other previously selected items. </summary>
		public static void SelectListItem (ListItemCollection colItems, string sItem, bool bStrict) {SelectListItem(colItems, sItem, -1, bStrict);}
		public static void SelectListItem (ListItemCollection colItems, string sItem) {SelectListItem(colItems, sItem, -1, false);} // the same as above, but non-strict
		
		/// <summary>  Select a specific item of the list control.  
		/// Item is specified by its index integer from 0 and up.  
		/// Besides, unselects all other previously selected items.  </summary>
		public static void SelectListItem (ListItemCollection colItems, int nItem) {SelectListItem(colItems, null, nItem, true);}
	
		/// <summary> Select the first item of the list control matching the specified title.  
		/// Besides, unselects all other previously selected items.  </summary>
		public static void SelectListTitle(ListItemCollection colItems, string sText)
		{
			ListItem li = colItems.FindByText(sText);
			// If the title is absent the current selection is left untouched.
			if (li != null)
				foreach ( ListItem lit in colItems )
					lit.Selected = (lit==li);
		}
		#endregion

		#region Object to string transformations
		public static string ToText(object obj)
		{
		   	if (obj==null) 
				return "" ; 
	    	else 
		   		return obj.ToString();
		}

		/// <summary> The string format is the dd.MM.yyyy HH:mm</summary>
		public static string DtToStr(DateTime dt, bool bWithTime)
			{return dt.ToString("dd.MM.yyyy"+(bWithTime ? " HH:mm" : ""));}
		public static string DtToStr(DateTime dt) {return DtToStr(dt, false);}

		/// <summary>
		/// Uses en-US with "/" forced as separator, e.g. 3/5/2004 for March 5.
		/// </summary>
		public static string DtToStrEn(DateTime dt, bool bWithTime) {return dt.ToString("M/d/yyyy"+(bWithTime ? " HH:mm" : ""), s_cultureEn);}
		public static string DtToStrEn(DateTime dt) {return DtToStrEn(dt, false);}
		#endregion

		#region String to object transformations
		public static DateTime DtFromStrEn (string sDateTime, bool bWithTime)
			{return DateTime.ParseExact (sDateTime, "M/d/yyyy"+(bWithTime ? " HH:mm" : ""), s_cultureEn);}
		public static DateTime DtFromStrEn (string sDateTime) {return DtFromStrEn(sDateTime, false);}
		#endregion

		#region Working with XML
		/// <summary> Finds an index of a subnode in an XML node.  
		/// If the subnode is not found, throws an exception </summary>
		public static int SubnodeIndex(XmlNode node, string sSubnode)
		{
			int i = 0;
			foreach ( XmlNode subnode in node.ChildNodes )
			{
				if ( subnode.Name == sSubnode )
					return i;
				i++;
			}
			// Throws when absent, so the returned index is always valid for ChildNodes.
			throw new Exception("XML node "+node.Name+" doesn`t contain subnode "+sSubnode);
		}

		// performs SubnodeIndex function for several strings
		public static int [] SubnodeIndices(XmlNode node, params string [] aNames)
		{
			int [] nn = new int[aNames.Length];
			for ( int i=0; i<aNames.Length; i++ )
				nn[i] = SubnodeIndex(node, aNames[i]);
			return nn;
		}

		//Strips <int;String> field into "int" only.  To be used for SPS query results.
		public static string StripSPSLookupField (object oVal)
		{
			if ( oVal == null ) return "" ;
			string sData = oVal.ToString () ;
			int iDel = sData.IndexOf (';') ;
			// A value without ';' yields an empty string, e.g. "12;Name" gives "12".
			return iDel == -1 ? "" : sData.Substring (0, iDel) ;
		}

		#endregion

		#region Miscellaneous
		public static bool IsEmpty( object obj, bool bStrictCheck)
		{
			if ( obj == null )
				return true;
			string s = obj.ToString();
			// Strict mode also treats whitespace-only strings as empty.
			return s.Length == 0 || (bStrictCheck && !Regex.IsMatch(s, @"\S+"));
		}
		public static bool IsEmpty(object obj) {return IsEmpty(obj, false);}

		public static bool IsDBNull(object o) {return DBUtil.IsNull(o);}

		/// <summary> Returns an attribute of the front tag of the XML node by its name.
		/// In case the attributre is not found, returns an empty string. </summary>
		public static string GetXmlAttr(XmlNode node, string sAttr, bool bStrict)
		{
			XmlAttribute xa = node.Attributes[sAttr];
			if ( xa != null )
				return xa.Value;
			if (bStrict)
				throw new BAError("Node '"+node.Name+"' does not have a mandadory attribute '"+sAttr+"'");
			return "";
		}
		public static string GetXmlAttr (XmlNode node, string sAttr) {return GetXmlAttr(node, sAttr, true);}

		/// <summary> Returns a child node of the node by its name </summary>
		public static XmlNode GetXmlSubnode (XmlNode node, string sSubnodeName, bool bMandatory)
		{
			foreach ( XmlNode subnode in node.ChildNodes )
				if ( subnode.Name == sSubnodeName )
					return subnode;
			if (bMandatory)
				throw new BAError("There is no '"+sSubnodeName+"' subnode of the node '"+node.Name+"'");
			return null;
		}
		public static XmlNode GetXmlSubnode (XmlNode node, string sSubnodeName) {return GetXmlSubnode(node, sSubnodeName, true);}

		public static string GetXmlText (XmlNode node, string sSubnodePath, string sDefaultText)
		{
			XmlNode subnode = node.SelectSingleNode(sSubnodePath);
			if ( subnode == null )
			{
				// A null default makes the subnode mandatory.
				if (sDefaultText != null)
					return sDefaultText;
				throw new BAError("No such subnode - \""+sSubnodePath+"\" of node \""+node.Name+"\"");
			}
			return subnode.InnerText;
		}
		public static string GetXmlText (XmlNode node, string sSubnodePath) {return GetXmlText(node, sSubnodePath, null);}
		public static string GetXmlText (XmlNode node, int nSubnode) {return node.ChildNodes[nSubnode].InnerText;}

		static readonly UnicodeEncoding s_encoder = new UnicodeEncoding();

		/// <summary> Binary-to-ASCII encoding for a node value (using base 64) </summary>
		public static string XmlEncode (string sText)
		{
			// Encodes as UTF-16 bytes before base64; XmlDecode must use the same encoding to
			// round-trip.
			return Convert.ToBase64String (s_encoder.GetBytes (sText));
		}

		/// <summary> Retrieves text being encoded in the XmlEncode </summary>
		public static string XmlDecode (string sText)
		{
			return s_encoder.GetString (Convert.FromBase64String (sText));
		}
		#endregion

		public static int CountSym (string sStr, char c)
		{
			int nIndex = -1;
			int count = 0;
			while ( (nIndex = sStr.IndexOf(c, nIndex+1))!=-1 ) count++;
			return count;
		}

		#region DateTime-PDS conversions (PDS is our own XML-like format)
		public static string Dt2PDS (DateTime dt)
		{
			// Produces yyyyMMddHHmmss, e.g. 2004-03-05 09:07:00 gives "20040305090700"; years
			// below 1000 are not padded.
			return dt.Year.ToString() 
				 + dt.Month.ToString().PadLeft(2, '0') 
				 + dt.Day.ToString().PadLeft(2, '0') 
				 + dt.Hour.ToString().PadLeft(2, '0') 
				 + dt.Minute.ToString().PadLeft(2, '0') 
				 + dt.Second.ToString().PadLeft(2, '0') ;
		}

		public static DateTime DtFromPDS (string sDate)
		{
			try
			{
				// Accepts 8 characters as a date only; any other length is read as a full
				// 14-character date-time, and any failure becomes a BAError.
				return sDate.Length == 8 
					? new DateTime (int.Parse(sDate.Substring(0, 4)), int.Parse(sDate.Substring(4, 2)), int.Parse(sDate.Substring(6, 2)))
					: new DateTime (int.Parse(sDate.Substring(0, 4)), int.Parse(sDate.Substring(4, 2)), int.Parse(sDate.Substring(6, 2)),
						int.Parse(sDate.Substring(8, 2)), int.Parse(sDate.Substring(10, 2)), int.Parse(sDate.Substring(12, 2))
					) ;
			}
			catch ( Exception ) { throw new BAError("Error parsing PDS date string \""+sDate+"\""); }
		}
		#endregion

		static readonly CultureInfo s_cultureEn = null;
		static Util ()
		{
			// A specific culture is created so the separator can be changed without affecting
			// shared culture objects.
			s_cultureEn = CultureInfo.CreateSpecificCulture("en-US");
			s_cultureEn.DateTimeFormat.DateSeparator = "/";
		}
	}
}
