/*
 * Exercises the admin tools handler, the area pages and the diagnostics page against the shared
 * test database. Each test sends requests through Web.Process or Web.Context under a chosen
 * account and then checks the answer or the rows written. The Accepts helper reads the password
 * store back after a change. Private page handlers and fields are reached by reflection because
 * the pages are built directly rather than run through the page pipeline.
 * Settings.Default.UseHashPassword is process-wide state, so any test that changes it restores it
 * in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GALTARIA.Properties;
using Newtonsoft.Json.Linq;
using PMPractice.Db;
using PMPractice.Db.Web;
using Xunit;

namespace GALTARIA.Tests
{
    public class AdminTests : DbTest
    {

        /// <summary>
        /// Resets the request context to an anonymous POST before validating, so the check doesn't
        /// run under the account left by the previous Web.Process call. It reports whether the
        /// stored password matches in the given mode.
        /// </summary>
        private static bool Accepts(string user, string password, bool useHash)
        {
            Web.Context(null, "POST");
            return Security.ValidateUser(user, password, useHash);
        }

        [Fact]
        public void ChangedPasswordIsAcceptedInBothModes()
        {
            // The setting is shared by every test, so the old value is kept here and put back in
            // finally even when an assertion fails.
            var saved = Settings.Default.UseHashPassword;
            try
            {
                Settings.Default.UseHashPassword = true;
                // In hashed mode, the petrov account sets the password of userId 3, which is its
                // own account. Afterwards the new password passes and the old one fails.
                Web.Process(new AdminToolsHandler(), "petrov", "POST", new { action = "setNewPassword" }, "{\"userId\": 3, \"password\": \"n3w\"}");
                Assert.True(Accepts("petrov", "n3w", true));
                Assert.False(Accepts("petrov", "petrov123", true));
                Settings.Default.UseHashPassword = false;
                // In plain mode, the administrator sets userId 2's password, and the ivanov
                // account then signs in with it.
                Web.Process(new AdminToolsHandler(), "admin", "POST", new { action = "setNewPassword" }, "{\"userId\": 2, \"password\": \"plain2\"}");
                Assert.True(Accepts("ivanov", "plain2", false));
            }
            finally
            {
                Settings.Default.UseHashPassword = saved;
            }
        }

        [Fact]
        public void OthersPasswordIsForbiddenToAPlainUser()
        {
            // A plain user targets another user's id. The 403 answer and the still-valid old
            // password together show nothing was written.
            var answer = Web.Process(new AdminToolsHandler(), "ivanov", "POST", new { action = "setNewPassword" }, "{\"userId\": 3, \"password\": \"x\"}");
            Assert.Equal(403, answer.Status);
            Assert.True(Accepts("petrov", "petrov123", true));
        }

        [Fact]
        public void StatsAndLogRowsAreWritten()
        {
            Web.Process(new AdminToolsHandler(), "ivanov", "POST", new { action = "saveStats" }, "{\"page\": \"browse\", \"type\": \"view\", \"entityId\": \"11111111-0000-0000-0000-000000000001\", \"dataId\": \"7\"}");
            // The stored PageTitle equals the page name ("browse|browse|view|7"). The entityId
            // field is not among the checked columns.
            Assert.Equal("browse|browse|view|7", Scalar("SELECT Page || '|' || PageTitle || '|' || Type || '|' || DataId FROM Stats"));
            Web.Process(new AdminToolsHandler(), "ivanov", "POST", new { action = "appendLog" }, "{\"description\": \"client failed\"}");
            // A client log entry is stored as an Information row with source ClientLog and the
            // caller's account as UserName.
            Assert.Equal("Information|ClientLog|ivanov", Scalar("SELECT Type || '|' || Source || '|' || UserName FROM Log WHERE Message = 'client failed'"));
            // A description of only spaces is rejected. The answer's info field carries the error
            // code, not an HTTP status.
            var empty = JObject.Parse(Web.Process(new AdminToolsHandler(), "ivanov", "POST", new { action = "appendLog" }, "{\"description\": \"  \"}").Text);
            Assert.Equal("AgrumentError", (string)empty["info"]);
        }

        [Fact]
        public void CurrentUserAndDeputiesAreListed()
        {
            var user = JObject.Parse(Web.Process(new AdminToolsHandler(), "ivanov", "POST", new { action = "getCurrentUser" }).Text);
            Assert.Equal("Иванов Иван", (string)user["Name"]);
            // The first user has exactly one entry, the petrov account. The second user gets an
            // empty array.
            var deputies = JArray.Parse(Web.Process(new AdminToolsHandler(), "ivanov", "POST", new { action = "getZimbarList" }).Text);
            Assert.Equal("petrov", (string)deputies.Single()["Account"]);
            Assert.Empty(JArray.Parse(Web.Process(new AdminToolsHandler(), "petrov", "POST", new { action = "getZimbarList" }).Text));
        }

        /// <summary>
        /// Builds an update package as Base64 of the 16-byte salt, then the 16-byte IV, then the
        /// AES ciphertext. The key is 32 bytes from PBKDF2 with 1000 iterations, so this is AES-256
        /// in the default CBC mode with PKCS7 padding. Salt and IV are fixed ranges, so the same
        /// input always gives the same package. For the 32-byte SQL below, padding adds a full
        /// block, giving 48 ciphertext bytes, 80 bytes in all and 108 Base64 characters.
        /// </summary>
        private static string StudioPackage(string sql, string password)
        {
            var salt = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var iv = Enumerable.Range(17, 16).Select(i => (byte)i).ToArray();
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 1000))
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(kdf.GetBytes(32), iv))
            {
                var plain = Encoding.UTF8.GetBytes(sql);
                return Convert.ToBase64String(salt.Concat(iv).Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        [Fact]
        public void StudioUpdateRunsForAnAdministratorOnly()
        {
            var package = StudioPackage("CREATE TABLE StudioMark (Id INT)", "asyst-test");
            // The non-administrator goes first, so the count of 0 that follows proves the SQL
            // never ran. The admin call then shows the same package does run.
            Assert.Equal(403, Web.Process(new AdminToolsHandler(), "ivanov", "POST", new { action = "update" }, package).Status);
            // sqlite_master lists the tables in the test database, so a count of 0 or 1 shows
            // whether the CREATE TABLE ran.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name = 'StudioMark'"));
            Assert.Equal("OK", Web.Process(new AdminToolsHandler(), "admin", "POST", new { action = "update" }, package).Text);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name = 'StudioMark'"));
        }

        [Fact]
        public void ResetIsForbiddenToAPlainUserAndLogoutAnswers401()
        {
            Assert.Equal(403, Web.Process(new AdminToolsHandler(), "ivanov", "GET", new { action = "reset" }).Status);
            // Logout answers 401 as its status, not with a body.
            Assert.Equal(401, Web.Process(new AdminToolsHandler(), "ivanov", "POST", new { action = "logout" }).Status);
        }

        [Fact]
        public void AreaIsMadeFoundByItsHostAndDeleted()
        {
            using (var session = new Session())
            {
                // The area database is placed in the folder of the main database file, which must
                // be the test database folder.
                var dataPath = Path.GetDirectoryName(session.Db.DAO.GetSQLServerPath());
                Assert.Equal(TestDb.Folder, dataPath);
                session.Db.DAO.MakeArea(Settings.Default.AreaBackupPath, Settings.Default.AreaBackupFilePath, dataPath, "LOCAL\\asyst",
                    PMPractice.Db.Configuration.DbConfig.AreaConnectionString, "tenant1", "tenant1.test");
                // The list is refreshed after MakeArea so the lookup by host name sees the new
                // area.
                AreaManager.RefreshAreaList(false);
                var connection = AreaManager.FindAreaConnectionString("tenant1.test");
                Assert.Contains("Initial Catalog=tenant1", connection);
                var area = new DbSession(connection);
                area.Open();
                // The new area already holds three Project rows.
                Assert.Equal(3L, area.ExecuteScalar("SELECT COUNT(*) FROM Project"));
                area.Close();
                // Pooled connections are dropped so none still holds the area database open when
                // it is backed up and deleted.
                System.Data.SqlClient.SqlConnection.ClearAllPools();
                session.Db.DAO.BackupAndDeleteDB("tenant1", "backups");
                Assert.False(File.Exists(Path.Combine(dataPath, "tenant1.db")));
                Assert.Single(Directory.GetFiles(Path.Combine(dataPath, "backups"), "tenant1_*.bak"));
                // A second backup of the now-deleted area fails with a SqlException.
                Assert.Throws<System.Data.SqlClient.SqlException>(() => session.Db.DAO.BackupAndDeleteDB("tenant1", "backups"));
                // An unknown host gives null, not an exception.
                Assert.Null(AreaManager.FindAreaConnectionString("other.test"));
            }
        }

        [Fact]
        public void AreaPageAddsAndDeletesForItsAdministratorOnly()
        {
            Web.Context("ivanov", "POST");
            var page = new Area();
            // Calls a non-public event handler on the page with a null sender, the way the page
            // would on a postback.
            Action<string, EventArgs> raise = (handler, e) => typeof(Area).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, e });
            // Fills the private HostName and DBName text boxes with "tenant2.test" and "tenant2".
            foreach (var name in new[] { "HostName", "DBName" })
                typeof(Area).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, new System.Web.UI.WebControls.TextBox { Text = "tenant2" + (name == "HostName" ? ".test" : "") });
            // The add runs under the plain user's context, and no tenant2.db file appears.
            raise("AddAreaClick", EventArgs.Empty);
            Assert.False(File.Exists(Path.Combine(TestDb.Folder, "tenant2.db")));
            var values = new System.Collections.Specialized.OrderedDictionary { { "ConnectionString", PMPractice.Db.Configuration.DbConfig.ConnectionString } };
            // GridViewDeleteEventArgs has no public constructor taking values, so it is built
            // through its non-public one with row 0, no keys and the main connection string as the
            // row's value.
            var delete = (System.Web.UI.WebControls.GridViewDeleteEventArgs)Activator.CreateInstance(typeof(System.Web.UI.WebControls.GridViewDeleteEventArgs),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 0, null, values }, null);
            raise("GridView1_OnRowDeleting", delete);
            // Cancel set by the handler means the delete was refused. The check after the update
            // shows the main database file is still there.
            Assert.True(delete.Cancel);
            var update = new System.Web.UI.WebControls.GridViewUpdateEventArgs(0);
            raise("GridView1_OnRowUpdating", update);
            Assert.True(update.Cancel);
            Assert.True(File.Exists(Path.Combine(TestDb.Folder, "asyst.db")));
        }

        [Fact]
        public void DiagnosticsListViewsForASignedInAdministratorOnly()
        {
            Func<string, string, string> load = (account, query) =>
            {
                // Builds a GET context for the account with the given query string.
                Web.Context(account, "GET", null, query);
                var page = new Test();
                // The page is not run through the pipeline, so the current request is put into
                // Page's private _request field for Page_Load to read.
                typeof(System.Web.UI.Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, System.Web.HttpContext.Current.Request);
                typeof(Test).GetMethod("Page_Load", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, EventArgs.Empty });
                return page.HTMLString;
            };
            // An Account=admin query parameter does not lift a non-administrator's restriction.
            Assert.Contains("Views description only for administrators", load("kozlov", "LoadViews=1&Account=admin"));
            Assert.Contains("{name:\"ProjectView\"}", load("admin", "LoadViews=1"));
        }

        [Fact]
        public void AreaPageChecksNameAndHost()
        {
            var page = new Area();
            // TestParams takes the host first and the name second, and returns an error message or
            // another string.
            Func<string, string, string> test = (host, name) => (string)typeof(Area).GetMethod("TestParams", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { host, name });
            // A name starting with a digit gets the invalid-name message, and a host containing a
            // space gets the invalid-address message.
            Assert.Equal("Некоррректное имя", test("good.test", "1bad"));
            Assert.Equal("Некоррректный адрес", test("bad host", "good"));
        }
    }
}
