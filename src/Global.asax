<%@ Application Inherits="GALTARIA.Global" Language="C#" %>
