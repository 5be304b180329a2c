/*
 * Splits a string into tokens at any of a set of delimiter characters, skipping runs of delimiters
 * so no empty token comes out. An instance returns one token per Next call and keeps its place in
 * m_nStart. GetTokens splits the whole string at once, and ComposeList joins tokens with one
 * delimiter.
 */
using System;
using System.Collections;

/// <summary> Class for splitting a string into tokens </summary>
namespace BAUtil
{
	public class Tokenizer
	{
		public Tokenizer(string sStr, string sDelims)
		{
			m_sStr = sStr;
			m_sDelims = sDelims;
			m_aDelims = sDelims.ToCharArray();
		}

		//Returns next token, going left to right, or null in case it was the last token
		public string Next ()
		{
			if ( m_nStart>=m_sStr.Length ) return null;
			int nNext = m_sStr.IndexOfAny(m_aDelims, m_nStart);
			if ( nNext==-1 ) nNext = m_sStr.Length;
			// Only a delimiter at index 0 can be found here, since every later position has
			// already passed missDelims; it is skipped and the search is retried.
			if ( m_nStart==0 && nNext==0 )
			{
				m_nStart++;
				missDelims();
				return Next();
			}
			string sToken = m_sStr.Substring(m_nStart, nNext-m_nStart);
			m_nStart = nNext+1;
			missDelims();
			return sToken;
		}

		void missDelims()
		{
			while ( m_nStart < m_sStr.Length &&
					m_sDelims.IndexOf(m_sStr[m_nStart])!=-1 ) m_nStart++ ;
		}

		/// <summary> Splits a string into an array </summary>
		public static string [] GetTokens (string sStr, string sDelims)
		{
			char [] aDelims = sDelims.ToCharArray ();
			ArrayList list = new ArrayList (sStr.Length);
			int nStart = 0;
			while ( nStart<sStr.Length )
			{
				while ( nStart<sStr.Length && sDelims.IndexOf(sStr[nStart])!=-1 ) nStart++;
				if ( nStart==sStr.Length ) break;
				// nStart is not a delimiter, so the search begins one past it; "a,,b" with ","
				// yields "a" and "b".
				int nEnd = sStr.IndexOfAny (aDelims, nStart+1);
				if ( nEnd==-1 ) nEnd = sStr.Length;
				list.Add (sStr.Substring(nStart, nEnd-nStart));
				nStart = nEnd+1;
			}
			return (string[]) list.ToArray(typeof(string));
		}

		public static string ComposeList (string [] aTokens, string sDelim)
		{
			string sRes = "";
			foreach ( string s in aTokens ) sRes += s+sDelim;
			// Each token was given a trailing delimiter, and the last one is cut off; a null
			// delimiter adds nothing, so nothing is cut.
			int nDelimLen = sDelim == null ? 0 : sDelim.Length;
			return sRes=="" ? sRes : sRes.Substring(0, sRes.Length-nDelimLen);
		}

		string m_sStr = null;
		string m_sDelims = null;
		char [] m_aDelims = null;
		int m_nStart = 0;
	}
}
