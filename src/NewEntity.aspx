<%@ Page Language="C#" MasterPageFile="~/ClearMaster.master" Inherits="GALTARIA.NewEntity" %>
<asp:Content ContentPlaceHolderID="head" runat="server">
  <%= CardCSS %><%= CardJS %>
</asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %><%= resultText %>
</asp:Content>
