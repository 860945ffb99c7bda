<%@ Page Language="C#" MasterPageFile="~/ClearMaster.master" Inherits="GALTARIA.Area" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
  <% if (CanShow) { %>
  <form id="Form1" runat="server">
    <asp:Panel ID="divError" runat="server" Visible="false" CssClass="alert alert-error"><asp:Label ID="ErrorLabel" runat="server" /></asp:Panel>
    <p>Имя: <asp:TextBox ID="DBName" runat="server" /> Адрес: <asp:TextBox ID="HostName" runat="server" />
      Шаблон: <asp:DropDownList ID="TemplateList" runat="server" />
      <asp:Button ID="AddArea" runat="server" Text="Добавить" OnClick="AddAreaClick" />
      <asp:Button ID="RefreshButton" runat="server" Text="Обновить" OnClick="OnClick" /></p>
    <asp:SqlDataSource ID="areaSDS" runat="server" ConnectionString="<%$ ConnectionStrings:AsystAreaConnectionString %>"
      SelectCommand="SELECT AreaId, name, dbName, host, ConnectionString FROM Area ORDER BY name"
      UpdateCommand="UPDATE Area SET name = @name, host = @host WHERE AreaId = @AreaId"
      DeleteCommand="DELETE FROM Area WHERE AreaId = @AreaId">
      <UpdateParameters><asp:Parameter Name="name" /><asp:Parameter Name="host" /><asp:Parameter Name="AreaId" /></UpdateParameters>
      <DeleteParameters><asp:Parameter Name="AreaId" /></DeleteParameters>
    </asp:SqlDataSource>
    <asp:GridView ID="GridView1" runat="server" DataSourceID="areaSDS" DataKeyNames="AreaId" AutoGenerateColumns="false"
      OnRowDeleting="GridView1_OnRowDeleting" OnRowDeleted="GridView1_OnRowDeleted" OnRowEditing="GridView1_OnRowEditing" OnRowUpdating="GridView1_OnRowUpdating" OnRowUpdated="GridView1_OnRowUpdated">
      <Columns>
        <asp:BoundField DataField="name" HeaderText="Имя" />
        <asp:BoundField DataField="host" HeaderText="Адрес" />
        <asp:BoundField DataField="dbName" HeaderText="База" ReadOnly="true" />
        <asp:BoundField DataField="ConnectionString" HeaderText="Строка подключения" ReadOnly="true" Visible="false" />
        <asp:CommandField ShowDeleteButton="true" />
        <asp:CommandField ShowEditButton="true" />
      </Columns>
    </asp:GridView>
  </form>
  <% } %>
</asp:Content>
