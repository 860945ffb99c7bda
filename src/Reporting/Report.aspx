<%@ Page Language="C#" Inherits="GALTARIA.Reporting.ReportView" %>
<%@ Register Assembly="Microsoft.Reporting.WebForms" Namespace="Microsoft.Reporting.WebForms" TagPrefix="rsweb" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title></title>
  <% foreach (var css in CssFiles) { %><link rel="stylesheet" href="<%= css %>" /><% } %>
  <% foreach (var js in JsFiles) { %><script type="text/javascript" src="<%= js %>"></script><% } %>
</head>
<body>
  <%= Body %>
  <form id="reportForm" runat="server">
    <div class="parameters<%= IsCollapsed ? " collapsed" : "" %>" data-select-all="<%= SelectAll %>" data-selected-all="<%= SelectedAll %>" data-select-count="<%= SelectCount %>" data-nothing-found="<%= NothingFound %>">
      <% if (Parameters != null) foreach (var p in Parameters) { if (HiddenFields.Contains(p.Name.ToLower())) continue; %>
        <div class="parameter"><label for="<%= p.Name %>"><%= HttpUtility.HtmlEncode(p.Prompt) %></label> <%= RenderParameterControl(p) %>
          <% if (parameterValidationResult != null && parameterValidationResult.Errors.ContainsKey(p.Name)) { %><span class="error"><%= HttpUtility.HtmlEncode(parameterValidationResult.Errors[p.Name]) %></span><% } %>
        </div>
      <% } %>
      <asp:Button ID="update1" runat="server" OnClick="update_OnClick" />
    </div>
    <rsweb:ReportViewer ID="ReportViewer1" runat="server" OnReportRefresh="ReportViewer1_ReportRefresh" />
  </form>
</body>
</html>
