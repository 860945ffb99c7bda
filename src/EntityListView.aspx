<%@ Page Language="C#" MasterPageFile="~/FluidMaster.master" Inherits="GALTARIA.EntityListView" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
</asp:Content>
