<%@ Page Language="C#" MasterPageFile="~/FluidMaster.master" Inherits="GALTARIA.EntityAutoForm" %>
<asp:Content ContentPlaceHolderID="head" runat="server">
  <%= CardCSS %><%= CardJS %>
</asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
</asp:Content>
