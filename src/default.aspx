<%@ Page Language="C#" MasterPageFile="~/FluidMaster.master" Inherits="GALTARIA._default" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
</asp:Content>
