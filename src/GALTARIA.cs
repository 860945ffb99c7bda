/*
 * ASP.NET WebForms pages and routed HTTP handlers for an administrative web application. BasePage
 * gives each request a lazily opened database session, the current user context and a data model.
 * It also provides a shared user-and-license check that pages call after ML.Init, and they stop
 * rendering when that check returns alert HTML. The admin page, master page and area page build on
 * it, and the area page creates, edits and deletes area databases and then recycles the
 * application domain. AdminToolsHandler dispatches admin and account actions by the route value
 * "action", and DataSetHandler returns named data set results as JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using System.Web.Security;
using System.Threading;
using System.Globalization;
using System.Web.Routing;
using System.Xml.Serialization;
using System.Data.Common;

using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Data;
using PMPractice.Db.Web;
using ML = PMPractice.Db.MultiLanguageUtils;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GALTARIA
{
/// <summary>
/// Implementing IHttpHandlerRouted lets routing hand the page its RouteData through the explicit
/// interface property below.
/// </summary>
public class BasePage : System.Web.UI.Page, IHttpHandlerRouted //Page - страница по умолчанию. Все страницы наследуют класс Page. Basepage - расширение класса Page. Свойства и методы, общие для всех страниц, можно хранить в BasePage
{
    #region members

    private RouteData _routeData;
    /// <summary>
    /// Created on first access to Session and closed and cleared in OnUnload and Dispose, so any
    /// access after cleanup opens a new connection.
    /// </summary>
    private DbSession _session;
    /// <summary>
    /// Filled only when the per-page model path is taken in the Model getter; in shared mode the
    /// application-wide model is returned instead and this stays null.
    /// </summary>
    private Model _model;
    private User _user;
    /// <summary>
    /// Random tag written into both the Enter and Leave trace lines so the two entries of one
    /// request can be paired; it is not guaranteed unique.
    /// </summary>
    private int traceId;
    private DateTime startDt;

    protected static volatile Cache StaticCache = null;

    public string Body { get; set; }

    /// <summary>
    /// Cached for the page's lifetime by the ZimbarUserContext getter, so UserName and User resolve
    /// the context only once per request.
    /// </summary>
    private IZimbarUserContext _zimbarUserContext = null;
    #endregion

    #region base logic
    /// <summary>
    /// Checks Model.License against the embedded RSA public key and maps Invalid and Expired to
    /// localized messages; any other result yields an empty string, which callers read as "license
    /// acceptable". Reading Model may open the database session.
    /// </summary>
    protected string GetLicenseString()
    {
        LicenseRestrictType checkResult = CryptoUtility.GetCurrentRestrict(Model.License, "<RSAKeyValue><Modulus>ucw1NBwykfmHaugxhl4/X96uG6rKEoeg7REG88sqT84GdLxZEXojpI/H3bx86OI53pu7cJYF6PyN9B8yEyXob8+JfBRJuvz/5w1FwpgZV9F1p4GXoPe3vQqckSS465hsg7uZr7oUOtAiJ8FLxqzXqrhbuJKAw8hSXa+fUh3DxVc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
        if (checkResult == LicenseRestrictType.Invalid)
            return ML.Resources.ASPXLicenseInvalid;
        else if (checkResult == LicenseRestrictType.Expired)
            return ML.Resources.ASPXLicenseExpired;
        return string.Empty;
    }
    /// <summary>
    /// Returns the first failing check as an alert div, in the order missing user, disabled user,
    /// license; an empty string means the page may render. For example, a disabled user with an
    /// expired license sees only the locked message.
    /// </summary>
    protected string CommonUserAndLicenseCheck()
    {
        if (User == null)
        {
            // User is null here, so the name comes from the user context instead of a User object.
            return "<div class='alert alert-error'>" + UserName + ": " + ML.Resources.UserNotFound + "</div>";
        }
        else
        {
            if (!User.Enabled) return "<div class='alert alert-error'>" + User.Name + ": " + ML.Resources.UserLocked + "</div>";
        }
        // When the license fails, GetLicenseString runs a second time to build the message.
        if (GetLicenseString() != string.Empty)
        {
            return "<div class='alert alert-error'>" + GetLicenseString() + "</div>";
        }
        return string.Empty;
    }
    #endregion

    #region Events
    protected void Page_Init(object sender, EventArgs e)
    {
        traceId = new Random().Next();
        // Tracing runs only when the RequestTrace setting is on; writing the log entry goes
        // through Session and so opens the database connection.
        if (Properties.Settings.Default.RequestTrace)
            DbLog.WriteInformation(Session, WebUtils.GetRequestTraceUserName(Context), this.GetType().Name + "[" + traceId + "]", "Enter. " + Request.Url);
        // Recorded after the optional trace write, so the measured time excludes that log call.
        startDt = DateTime.Now;
    }

    protected void Page_Unload(object sender, EventArgs e)
    {
        // The Leave line uses UserName, while the Enter line uses the request-trace name from
        // WebUtils.
        if (Properties.Settings.Default.RequestTrace)
            DbLog.WriteInformation(Session, UserName, this.GetType().Name + "[" + traceId + "]", "Leave");

        // SpeedtestUtility decides whether this page is measured, and FillInfo may return null, in
        // which case nothing is logged.
        if (SpeedtestUtility.Filter(this))
        {
            SpeedtestInfo info = SpeedtestUtility.FillInfo(this);
            if (info != null)
            {
                // Guards against Page_Init not having run, giving a zero-length interval instead
                // of one measured from DateTime's default value.
                if (startDt == default(DateTime))
                    startDt = DateTime.Now;
                info.StartDateTime = startDt;
                info.FinishDateTime = DateTime.Now;
                DbLog.WriteSpeedtestInfo(Session, info);
            }
        }
    }
    #endregion

    #region properties

    //свойства, которые есть на каждой странице, используются везде, каждый раз нужны, не меняются.

    // имя текущего пользователя - свойство доступ-вал с таким текстом. 
    public string UserName
    {
        get { return ZimbarUserContext.UserName; }
    }
    public User User
    {
        get
        {
            return ZimbarUserContext.User;

        }
    }

    public IZimbarUserContext ZimbarUserContext
    {
        get
        {
            // The first access builds the context from the HTTP context and the page's Session, so
            // it also opens the database session.
            if (_zimbarUserContext == null)
                _zimbarUserContext = WebUtils.GetZimbarUserContext(Context, Session, null);
            return _zimbarUserContext;
        }
    }

    //открывается соединение с БД, создается модель бд из авто (модель бд фактически, информация о базе, вся структура)
    //каждое СУБд по-разному работает
    public Model Model
    {
        get
        {
            // A per-page model built on this page's session is used when shared-model mode is off
            // or the area manager reports cloud mode; otherwise the single model held by the
            // Global application object is returned.
            if (!GALTARIA.Properties.Settings.Default.SharedModelMode || AreaManager.IsCloud)
            {
                if (_model == null)
                    _model = new Model(Session);
                return _model;
            }

            // The cast requires the application instance to be of type Global.
            var m = ((Global)Context.ApplicationInstance).Model;

            // The shared model's session is reopened on demand because it outlives individual
            // requests; OnUnload here does not close it.
            if (!m.Session.Active)
                m.Session.Open();

            return m;
        }
    }

    protected DbSession Session
    {
        get
        {
            if (_session == null)
            {

                // The connection string is chosen per area from the current request, via
                // HttpContext.Current rather than the page's Context.
                _session = new DbSession(AreaManager.GetAreaConnectionString(HttpContext.Current.Request));
                _session.Open();
            }
            return _session;
        }
    }


    /// <summary>
    /// Dereferences User.Id, so callers must ensure a user was found, for example after
    /// CommonUserAndLicenseCheck returned empty.
    /// </summary>
    protected void AddAccountAndLangData(IDictionary<string,object> data)
    {
        WebUtils.AddAccountAndLangData(data, UserName, User.Id);
    }
    
    /// <summary>
    /// Public wrapper around the protected Session so the Admin master page can pass this page's
    /// session to ML.Init.
    /// </summary>
    public DbSession DBSession
    {
        get { return Session; }
    }


    RouteData IHttpHandlerRouted.RouteData
    {
        get { return _routeData; }
        set { _routeData = value; }
    }

    protected override void OnUnload(EventArgs e)
    {
        // base.OnUnload raises the Unload event first, so Page_Unload can still log through
        // Session before the session is closed below.
        base.OnUnload(e);

        if (_session != null)
        {
            if (_session.Active)
                _session.Close();
            _session = null;
        }
        _model = null;
    }

    // Закрытие ссесии в БД
    public override void Dispose()
    {
        // Repeats the OnUnload cleanup; if OnUnload already ran, _session is null and only _model
        // is cleared again.
        base.Dispose();

        if (_session != null)
        {
            if (_session.Active)
                _session.Close();
            _session = null;
        }
        _model = null;
    }

    #endregion

    protected object lockObject = new object();
}

// Сдесь идет прорисовка страниц
public class _adminka : BasePage
{
    #region Members
    #endregion

    #region Properties
    /// <summary>
    /// ViewCSS and ViewJS receive HTML from the model only after every access check in Page_Load
    /// has passed.
    /// </summary>
    public string ViewCSS;
    public string ViewJS;
    public string SpecBody;
    #endregion

    /// <summary>
    /// These strings hold &lt;%= and &lt;%- delimiters as plain text; written directly in .aspx
    /// markup, such delimiters would be parsed by ASP.NET as code blocks.
    /// </summary>
    public string str1 = "<%=uid%>";
    public string str2 = "<%-name%>, <%-sizeText%>";
    public string str3 = "<%-name%>";

    #region Events
    protected void Page_Load(object sender, EventArgs e)
    {
        // The thread culture found on entry is restored in finally, so whatever culture the steps
        // below set does not outlive the load, even on early return or exception.
        var backupCI = Thread.CurrentThread.CurrentCulture;
        try
        {
            ML.Init(Context, Session);

            Body = CommonUserAndLicenseCheck();

            if (!string.IsNullOrEmpty(Body))
            {
                return;
            }

            // Only functional administrators get the admin view; everyone else receives an alert
            // in Body and the view fields stay empty.
            if (!User.IsFunctionalAdministrator)
            {
                Body = "<div class='alert alert-error'>" + ML.Resources.UserNotFA + "</div>";
                return;
            }

            Body = string.Empty;
            ViewCSS = Model.ViewCSSAsHTML();
            ViewJS = Model.ViewJSAsHTML();
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = backupCI;
        }
    }
    #endregion
}




/// <summary>
/// Master page for the admin pages; it casts Page to BasePage, so every content page using it must
/// derive from BasePage.
/// </summary>
public class Admin : System.Web.UI.MasterPage
{
    protected string customAdminka = string.Empty;
    protected string commonAdminkaStyle = string.Empty;
    protected string Body;
    protected CultureInfo baseCI;

    protected ContentPlaceHolder head;
    protected Literal UserNameLogin;
    protected ContentPlaceHolder pageHeaderPlaceHolder;
    protected ContentPlaceHolder ContentPlaceHolder;
    protected ContentPlaceHolder ContentPlaceHolder1;
    protected ContentPlaceHolder pageFooterPlaceHolder;
    protected ContentPlaceHolder JSPlaceHolder;

    #region Events
    protected void Page_Load(object sender, EventArgs e)
    {
        // Called before try so baseCI is saved before the finally block restores it.
        InitMLU();
        
        try
        {
            var context = HttpContext.Current ;
            // The displayed login comes from the ASP.NET principal on the request, not from
            // BasePage.User.
            UserNameLogin.Text = context.ApplicationInstance.Context.User.Identity.Name;

            // When the model defines custom admin master markup, it is wrapped in a div and the
            // standard admin block is hidden through the style attribute string.
            if (!string.IsNullOrEmpty(((BasePage)Page).Model.AdminkaMaster))
            {
                var masterContent = ML.ReplaceSubstring(((BasePage)Page).Model.AdminkaMaster);
                customAdminka = "<div id='customAdminka'>" + masterContent + "</div>";
                commonAdminkaStyle = "style='display:none'";
            }
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = baseCI;
        }
    }

    protected void InitMLU()
    {
        // Saves the culture before ML.Init so Page_Load's finally can put it back.
        baseCI = Thread.CurrentThread.CurrentCulture;
        ML.Init(Context, ((BasePage)Page).DBSession);
    }

    protected void ReleaseMLU()
    {
        Thread.CurrentThread.CurrentCulture = baseCI;
    }
}
#endregion










public class Error : BasePage
{
    # region Events
    protected void Page_Load(object sender, EventArgs e)
    {
        // Only the localization is initialized; unlike the other pages there is no user or license
        // check, so the error page renders for any user.
        ML.Init(Context, Session);
    }
    #endregion
}

public class Area : BasePage
{
    # region Members

    public string ExistingAreas;
    /// <summary>
    /// Recomputed in every Page_Load; WebForms raises control events after Page_Load, so the click
    /// and grid handlers see the current value.
    /// </summary>
    public bool CanShow;

    protected HtmlForm Form1;
    protected Panel divError;
    protected Label ErrorLabel;
    protected TextBox DBName;
    protected TextBox HostName;
    protected DropDownList TemplateList;
    protected Button AddArea;
    protected SqlDataSource areaSDS;
    protected GridView GridView1;

    #endregion

    #region Events

    // явленеи на загрузку какой та страницы
    protected void Page_Load(object sender, EventArgs e)
    {
        var backupCI = Thread.CurrentThread.CurrentCulture;
        try
        {
            ML.Init(Context, Session);

            Body = CommonUserAndLicenseCheck();

            if (!string.IsNullOrEmpty(Body))
            {
                return;
            }

            // True only when the request's authority (host plus any non-default port) equals the
            // AreaHost setting and the user is a functional administrator; a request to
            // "host:8080" does not match a setting of "host".
            CanShow = Request.Url.Authority == Properties.Settings.Default.AreaHost && User != null && User.IsFunctionalAdministrator;

            // Filled on the first request only, since view state keeps the items on postback; item
            // order matches both comma lists read in AddAreaClick.
            if (!IsPostBack)
            {
                    foreach (string str in Properties.Settings.Default.AreaBackupPath.Split(new char[] { ',' }))
                    {
                        TemplateList.Items.Add(str);
                    }
            }
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = backupCI;
        }
    }

    /// <summary>
    /// Validates the inputs, creates the area database from the selected template, then refreshes
    /// the area list and recycles the application.
    /// </summary>
    protected void AddAreaClick(object sender, EventArgs e)
    {
        if (!CanShow)
            return;
        string host = HostName.Text;
        string dbName = DBName.Text;
        // Clears any earlier error before validation so a successful retry hides the old message.
        ErrorLabel.Text = string.Empty;
        divError.Visible = false;

        string errorString = TestParams(host, dbName);
        if (!string.IsNullOrEmpty(errorString))
        {
            ErrorLabel.Text = errorString;
            divError.Visible = true;
            return;
        }

        // Uses the server-level AsystAreaConnectionString rather than the current area's session,
        // since this creates a new database.
        DbSession session = new DbSession(ConfigurationManager.ConnectionStrings["AsystAreaConnectionString"].ConnectionString);

        try
        {
            session.Open();

            string dataPath = Path.GetDirectoryName(session.DAO.GetSQLServerPath());
            // One SelectedIndex indexes both comma lists, so they must have the same count and
            // order; with "a.bak,b.bak" and "a.mdf,b.mdf", the second item selects b.bak with
            // b.mdf.
            string bpath = Properties.Settings.Default.AreaBackupPath.Split(new char[] { ',' })[TemplateList.SelectedIndex];
            string mdfpath = Properties.Settings.Default.AreaBackupFilePath.Split(new char[] { ',' })[TemplateList.SelectedIndex];

            // The filestream argument joins the domain and name settings with a backslash.
            session.DAO.MakeArea(bpath, mdfpath, dataPath, Properties.Settings.Default.FilestreamDomain + "\\" + Properties.Settings.Default.FilestreamName, ConfigurationManager.ConnectionStrings["AsystAreaConnectionString"].ConnectionString, dbName, host);
        }
        finally
        {
            if (session.Active)
                session.Close();
        }
        // Runs after finally, so an exception from MakeArea skips the refresh and the recycle.
        AreaManager.RefreshAreaList(false);

        GridView1.DataBind();

        // Recycles the application domain; the next request starts the application again.
        HttpRuntime.UnloadAppDomain();
    }

    /// <summary>
    /// Runs the cheap format checks before the uniqueness query and returns the first error found,
    /// or empty when all pass.
    /// </summary>
    private string TestParams(string host, string dbName)
    {
        string testResult = TestDBName(dbName);
        if (!string.IsNullOrEmpty(testResult))
            return testResult;
        testResult = TestHost(host);
        if (!string.IsNullOrEmpty(testResult))
            return testResult;

        testResult = TestDBData(host, dbName);
        if (!string.IsNullOrEmpty(testResult))
            return testResult;

        return string.Empty;
    }

    private string TestHost(string host)
    {
        Uri uri;
        bool isOk = Uri.TryCreate("http://" + host, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttp;
        if (!isOk)
            return "Некоррректный адрес";


        return string.Empty;
    }

    private string TestDBName(string dbName)
    {
        // The name must start with a letter and continue with letters, digits, underscores or
        // hyphens: "db-1" passes, while "1db" and an empty string fail.
        Regex regex = new Regex(@"^[a-zA-Z][a-zA-Z_0-9\-]*$");
        var matchResult = regex.Matches(dbName);
        if (matchResult.Count == 0)
            return "Некоррректное имя";

        return string.Empty;
    }

    /// <summary>
    /// Compares case-insensitively against every existing row; the host is checked first, and the
    /// name is checked against both the dbName and name columns.
    /// </summary>
    private string TestDBData(string host, string dbName)
    {
        using (DataView dataView = (DataView)areaSDS.Select(DataSourceSelectArguments.Empty))
        {
            foreach (DataRow row in dataView.Table.Rows)
            {
                if (DbUtility.DbToString(row["host"]).Equals(host, StringComparison.InvariantCultureIgnoreCase))
                    return "Такой адрес уже существует";
                if (DbUtility.DbToString(row["dbName"]).Equals(dbName, StringComparison.InvariantCultureIgnoreCase) || DbUtility.DbToString(row["name"]).Equals(dbName, StringComparison.InvariantCultureIgnoreCase))
                    return "Такое имя уже занято";
            }
        }


        return string.Empty;
    }
    /// <summary>
    /// Runs before the data source deletes the row, and cancelling stops that delete. It backs up
    /// and drops the area database and its companion, so catalog "area1" affects "area1" and
    /// "area1_files".
    /// </summary>
    protected void GridView1_OnRowDeleting(object sender, GridViewDeleteEventArgs e)
    {
        if (!CanShow)
        {
            e.Cancel = true;
            return;
        }
        SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(e.Values["ConnectionString"].ToString());
        DbSession session = new DbSession(ConfigurationManager.ConnectionStrings["AsystAreaConnectionString"].ConnectionString);

        try
        {
            session.Open();

            // Backups go to the directory of the first AreaBackupFilePath entry, whichever
            // template the area came from.
            string mdfPath = Path.GetDirectoryName(Properties.Settings.Default.AreaBackupFilePath.Split(new char[] { ',' })[0]);
            session.DAO.BackupAndDeleteDB(csb.InitialCatalog, mdfPath);
            session.DAO.BackupAndDeleteDB(csb.InitialCatalog + "_files", mdfPath);
        }
        finally
        {
            if (session.Active)
                session.Close();
        }
    }

    /// <summary>
    /// Raised after the data source delete, so the refreshed list and the recycle reflect the
    /// removed row.
    /// </summary>
    protected void GridView1_OnRowDeleted(object sender, GridViewDeletedEventArgs e)
    {
        AreaManager.RefreshAreaList(false);

        GridView1.DataBind();

        HttpRuntime.UnloadAppDomain();
    }

    /// <summary>
    /// Column indexes follow the grid's markup order; editing shows column 3 and hides column 4,
    /// and RowUpdated swaps them back.
    /// </summary>
    protected void GridView1_OnRowEditing(object sender, GridViewEditEventArgs e)
    {
        GridView1.Columns[3].Visible = true;
        GridView1.Columns[4].Visible = false;
    }

    protected void GridView1_OnRowUpdating(object sender, GridViewUpdateEventArgs e)
    {
        // Cancelling here stops the data source update for users without access.
        e.Cancel = !CanShow;
    }

    protected void GridView1_OnRowUpdated(object sender, GridViewUpdatedEventArgs e)
    {
        GridView1.Columns[3].Visible = false;
        GridView1.Columns[4].Visible = true;
        AreaManager.RefreshAreaList(false);
        HttpRuntime.UnloadAppDomain();
    }

    protected void OnClick(object sender, EventArgs e)
    {
        GridView1.DataBind();
    }

    #endregion
}



public class AdminToolsHandler : BaseHandler
{
    /// <summary>
    /// Each action test is a separate if, not else-if, and all but "reset" require POST; "reset" is
    /// handled for any method. An action with no match writes nothing.
    /// </summary>
    public override void Process(HttpContext context)
    {
        if (context.Request.RequestType == "POST")
        {
            if (RouteData.Values["action"].ToString() == "update")
            {
                ProcessUpdate(context);
            }
            if (RouteData.Values["action"].ToString() == "saveStats")
            {
                ProcessSaveStats(context);
            }
            if (RouteData.Values["action"].ToString() == "logout")
            {
                ProcessLogout(context);
            }
            if (RouteData.Values["action"].ToString() == "login")
            {
                ProcessLogin(context);
            }
            if (RouteData.Values["action"].ToString() == "getCurrentUser")
            {
                ProcessGetCurrentUser(context);
            }
            if (RouteData.Values["action"].ToString() == "setNewPassword")
            {
                ProcessSetPassword(context);
            }
            if (RouteData.Values["action"].ToString() == "appendLog")
            {
                ProcessAppendLog(context);
            }
            if (RouteData.Values["action"].ToString() == "getZimbarList")
            {
                ProcessZimbarList(context);
            }
        }
        if (RouteData.Values["action"].ToString() == "reset")
        {
            ProcessReset(context);
        }
    }

    /// <summary>
    /// Writes a JSON array of DeputyAccount entries, which stays empty when the model's
    /// substitution-version check fails.
    /// </summary>
    public void ProcessZimbarList(HttpContext context)
    {
        var result = new List<DeputyAccount>();
        // The list is looked up for the deputy user when the context has one, otherwise for the
        // signed-in user.
        if (Model.CheckSubstitutionVersion())
            using (var tbl = Session.DAO.GetZimbarList(this.ZimbarUserContext.DeputyUser?.Id ?? this.ZimbarUserContext.User.Id))
                foreach (DataRow dr in tbl.Rows)
                    result.Add(new DeputyAccount(dr));

        context.Response.Write(PMPractice.Db.Web.JsonHelper.Serialize(result));
    }

    /// <summary>
    /// Forms logout is used when the forms cookie name equals the AsystToken setting; otherwise the
    /// Windows variant runs.
    /// </summary>
    public void ProcessLogout(HttpContext context)
    {
        if (FormsAuthentication.FormsCookieName == Properties.Settings.Default.AsystToken)
        {
            ProcessLogoutMix(context);
        }
        else
        {
            ProcessLogoutWin(context);
        }
    }

    private void ProcessLogoutWin(HttpContext context)
    {
        // Response.Close ends the connection without a status or body.
        HttpContext.Current.Response.Close();//4273 Вход под Логином убрать кнопку выйти
    }

    private void ProcessLogoutMix(HttpContext context)
    {
        FormsAuthentication.SignOut();
        // The response cookie is blanked after SignOut, and 401 is flushed so the client sees the
        // logout immediately.
        HttpCookie authCookie = HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName];
        if (authCookie != null)
        {
            authCookie.Value = string.Empty;
        }
        HttpContext.Current.Response.StatusCode = 401;
        HttpContext.Current.Response.Flush();
    }

    /// <summary>
    /// Records a page-usage entry; pageTitle falls back to page, and missing type and action become
    /// empty strings.
    /// </summary>
    private void ProcessSaveStats(HttpContext context)
    {
        string page = DbUtility.DbToString(Data["page"]);

        string pageTitle;
        if (Data.ContainsKey("pageTitle"))
            pageTitle = DbUtility.DbToString(Data["pageTitle"]);
        else
            pageTitle = page;

        var type = string.Empty;
        if (Data.ContainsKey("type"))
            type = DbUtility.DbToString(Data["type"]);

        var action = string.Empty;
        if (Data.ContainsKey("action"))
            action = DbUtility.DbToString(Data["action"]);

        Guid? entityId = null;
        if (Data.ContainsKey("entityId"))
            entityId = DbUtility.DbToGuid(Data["entityId"]);

        int? dataId = null;
        if (Data.ContainsKey("dataId"))
        {
            // Null, DBNull and empty values give no data id, and non-numeric text also leaves it
            // null: "42" becomes 42, "abc" becomes null.
            if (Data["dataId"] == null || Data["dataId"] is DBNull || string.IsNullOrEmpty(Data["dataId"].ToString()))
                dataId = null;
            else
            {
                int tmpDataId;
                if (Int32.TryParse(Data["dataId"].ToString(), out tmpDataId))
                    dataId = tmpDataId;
            }
        }

        DbLog.WriteStats(Session, UserName, page, pageTitle, context.Request.UserHostAddress, type, action, entityId, dataId);
        // An empty JSON object gives the client a parseable reply.
        context.Response.Write("{}");
    }

    /// <summary>
    /// Reads the JSON body directly instead of Data, and returns with an empty response when a
    /// field is missing, empty or the credentials are rejected.
    /// </summary>
    private void ProcessLogin(HttpContext context)
    {
        var values = JsonHelper.DeserializeRequest(context);

        if (!values.Keys.Contains("user") || !values.Keys.Contains("password"))
            return;

        var userName = DbUtility.DbToString(values["user"]);
        var password = DbUtility.DbToString(values["password"]);

        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            return;

        var isValidUser = Security.ValidateUser(userName, password, Properties.Settings.Default.UseHashPassword);

        if (isValidUser)
        {
            // The ticket is valid for one year with empty user data, but the cookie gets no
            // expiry, so the browser keeps it only for its session.
            var ticket = new FormsAuthenticationTicket(1, userName, DateTime.Now, DateTime.Now.AddYears(1), false, "");
            var encTicket = FormsAuthentication.Encrypt(ticket);
            var cookie = new HttpCookie(FormsAuthentication.FormsCookieName, encTicket);
            context.Response.Cookies.Add(cookie);
        }
    }

    /// <summary>
    /// Builds a page-load timing record from the posted fields, with AccountId 0 when no user is
    /// resolved.
    /// </summary>
    private void ProcessSaveAfterlagStats(HttpContext context)
    {
        SpeedtestInfo info = new SpeedtestInfo();
        info.Account = UserName;
        info.AccountId = User == null ? 0 : User.Id;
        info.Ip = context.Request.UserHostAddress;
        info.ElementType = "PageLoad";

        if (Data.ContainsKey("EntityId"))
            info.EntityId = DbUtility.DbToGuid(Data["EntityId"]);
        if (Data.ContainsKey("ElementName"))
            info.ElementName = DbUtility.DbToString(Data["ElementName"]);
        if (Data.ContainsKey("Value"))
            info.Value = DbUtility.DbToString(Data["Value"]);

        if (Data.ContainsKey("StartDateTime"))
            info.StartDateTime = DbUtility.DbToDateTime(Data["StartDateTime"]);
        if (Data.ContainsKey("FinishDateTime"))
            info.FinishDateTime = DbUtility.DbToDateTime(Data["FinishDateTime"]);

        DbLog.WriteSpeedtestInfo(Session, info);
    }

    private void ProcessReset(HttpContext context)
    {
        // Administrators recycle the application; others receive 403 and the response is ended.
        if (User.IsFunctionalAdministrator)
        {
            HttpRuntime.UnloadAppDomain();
        }
        else
        {
            WebUtils.SetErorResponse(context.Response, 403);
            context.Response.End();            
        }
    }

    private void ProcessGetCurrentUser(HttpContext context)
    {
        context.Response.Write(JsonHelper.Serialize(User));
    }

    private void ProcessSetPassword(HttpContext context)
    {
        int userId = DbUtility.DbToInt(Data["userId"]);
        string password = DbUtility.DbToString(Data["password"]);

        // Users may change only their own password unless they are functional administrators;
        // otherwise the request gets 403.
        if (userId == User.Id || User.IsFunctionalAdministrator)
        {
            UpdatePassword(userId, password);
        }
        else
        {
            WebUtils.SetErorResponse(context.Response,403);
        }
    }

    private void UpdatePassword(long userId, string password)
    {
        // In hash mode a new 16-character salt with at least 2 non-alphanumeric characters is
        // generated per change, and the hash and salt are stored together; otherwise the password
        // is stored as given.
        if (Properties.Settings.Default.UseHashPassword)
        {
            string passwordSalt = Membership.GeneratePassword(16, 2);
            string passwordHash = CryptoUtility.GenerateHash(password, passwordSalt);
            Session.DAO.UpdateHashPassword(userId, passwordHash, passwordSalt);
        }
        else
        {
            Session.DAO.UpdatePassword(userId, password);
        }
    }

    /// <summary>
    /// Administrators only: reads base64 text from the first uploaded file or the raw body,
    /// decrypts it with the database password from the current connection string, executes it as
    /// SQL and writes "OK".
    /// </summary>
    private void ProcessUpdate(HttpContext context)
    {

        if (User.IsFunctionalAdministrator)
        {
            HttpRequest req = context.Request;
            // Sized by the whole request length, which is at least the upload's length; charCount
            // then limits decoding to the characters actually read.
            char[] buffer = new char[req.ContentLength];
            int charCount;

            if (req.Files.Count > 0)
            {
                using (BinaryReader br = new BinaryReader((req.Files[0]).InputStream))
                    charCount = br.Read(buffer, 0, buffer.Length);
            }
            else
            {
                using (BinaryReader br = new BinaryReader(req.InputStream))
                    charCount = br.Read(buffer, 0, buffer.Length);
            }

            var newConnectionParam = new System.Data.Common.DbConnectionStringBuilder();
            newConnectionParam.ConnectionString = Session.ConnectionString;

            // DbConnectionStringBuilder keys are case-insensitive; without a password key nothing
            // runs and the response stays empty.
            if (newConnectionParam.ContainsKey("password"))
            {
                string asystDBPassword = (string)newConnectionParam["password"];
                string decryptedStudioData = CryptoUtility.DecryptData(Convert.FromBase64CharArray(buffer, 0, charCount), asystDBPassword);
                Session.ExecuteNonQuery(decryptedStudioData);
                context.Response.Write("OK");
            }
        }
        else
        {
            context.Response.Status = "403 Forbidden";
            context.Response.StatusCode = 403;
            context.Response.End();
        }
    }

    private void ProcessAppendLog(HttpContext context)
    {
        // Missing or whitespace-only fields become null, so the defaults below apply to them.
        Func<string, string> FuncGetField = delegate (string name)
        {
            if (!Data.ContainsKey(name)) return null;
            var tmpval = DbUtility.DbToString(Data[name]);
            if (!string.IsNullOrWhiteSpace(tmpval))
                return tmpval;
            else
                return null;
        };

        string source = FuncGetField("source") ?? "ClientLog";
        string description = FuncGetField("description");
        string type = FuncGetField("type") ?? "Information";

        if (string.IsNullOrWhiteSpace(description))
        {
            // A description is required; without one the request is answered through WriteError
            // and nothing is logged.
            WriteError(context, "Description can`t be empty", "AgrumentError");
            return;
        }

        try
        {
            DbLog.Write(Session, type, UserName, source, description);
            context.Response.Write("{}");
        }
        catch (Exception)
        {
            // A failed log write gives status 500 instead of the empty JSON reply.
            WebUtils.SetErorResponse(context.Response, 500);
        }
    }

    /// <summary>
    /// JSON shape for a deputy list row; the BeginDate and EndDate columns map to StartDate and
    /// FinishDate.
    /// </summary>
    public class DeputyAccount
    {
        public string FullName;
        public string Account;
        public long AccountId;
        public DateTime StartDate;
        public DateTime FinishDate;

        public DeputyAccount(DataRow dataRow)
        {
            LoadFromDataRow(dataRow);
        }

        public void LoadFromDataRow(DataRow dataRow)
        {
            FullName = DbUtility.DbToString(dataRow["FullName"]);
            Account = DbUtility.DbToString(dataRow["Account"]);
            AccountId = DbUtility.DbToLong(dataRow["AccountId"]);
            StartDate = DbUtility.DbToDate(dataRow["BeginDate"]);
            FinishDate = DbUtility.DbToDate(dataRow["EndDate"]);
        }
    }
}

public class DataSetHandler : BaseHandler
{
    /// <summary>
    /// POST only: runs the data set named by the route with the request Data and writes its tables
    /// as one JSON array, comma-separated, so three tables give "[t0,t1,t2]" and none give "[]".
    /// </summary>
    public override void Process(HttpContext context)
    {
        if (context.Request.RequestType == "POST")
        {
            string name = DbUtility.DbToString(RouteData.Values["datasetName"]);
            var tbl = Model.DataSets[name].GetData(Session, Data);

            context.Response.Write('[');
            for (int i = 0; i < tbl.Count; i++)
            {
                WebUtils.WriteDataTableToResponse(context.Response, tbl[i]);
                if (i != tbl.Count - 1)
                    context.Response.Write(',');
            }
            context.Response.Write(']');
        }
    }


}
}
