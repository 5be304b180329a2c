<%@ Control Language="C#" Inherits="BAUtilWeb.PeriodControl" %>
<p>PDS date: <asp:TextBox id="edDate" runat="server" Text="20041231093000" />
   to <asp:TextBox id="edTo" runat="server" Text="20050105" /></p>
<p>Date: <asp:Label id="lblDate" runat="server" EnableViewState="false" />, English: <asp:Label id="lblDateEn" runat="server" EnableViewState="false" /></p>
<p>Period: <asp:Label id="lblPeriod" runat="server" EnableViewState="false" /></p>
<p>Error: <asp:Label id="lblError" runat="server" EnableViewState="false" /></p>
<p>Control session expired: <asp:Label id="lblExpired" runat="server" /></p>
