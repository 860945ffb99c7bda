<%@ Page Language="C#" MasterPageFile="~/FluidMaster.master" Inherits="GALTARIA.AccessMatrixPage" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder" runat="server">
  <%= Body %>
  <ul class="entity-menu"><li class="current"><%= CurrentEntityHtml %></li><%= EntityListHtml %></ul>
  <ul class="phase-menu"><li class="current"><%= CurrentPhaseHtml %></li><%= PhaseListHtml %></ul>
  <ul class="rule-menu"><li class="current"><%= CurrentRuleHtml %></li><%= RuleListHtml %></ul>
  <select id="entitySelect"><%= entitySelectHtml %></select>
  <select id="reviewSelect"><%= reviewHtml %></select>
  <table class="table access-matrix"><%= TableHtml %></table>
  <script type="text/javascript"><%= jsData %></script>
</asp:Content>
