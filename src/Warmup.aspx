<%@ Page Language="C#" Inherits="GALTARIA.WarmUp" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8" /><title>Warm-up</title></head>
<body><%= Body %><%= HTMLString %></body></html>
