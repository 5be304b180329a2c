<%@ Page Language="C#" Inherits="BAUtilWeb.DefaultPage" %>
<%@ Register TagPrefix="ba" TagName="Period" Src="Period.ascx" %>
<html>
<head><title>BAUtil example</title></head>
<body>
<form id="frm" runat="server">
  <p>Words: <asp:TextBox id="edWords" runat="server" Text="pear, apple; plum,,apple" />
     Select value: <asp:TextBox id="edValue" runat="server" Text="1" />
     Select title: <asp:TextBox id="edTitle" runat="server" Text="plum" />
     <asp:Button id="butPost" runat="server" Text="Post back" /></p>
  <p>Tokens: <asp:Label id="lblTokens" runat="server" /></p>
  <p>Joined: <asp:Label id="lblJoined" runat="server" /></p>
  <p>List: <asp:DropDownList id="lstWords" runat="server" />
     selected by value: <asp:Label id="lblByValue" runat="server" />,
     by title: <asp:Label id="lblByTitle" runat="server" /></p>
  <p>Page session expired: <asp:Label id="lblExpired" runat="server" /></p>
  <p>Requests: <asp:Label id="lblRequests" runat="server" />; previous words: <asp:Label id="lblPrevWords" runat="server" /></p>
  <ba:Period id="period" runat="server" />
</form>
</body>
</html>
