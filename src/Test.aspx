<%@ Page Language="C#" Inherits="GALTARIA.Test" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8" /><title>Test</title></head>
<body><%= HTMLString %></body></html>
