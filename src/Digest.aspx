<%@ Page Language="C#" MasterPageFile="~/ClearMaster.master" Inherits="GALTARIA.Digest" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
</asp:Content>
