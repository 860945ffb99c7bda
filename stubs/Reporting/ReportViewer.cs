// Stand-in for Microsoft.Reporting.WebForms (the report viewer). The real renderer is not
// rebuilt: this viewer loads a definition, keeps its data sources and parameters and shows each
// data table plainly, as an HTML table in the page and as comma-separated text for an export.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Reporting.WebForms
{
    public class ReportViewer : WebControl
    {
        public ReportViewer()
        {
            LocalReport = new LocalReport();
            ShowReportBody = true;
        }

        public LocalReport LocalReport { get; private set; }
        public bool ShowReportBody { get; set; }

        public event CancelEventHandler ReportRefresh;

        public void Refresh()
        {
            if (ReportRefresh != null)
                ReportRefresh(this, new CancelEventArgs());
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (ShowReportBody)
                writer.Write(LocalReport.RenderHtml());
        }
    }

    public class LocalReport
    {
        private readonly Dictionary<string, byte[]> _subreports = new Dictionary<string, byte[]>();
        private byte[] _definition;

        public LocalReport()
        {
            DataSources = new Collection<ReportDataSource>();
            Parameters = new List<ReportParameter>();
        }

        public string DisplayName { get; set; }
        public bool EnableHyperlinks { get; set; }
        public bool EnableExternalImages { get; set; }
        public Collection<ReportDataSource> DataSources { get; private set; }
        public List<ReportParameter> Parameters { get; private set; }

        public event SubreportProcessingEventHandler SubreportProcessing;

        /// <summary>The viewer runs nothing outside the site, so there is no sandbox to set up.</summary>
        public void SetBasePermissionsForSandboxAppDomain(PermissionSet permissions)
        {
            if (permissions == null)
                throw new ArgumentNullException("permissions");
        }

        /// <summary>
        /// Only keeps the bytes and never parses them, so output shows the data sources alone,
        /// unlike Microsoft's LocalReport, which lays the report out from this definition.
        /// </summary>
        public void LoadReportDefinition(Stream definition)
        {
            using (var copy = new MemoryStream())
            {
                definition.CopyTo(copy);
                _definition = copy.ToArray();
            }
        }

        public void LoadSubreportDefinition(string name, Stream definition)
        {
            using (var copy = new MemoryStream())
            {
                definition.CopyTo(copy);
                _subreports[name] = copy.ToArray();
            }
        }

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                // Any name is accepted and replaces an earlier value of that name, where
                // Microsoft's control rejects a name the definition does not declare.
                Parameters.RemoveAll(p => p.Name == parameter.Name);
                Parameters.Add(parameter);
            }
        }

        public ReportParameterInfoCollection GetParameters()
        {
            // Lists only what SetParameters was given, with MultiValue taken from the count of
            // values, where Microsoft's control lists the parameters the definition declares.
            return new ReportParameterInfoCollection(Parameters.Select(p => new ReportParameterInfo(p.Name, p.Values.Cast<string>().ToList())).ToList());
        }

        /// <summary>The data sources of every subreport, asked for through SubreportProcessing.</summary>
        private IEnumerable<ReportDataSource> SubreportSources()
        {
            foreach (var subreport in _subreports)
            {
                var dataSetNames = System.Xml.Linq.XDocument.Load(new MemoryStream(subreport.Value)).Descendants()
                    .Where(d => d.Name.LocalName == "DataSet" && d.Attribute("Name") != null).Select(d => d.Attribute("Name").Value).ToList();
                // Raised once per loaded subreport each time output is built, with the main
                // report's parameters, where Microsoft's control raises it for each subreport
                // instance with that instance's parameters.
                var e = new SubreportProcessingEventArgs(subreport.Key, dataSetNames, GetParameters());
                if (SubreportProcessing != null)
                    SubreportProcessing(this, e);
                foreach (var source in e.DataSources)
                    yield return source;
            }
        }

        private IEnumerable<DataTable> Tables()
        {
            // Only DataTable values are shown; other values the Microsoft control takes, such as a
            // list of objects, are left out.
            return DataSources.Concat(SubreportSources()).Select(s => s.Value).OfType<DataTable>();
        }

        internal string RenderHtml()
        {
            var html = new StringBuilder("<div class='report'><h2>" + HttpUtility.HtmlEncode(DisplayName) + "</h2>");
            foreach (var table in Tables())
            {
                html.Append("<table class='table'><tr>");
                foreach (DataColumn column in table.Columns)
                    html.Append("<th>" + HttpUtility.HtmlEncode(column.ColumnName) + "</th>");
                html.Append("</tr>");
                foreach (DataRow row in table.Rows)
                    html.Append("<tr>" + string.Concat(row.ItemArray.Select(v => "<td>" + HttpUtility.HtmlEncode(Convert.ToString(v)) + "</td>")) + "</tr>");
                html.Append("</table>");
            }
            return html.Append("</div>").ToString();
        }

        private static string Csv(object value)
        {
            var text = Convert.ToString(value);
            return text.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        /// <summary>Every data table as comma-separated text, whatever the format asked for.</summary>
        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding, out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            var text = new StringBuilder();
            foreach (var table in Tables())
            {
                text.AppendLine(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))));
                foreach (DataRow row in table.Rows)
                    text.AppendLine(string.Join(",", row.ItemArray.Select(Csv)));
                text.AppendLine();
            }
            mimeType = "text/csv";
            encoding = "utf-8";
            fileNameExtension = "csv";
            streams = new string[0];
            warnings = new Warning[0];
            return Encoding.UTF8.GetBytes(text.ToString());
        }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, object dataSourceValue)
        {
            Name = name;
            Value = dataSourceValue;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ReportParameter
    {
        public ReportParameter(string name, params string[] values)
        {
            Name = name;
            Values = new System.Collections.Specialized.StringCollection();
            Values.AddRange(values);
        }

        public string Name { get; set; }
        public System.Collections.Specialized.StringCollection Values { get; private set; }
    }

    public class ReportParameterInfo
    {
        public ReportParameterInfo(string name, IList<string> values)
        {
            Name = name;
            Values = values;
            MultiValue = values.Count > 1;
        }

        public string Name { get; private set; }
        public IList<string> Values { get; private set; }
        public bool MultiValue { get; private set; }
    }

    public class ReportParameterInfoCollection : ReadOnlyCollection<ReportParameterInfo>
    {
        public ReportParameterInfoCollection(IList<ReportParameterInfo> list) : base(list) { }
    }

    public class Warning
    {
        public string Message { get; set; }
    }

    public delegate void SubreportProcessingEventHandler(object sender, SubreportProcessingEventArgs e);

    public class SubreportProcessingEventArgs : EventArgs
    {
        public SubreportProcessingEventArgs(string reportPath, IList<string> dataSourceNames, ReportParameterInfoCollection parameters)
        {
            ReportPath = reportPath;
            DataSourceNames = dataSourceNames;
            Parameters = parameters;
            DataSources = new List<ReportDataSource>();
        }

        public string ReportPath { get; private set; }
        public IList<string> DataSourceNames { get; private set; }
        public ReportParameterInfoCollection Parameters { get; private set; }
        public IList<ReportDataSource> DataSources { get; private set; }
    }
}
