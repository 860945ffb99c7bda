/*
 * Diagnostic page that runs a fixed series of checks and appends the HTML-formatted result of each
 * to HTMLString. It checks reading and opening the area connection string, reading the current
 * account, the SQL Server CLR, owner, trustworthy and MLString state, the web.config and IIS
 * authentication settings, entities missing id or display fields, columns whose metadata type
 * differs from the database type, multilanguage markers with no translation, and the core and
 * database versions. One DbSession is opened and closed again around each step. An errors flag set
 * by the first two steps gates the steps that build a Model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.Hosting;
using System.Web.Configuration;
using System.Web.Security;
using PMPractice.Db;
using System.Data.Common;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using System.Reflection;
using static PMPractice.Db.MultiLanguageUtils;
using PMPractice.Db.Web;
using System.IO;
using System.Text.RegularExpressions;


namespace GALTARIA
{
    public class Test : System.Web.UI.Page
    {
        /// <summary>
        /// Accumulated page output; it starts with a marker span and gains one headed section per
        /// step.
        /// </summary>
        public string HTMLString;

        /// <summary>
        /// Bits recorded by the connection and user steps. CurrentUserConnectionString is 0x3, the
        /// union of the other two bits, so its test in the gates holds only when both of those are
        /// set.
        /// </summary>
        [Flags()]
        public enum Errors
        {
            Clear=0x0,
            CommonConnectionString=0x1,
            CurrentUser=0x2,
            CurrentUserConnectionString=0x3,
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // This outer try catches whatever the steps let through, including the LoadViews
            // block, which has no catch of its own, and appends the message, the stack trace and
            // any inner exception message.
            try
            {
            Errors errors = Errors.Clear;
            HTMLString = "<span id='watchdog-observable'><span id='asd.def'></span></span>";
            DbSession session = null;
            HTMLString += "<br/><h3>Step1. Test common connection string</h3><br/>";
            string connectionString=string.Empty;
            try
            {
                connectionString=AreaManager.GetAreaConnectionString(this.Context.Request);
                DbConnectionStringBuilder stringBuilder = new DbConnectionStringBuilder();
                stringBuilder.ConnectionString = connectionString;
                // The server may appear as data source or server and the database as initial
                // catalog or database; the first keyword of each pair is used when present.
                object server = (stringBuilder.ContainsKey("data source")) ? stringBuilder["data source"] : stringBuilder["server"];
                object database = (stringBuilder.ContainsKey("initial catalog")) ? stringBuilder["initial catalog"] : stringBuilder["database"];

                HTMLString += "test connect to " + custStr(server + " || " + database) + "... ";
            }
            catch (Exception)
            {
                errors |= Errors.CommonConnectionString;
                HTMLString += "error at read common connectionstring<br/>";
            }
            // Opening is attempted even when reading failed, in which case connectionString is
            // still empty; a failure here sets the same CommonConnectionString bit.
            try
            {
                session = new DbSession(connectionString);
                session.Open();
                HTMLString += "<span class='ok'>ok </span><br/> ";
            }
            catch (Exception)
            {
                errors|=Errors.CommonConnectionString;
                HTMLString += "<span class='error'>error at connect</span><br/>";
            }
            finally
            {
                // The session is closed right after the test. It stays assigned when construction
                // succeeded, even if Open failed, and later steps reopen it themselves.
                if(session!=null && session.Active)
                {
                    session.Close();
                }
            }

            HTMLString += "<br/><h3>Step2. Define current User</h3><br/>";
            try
            {
                // Both account sources are read independently; a failure in either sets the
                // CurrentUser bit, which later skips the model steps.
                HTMLString += "request[Account]: " + custStr(HttpContext.Current.Request["Account"]) + "<br/>";
            }
            catch (Exception)
            {
                errors |= Errors.CurrentUser;
                HTMLString += "<span class='error'>error occured at define System.Web.HttpContext.Current.Request[\"Account\"] </span><br/>";
            }
            try
            {
                HTMLString += "System.Web.HttpContext.Current.ApplicationInstance.Context.User.Identity.Name: " + custStr(HttpContext.Current.ApplicationInstance.Context.User.Identity.Name) + "<br/>";
            }
            catch (Exception)
            {
                errors |= Errors.CurrentUser;
                HTMLString += "<span class='error'>error define System.Web.HttpContext.Current.ApplicationInstance.Context.User.Identity.Name </span><br/>";
            }
            HTMLString += "<br/><h3>Step 4. CLR and MLString state</h3><br/>";
            try
            {
                DbConnectionStringBuilder stringBuilder = new DbConnectionStringBuilder();
                // The database name is taken from the session's own connection string, with the
                // same keyword fallback as step 1, and is passed to the owner and trustworthy
                // queries.
                stringBuilder.ConnectionString = session.ConnectionString;
                string database = ((stringBuilder.ContainsKey("initial catalog")) ? stringBuilder["initial catalog"] : stringBuilder["database"]).ToString();
                session.Open();
                string clrState = session.DAO.GetCLREnabled();
                // StringAssert marks a value ok only on an exact, case-sensitive match: a CLR
                // state of 1 is ok, while any other value, including null, renders as an error
                // span.
                HTMLString += "clrEnabled: " + StringAssert(clrState, "1") + "<br/>";
                string owner = session.DAO.GetSAState(database);
                HTMLString += "owner state: " + StringAssert(owner, "sa") + "<br/>";

                string isTrusted = session.DAO.GetThrustworty(database);
                HTMLString += "thrustworty: " + StringAssert(isTrusted, "True") + "<br/>";

                string testMlStringResult = session.DAO.GetMLStringState();
                HTMLString += "test MLString: " + StringAssert(testMlStringResult, "ok") + "<br/>";
            }
            catch
            {
                HTMLString += "Error occured at define clr and MLString state";
            }
            finally
            {
                if (session!=null && session.Active) session.Close();
            }

            HTMLString += "<br/><h3>Step 5. Auth settings</h3><br/>";
            try
            {
                // Reads the system.web group of the application's web.config; the expected values
                // are Windows authentication and impersonation set to True.
                SystemWebSectionGroup systemWeb = (SystemWebSectionGroup)WebConfigurationManager.OpenWebConfiguration(HostingEnvironment.ApplicationVirtualPath).GetSectionGroup("system.web");
                AuthenticationSection authenticationConfiguration = systemWeb.Authentication;
                IdentitySection identityConfiguration = systemWeb.Identity;
                HTMLString += "asyst auth setting: " + StringAssert(authenticationConfiguration.Mode.ToString(),"Windows") + "<br/>";
                HTMLString += "asyst impersonate mode: " + StringAssert(identityConfiguration.Impersonate.ToString(), "True") + "<br/>";
            }
            catch
            {
                HTMLString += "<span class='warning'>error occured at define web.config settings</span><br/>";
            }
            try
            {
                // Reads the applicationHost configuration for the asyst application under the
                // current site name, expecting anonymous authentication off and Windows
                // authentication on. Denied read access raises UnauthorizedAccessException, which
                // gets its own warning; any other failure gets a generic one.
                using (Microsoft.Web.Administration.ServerManager serverManager = new Microsoft.Web.Administration.ServerManager())
                {
                    string sitePath = HostingEnvironment.SiteName + "/asyst";
                    Microsoft.Web.Administration.Configuration hostConfiguration = serverManager.GetApplicationHostConfiguration();
                    Microsoft.Web.Administration.ConfigurationSection authSection = hostConfiguration.GetSection("system.webServer/security/authentication/anonymousAuthentication", sitePath);
                    HTMLString += "asyst anon mode: " + StringAssert(authSection.GetAttributeValue("enabled").ToString(), "False") + "<br/>";
                    authSection = hostConfiguration.GetSection("system.webServer/security/authentication/windowsAuthentication", sitePath);
                    HTMLString += "asyst win-mode: " + StringAssert(authSection.GetAttributeValue("enabled").ToString(), "True") + "<br/>";
                }
            }
            catch (UnauthorizedAccessException)
            {
                HTMLString += "<span class='warning'>Can't check anonymous mode and windows mode overrides. Please check manualy or grant read folder %system32%\\inetsrv\\config to IUSR account</span><br/>";
            }
            catch
            {
                HTMLString += "<span class='warning'>error occured at define iis overrides auth modes.</span>";
            }

            HTMLString += "<br/><h3>Step 6. Read entities</h3><br/>";
            // Entity reading runs when none of the tested error bits is set and a session object
            // exists; a failure inside the step is reported by its own catch.
            if (!((((((errors & Errors.CommonConnectionString) == Errors.CommonConnectionString) || ((errors & Errors.CurrentUser) == Errors.CurrentUser)) || ((errors & Errors.CurrentUserConnectionString) == Errors.CurrentUserConnectionString)))) && (session != null))
            {
                try
                {
                    List<string> withoutNameFields = new List<string>();
                    List<string> withoutIdFields = new List<string>();
                    session.Open();
                    Model model = new Model(session);
                    foreach (Entity entity in model.Entities)
                    {
                        // Many-to-many reference entities are exempt from both checks. Other
                        // entities are listed as Name[Id] when their id field name or display
                        // field name is empty.
                        if ((string.IsNullOrEmpty(entity.EntityIdFieldName) && (entity.Kind != EntityKind.ManyToManyRef)))
                        {
                            withoutIdFields.Add(entity.Name + "[" + entity.Id + "]");
                        }
                        if ((string.IsNullOrEmpty(entity.EntityDisplayFieldName) && (entity.Kind != EntityKind.ManyToManyRef)))
                        {
                            withoutNameFields.Add(entity.Name + "[" + entity.Id + "]");
                        }
                    }
                    HTMLString += "read ok" + "<br/>";
                    if ((withoutIdFields.Count > 0))
                    {
                        HTMLString = HTMLString + "Entities (not many-to-many) w/o Id field:<br/> " + warnStr(string.Join(", <br/>", withoutIdFields.ToArray())) + "<br/>";
                    }
                    if ((withoutNameFields.Count > 0))
                    {
                        HTMLString = HTMLString + "Entities (not many-to-many) w/o Name field:<br/> " + warnStr(string.Join(", <br/>", withoutNameFields.ToArray())) + "<br/>";
                    }
                }
                catch
                {
                    HTMLString += "<span class='error'>error occured</span>";
                }
                finally
                {
                    session.Close();
                }
            }

            HTMLString += "<br/><h3>Step 8. Diff between metadata field types and DB data types</h3><br/>";
            try
            {
                // Under the same gate, every column whose database type name differs from its
                // metadata type name is reported as Entity.Column: db type X, meta type Y.
                if (!((((((errors & Errors.CommonConnectionString) == Errors.CommonConnectionString) || ((errors & Errors.CurrentUser) == Errors.CurrentUser)) || ((errors & Errors.CurrentUserConnectionString) == Errors.CurrentUserConnectionString)))) && (session != null))
                {
                    try
                    {
                        List<string> diffList = new List<string>();
                        session.Open();
                        Model model = new Model(session);
                        foreach (Entity entity in model.Entities)
                        {
                            foreach (Column column in entity.Columns)
                            {
                                if (column.DbDataTypeName != column.DataTypeName)
                                {
                                    HTMLString += errorStr(String.Format("{0}.{1}: db type {2}, meta type {3}", entity.Name, column.Name, column.DbDataTypeName,column.DataTypeName))+"<br/>";
                                }
                            }
                        }
                    }
                    catch { HTMLString += "<span class='error'>error occured</span>"; }
                    finally { session.Close(); }
                }
            }
            catch (Exception)
            {
                HTMLString += "<span class='error'>error occured</span>";
            }

            HTMLString += "<br/><h3>Step 9. Diff between translate and ##text##</h3><br/>";
            try
            {
                // The translation diff runs regardless of the error bits; any exception it raises,
                // including one from a null session, is reported by the catch below.
                HTMLString += MakeTranslationDiff(session);
            }
            catch (Exception)
            {
                HTMLString += "<span class='error'>error occured</span>";
            }

            HTMLString += "<br/><h3>Step 10. Versions</h3><br/>";
            try
            {
                // The core version comes from the assembly containing Global, and the timestamp in
                // brackets is the last write time of the executing assembly's file.
                Version asmVersion = Assembly.GetAssembly(typeof(Global)).GetName().Version;
                HTMLString += "<span id='core-version'>Core Version " + asmVersion.ToString() + " [" + File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location) + "]</span><br/>";

            }
            catch (Exception)
            {
                HTMLString += "<span class='error'>Core version define error occured</span>";
            }
            try
            {
                // The database version is read from a fresh Model over the reopened session under
                // the same gate as the entity steps.
                if (!((((((errors & Errors.CommonConnectionString) == Errors.CommonConnectionString) || ((errors & Errors.CurrentUser) == Errors.CurrentUser)) || ((errors & Errors.CurrentUserConnectionString) == Errors.CurrentUserConnectionString)))) && (session != null))
                {
                    try
                    {
                        session.Open();
                        Model model = new Model(session);
                        HTMLString += "<span id='database-version'>Database Version: " + model.Version + "</span><br/>";
                    }
                    catch (Exception)
                    {
                        HTMLString += "<span class='error'>Database version define error occured</span>";
                    }
                    finally { session.Close(); }
                }
            }
            catch (Exception)
            {
                HTMLString += "<span class='error'>error occured</span>";
            }

            // The views list is produced only when the LoadViews request value is non-empty and
            // the current user is a functional administrator. It is written as a script defining a
            // viewsDescription array of {name:"..."} items, each followed by a comma.
            if (!string.IsNullOrEmpty(Request["LoadViews"]))
            {
                string userAccount = HttpContext.Current.User.Identity.Name;
                session.Open();
                try
                {
                    PMPractice.Db.Data.User user=PMPractice.Db.Data.User.Get(session, userAccount);
                    if(!user.IsFunctionalAdministrator)
                    {
                        HTMLString += "Views description only for administrators";
                    }
                    else
                    {
                        Model model = new Model(session);
                        HTMLString += "<script type='text/javascript'>";
                        HTMLString += " var viewsDescription = [";
                        foreach (View view in model.Views)
                        {
                            HTMLString += String.Format("{{name:\"{0}\"}},", view.Name);
                        }
                        HTMLString += "];";
                        HTMLString += "</script>;";
                    }
                }finally
                {
                    session.Close();
                }

            }
            }
            catch (Exception exc)
            {
                HTMLString += "<span class='error'>error occured: " + exc.Message + exc.StackTrace + (exc.InnerException != null ? exc.InnerException.Message : string.Empty) + "</span>";
            }
        }

        /// <summary>
        /// Wraps value in an ok span when it equals test exactly and in an error span otherwise;
        /// the value is inserted without HTML-encoding.
        /// </summary>
        string StringAssert(string value, string test)
        {
            return (string.Equals(value, test))?okStr(value):errorStr(value);
        }
        string errorStr(string value)
        {
            return "<span class='error'>"+ value +"</span>";
        }
        string okStr(string value)
        {
            return "<span class='ok'>" + value + "</span>";
        }
        string warnStr(string value)
        {
            return "<span class='warning'>" + value + "</span>";
        }
        /// <summary>
        /// custStr is the only helper here that HTML-encodes its input; it is used for the
        /// connection target and for the request and identity values.
        /// </summary>
        string custStr(string value)
        {
            return "<span class='cust'>" + HttpUtility.HtmlEncode(value) + "</span>";
        }
        /// <summary>
        /// Collects texts from metadata titles, expressions, scripts, messages, role names and page
        /// content. It finds every substring enclosed by MultiLanguageUtils.MagicString markers and
        /// returns those matches that have no equal Name in the sp_Map_Translation result, each
        /// wrapped as a warning and joined by &lt;br/&gt;. The query itself wraps entity titles in
        /// ##.
        /// </summary>
        private string MakeTranslationDiff(DbSession session)
        {
            string sqlstr = @"SELECT DISTINCT Title
FROM (
select Title from MetaView
UNION
select Title from MetaViewColumn
UNION
select '##' + Title + '##' from MetaEntity
--UNION
--select '##' + Title + '##' from MetaField
UNION
select Title from MetaFormElement
UNION
select Popover from MetaFormElement
UNION
select TrueMessage from MetaFormHandlerAction
UNION
select FalseMessage from MetaFormHandlerAction
UNION
select TrueScript from MetaFormHandlerAction
UNION
select FalseScript from MetaFormHandlerAction
UNION
select PreprocessFunction from MetaView
UNION
select Expression from MetaViewColumn
UNION
select Content from MetaFormElement
UNION
select Name from Role
union 
select title from metapage
union
select content from metapageelement
union
select title from metapageelement
) tmp";
            DataTable mlstrings = new DataTable();
            // The connection is passed to the adapters closed; SqlDataAdapter.Fill opens a closed
            // connection itself and closes it again when done.
            SqlConnection cn = new SqlConnection(session.ConnectionString);
            SqlDataAdapter da = new SqlDataAdapter(new SqlCommand(sqlstr, cn) { CommandType = CommandType.Text});
            da.Fill(mlstrings);

            List<string> valuesToFind = new List<string>();
            List<string> translate = new List<string>();

            // The lazy (.*?) group stops at the next marker, so a text with two marked parts
            // yields two matches; the whole match, markers included, is what gets compared with
            // translation names.
            Regex regex = new Regex(MultiLanguageUtils.MagicString + @"(.*?)" + MultiLanguageUtils.MagicString);
            for (int i = 0; i < mlstrings.Rows.Count; i++)
            {
                // A UNION result takes its column name from its first select, Title, so every
                // collected text is read through that column.
                foreach (Match match in regex.Matches(mlstrings.Rows[i]["Title"].ToString()))
                {
                    valuesToFind.Add(match.ToString());
                }
            }

            //Загружаем переводы
            DataTable translates= new DataTable();
            SqlDataAdapter adTranslate = new SqlDataAdapter(new SqlCommand("sp_Map_Translation", cn) { CommandType = CommandType.StoredProcedure });
            adTranslate.Fill(translates);
            foreach(DataRow row in translates.Rows)
            {
                translate.Add(DbUtility.DbToString(row["Name"]));
            }
            // An entry is kept only if no translation Name equals it exactly; the same marked
            // value found in two different texts stays in the list twice.
            valuesToFind.RemoveAll(i => translate.Contains(i));
            for (int i = 0; i < valuesToFind.Count; i++) valuesToFind[i] = warnStr(valuesToFind[i]);
            return string.Join("<br/>", valuesToFind);
        }
    }
}
