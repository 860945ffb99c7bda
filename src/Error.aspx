<%@ Page Language="C#" MasterPageFile="~/ClearMaster.master" Inherits="GALTARIA.Error" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <div class="alert alert-error">
    <h3>Ошибка</h3>
    <p><%= HttpUtility.HtmlEncode(Request.QueryString["err"] ?? Request.QueryString["aspxerrorpath"]) %></p>
  </div>
</asp:Content>
