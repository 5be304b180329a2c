/*
 * Tests the BAUtil helpers: the Tokenizer, PDS and display date formats, query periods, XML
 * lookups in their strict and default forms, small string helpers, and Logger together with
 * BAError. The class is in the Logger collection because Logger.LOG_FILE is static state that the
 * logger test sets and clears.
 */
using System;
using System.IO;
using System.Xml;
using BAUtil;
using Xunit;

namespace Tests
{
	[Collection("Logger")]
	public class BAUtilTests
	{
		[Fact]
		public void TokenizerSkipsLeadingRepeatedAndTrailingDelimiters()
		{
			// Leading, repeated and trailing delimiters yield no empty tokens, and Next keeps
			// returning null once the tokens are used up.
			Tokenizer t = new Tokenizer(",,a,;b;,c,", ",;");
			Assert.Equal("a", t.Next());
			Assert.Equal("b", t.Next());
			Assert.Equal("c", t.Next());
			Assert.Null(t.Next());
			Assert.Null(t.Next());
			Assert.Equal(new[] {"a", "b", "c"}, Tokenizer.GetTokens(";a,,b;c;;", ",;"));
			Assert.Empty(Tokenizer.GetTokens(",,", ","));
			Assert.Equal("a, b", Tokenizer.ComposeList(new[] {"a", "b"}, ", "));
			Assert.Equal("", Tokenizer.ComposeList(new string[0], ","));
		}

		[Fact]
		public void PdsDatesOfBothLengthsAndBadStrings()
		{
			DateTime dt = new DateTime(2004, 3, 5, 9, 7, 0);
			Assert.Equal("20040305090700", Util.Dt2PDS(dt));
			Assert.Equal(dt, Util.DtFromPDS("20040305090700"));
			// Eight digits read as a date at midnight and fourteen as a date and time, e.g.
			// 20040305090700 is 5 March 2004 09:07:00. A non-digit or any other length throws
			// BAError.
			Assert.Equal(dt.Date, Util.DtFromPDS("20040305"));
			Assert.Throws<BAError>(() => Util.DtFromPDS("2004x305"));
			Assert.Throws<BAError>(() => Util.DtFromPDS("200403"));
			Assert.Equal("", DBUtil.DtToPDS(DBNull.Value));
			Assert.Equal("3/5/2004", Util.DtToStrEn(dt));
			Assert.Equal(dt, Util.DtFromStrEn("3/5/2004 09:07", true));
			Assert.Equal("05.03.2004 09:07", Util.DtToStr(dt, true));
		}

		[Fact]
		public void QueryPeriodCoversTheWholeLastDayAndLeavesEmptyEndsNull()
		{
			object from, to;
			// The start keeps only its date although it carries 12:00, and the end, given as a
			// date only, reaches past 23:59:59 of that day, so the whole last day is covered.
			DBUtil.GetQueryPeriod("20040305120000", "20040306", out from, out to);
			Assert.Equal(new DateTime(2004, 3, 5), from);
			Assert.Equal(new DateTime(2004, 3, 6), ((DateTime)to).Date);
			Assert.True(((DateTime)to).TimeOfDay > new TimeSpan(23, 59, 59));
			DBUtil.GetQueryPeriod(null, "", out from, out to);
			Assert.Equal(DBNull.Value, from);
			Assert.Equal(DBNull.Value, to);
		}

		[Fact]
		public void XmlHelpersStrictAndDefaultPaths()
		{
			Assert.Equal("Привет <&>", Util.XmlDecode(Util.XmlEncode("Привет <&>")));
			Assert.Equal("", DBUtil.ToPDS(DBNull.Value, false));
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<r a='1'><x>t</x><y><z>deep</z></y></r>");
			XmlNode r = doc.DocumentElement;
			Assert.Equal("1", Util.GetXmlAttr(r, "a"));
			Assert.Equal("", Util.GetXmlAttr(r, "b", false));
			Assert.Throws<BAError>(() => Util.GetXmlAttr(r, "b"));
			Assert.Equal("y", Util.GetXmlSubnode(r, "y").Name);
			Assert.Null(Util.GetXmlSubnode(r, "w", false));
			Assert.Throws<BAError>(() => Util.GetXmlSubnode(r, "w"));
			Assert.Equal("deep", Util.GetXmlText(r, "y/z"));
			Assert.Equal("none", Util.GetXmlText(r, "w", "none"));
			Assert.Throws<BAError>(() => Util.GetXmlText(r, "w"));
			// Each index is the position among r's children of the name asked for, in the order
			// asked: y is child 1 and x is child 0.
			Assert.Equal(new[] {1, 0}, Util.SubnodeIndices(r, "y", "x"));
			Assert.Throws<Exception>(() => Util.SubnodeIndex(r, "w"));
			Assert.Equal("12", Util.StripSPSLookupField("12;#Name"));
			// The text before ;# is kept. Without the separator, or on null, the result is empty.
			Assert.Equal("", Util.StripSPSLookupField("12"));
			Assert.Equal("", Util.StripSPSLookupField(null));
			Assert.True(Util.IsEmpty("  ", true));
			Assert.False(Util.IsEmpty("  "));
			Assert.Equal(2, Util.CountSym("a.b.", '.'));
		}

		[Fact]
		public void LoggerWritesToLogFileAndBAErrorLogsOnceWithoutNesting()
		{
			string file = Path.GetTempFileName();
			try
			{
				Logger.LOG_FILE = null;
				Assert.Throws<BAError>(() => Logger.LogInfo("x"));
				Logger.LOG_FILE = file;
				Logger.LogInfo("hello");
				BAError inner = new BAError("inner");
				// Constructing a BAError with an inner BAError and true as the third argument
				// throws that same inner object rather than a new outer error.
				BAError thrown = Assert.Throws<BAError>(() => new BAError("outer", inner, true));
				Assert.Same(inner, thrown);
				inner.LogError(false);
				BAError.LogError(new InvalidOperationException("boom"));
				// Entries are separated by CRLF. The first one ends with a space and the logged
				// text, so something precedes the text on its line.
				string[] lines = File.ReadAllText(file).Split(new[] {"\r\n"}, StringSplitOptions.None);
				Assert.EndsWith(" hello", lines[0]);
				// Each message is found exactly once in the file.
				Assert.Equal(1, CountOf(File.ReadAllText(file), "message: inner"));
				Assert.Equal(1, CountOf(File.ReadAllText(file), "message: boom"));
			}
			finally
			{
				Logger.LOG_FILE = null;
				File.Delete(file);
			}
		}

		static int CountOf(string s, string part)
		{
			return s.Split(new[] {part}, StringSplitOptions.None).Length - 1;
		}
	}
}
