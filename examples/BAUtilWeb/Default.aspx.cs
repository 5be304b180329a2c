/*
 * Counts requests and remembers the previous entry of the words box across postbacks, then shows
 * the words split on commas, semicolons and spaces, both one token at a time and as a whole array,
 * and joined again. It also fills the list with the tokens and selects an item first by value,
 * then by title. Fields marked VSStored are loaded in OnLoad and saved back in OnPreRender, so any
 * change made between the two reaches the next request.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Web.UI.WebControls;
using BAUtil;

namespace BAUtilWeb
{
	/// <summary> The example's page: words split and joined, a list filled and selected, two view state fields. </summary>
	public class DefaultPage : BAPage
	{
		protected TextBox edWords, edValue, edTitle;
		protected DropDownList lstWords;
		protected Label lblTokens, lblJoined, lblByValue, lblByTitle, lblExpired, lblRequests, lblPrevWords;

		// Fields kept in view state; protected, since the page ASP.NET compiles derives from this class.
		[VSStored] protected int m_nRequests;
		[VSStored] protected string m_sPrevWords;

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Logger.LogInfo throws while LOG_FILE is null, as the tests show, so the path is set
			// before the postback is logged below.
			Logger.LOG_FILE = Server.MapPath(ConfigurationManager.AppSettings["LogFile"]);
			lblExpired.Text = IsSessionExpired.ToString();

			vsLoadFields();
			m_nRequests++;
			lblRequests.Text = m_nRequests.ToString();
			// Loaded before it is overwritten, so the label shows the words of the previous
			// request; saving at once keeps the current words for the next one.
			vsLoadField("m_sPrevWords");
			lblPrevWords.Text = Server.HtmlEncode(m_sPrevWords);
			m_sPrevWords = edWords.Text;
			vsSaveField("m_sPrevWords");
			if (IsPostBack) Logger.LogInfo("Postback " + m_nRequests + ", words: " + edWords.Text);

			string[] aTokens = Tokenizer.GetTokens(edWords.Text, ",; ");
			Tokenizer tokenizer = new Tokenizer(edWords.Text, ",; ");
			string sTokens = "";
			for (string s = tokenizer.Next(); s != null; s = tokenizer.Next()) sTokens += "[" + s + "]";
			lblTokens.Text = Server.HtmlEncode(sTokens);
			lblJoined.Text = Server.HtmlEncode(Tokenizer.ComposeList(aTokens, " | "));

			Hashtable htWords = new Hashtable();
			// Keys are 1-based positions, e.g. "a b" gives 1→a and 2→b, and edValue selects by
			// these keys.
			for (int i = 0; i < aTokens.Length; i++) htWords[(i + 1).ToString()] = aTokens[i];
			Util.FillByHashlist(lstWords.Items, htWords, true);
			Util.SelectListItem(lstWords.Items, edValue.Text);
			lblByValue.Text = Server.HtmlEncode(lstWords.SelectedItem.Text);
			Util.SelectListTitle(lstWords.Items, edTitle.Text);
			lblByTitle.Text = Server.HtmlEncode(lstWords.SelectedItem.Value);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			vsSaveFields();
		}
	}
}
