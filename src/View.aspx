<%@ Page Language="C#" MasterPageFile="~/FluidMaster.master" Inherits="GALTARIA.BrowseView" %>
<asp:Content ContentPlaceHolderID="head" runat="server">
  <% if (!IsNoCSSJS) { %><%= ViewCSS %><%= ViewJS %><% } %>
</asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
</asp:Content>
