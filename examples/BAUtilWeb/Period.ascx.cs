using System;
using System.Web.UI.WebControls;
using BAUtil;

namespace BAUtilWeb
{
	/// <summary> The example's user control: a PDS date shown both ways and a query period. </summary>
	public class PeriodControl : BAControl
	{
		protected TextBox edDate, edTo;
		protected Label lblDate, lblDateEn, lblPeriod, lblError, lblExpired;

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			lblExpired.Text = IsSessionExpired.ToString();
			try
			{
				DateTime dt = Util.DtFromPDS(edDate.Text);
				lblDate.Text = Util.DtToStr(dt, true);
				lblDateEn.Text = Util.DtToStrEn(dt, true);
				object oFrom, oTo;
				DBUtil.GetQueryPeriod(edDate.Text, edTo.Text, out oFrom, out oTo);
				lblPeriod.Text = Util.ToText(oFrom) + " - " + Util.ToText(oTo);
			}
			catch (BAError x)
			{
				x.LogError(true);
				lblError.Text = Server.HtmlEncode(x.Message);
			}
		}
	}
}
