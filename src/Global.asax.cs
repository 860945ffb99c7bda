/*
 * Application-level setup and per-request hooks. Application_Start registers routes from the
 * RouteConfig setting, or from the built-in JSON list when that setting is empty, then sets up
 * AutoMapper profiles and the Aspose.Email license. BeginRequest handles the Windows login
 * redirect and the logout shortcut, and rejects requests that have no area connection string.
 * Unhandled errors are written to the response as a 500 and to the Windows event log. The shared
 * Model that BaseHandler uses in shared mode is created on first use with its own long-lived
 * session and closed at application end.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.Routing;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Web.Mapping;
using GALTARIA.Properties;
using PMPractice.Db.Web;
using System.IO;
using Aspose.Email;
using AutoMapper;
using System.Security;
using System.Diagnostics;
using System.Text;

namespace GALTARIA
{
    /// <summary>
    /// Глобальные параметры приложения
    /// </summary>
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// Held per HttpApplication instance; created lazily by Model and closed in
        /// Application_End.
        /// </summary>
        private Model _model;

        /// <summary>
        /// Вызывается при запуске приложения.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_Start(object sender, EventArgs e)
        {
            // Each entry is either type, mapped to a handler class by full type name, or page,
            // mapped to an .aspx path. Routes match in registration order, so the earlier pattern
            // wins: page/list is caught by {entity}/list before page/{pageName} is tried.
            var defaultRoute = @"[
            { 'type':'type', 'path':'accessmatrix', 'name':'GALTARIA.AccessMatrixHandler'},
            { 'type':'type', 'path':'localprofile', 'name':'GALTARIA.LocalProfileHandler'},
            { 'type':'type', 'path':'phase/{entity}/{id}', 'name':'GALTARIA.PhaseHandler'},
            { 'type':'type', 'path':'entity/{entity}/{id}', 'name':'GALTARIA.EntityHandler'},
            { 'type':'type', 'path':'form/{form}/{id}', 'name':'GALTARIA.FormHandler'},
            { 'type':'type', 'path':'form/{form}/{handler}/{action}/{flag}', 'name':'GALTARIA.FormActionHandler'},
            { 'type':'type', 'path':'view/{name}', 'name':'GALTARIA.ViewHandler'},
            { 'type':'type', 'path':'rule/{type}/{name}', 'name':'GALTARIA.RuleHandler'},
            { 'type':'type', 'path':'datasource/{source}/{name}/{element}', 'name':'GALTARIA.DataSourceHandler'},
            { 'type':'type', 'path':'api/changerequest/{entity}/{form}/{id}', 'name':'GALTARIA.ChangeRequestHandler'},
            { 'type':'type', 'path':'chat', 'name':'GALTARIA.ChatHandler'},
            { 'type':'type', 'path':'api/board', 'name':'GALTARIA.BoardHandler'},
            { 'type':'type', 'path':'api/globalsearch', 'name':'GALTARIA.GlobalSearchHandler'},
            { 'type':'type', 'path':'api/js/{name}', 'name':'GALTARIA.JSLibraryHandler'},
            { 'type':'type', 'path':'comments/{entity}/{id}', 'name':'GALTARIA.CommentsHandler'},
            { 'type':'type', 'path':'api/comments/{entity}/{id}', 'name':'GALTARIA.CommentsHandler'},
            { 'type':'type', 'path':'api/gleaningtags', 'name':'GALTARIA.GleaningTreeHandler'},
            { 'type':'type', 'path':'api/admin/{action}', 'name':'GALTARIA.AdminToolsHandler'},
            { 'type':'type', 'path':'api/viewSample/{name}', 'name':'GALTARIA.ViewSampleHandler'},

            { 'type':'page', 'path':'browse/{view}', 'name':'~/View.aspx'},
            { 'type':'page', 'path':'{entity}/list', 'name':'~/EntityListView.aspx'},
            { 'type':'page', 'path':'{entity}/form/auto/{id}', 'name':'~/EntityAutoForm.aspx'},
            { 'type':'page', 'path':'{entity}/form/ajax/{id}', 'name':'~/AjaxForm.aspx'},
            { 'type':'page', 'path':'report/{name}', 'name':'~/Reporting/Report.aspx'},

            { 'type':'type', 'path':'api/file/get/{guid}/{filename}', 'name':'GALTARIA.NewFileHandler'},
            { 'type':'type', 'path':'api/file/getVersion/{guid}/{version}/{filename}', 'name':'GALTARIA.NewFileHandler'},
            { 'type':'type', 'path':'api/file/{verb}', 'name':'GALTARIA.NewFileHandler'},
            { 'type':'type', 'path':'api/dataset/{datasetName}', 'name':'GALTARIA.DataSetHandler'},
            { 'type':'type', 'path':'page/{pageName}', 'name':'GALTARIA.PageHandler'} 
            ]
";
            var json = Settings.Default.RouteConfig;
            // A non-empty RouteConfig setting replaces the default list entirely; it is not merged
            // with it.
            if (String.IsNullOrEmpty(Settings.Default.RouteConfig))
                json = defaultRoute;
            var routes = (IList<object>)JsonHelper.DeserializeJson(json);
            if (routes != null)
            {
                // Each item must be an object with type, path and name keys; entries whose type is
                // neither type nor page are ignored.
                foreach (Dictionary<string, object> item in routes)
                {
                    if (item["type"].Equals("type"))
                    {
                        // Type.GetType with only a full name searches this assembly and mscorlib,
                        // so handler classes named here must live in this assembly.
                        RouteTable.Routes.MapHttpHandlerRoute(item["path"].ToString(), Type.GetType(item["name"].ToString()));
                    }
                    else if (item["type"].Equals("page"))
                    {
                        // Page routes are registered with an empty route name.
                        RouteTable.Routes.MapPageRoute("", item["path"].ToString(), item["name"].ToString());
                    }
                }
            }
            // Runs after the routes are registered, once per application start.
            InitializePlugins();
            SetLicense();
        }

        /// <summary>
        /// Установка лицензии для предотвращения долгой активации Aspose.Email
        /// </summary>
        private void SetLicense()
        {
            var licenseFile = "Licenses\\Aspose.Email.lic";
            new License().SetLicense(licenseFile);
        }

        private void InitializePlugins()
        {
            InitializeAutomapper();
        }

        /// <summary>
        /// Инициализация AutoMapper
        /// </summary>
        private void InitializeAutomapper()
        {
            Mapper.Initialize(cfg =>
            {
                // AddProfiles with a type scans that type's assembly and registers every
                // AutoMapper profile it finds.
                cfg.AddProfiles(typeof(MsExchangeProfile));
            });
        }

        /// <summary>
        /// Вызывается при запросе новой сессии клиента.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Session_Start(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Вызывается в начале запроса для обработки специальных случаев.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // Windows login requests without authselect=true are sent to the auth selection page
            // with the original query string; Redirect ends the response, so the area check below
            // is skipped.
            if (HttpContext.Current.Request.Url.AbsolutePath.Equals(@"/asyst/WindowsLogin.aspx", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!String.Equals(HttpContext.Current.Request.QueryString["authselect"], "true", StringComparison.InvariantCultureIgnoreCase))
                {
                    HttpContext.Current.Response.Redirect(String.Format(@"~/authselect.html{0}", HttpContext.Current.Request.Url.Query));
                }
            }
            else if (HttpContext.Current.Request.Url.AbsolutePath.Equals(@"/asyst/api/admin/logout2", StringComparison.InvariantCultureIgnoreCase))
            {
                // Close drops the connection without a body, but execution continues into the area
                // check.
                HttpContext.Current.Response.Close();
            }
            // needCheck is true when AreaManager finds no connection string for the request or
            // throws ArgumentException.
            bool needCheck;
            try
            {
                needCheck = AreaManager.GetAreaConnectionString(HttpContext.Current.Request) == null;
            }
            catch (ArgumentException)
            {
                needCheck = true;
            }
            // IndexOf(...) != 0 means the path does not begin with /asyst/anon/, compared
            // case-sensitively; only such anonymous paths escape the 404.
            if (needCheck && HttpContext.Current.Request.Url.AbsolutePath.IndexOf("/asyst/anon/") != 0)
            {
                WebUtils.SetErorResponse(HttpContext.Current.Response, 404);
            }
        }

        private void Application_PreRequestHandlerExecute(object sender, EventArgs e)
        {

        }

        private void Application_PostRequestHandlerExecute(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Вызывается при проверке подлинности запроса.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Вызывается при появлении неперехваченной ошибки.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_Error(object sender, EventArgs e)
        {
            var ex = Server.GetLastError();
            // Only one level is unwrapped, which drops the HttpUnhandledException wrapper that
            // ASP.NET puts around page errors.
            if (ex.InnerException != null)
                ex = ex.InnerException;
            // ClearError prevents the default ASP.NET error page, and CompleteRequest skips the
            // remaining pipeline events, so the client gets only this encoded message with status
            // 500.
            Response.Write(HttpUtility.HtmlEncode(ex.Message));
            WebUtils.SetErorResponse(Response, 500);
            Server.ClearError();
            Context.ApplicationInstance.CompleteRequest();

            // Writing to the event log is best effort. Creating a source needs administrative
            // rights, so a SecurityException there is ignored and the write is still tried; any
            // other failure is swallowed.
            try
            {
                try
                {
                    if (!EventLog.SourceExists("Foresight"))
                        EventLog.CreateEventSource("Foresight", "Application");
                }
                catch (SecurityException)
                {
                }

                using (EventLog log = new EventLog("Application"))
                {
                    StringBuilder sb = new StringBuilder();
                    if (Request.LogonUserIdentity != null)
                        sb.AppendLine("Имя учетной записи: " + Request.LogonUserIdentity.Name);

                    sb.AppendLine("Запрос: " + Request.Url.ToString());

                    // MapPath("/") adds the physical path of the site root to the entry.
                    sb.AppendLine(Request.MapPath("/"));
                    sb.AppendLine(ex.ToString());

                    log.Source = "Foresight";
                    log.WriteEntry(sb.ToString(), EventLogEntryType.Error);
                }
            }
            catch { }
        }

        /// <summary>
        /// Вызывается при завершении сессии клиента.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Session_End(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Вызывается при завершении приложения.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_End(object sender, EventArgs e)
        {
            // The session is closed only when a model was created and its session is still active;
            // in that case the model is dropped as well.
            if (_model != null && _model.Session.Active)
            {
                _model.Session.Close();
                _model = null;
            }
        }

        /// <summary>
        /// Получить корректную модель для текущего режима работы.
        /// Может возвращать как статическую для персистентных соединений, 
        /// так и динамическую.
        /// </summary>
        public Model Model
        {
            get
            {
                // Built from the first calling request's area connection string, and reused by all
                // later requests on this application instance. Cloud mode is rejected here;
                // BaseHandler.Model checks IsCloud before reading this property.
                if (_model == null)
                {
                    if (AreaManager.IsCloud)
                    {
                        throw new InvalidDataException("cloud version not allowed shared mode");
                    }
                    // так как в мете нет механизма перезагрузки связей для объектов,
                    // то каждое приложение должно иметь свой кеш меты
                    var s = new DbSession(AreaManager.GetAreaConnectionString(System.Web.HttpContext.Current.Request));
                    s.Open();
                    _model = new Model(s);
                }
                return _model;
            }
        }

    }
}
