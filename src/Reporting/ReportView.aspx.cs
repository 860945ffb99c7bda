/*
 * Renders a stored report definition in a ReportViewer page. Page_Init reads localized labels and
 * request flags. Page_Load loads the current user's report rows for the route name, deserializes
 * them into a Report, resolves dependencies and prepares parameter values; on the first request it
 * shows a blank definition. Preparing parameters alternates between running dataset queries and
 * refreshing parameter lists until nothing is flagged. Refresh and update clicks repeat that
 * preparation and load the real definition, datasets and runtime parameters into the viewer, or
 * render the report straight into the response as a file when an export value names a supported
 * format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Services;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Reporting.WebForms;
using System.Text.RegularExpressions;
using PMPractice.Db;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using GALTARIA.Properties;
using PMPractice;

namespace GALTARIA.Reporting
{
    public class ReportView : BasePage, ISpeedtestInfo
    {
        /// <summary>
        /// Localized UI strings, filled in Page_Init by replacing ##...## placeholders through
        /// MultiLanguageUtils.
        /// </summary>
        protected String SelectAll;
        protected String NothingFound;
        protected string SelectedAll;
        protected string SelectCount;
        protected string Update;
        /// <summary>
        /// Set only by update_OnClick; it lets the main-report ProcessDataSet query datasets that
        /// HardApply would otherwise hold back.
        /// </summary>
        protected bool ApplyPress = false;
		/// <summary>
		/// When true, datasets that no parameter depends on are not queried until the update button
		/// is pressed, and ReportRefresh does nothing; RedefineHardApply decides it on each
		/// request.
		/// </summary>
		public bool HardApply;
        protected Button update1;
        protected ReportViewer ReportViewer1;
        /// <summary>
        /// Stylesheet URLs for the report; created empty in Page_Init, which runs before Page_Load,
        /// and filled by LoadReport from rows marked ReportingCSS.
        /// </summary>
        protected List<String> CssFiles
        {
            get;
            set;
        }
        /// <summary>
        /// Script URLs for the report; created empty in Page_Init and filled by LoadReport from
        /// rows marked ReportingJs.
        /// </summary>
        protected List<String> JsFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Lower-cased names from the comma-separated Hidden request value; an empty list when that
        /// value is missing or empty.
        /// </summary>
        protected List<String> HiddenFields
        {
            get;
            set;
        }

        /// <summary>
        /// True only when the Collapsed request value is exactly "true".
        /// </summary>
        protected bool IsCollapsed
        {
            get;
            set;
        }

        /// <summary>
        /// Parameters shown as inputs: those that are not hidden and have a non-empty prompt.
        /// Page_Load sets this after preparation.
        /// </summary>
        protected List<ReportParameter> Parameters { get; set; }

        /// <summary>
        /// Set in Page_Load and shared by the click, refresh and subreport handlers and by the
        /// main-report ProcessDataSet.
        /// </summary>
        protected Report Report { get; set; }

        /// <summary>
        /// Turned on by debug=true in the request; makes both ProcessDataSet overloads log each
        /// command and its parameter values.
        /// </summary>
        protected bool IsDebug { get; set; }

        /// <summary>
        /// Result of the date checks from the last full load; FillReportViewer replaces it before
        /// runtime parameters are set.
        /// </summary>
        protected ParameterValidationResult parameterValidationResult { get; set; }

        /// <summary>
        /// Runs before Page_Load, so the lists created here already exist when LoadReport adds to
        /// them.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            base.Page_Init(sender, e);

            // Language must be set up before any ##...## placeholder below is replaced.
            MultiLanguageUtils.Init(Context, Session);

            var requestData = Request.Params;
            
            var hidden = requestData["Hidden"];
            SelectAll = MultiLanguageUtils.ReplaceSubstring("##ReportingSelectAll##");
            SelectedAll = MultiLanguageUtils.ReplaceSubstring("##ReportingSelectedAll##");
            SelectCount = MultiLanguageUtils.ReplaceSubstring("##ReportingSelectedCount##");
            NothingFound = MultiLanguageUtils.ReplaceSubstring("##ReportingNotFound##");
            Update = MultiLanguageUtils.ReplaceSubstring("##ReportingRefresh##");
            update1.Text = Update;
            // The compare is case-sensitive, so Collapsed=True gives false, as does a missing
            // value.
            IsCollapsed = ((requestData["Collapsed"] ?? "false") == "true");
            IsDebug = Context.Request["debug"] == "true";

            CssFiles = new List<String>();
            JsFiles = new List<String>();
            HiddenFields = new List<string>();

            // Example: Hidden=Foo,Bar becomes ["foo","bar"]. Entries are not trimmed, so "a, b"
            // keeps the leading space in " b".
            if (!String.IsNullOrEmpty(hidden))
            {
                HiddenFields =
                    hidden.Split(',')
                         .Select(i => i.ToLower())
                        .ToList();

            }

            this.parameterValidationResult = new ParameterValidationResult();
            // Each subreport the local report processes gets its data through this handler.
            ReportViewer1.LocalReport.SubreportProcessing += OnSubreportProcessing;
        }

        /// <summary>
        /// Decides HardApply in a fixed priority. An export request turns it off; otherwise the
        /// report's ReportHardApply custom property is used; otherwise the application setting.
        /// </summary>
        protected void RedefineHardApply()
        {
            // An export must render its data at once, so nothing is held back when a supported
            // export format is requested.
            if (this.GetExportParameter() != null)
            {
                this.HardApply = false;
                return;
            }

            // SingleOrDefault throws if the report defines this property more than once.
            var configParam = this.Report.CustomProperties.SingleOrDefault(i => i.Name == "ReportHardApply");
            if (configParam != null)
            {
                bool manualParam;

                // "true" or "false" in any case is tried first. Otherwise an integer is accepted,
                // where 0 means false and any other number true, so "2" gives true. Any other text
                // throws ArgumentException, which Page_Load's catch turns into a redirect.
                if (!bool.TryParse(configParam.Value, out manualParam))
                {
                    int i;
                    if (int.TryParse(configParam.Value, out i))
                    {
                        this.HardApply = Convert.ToBoolean(i);
                        return;
                    }
                    throw new ArgumentException("cannot convert HardApplyParam");
                    
                }
                this.HardApply = manualParam;
                return;
                
            }
            this.HardApply = Settings.Default.ReportHardApply;
        }

        /// <summary>
        /// Order matters: the report must be loaded and its dependencies resolved before HardApply
        /// reads custom properties and before parameters are prepared. Parameters only has meaning
        /// after PrepareParameters.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                Report = LoadReport();
                Title = Report.Title;
                Report.ResolveDependencies();
                RedefineHardApply();
                PrepareParameters(Report);
                Parameters = Report.Parameters.Where(p => !p.Hidden && !String.IsNullOrEmpty(p.Prompt)).ToList();

                // A first request shows the blank placeholder definition, but an export request
                // still writes its file, because FillReportViewer handles export before the blank
                // load. Postbacks leave filling to the click and refresh handlers.
                if (!IsPostBack)
                {
                    FillReportViewer(Report, true);
                }
            }
            catch (Exception exc)
            {
                
                // Logging is best effort: any failure while writing the error is swallowed so that
                // the redirect below still happens.
                try
                {
                    if (Session.Active)
                    {
                        // Message, source, target site and stack trace of the exception and of its
                        // first inner exception are joined; for SQL errors the session's last
                        // query is appended.
                        var s = exc.Message + "\n" + exc.Source + "\n" + exc.TargetSite + "\n" + exc.StackTrace;
                        if (exc.InnerException != null)
                        {
                            s += exc.InnerException.Message + "\n" + exc.InnerException.Source + "\n" + exc.InnerException.TargetSite + "\n" + exc.InnerException.StackTrace;
                        }
                        if (exc is SqlException)
                        {
                            s = s + "\n" + Session.LastQuery;

                        }
                        DbLog.WriteError(Session, UserName, GetType().Name, s);
                        // Marks the exception as already written to the database log.
                        exc.Data["IsDbSaved"] = true;
                    }
                }
                catch
                {
                    
                }

                // Request path, site name and error message go to the error page as query values;
                // endResponse true ends the response here.
                Response.Redirect(String.Format("~/Reporting/Error.aspx?path={0}&appName={1}&err={2}", Request.Path, HostingEnvironment.SiteName, exc.Message), true);
                Context.ApplicationInstance.CompleteRequest();
                
                
            }
        }

        /// <summary>
        /// Page-level handler for exceptions not caught elsewhere. It logs the same details as
        /// Page_Load's catch but neither redirects nor clears the error.
        /// </summary>
        private void Page_Error(object sender, EventArgs e)
        {
            var exc = Server.GetLastError();
            try
            {
                if (Session.Active)
                {
                    var s = exc.Message + "\n" + exc.Source + "\n" + exc.TargetSite + "\n" + exc.StackTrace;
                    if (exc.InnerException != null)
                    {
                        s += exc.InnerException.Message + "\n" + exc.InnerException.Source + "\n" + exc.InnerException.TargetSite + "\n" + exc.InnerException.StackTrace;
                    }
                    if (exc is SqlException)
                    {
                        s = s + "\n" + Session.LastQuery;

                    }
                    DbLog.WriteError(Session, UserName, GetType().Name, s);
                    exc.Data["IsDbSaved"] = true;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Configures ReportViewer1's local report for the given Report. With isEmptyLoad true it
        /// loads the blank resource definition instead of the real one; an export request first
        /// renders the real report into the response.
        /// </summary>
        protected void FillReportViewer(Report report, bool isEmptyLoad)
        {
            this.ReportViewer1.LocalReport.SetBasePermissionsForSandboxAppDomain(new PermissionSet(PermissionState.Unrestricted));
            var localReport = ReportViewer1.LocalReport;
            localReport.DisplayName = report.Title;
            localReport.EnableHyperlinks = true;
            localReport.EnableExternalImages = true;

            // Data sources are cleared so that a reload does not keep tables from an earlier fill.
            localReport.DataSources.Clear();

            // Load sequence shared by export and full fill: the main definition, then each
            // subreport definition by name, one data source per dataset, then runtime parameters.
            Action loadReportToReportViewer = () =>
            {
                using (var definitionStream = new MemoryStream(report.Definition))
                {
                    definitionStream.Position = 0;
                    localReport.LoadReportDefinition(definitionStream);
                }

                report.Subreports.ForEach(subreport =>
                {
                    using (var subreportStream = new MemoryStream(subreport.Definition))
                    {
                        subreportStream.Position = 0;
                        // Subreports are registered under the Name set in LoadReport, which is the
                        // file name without extension. OnSubreportProcessing later matches that
                        // name against ReportPath.
                        localReport.LoadSubreportDefinition(subreport.Name, subreportStream);
                    }
                });

                foreach (var dataSet in report.DataSets)
                {
                    localReport.DataSources.Add(dataSet.ToReportDataSource());
                }

                // Date parameters are checked before being passed on. On any error, ShowReportBody
                // is set false and the lambda returns before SetParameters.
                var reportParameters = report.GetReportParameters();
                this.parameterValidationResult = this.ValidateRuntimeParameters(reportParameters);
                if (this.parameterValidationResult != null && this.parameterValidationResult.HasErrors)
                {
                    ReportViewer1.ShowReportBody = false;
                    return;
                }

                localReport.SetParameters(reportParameters.Select(p => p.ToRuntimeParameter()));
            };

            // Export path: the full definition is loaded whatever isEmptyLoad is, then rendered
            // with null device info, and the bytes are written as an attachment.
            var export = this.GetExportParameter();
            if (export != null)
            {
                loadReportToReportViewer();

                string mimeType;
                string encoding;
                string extension;
                string[] streamIds;
                Warning[] warnings;

                byte[] renderedBytes = ReportViewer1.LocalReport.Render(
                export,
                null,
                out mimeType,
                out encoding,
                out extension,
                out streamIds,
                out warnings);

                // Headers and length go out before the body. The file name is the report title
                // plus a timestamp and the extension the renderer returned.
                PrepareResponse(renderedBytes.Length, extension, Report.Title, mimeType);

                MemoryStream memoryStream = new MemoryStream(renderedBytes);
                memoryStream.CopyTo(Context.Response.OutputStream);


                // Flush and Close end the HTTP response, yet execution continues into the normal
                // fill below.
                Context.Response.Flush();
                Context.Response.Close();
            }

            // isEmptyLoad is true only in the first non-postback call from Page_Load; the click
            // and refresh handlers pass false.
            if (!isEmptyLoad)
            {
                loadReportToReportViewer();
            }
            else
            {
                // Resources.Blank holds a report definition used as the empty view until
                // parameters are applied.
                using (MemoryStream stream = new MemoryStream(Resources.Blank))
                {
                    localReport.LoadReportDefinition(stream);
                }
            }
            ReportViewer1.ShowReportBody = true;
        }

        /// <summary>
        /// Returns the raw export value when its lower-cased form is one of the five listed names,
        /// so PDF is accepted and passed to Render unchanged. A missing or unlisted value gives
        /// null, meaning no export.
        /// </summary>
        private string GetExportParameter()
        {
            var exportType = this.Context.Request["export"];
            if (string.IsNullOrEmpty(exportType))
            {
                return null;
            }

            if (new [] {"pdf", "word", "wordopenxml", "excel", "excelopenxml"}.Contains(exportType.ToLower()))
            {
                return exportType;
            }

            return null;
        }

        /// <summary>
        /// Only DateTime parameters are checked; the other listed types pass, and any other
        /// DataType throws ArgumentOutOfRangeException. A null or empty array gives an empty
        /// result.
        /// </summary>
        private ParameterValidationResult ValidateRuntimeParameters(ReportParameter[] reportParameters)
        {
            var result = new ParameterValidationResult();

            if (reportParameters == null || !reportParameters.Any())
            {
                return result;
            }

            foreach (var requiredParam in reportParameters)
            {
                switch (requiredParam.DataType)
                {
                    case DataTypeEnum.Integer:
                    case DataTypeEnum.Boolean:
                    case DataTypeEnum.Float:
                    case DataTypeEnum.String:
                        break;
                    case DataTypeEnum.DateTime:
                        var dateTime = new DateTime();
                        // A nullable date left blank is accepted without parsing.
                        if (requiredParam.Nullable && string.IsNullOrEmpty((string)requiredParam.Value))
                            break;

                        // Three day-first forms are tried in ru-RU culture: date only, date with
                        // hours and minutes, and date with seconds. A day-first value with time to
                        // the minute passes on the second try; a year-first ISO value fails all
                        // three.
                        if (!DateTime.TryParseExact((string)requiredParam.Value, "dd.MM.yyyy", new CultureInfo("ru-RU"), DateTimeStyles.None,out dateTime)
                            && !DateTime.TryParseExact((string)requiredParam.Value, "dd.MM.yyyy HH:mm", new CultureInfo("ru-RU"), DateTimeStyles.None,out dateTime)
                            && !DateTime.TryParseExact((string)requiredParam.Value, "dd.MM.yyyy HH:mm:ss", new CultureInfo("ru-RU"), DateTimeStyles.None,out dateTime))
                        {
                            // The error is keyed by parameter name and its message quotes the
                            // prompt. continue moves to the next parameter, so every bad date is
                            // collected, not just the first.
                            result.AddError(requiredParam.Name, string.Format("Недопустимое значение поля {0}. Введите дату в формате дд.мм.гггг или дд.мм.гггг чч:мм", requiredParam.Prompt));
                            continue;
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }                
            }

            return result;
        }

        /// <summary>
        /// Prepares a file download: it clears buffered content, sets MIME type, attachment name
        /// and length, disables caching, then flushes headers before the body is written.
        /// </summary>
        protected void PrepareResponse(long length, string ext, string filename, string mime)
        {
            Context.Response.ClearContent();
            Context.Response.ContentType = mime;
            // The name is title-timestamp.ext, URL-path-encoded with commas also escaped as %2C;
            // hh in the timestamp is the 12-hour clock.
            Context.Response.AddHeader("Content-Disposition",
                                       "attachment; filename=" +
                                       HttpUtility.UrlPathEncode(filename + "-" +
                                                                 DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss") +
                                                                 "." + ext).Replace(",", "%2C"));
            Context.Response.AddHeader("Content-Length", length.ToString());
            Context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Context.Response.Cache.SetLastModified(DateTime.Now.ToUniversalTime());
            Context.Response.Flush();
        }

        /// <summary>
        /// Builds HTML for one visible parameter: a select when both valid values and values exist,
        /// a checkbox for other Boolean parameters, otherwise a text input. A required marker span
        /// follows whenever nulls and blanks are both disallowed.
        /// </summary>
        protected string RenderParameterControl(ReportParameter parameter)
        {
            // Each option carries the encoded value. Its visible text has spaces turned into
            // &nbsp;, and its title is the encoded label with quote characters removed and
            // trimmed.
            Func<ParameterValue, string > renderOption =
                item => string.Format("<option value='{0}' title='{3}' {2}>{1}</option>\r\n",
                                      HttpUtility.HtmlAttributeEncode(item.Value),
                                      HttpUtility.HtmlEncode(item.Label).Replace(" ", "&nbsp;"),
                                      item.Selected ? "selected" : "",
                                      HttpUtility.HtmlEncode(item.Label).Replace("\"", "").Replace("'","").Trim());


            var builder = new StringBuilder();
            if (parameter.ValidValues != null && parameter.Values != null)
            {
                // Flag words such as multiple, required, empty, data-autoupdate and handupdate are
                // appended as bare attributes inside the opening select tag.
                builder.Append("<select width='95%' ")
                    .AppendFormat("class='parameter {1}' name='{0}' id='{0}'", parameter.Name, parameter.MultiValue ? "multiple" : "single");



                if (parameter.MultiValue)
                {
                    builder.Append(@"Multiple ");
                }

                if (!parameter.Nullable && !parameter.AllowBlank)
                {
                    builder.Append("required ");
                }

                // empty marks a parameter whose selection is null, not one with an empty
                // selection.
                if (parameter.SelectedValues == null)
                {
                    builder.Append("empty ");
                }

                // Single-value parameters get data-autoupdate when they feed dependent datasets
                // and are not marked unused in query, or when they are explicitly marked used in
                // query. Multi-value parameters with dependents that are not marked unused get
                // handupdate instead.
                if (parameter.DependentDataSets.Any() && !parameter.MultiValue && parameter.UsedInQuery != UsedInQueryEnum.False ||
                    !parameter.MultiValue && parameter.UsedInQuery == UsedInQueryEnum.True)
                {
                    builder.Append(@"data-autoupdate ");
                }
                else if (parameter.DependentDataSets.Any() && parameter.MultiValue && parameter.UsedInQuery != UsedInQueryEnum.False)
                {
                    builder.Append(@"handupdate ");
                }



                
                builder.AppendLine(@"/>");


                // Options without a group are written directly. Each non-empty group becomes an
                // optgroup, in the order GroupBy first meets it.
                foreach (var group in parameter.ToListItems().GroupBy(p=>p.Group))
                {
                    if (String.IsNullOrEmpty(group.Key))
                    {
                        foreach (var item in group)
                        {
                            builder.Append(renderOption(item));
                        }
                    }
                    else
                    {
                        builder.AppendFormat("<optgroup label='{0}'>\r\n",HttpUtility.HtmlAttributeEncode(group.Key));
                        foreach (var item in group)
                        {
                            builder.Append(renderOption(item));
                        }

                        builder.AppendLine(@"</optgroup>");

                    }
                }
                builder.Append(@"</select>");


            }
            else if (parameter.DataType == DataTypeEnum.Boolean)
            {
                // The checkbox reflects GetIsChecked and auto-updates whenever any dataset depends
                // on the parameter, whatever UsedInQuery says.
                builder.AppendFormat("<input type='checkbox' name='{0}' id={0} {1} {2} />\r\n",
                    parameter.Name,
                    parameter.GetIsChecked() ? "checked" : "",
                    parameter.DependentDataSets.Count>0 ? "data-autoupdate" : "");
            }
            else
            {
                // The text input shows GetValue converted to string and exposes the DataType enum
                // name in data-type.
                builder.Append(@"<input type='text' ").AppendFormat(@"name='{0}' id='{0}' ", parameter.Name).AppendFormat(@"value='{0}' ", HttpUtility.HtmlAttributeEncode(Convert.ToString(parameter.GetValue()))).AppendFormat("data-type='{0}'",parameter.DataType.ToString());
                builder.AppendLine(@"/>");
            }

            if (!parameter.Nullable && !parameter.AllowBlank)
            {
                builder.AppendLine("<span class='required-input'></span>");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Runs one subreport dataset query with the runtime parameters the viewer passes for that
        /// subreport, then wraps the rows in a ReportDataSource named after the dataset. Unlike the
        /// other overload, it links Parameters!X.Value references itself and never skips the query.
        /// </summary>
        private ReportDataSource ProcessDataSet(DataSet dataSet, ReportParameterInfoCollection parameters, Report subreport)
        {
            // The configured timeout is used only as a floor. A setting of 60 with Connect
            // Timeout=15 gives 60; a setting of 10 with the default CommandTimeout of 30 keeps 30.
            var timeout = Settings.Default.ReportingQueryTimeout;

            // A configured connection string named after the dataset's data source replaces the
            // session's connection string.
            var connectionString = Session.ConnectionString;

            if (ConfigurationManager.ConnectionStrings[dataSet.Query.DataSourceName] != null)
            {
                connectionString = ConfigurationManager.ConnectionStrings[dataSet.Query.DataSourceName].ConnectionString;
            }


            var builder = new SqlConnectionStringBuilder(connectionString);


            builder.ConnectTimeout = Math.Max(builder.ConnectTimeout, timeout);

            
            var connection = new SqlConnection(builder.ToString());
            var command = new SqlCommand(dataSet.Query.CommandText, connection);
            command.CommandType = dataSet.Query.CommandType;
            command.CommandTimeout = Math.Max(command.CommandTimeout, timeout);

            foreach (var parameter in dataSet.Query.QueryParameters ?? new List<QueryParameter>())
            {
                object val = DBNull.Value;

                // =Nothing in any case sends NULL. Other values starting with = are evaluated
                // against the runtime parameters, the user id and the session. Literal text is
                // sent as it is.
                if (parameter.Value.ToLowerInvariant() == "=nothing")
                {
                    
                        val = DBNull.Value;
                    
                }
                else if (parameter.Value.StartsWith("="))
                {
                    val = ParameterEvaluator.GetEvaluator(parameter.Name, parameter.Value).Evaluate(parameters.ToList(),User.Id.ToString(), Session);
                }
                else
                {
                    val = parameter.Value;
                }

                // Null and empty-string results both become DBNull, so an empty text box reaches
                // SQL as NULL.
                if (val == null || val as string == "")
                {
                    val = DBNull.Value;
                }

                var param = command.Parameters.AddWithValue(parameter.Name, val);

                // For an expression such as =Parameters!From.Value, the first referenced name
                // (From) is looked up among the runtime parameters. A single-value match gets an
                // explicit type, DateTime for dates and NVarChar for everything else, in place of
                // the type AddWithValue inferred.
                if (parameter.Value.Contains("Parameters!"))
                {
                    var paramName = Regex.Match(parameter.Value, "Parameters!(.*?)\\.Value").Groups[1].Value;
                    parameter.ReportParameter =(ReportParameter)parameters.FirstOrDefault(pp => pp.Name == paramName);
                    if(parameter.ReportParameter != null && !parameter.ReportParameter.MultiValue)
                    {
                        param.SqlDbType = parameter.ReportParameter.DataType == DataTypeEnum.DateTime ? SqlDbType.DateTime : SqlDbType.NVarChar;
                    }
                }
       
            }

            // Debug logging lists the command text, then each parameter as name=value, with NULL
            // for DBNull.
            if (IsDebug)
            {
                var commandText = new StringBuilder(command.CommandText);
                commandText.AppendLine();
                foreach (SqlParameter parameter in command.Parameters)
                {
                    commandText.AppendFormat("\t{0}={1}\r\n", parameter.ParameterName, parameter.Value == DBNull.Value ? "NULL" : parameter.Value.ToString());
                                             
                }
                DbLog.WriteDebug(Session, User.Account, "Reporting", commandText.ToString());
            }
            // The connection is closed in finally whatever happens; query errors are logged with
            // dataset name and command text, then rethrown.
            var table = new DataTable();
            
            try
            {
                connection.Open();
                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        // DataTable.Load moves the reader on to its next result set after each
                        // one, so this loop loads every result set into the same table until the
                        // reader closes.
                        while (!reader.IsClosed)
                        {
                            table.Load(reader);
                        }
                        reader.Close();
                    }
                }
                catch (Exception exc)
                {
                    var errorText = new StringBuilder();
                    errorText.AppendLine(dataSet.Name).AppendLine(dataSet.Query.CommandText).AppendLine(exc.ToString());
                    DbLog.WriteError(Session,User.Account, "Reporting", errorText.ToString());
                    throw;
                }
            }
            finally 
            {
                connection.Close();
            }
            
            return new ReportDataSource(dataSet.Name, table);
        }
        
        /// <summary>
        /// Runs a main-report dataset query and stores the rows on dataSet.Table for parameters and
        /// the viewer. The dataset's flag is cleared and its dependent parameters flagged first, so
        /// the preparation loop advances even when the query is skipped.
        /// </summary>
        private void ProcessDataSet(DataSet dataSet)
        {
            var timeout = Settings.Default.ReportingQueryTimeout;

            dataSet.NeedProcess = false;
            dataSet.MarkParametersToProcess();

            // Under HardApply, datasets that no parameter depends on are not queried until the
            // update button sets ApplyPress; their Table keeps its earlier value.
            if (dataSet.DependentParameters.Count == 0 && HardApply && !this.ApplyPress)
            {
                return;
            }

            var connectionString = Session.ConnectionString;

            if (ConfigurationManager.ConnectionStrings[dataSet.Query.DataSourceName] != null)
            {
                connectionString = ConfigurationManager.ConnectionStrings[dataSet.Query.DataSourceName].ConnectionString;
            }


            var builder = new SqlConnectionStringBuilder(connectionString);


            builder.ConnectTimeout = Math.Max(builder.ConnectTimeout, timeout);


            
            var connection = new SqlConnection(builder.ToString());
            var command = new SqlCommand(dataSet.Query.CommandText, connection) {CommandType = dataSet.Query.CommandType};
            command.CommandTimeout = Math.Max(command.CommandTimeout, timeout);

            foreach (var parameter in dataSet.Query.QueryParameters ?? new List<QueryParameter>())
            {
                object val = DBNull.Value;

                if (parameter.Value.ToLowerInvariant() == "=nothing")
                {
                    
                        val = DBNull.Value;
                    
                }
                else if (parameter.Value.StartsWith("="))
                {
                    // Expressions are evaluated against the main report's current parameters.
                    val = ParameterEvaluator.GetEvaluator(parameter.Name, parameter.Value).Evaluate(this.Report.Parameters,User.Id.ToString(), Session);
                }
                else
                {
                    val = parameter.Value;
                }

                if (val == null || val as string == "")
                {
                    val = DBNull.Value;
                }

                var param = command.Parameters.AddWithValue(parameter.Name, val);
                // Uses the ReportParameter already linked to the query parameter; without a link,
                // the type stays as AddWithValue inferred it.
                if(parameter.ReportParameter != null && !parameter.ReportParameter.MultiValue)
                {
                    param.SqlDbType = parameter.ReportParameter.DataType == DataTypeEnum.DateTime ? SqlDbType.DateTime : SqlDbType.NVarChar;
                }
            }

            if (IsDebug)
            {
                var commandText = new StringBuilder(command.CommandText);
                commandText.AppendLine();
                foreach (SqlParameter parameter in command.Parameters)
                {
                    commandText.AppendFormat("\t{0}={1}\r\n", parameter.ParameterName, parameter.Value == DBNull.Value ? "NULL" : parameter.Value.ToString());
                                             
                }
                DbLog.WriteDebug(Session, User.Account, "Reporting", commandText.ToString());
            }
            var table = new DataTable();

            try
            {
                connection.Open();

                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (!reader.IsClosed)
                        {
                            table.Load(reader);
                        }
                        reader.Close();
                    }
                }
                catch (Exception exc)
                {
                    var errorText = new StringBuilder();
                    errorText.AppendLine(dataSet.Name).AppendLine(dataSet.Query.CommandText).AppendLine(exc.ToString());
                    DbLog.WriteError(Session,User.Account, "Reporting", errorText.ToString());
                    throw;
                }
            }   
            finally
            {
                connection.Close();
            }
            
            // Assigned only after a successful read; a failed query rethrows and leaves the
            // earlier Table in place.
            dataSet.Table = table;
        }

        /// <summary>
        /// First preparation step: fixed valid-value lists become parameter values, and fixed
        /// defaults become selections. A fixed list also clears the parameter's own flag and flags
        /// its datasets, so dependent queries run later in the loop.
        /// </summary>
        private void ParametersSetValues(Report report)
        {
            foreach (var parameter in report.Parameters)
            {
                var valid = parameter.ValidValues;
                if (parameter.IsFixedListValue)
                {
                    parameter.SetValues(valid.ParameterValues);
                    parameter.Invalidate();
                    parameter.NeedProcess = false;
                    parameter.MarkDataSetsToProcess();
                }

                

                if (parameter.IsFixedDefListValue)
                {
                    // Only the first default is checked for an expression. If it starts with =,
                    // only that one is evaluated; otherwise all defaults are selected as literals.
                    if (parameter.DefaultValue.Values[0].StartsWith("="))
                    {
                        var value = ParameterEvaluator.GetEvaluator(parameter.Name, parameter.DefaultValue.Values[0]).Evaluate(report.Parameters,User.Id.ToString(), Session);
                        parameter.SetSelectedValues(value);
                    }
                    else
                    {
                        parameter.SetSelectedValues(parameter.DefaultValue.Values.ToArray());
                    }
                    parameter.Invalidate();
                }
            }            
        }

        /// <summary>
        /// A posted form value wins over a query string, cookie or server variable of the same
        /// name.
        /// </summary>
        private string GetReportingRequestValue(string name)
        {
            return Request.Form[name] ?? Request.Params[name];
        }

        /// <summary>
        /// Second preparation step: applies forced and requested selections, queries datasets that
        /// need no query parameters, then loops until every flagged dataset is queried and every
        /// flagged parameter has refreshed its values and selection. isFullLoad is not read here.
        /// </summary>
        private void ParametersSetSelected(Report report, bool isFullLoad)
        {
            foreach (var parameter in report.Parameters)
            {
                // Lang, AccountId and UserId are filled from the current language and user, and
                // their defaults are dropped. A request value with the same name, read next, still
                // overrides them.
                if (parameter.Name == "Lang")
                {
                    parameter.SetSelectedValues(MultiLanguageUtils.CurrentLanguage);
                    parameter.DefaultValue = null;
                }

                if (parameter.Name == "AccountId")
                {
                    parameter.SetSelectedValues(this.User.Id.ToString());
                    parameter.DefaultValue = null;
                }

                if (parameter.Name == "UserId")
                {
                    parameter.SetSelectedValues(this.User.Account.ToString());
                    parameter.DefaultValue = null;
                }

                string param = this.GetReportingRequestValue(parameter.Name);
                
                // An unchecked checkbox is not posted, so a missing Boolean value is read as
                // false.
                if (parameter.DataType == DataTypeEnum.Boolean && param == null)
                {
                    param = "false";
                }
                if (param != null)
                {
                    parameter.SetSelectedValues(param);
                    parameter.DefaultValue = null;
                }

                // Each parameter is cleared and its datasets flagged, which starts the processing
                // loop below.
                parameter.NeedProcess = false;
                parameter.MarkDataSetsToProcess();

            }

            // Posted fields that match a visible parameter with a prompt are applied again,
            // invalidated, and their datasets flagged.
            foreach (var formParam in Request.Form)
            {
                if (formParam == null)
                {
                    continue;
                }

                var fromParam = formParam as string;
                var param = report.Parameters.FirstOrDefault(p => !p.Hidden && !String.IsNullOrEmpty(p.Prompt) && fromParam == p.Name);
                if (param != null)
                {
                    string val = Request.Form[fromParam];
                    param.SetSelectedValues(val);
                    param.Invalidate();
                    param.MarkDataSetsToProcess();
                }
            }

            // Unflagged datasets without query parameters are queried here; the loop below handles
            // only flagged datasets, so it would never reach them.
            foreach (var dataSet in report.DataSets)
            {
                if (dataSet.HasNoQueryParams && !dataSet.NeedProcess)
                {
                    ProcessDataSet(dataSet);
                }
            }


            // Each query flags its dependent parameters and each refreshed parameter flags its
            // datasets. So a chain where parameter A feeds dataset X, which feeds parameter B,
            // resolves over several passes. The loop ends once no dataset or parameter stays
            // flagged.
            while (report.DataSets.Any(d => d.NeedProcess || (d.NeedProcess && d.DependentParameters.Any())) ||
                   report.Parameters.Any(p => p.NeedProcess))
            {
                foreach (var dataSet in report.DataSets)
                {
                    if (dataSet.NeedProcess || (dataSet.NeedProcess && dataSet.DependentParameters.Any()))
                    {
                        ProcessDataSet(dataSet);
                    }
                }

                foreach (var param in report.Parameters.Where(p => p.NeedProcess))
                {
                    param.NeedProcess = false;
                    param.MarkDataSetsToProcess();
                    // Values come from the referenced dataset's ValueField and LabelField columns;
                    // a column named Group, when present, sets each option's group.
                    if (param.ValidValues != null && param.ValidValues.DataSetReference != null && param.ValidValues.DataSetReference.DataSet.Table != null)
                    {
                        var hasGroup = param.ValidValues.DataSetReference.DataSet.Table.Columns.Contains("Group");
                        param.SetValues((from DataRow r in param.ValidValues.DataSetReference.DataSet.Table.Rows
                                         select new ParameterValue
                                         {
                                             Value = r[param.ValidValues.DataSetReference.ValueField].ToString(),
                                             Label = r[param.ValidValues.DataSetReference.LabelField].ToString(),
                                             Group = hasGroup ? r["Group"].ToString() : null
                                         }).ToList());
                    }

                    // A dataset default selects every row's value, and a fixed default is
                    // reapplied. A non-empty request value then overrides both and drops the
                    // default.
                    if (param.IsDataSetDefListValue)
                    {
                        param.SetSelectedValues((from DataRow r in param.DefaultValue.DataSetReference.DataSet.Table.Rows
                                                 select r[param.DefaultValue.DataSetReference.ValueField].ToString()).ToArray());
                    }
                    else if (param.IsFixedDefListValue)
                    {
                        param.SetSelectedValues(param.DefaultValue.Values.ToArray());
                    }
                    if (this.GetReportingRequestValue(param.Name) != null && !String.IsNullOrEmpty(this.GetReportingRequestValue(param.Name)))
                    {
                        param.SetSelectedValues(this.GetReportingRequestValue(param.Name));
                        param.DefaultValue = null;
                    }
                    param.Invalidate();
                }
            }
        }

        /// <summary>
        /// Values are set before selections, because selection works on the lists and flags set up
        /// in the first step.
        /// </summary>
        private void PrepareParameters(Report report, bool isFullLoad = false)
        {
            ParametersSetValues(report);
            ParametersSetSelected(report, isFullLoad);
        }

        /// <summary>
        /// Deserializes a definition into Report using the root element's namespace, then keeps the
        /// raw bytes as Definition so FillReportViewer can load the same definition into the
        /// viewer.
        /// </summary>
        private Report GetReportFromXml(byte[] xmlBytes)
        {
            var stream = new MemoryStream(xmlBytes);
            var xr = XmlReader.Create(stream);
            xr.MoveToContent();
            var reader = new XmlSerializer(typeof(Report), xr.NamespaceURI);
            var report = (Report)reader.Deserialize(xr);
            report.Definition = xmlBytes;
            stream.Position = 0;
            stream.Close();

            return report;
        }

        /// <summary>
        /// Reads the stored files for the current user, route Name and language, and sorts rows by
        /// Identifier into main body, subreport bodies, script URLs and stylesheet URLs. The title
        /// comes from the last row read.
        /// </summary>
        private Report LoadReport()
        {
            var reportName = RouteData.Values["Name"] as string ?? "";
            byte[] reportMain = null;
            Dictionary<String, byte[]> subreports = new Dictionary<string, byte[]>();
            var reportTitle = string.Empty;
            // Find the report
            try
            {
                using (DataTable dt = Session.DAO.GetReportFiles(User.Id, reportName, MultiLanguageUtils.CurrentLanguage))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        reportTitle = (string) row["Title"];
                        var identifier = (string) row["Identifier"];
                        if (identifier == "ReportingMainFile")
                        {
                            reportMain = row["Body"] as byte[];
                        }
                        else if (identifier == "ReporingSubreports")
                        {
                            // Two rows with the same subreport name make Add throw.
                            subreports.Add((string) row["Name"], row["Body"] as byte[]);
                        }
                        else if (identifier == "ReportingJs")
                        {
                            JsFiles.Add((string) row["Url"]);
                        }
                        else if (identifier == "ReportingCSS")
                        {
                            CssFiles.Add((string) row["Url"]);
                        }
                    }
                }

                // A missing main body raises ApplicationException with the localized not-found
                // message, formatted with the report name.
                if (reportMain == null)
                {
                    throw new ApplicationException(
                        String.Format(MultiLanguageUtils.ThreadCultureString("##ErrorFindReport##"), reportName));
                }

                var mainReport = GetReportFromXml(reportMain);
                mainReport.Name = reportName;
                mainReport.Title = reportTitle;
                // Subreport names drop the file extension, so a key Details.rdlc becomes Details.
                mainReport.Subreports = subreports.Select(item => {
                                                               var subreportName =
                                                               Path.GetFileNameWithoutExtension(item.Key);

                                                               var r = GetReportFromXml(item.Value);
                                                               r.Name = subreportName;
                                                               return r;
                                                            }).ToList();
                return mainReport;
            }
            catch (Exception exc)
            {
                // Logged here and rethrown, so Page_Load's catch logs it again and redirects.
                if (Session != null)
                {
                    DbLog.WriteError(Session, User.Account, exc);
                }
                throw;
            }
        }

        /// <summary>
        /// Supplies data for each data source a subreport asks for by running the matching dataset
        /// with the viewer's runtime parameters; the subreport is found by matching its name
        /// against ReportPath.
        /// </summary>
        protected void OnSubreportProcessing(object sender, SubreportProcessingEventArgs e)
        {
            var subreport = this.Report.Subreports.FirstOrDefault(s => s.Name == e.ReportPath);

            foreach (var item in e.DataSourceNames)
            {
                var dataset = subreport.DataSets.FirstOrDefault(d => d.Name == item);

                e.DataSources.Add(ProcessDataSet(dataset, e.Parameters, subreport));
            }
        }

        /// <summary>
        /// The viewer's own refresh reapplies parameters and fills the full report only when
        /// HardApply is off; under HardApply only the update button does this.
        /// </summary>
        protected void ReportViewer1_ReportRefresh(object sender, CancelEventArgs e)
        {
            if (!HardApply)
            {
                PrepareParameters(Report, true);
                FillReportViewer(Report, false);
            }
        }

        /// <summary>
        /// ApplyPress is set before preparation so that ProcessDataSet queries every dataset
        /// despite HardApply.
        /// </summary>
        protected void update_OnClick(object sender, EventArgs e)
        {
            this.ApplyPress = true;
            PrepareParameters(Report, true);
            FillReportViewer(Report, false);
        }

        /// <summary>
        /// Request data for the speed test interface. AccountId stays unset when there is no user,
        /// and the element name is empty before Report is loaded.
        /// </summary>
        public SpeedtestInfo speedtestInfo
        {
            get
            {
                var info = new SpeedtestInfo()
                {
                    Account = this.UserName,
                    Ip = HttpContext.Current.Request.UserHostAddress,
                    ElementType = "ViewReport",
                    ElementName = this.Report != null ? this.Report.Title : String.Empty
                };

                if (this.User != null)
                {
                    info.AccountId = this.User.Id;
                }

                return info;
            }
        }
    }    
}
