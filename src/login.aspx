<%@ Page Language="C#" Inherits="GALTARIA.login" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>Вход</title></head>
<body>
  <form id="loginForm" runat="server">
    <asp:Label ID="InvalidPassword" runat="server" CssClass="alert alert-error" />
    <p>Пользователь: <input id="UserName" type="text" runat="server" /></p>
    <p>Пароль: <input id="UserPassword" type="password" runat="server" /></p>
    <p><asp:CheckBox ID="PersistCookie" runat="server" Text="Запомнить" /></p>
    <p>
      <asp:Button ID="Button1" runat="server" Text="Войти" OnClick="LoginSubmitButton_Click" />
      <asp:Button ID="CancelButton" runat="server" Text="Отмена" OnClick="CancelButton_Click" />
      <asp:Button ID="LogoutButton" runat="server" Text="Выйти" OnClick="LogoutButton_Click" />
    </p>
  </form>
</body>
</html>
