/*
 * Prepares the database, web requests and helper servers that the tests run against. Each DbTest
 * constructor calls TestDb.Reset. The first call builds a template SQLite database from the db
 * scripts in a temporary folder and starts the SQL Server listener over that folder; every call
 * then replaces asyst.db with a fresh copy of the template. Web builds an HttpContext around
 * TestRequest, makes it the thread's current context, attaches route values to a handler and
 * gathers the status and output into an Answer. Smtp and SharePoint start their servers lazily
 * through Servers, and Session wraps an opened DbSession for use in a using block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;
using GALTARIA;
using GALTARIA.Properties;
using Mono.Data.Sqlite;
using PMPractice.Db;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALTARIA.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once in this process on port 14331 (App.config), over a
    /// fresh copy of the demo database for every test.
    /// </summary>
    public static class TestDb
    {
        /// <summary>
        /// Guards the one-time creation of the folder, template and listener, and the replacement
        /// of asyst.db.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Both are set by the first Reset and kept for the rest of the process; null means nothing
        /// has been created yet.
        /// </summary>
        private static string _folder, _template;

        public static string Root
        {
            get
            {
                // Climbs from the output folder through its parents until one holds db/schema.sql;
                // if none does, GetDirectoryName ends at null and Path.Combine throws.
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "db", "schema.sql")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>
        /// Null until the first Reset.
        /// </summary>
        public static string Folder { get { return _folder; } }

        /// <summary>The tests' site: this folder, with its Web.config, as the application /asyst.</summary>
        public static string SitePath { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/"; } }

        /// <summary>
        /// Reads the settings of App.config before the first HttpContext hands the configuration
        /// over to the web configuration system, and makes this folder the application /asyst.
        /// </summary>
        static TestDb()
        {
            // The ToString calls are made only so these static values are evaluated now; their
            // results are discarded.
            PMPractice.Db.Configuration.DbConfig.ConnectionString.ToString();
            PMPractice.Db.Configuration.DbConfig.AreaConnectionString.ToString();
            PMPractice.Db.Configuration.DbConfig.IsCloud.ToString();
            Settings.Default.ToString();
            // The site's Web.config raises the connections per host (system.net); App.config's section is
            // not read once the web configuration system takes over.
            System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            // These app-domain entries give the hosting runtime its physical and virtual
            // application path; "/asyst" matches the virtual directory that TestRequest passes to
            // its base constructor.
            AppDomain.CurrentDomain.SetData(".appPath", SitePath);
            AppDomain.CurrentDomain.SetData(".appVPath", "/asyst");
        }

        /// <summary>Gives the next connection a new copy of the demo database.</summary>
        public static void Reset()
        {
            lock (Lock)
            {
                // Runs on the first call only: builds the template, areas.db and templates folder,
                // then starts listening.
                if (_folder == null)
                {
                    _folder = Path.Combine(Path.GetTempPath(), "asyst-tests-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(_folder);
                    _template = Path.Combine(_folder, "template.sqlite");
                    var root = Root;
                    // schema.sql and then demo.sql run over one connection, so the demo rows go
                    // into tables the schema has just created; opening the connection creates the
                    // template file.
                    using (var connection = new SqliteConnection("Data Source=" + _template))
                    {
                        connection.Open();
                        foreach (var script in new[] { "schema.sql", "demo.sql" })
                            using (var command = new SqliteCommand(File.ReadAllText(Path.Combine(root, "db", script)), connection))
                                command.ExecuteNonQuery();
                    }
                    // areas.db is built once from areas.sql and, unlike asyst.db, is not replaced
                    // between tests.
                    using (var connection = new SqliteConnection("Data Source=" + Path.Combine(_folder, "areas.db")))
                    {
                        connection.Open();
                        using (var command = new SqliteCommand(File.ReadAllText(Path.Combine(root, "db", "areas.sql")), connection))
                            command.ExecuteNonQuery();
                    }
                    Directory.CreateDirectory(Path.Combine(_folder, "templates"));
                    File.Copy(_template, Path.Combine(_folder, "templates", "asyst.bak"));
                    // Reached only once per process because _folder is already set, so the port is
                    // bound a single time.
                    SqlServerStandIn.Program.Listen(14331, _folder, "asyst", "asyst-test");
                }
                // Clearing the pools makes the next test open a new connection instead of reusing
                // one opened before the file was replaced.
                SqlConnection.ClearAllPools();
                var file = Path.Combine(_folder, "asyst.db");
                // File.Delete does nothing when the file is absent, so the first call needs no
                // special case.
                File.Delete(file);
                File.Copy(_template, file);
            }
        }

        public static DbSession Open()
        {
            // The caller owns the opened session and must close it; Session does this on Dispose.
            var session = new DbSession(PMPractice.Db.Configuration.DbConfig.ConnectionString);
            session.Open();
            return session;
        }
    }

    /// <summary>A test over a fresh copy of the demo database.</summary>
    public abstract class DbTest
    {
        protected DbTest()
        {
            // xUnit creates a new instance for each test, so every test starts on a fresh copy of
            // the database.
            TestDb.Reset();
        }

        /// <summary>
        /// Opens and disposes its own session for the single statement.
        /// </summary>
        protected static object Scalar(string sql)
        {
            using (var session = new Session())
                return session.Db.ExecuteScalar(sql);
        }
    }

    /// <summary>A request to the site built on SimpleWorkerRequest: verb, headers and body.</summary>
    public class TestRequest : SimpleWorkerRequest
    {
        private readonly string _verb;
        private readonly byte[] _body;
        private readonly NameValueCollection _headers;
        private readonly TextWriter _output;

        /// <summary>
        /// The body is held as UTF-8 bytes; a null body means no entity body and no Content-Length.
        /// </summary>
        public TestRequest(string page, string query, string verb, string body, NameValueCollection headers, TextWriter output)
            : base("/asyst", TestDb.SitePath, page, query, output)
        {
            _verb = verb;
            _output = output;
            _body = body == null ? null : Encoding.UTF8.GetBytes(body);
            _headers = headers ?? new NameValueCollection();
            // An explicit Content-Type wins; otherwise a body whose first non-blank character is
            // "{" counts as JSON, e.g. "{\"a\":1}" gives application/json, while "name=x" gives
            // application/x-www-form-urlencoded.
            if (_body != null && _headers["Content-Type"] == null)
                _headers["Content-Type"] = body.TrimStart().StartsWith("{") ? "application/json" : "application/x-www-form-urlencoded";
        }

        public override string GetHttpVerbName() { return _verb; }
        /// <summary>
        /// Writes the requested slice as UTF-8 text; a negative length means up to the end, e.g.
        /// offset 10 in a 100-byte file writes 90 bytes.
        /// </summary>
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            var bytes = File.ReadAllBytes(filename);
            _output.Write(Encoding.UTF8.GetString(bytes, (int)offset, (int)(length < 0 ? bytes.Length - offset : length)));
        }
        /// <summary>
        /// Maps into the src folder under the repository root rather than SitePath:
        /// "/asyst/default.aspx" loses its first six characters and becomes Root/src/default.aspx.
        /// </summary>
        public override string MapPath(string virtualPath)
        {
            var relative = virtualPath.StartsWith("/asyst") ? virtualPath.Substring(6) : virtualPath;
            return Path.Combine(TestDb.Root, "src", relative.TrimStart('/'));
        }
        /// <summary>
        /// Content-Length is the byte count of the encoded body; every other known header is looked
        /// up by its standard name.
        /// </summary>
        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentLength) return _body == null ? null : _body.Length.ToString();
            return _headers[GetKnownRequestHeaderName(index)];
        }
        public override string GetUnknownRequestHeader(string name) { return _headers[name]; }
        /// <summary>
        /// Only headers without a known-header index are listed, so Content-Type and the like are
        /// reported through GetKnownRequestHeader and not twice.
        /// </summary>
        public override string[][] GetUnknownRequestHeaders()
        {
            var result = new List<string[]>();
            foreach (string key in _headers)
                if (GetKnownRequestHeaderIndex(key) < 0)
                    result.Add(new[] { key, _headers[key] });
            return result.ToArray();
        }
        /// <summary>
        /// The whole body is handed over here, so ReadEntityBody has nothing left and returns 0.
        /// </summary>
        public override byte[] GetPreloadedEntityBody() { return _body; }
        public override int GetPreloadedEntityBodyLength() { return _body == null ? 0 : _body.Length; }
        public override int GetTotalEntityBodyLength() { return GetPreloadedEntityBodyLength(); }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
    }

    public class Answer
    {
        public int Status;
        public string Text;
        public HttpContext Context;
    }

    public static class Web
    {
        /// <summary>An HttpContext for a signed-in account (null: nobody), current for the thread.</summary>
        public static HttpContext Context(string account, string verb = "GET", string body = null, string query = "", NameValueCollection headers = null, TextWriter output = null)
        {
            // The page is always default.aspx; without an output writer, the response text goes to
            // a StringWriter nobody reads.
            var context = new HttpContext(new TestRequest("default.aspx", query, verb, body, headers, output ?? new StringWriter()));
            // A null account becomes an empty name, which GenericIdentity reports as not
            // authenticated; the principal has no roles.
            context.User = new GenericPrincipal(new GenericIdentity(account ?? string.Empty), new string[0]);
            // Code that reads HttpContext.Current sees this request until the next call replaces
            // it.
            HttpContext.Current = context;
            return context;
        }

        private static HttpContext Routed(BaseHandler handler, string account, string verb, object routeValues, string body, string query, NameValueCollection headers, TextWriter output)
        {
            var context = Context(account, verb, body, query, headers, output);
            var route = new RouteData();
            // Each public property of routeValues becomes a route value, e.g. new { id = 5 } sets
            // Values["id"] to 5; null yields no values, since object has no properties.
            foreach (var property in (routeValues ?? new object()).GetType().GetProperties())
                route.Values[property.Name] = property.GetValue(routeValues);
            handler.RouteData = route;
            return context;
        }

        private static Answer Finish(HttpContext context, StringWriter output)
        {
            // Flushing first moves any buffered response text into the writer before it is read.
            context.Response.Flush();
            return new Answer { Status = context.Response.StatusCode, Text = output.ToString(), Context = context };
        }

        /// <summary>
        /// Calls the handler's Process directly, behind the licence check, as the routed request
        /// would: route values, the request's context, the thread's language.
        /// </summary>
        public static Answer Process(BaseHandler handler, string account, string verb, object routeValues, string body = null, string query = "", NameValueCollection headers = null)
        {
            var output = new StringWriter();
            var context = Routed(handler, account, verb, routeValues, body, query, headers, output);
            // The handler's context and the thread's language are set before Process runs; the
            // language session is disposed before the handler starts.
            handler.context = context;
            using (var session = new Session())
                MultiLanguageUtils.Init(context, session.Db);
            handler.Process(context);
            return Finish(context, output);
        }

        /// <summary>The full request: ProcessRequest with its licence check.</summary>
        public static Answer ProcessRequest(BaseHandler handler, string account, string verb, object routeValues)
        {
            var output = new StringWriter();
            var context = Routed(handler, account, verb, routeValues, null, "", null, output);
            // This path sends no body, query or extra headers.
            handler.ProcessRequest(context);
            return Finish(context, output);
        }
    }

    /// <summary>The servers the tests start themselves, outside the test run.</summary>
    public static class Servers
    {
        /// <summary>Starts a server detached from the test run's output, so the run does not wait for it.</summary>
        public static void Background(string command)
        {
            // The command runs in the background with all three streams redirected, so the shell
            // exits at once and WaitForExit returns while the server keeps running; the command
            // sits inside double quotes unescaped, so it must not contain any.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh", "-c \"" + command + " >/dev/null 2>&1 </dev/null &\"") { UseShellExecute = false }).WaitForExit();
        }

        public static bool Listening(int port)
        {
            // A completed connection means something listens on the port; a refused one raises
            // SocketException and gives false.
            try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }
    }

    /// <summary>
    /// The SMTP server of the tests: Debian's aiosmtpd on port 2526, keeping letters in one maildir
    /// (a server left by an earlier run keeps serving it).
    /// </summary>
    public static class Smtp
    {
        private static string _maildir;

        public static string Maildir
        {
            get
            {
                // The path is fixed before the check, so a server already listening from an
                // earlier run is reused with the same maildir.
                if (_maildir == null)
                {
                    _maildir = Path.Combine(Path.GetTempPath(), "asyst-tests-mail");
                    if (Servers.Listening(2526))
                        return _maildir;
                    Servers.Background("/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2526 -c aiosmtpd.handlers.Mailbox " + _maildir);
                    // Waits at most 50 × 100 ms = 5 s and returns the path even if the server
                    // never answers.
                    for (int i = 0; i < 50 && !Servers.Listening(2526); i++)
                        System.Threading.Thread.Sleep(100);
                }
                return _maildir;
            }
        }

        /// <summary>Every letter received so far, as raw text.</summary>
        public static List<string> Letters()
        {
            // Delivered letters appear in the maildir's "new" folder; before the first letter that
            // folder may be absent, giving an empty list.
            var folder = Path.Combine(Maildir, "new");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).ToList() : new List<string>();
        }
    }

    /// <summary>The SharePoint stand-in of the tests on port 8091, keeping its files in one folder.</summary>
    public static class SharePoint
    {
        private static string _folder;

        public static string Folder
        {
            get
            {
                if (_folder == null)
                {
                    _folder = Path.Combine(Path.GetTempPath(), "asyst-tests-sharepoint");
                    // Starts the server only when nothing listens on 8091, then waits up to 5 s as
                    // Smtp does.
                    if (!Servers.Listening(8091))
                    {
                        Servers.Background("python3 " + Path.Combine(TestDb.Root, "stubs", "SharePoint", "sharepoint.py") + " 8091 " + _folder);
                        for (int i = 0; i < 50 && !Servers.Listening(8091); i++)
                            System.Threading.Thread.Sleep(100);
                    }
                }
                return _folder;
            }
        }
    }

    public sealed class Session : IDisposable
    {
        /// <summary>
        /// The session opens on construction; Dispose closes it only if it is still active, so a
        /// session closed earlier is left alone.
        /// </summary>
        public Session() { Db = TestDb.Open(); }
        public DbSession Db { get; private set; }
        public void Dispose() { if (Db.Active) Db.Close(); }
    }
}
