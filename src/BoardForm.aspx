<%@ Page Language="C#" MasterPageFile="~/ClearMaster.master" Inherits="GALTARIA.BoardForm" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
</asp:Content>
