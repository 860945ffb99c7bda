<%@ Page Language="C#" MasterPageFile="~/Admin.Master" Inherits="GALTARIA._adminka" %>
<asp:Content ContentPlaceHolderID="head" runat="server">
  <%= ViewCSS %><%= ViewJS %>
</asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %><%= SpecBody %>
  <script type="text/template" id="file-template"><%= str1 %> <%= str2 %> <%= str3 %></script>
</asp:Content>
