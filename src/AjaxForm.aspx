<%@ Page Language="C#" Inherits="GALTARIA.AjaxForm" %>
<%= CardCSS %><%= CardJS %>
<%= Body %>
