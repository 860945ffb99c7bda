<%@ Page Language="C#" MasterPageFile="~/ClearMaster.master" Inherits="GALTARIA.ProfilePage" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
  <table class="table local-profile"><%= ttTable %></table>
  <script type="text/javascript"><%= JSString %></script>
</asp:Content>
