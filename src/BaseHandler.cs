/*
 * Base HTTP handler for routed requests. ProcessRequest sets up the language and cache headers and
 * reads the license state. It runs the subclass's Process override only when the license allows
 * it, and afterwards adds an expiry header and optional speed-test and trace log entries. Session,
 * Model, Data and the user context are built lazily on first use and cached in fields, so one
 * database session serves every step of a request. The finally block clears the context, closes
 * and drops the session and restores the thread culture, so no request state stays in the
 * instance. Subclasses override Process and may override SetCacheMode, IsRestrict or IsReusable.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta;
using System.Threading;
using PMPractice.Db.Web;
using System.Data.SqlClient;
using System.Web.Routing;
using GALTARIA.Properties;
using PMPractice.Db.Data;

namespace GALTARIA
{
    public class BaseHandler : IHttpHandler, IHttpHandlerRouted
    {
        /// <summary>
        /// Filled by the routing layer through the RouteData property.
        /// </summary>
        private RouteData _routeData;

        /// <summary>
        /// Opened lazily by the Session getter, then closed and set back to null in
        /// ProcessRequest's finally block.
        /// </summary>
        private DbSession _session;

        /// <summary>
        /// Per-handler model cache, used only when shared model mode is off or the area is cloud;
        /// otherwise Model returns the application-wide model from Global.
        /// </summary>
        private Model _model;

        /// <summary>
        /// Set at the start of ProcessRequest and cleared in finally; Data and the shared-mode path
        /// of Model read it, so both work only during a request.
        /// </summary>
        public HttpContext context;

        /// <summary>
        /// Отображает текущие данные в web-запросе.
        /// </summary>
        private IDictionary<string, object> _data;
        private User _user;

        /// <summary>
        /// License state for the current request, read by IsRestrict; it is filled before
        /// IsRestrict is called, so an override sees the current value.
        /// </summary>
        protected LicenseRestrictType currentLicense;

        #region IHttpHandler Members

        public void ProcessRequest(HttpContext context)
        {
            // The random tag lets the Enter and Leave trace entries of one request be matched in
            // the log.
            var random = new Random().Next();
            // Enter is logged with an empty user name because the user context is not resolved
            // yet; reading Session here opens the database session early.
            if (Properties.Settings.Default.RequestTrace)
                DbLog.WriteInformation(Session, "", this.GetType().Name + "[" + random + "]", "Enter " + context.Request.Url);
            // Taken before any work, so the speed-test record covers language setup, the license
            // check and Process.
            var started = DateTime.Now;
            // Restored in finally, because request threads are reused by ASP.NET and a culture
            // changed during this request must not leak into the next one.
            var oldCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(context, Session);
                SetCacheMode(context);

                // Must be set before Model is read on the next line, since shared-mode Model
                // reaches the application instance through this field.
                this.context = context;
                currentLicense = CryptoUtility.GetCurrentRestrict(Model.License, "<RSAKeyValue><Modulus>ucw1NBwykfmHaugxhl4/X96uG6rKEoeg7REG88sqT84GdLxZEXojpI/H3bx86OI53pu7cJYF6PyN9B8yEyXob8+JfBRJuvz/5w1FwpgZV9F1p4GXoPe3vQqckSS465hsg7uZr7oUOtAiJ8FLxqzXqrhbuJKAw8hSXa+fUh3DxVc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // A restricted request skips Process and gets a JSON error with the
                // ##LicenseError## message; the expiry, speed-test and trace steps still run.
                if (!IsRestrict(context))
                {
                    Process(context);
                }
                else
                {
                    WriteError(context, "##LicenseError##", String.Empty);
                }
                ProcessExpireDate(context);
                // A record is written only when the filter accepts this handler and FillInfo
                // returns one; its start and finish times bracket the whole request.
                if (SpeedtestUtility.Filter(this))
                {
                    var speedtest = SpeedtestUtility.FillInfo(this);
                    if (speedtest != null)
                    {
                        speedtest.StartDateTime = started;
                        speedtest.FinishDateTime = DateTime.Now;
                        DbLog.WriteSpeedtestInfo(Session, speedtest);
                    }
                }
                if (Properties.Settings.Default.RequestTrace)
                    DbLog.WriteInformation(Session, UserName, this.GetType().Name + "[" + random + "]", "Leave");
            }
            catch (Exception ex)
            {
                try
                {
                    // Errors go to the database log only while the session is active; the inner
                    // catch swallows any logging failure so the original exception is still
                    // rethrown.
                    if (Session.Active)
                    {
                        var message = "" + ex.Message + "\n" + ex.Source + "\n" + ex.TargetSite + "\n" + ex.StackTrace;
                        if (ex.InnerException != null)
                            message += ex.InnerException.Message + "\n" + ex.InnerException.Source + "\n" + ex.InnerException.TargetSite + "\n" + ex.InnerException.StackTrace;
                        // For SQL errors the last query text is appended, so the failing statement
                        // appears in the log entry.
                        if (ex is SqlException)
                            message += "\n" + Session.LastQuery;
                        DbLog.WriteError(Session, UserName, this.GetType().Name, message);
                        // Marks the exception as already written to the database log; the flag
                        // travels with the rethrown exception.
                        ex.Data["IsDbSaved"] = true;
                    }
                }
                catch { }
                // A bare throw keeps the original stack trace.
                throw;
            }
            finally
            {
                this.context = null;
                // Only the session this handler opened is closed; the shared model's session held
                // by Global stays open.
                if (_session != null)
                {
                    if (_session.Active)
                        _session.Close();
                    _session = null;
                }
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }

        /// <summary>
        /// Default forbids caching by browsers and proxies; handlers override this to allow
        /// caching.
        /// </summary>
        public virtual void SetCacheMode(HttpContext context)
        {
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Cache.SetNoStore();
        }

        public virtual void Process(HttpContext context)
        {
        }

        /// <summary>
        /// Adds the asyst-license-expire header with the days left, only for functional
        /// administrators and only when the value is 1 to 29. Example: 27.2 days left gives
        /// ceiling(28.2) = 29, so the header is sent; 28.5 days gives 30 and no header. Any
        /// exception is swallowed, so the request result is not affected.
        /// </summary>
        protected void ProcessExpireDate(HttpContext context)
        {
            try
            {
                var expireDate = CryptoUtility.GetExpireDate(Model.License, "<RSAKeyValue><Modulus>ucw1NBwykfmHaugxhl4/X96uG6rKEoeg7REG88sqT84GdLxZEXojpI/H3bx86OI53pu7cJYF6PyN9B8yEyXob8+JfBRJuvz/5w1FwpgZV9F1p4GXoPe3vQqckSS465hsg7uZr7oUOtAiJ8FLxqzXqrhbuJKAw8hSXa+fUh3DxVc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                if (User.IsFunctionalAdministrator)
                {
                    var x = (int)Math.Ceiling((expireDate - DateTime.Now).TotalDays + 1);
                    if (x < 30 && x > 0)
                    {
                        context.Response.AddHeader("asyst-license-expire", x.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removed and Found block access, NoLimits and Valid allow it, and any other value also
        /// blocks.
        /// </summary>
        public virtual bool IsRestrict(HttpContext context)
        {
            if (currentLicense == LicenseRestrictType.Removed || currentLicense == LicenseRestrictType.Found)
            {
                return true;
            }
            else if (currentLicense == LicenseRestrictType.NoLimits || currentLicense == LicenseRestrictType.Valid)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Можно ли повторное использование хэндлера.
        /// </summary>
        public virtual bool IsReusable
        {
            // false because the handler keeps per-request state in fields, so ASP.NET creates a
            // new instance for each request.
            get { return false; }
        }

        /// <summary>
        /// Запись информации об ошибке в ответ клиенту.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        /// <param name="info"></param>
        public void WriteError(HttpContext context, string message, string info)
        {
            context.Response.ContentType = "application/json";
            context.Response.Write("{ \"thisIsError\": true, \"message\": \"" + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(message)) + "\", \"info\": \"" + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(info)) + "\"}");
        }

        #endregion

        #region IHttpHandlerRouted Members

        public RouteData RouteData
        {
            get { return _routeData; }
            set { _routeData = value; }
        }

        #endregion

        /// <summary>
        /// Получить корректную модель для текущего режима работы.
        /// Может возвращать как статическую для персистентных соединений, 
        /// так и динамическую.
        /// </summary>
        public Model Model
        {
            get
            {
                // In cloud mode a per-handler model is always used, matching Global.Model, which
                // throws in cloud mode.
                if (!Settings.Default.SharedModelMode || AreaManager.IsCloud)
                {
                    // так как в мете нет механизма перезагрузки связей для объектов,
                    // то каждое приложение должно иметь свой кеш меты
                    if (_model == null)
                    {
                        _model = new Model(Session);
                    }
                    return _model;
                }
                else
                {
                    var model = ((Global)context.ApplicationInstance).Model;
                    // The shared model's session is reopened here when it has been closed, because
                    // Model is used by many requests.
                    if (!model.Session.Active)
                        model.Session.Open();
                    return model;
                }
            }
        }

        /// <summary>
        /// Доступ к сессии подключения к СУБД. Наличие свойства позволяет 
        /// использовать один экземпляр для всего обработчика.
        /// </summary>
        protected DbSession Session
        {
            get
            {
                if (_session == null)
                {
                    // The connection string comes from HttpContext.Current rather than the context
                    // field, so Session works even before context is set, as in the Enter trace.
                    _session = new DbSession(AreaManager.GetAreaConnectionString(System.Web.HttpContext.Current.Request));
                    _session.Open();
                }
                return _session;
            }
        }

        /// <summary>
        /// Доступ ко всем параметрам из запроса, включая JSON, 
        /// GET и POST параметры. Формат JSON имеет более
        /// высокий приоритет.
        /// </summary>
        public IDictionary<string, object> Data
        {
            get
            {
                // Parsed once per handler; adding account and language entries resolves the user
                // context, which in turn needs the session.
                if (_data == null)
                {
                    _data = JsonHelper.DeserializeRequest(context);
                    AddAccountAndLangData(_data);
                }
                return _data;
            }
        }
        #region Сессия

        public PMPractice.Db.Web.IZimbarUserContext ZimbarUserContext
        {
            // Resolved on first access and cached; UserName and User both read through it.
            get { return _zimbarUserContext ?? (_zimbarUserContext = WebUtils.GetZimbarUserContext(context, Session, null)); }
        }
        #endregion

        private PMPractice.Db.Web.IZimbarUserContext _zimbarUserContext;

  
        #region Утилиты для обработчиков

        public string UserName
        {
            get { return ZimbarUserContext.UserName; }
        }

        public User User
        {
            get { return ZimbarUserContext.User; }
        }

        protected void AddAccountAndLangData(IDictionary<string, object> data)
        {
            WebUtils.AddAccountAndLangData(data, UserName, User.Id);
        }


        /// <summary>
        /// Проверка после сохранения.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности - корневой объект</param>
        /// <param name="id">Идентификатор сохраняемого объекта</param>
        /// <returns>коллекция сообщений проверки</returns>
        protected List<string> CheckAfterSave(Guid entityId, string id)
        {
            // Runs the database check for the saved object with the current user and language, and
            // collects the first column of each returned row as one message; no rows gives an
            // empty list, and the table is disposed afterwards.
            var messages = new List<string>();
            using (var data = Session.DAO.CheckAfterSave(entityId, id, User.Id, MultiLanguageUtils.CurrentLanguage))
                foreach (DataRow r in data.Rows)
                    messages.Add(DbUtility.DbToString(r[0]));
            return messages;
        }
        #endregion

    }
}
