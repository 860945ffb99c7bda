/*
 * Tests sign-in, licence checking, routing and view reads on a database reset before every test.
 * Sign-in is tested both through the login page's private ValidateUser and through the admin
 * handler's login action. Licence checks use a fixed RSA public key. The routing test starts the
 * application's route registration once, since the route table is static.
 */
using System;
using System.Reflection;
using GALTARIA.Properties;
using Newtonsoft.Json.Linq;
using PMPractice.Db;
using Xunit;

namespace GALTARIA.Tests
{
    public class BuildStartTests
    {
        /// <summary>
        /// RSA public key in XML form, passed to CryptoUtility to check licence signatures.
        /// </summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>ucw1NBwykfmHaugxhl4/X96uG6rKEoeg7REG88sqT84GdLxZEXojpI/H3bx86OI53pu7cJYF6PyN9B8yEyXob8+JfBRJuvz/5w1FwpgZV9F1p4GXoPe3vQqckSS465hsg7uZr7oUOtAiJ8FLxqzXqrhbuJKAw8hSXa+fUh3DxVc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public BuildStartTests()
        {
            // xUnit creates a new instance for each test, so each test starts from a freshly reset
            // database.
            TestDb.Reset();
        }

        /// <summary>
        /// Calls the login page's private ValidateUser with UseHashPassword set to the given mode,
        /// and puts the setting back afterwards.
        /// </summary>
        private static bool LoginPageAccepts(string user, string password, bool useHash)
        {
            Web.Context(null, "POST");
            var saved = Settings.Default.UseHashPassword;
            Settings.Default.UseHashPassword = useHash;
            try
            {
                var validate = typeof(login).GetMethod("ValidateUser", BindingFlags.NonPublic | BindingFlags.Instance);
                return (bool)validate.Invoke(new login(), new object[] { user, password });
            }
            finally
            {
                Settings.Default.UseHashPassword = saved;
            }
        }

        [Fact]
        public void LoginPageChecksPlainAndHashedPasswords()
        {
            Assert.True(LoginPageAccepts("ivanov", "ivanov123", false));
            Assert.True(LoginPageAccepts("petrov", "petrov123", true));
            Assert.True(LoginPageAccepts("kozlov", "kozlov123", true));
            Assert.False(LoginPageAccepts("ivanov", "wrong", false));
            Assert.False(LoginPageAccepts("petrov", "wrong", true));
            // petrov has no plain password, ivanov's plain one is not his hash.
            Assert.False(LoginPageAccepts("petrov", "petrov123", false));
            // An unknown account is rejected rather than throwing.
            Assert.False(LoginPageAccepts("nobody", "x", true));
        }

        [Fact]
        public void AdminLoginSetsTheFormsCookieOnlyForTheRightPassword()
        {
            var ok = Web.Process(new AdminToolsHandler(), "admin", "POST", new { action = "login" }, "{\"user\": \"petrov\", \"password\": \"petrov123\"}");
            // A correct password leaves a forms-authentication cookie with a value on the
            // response.
            Assert.NotNull(ok.Context.Response.Cookies[System.Web.Security.FormsAuthentication.FormsCookieName].Value);
            var wrong = Web.Process(new AdminToolsHandler(), "admin", "POST", new { action = "login" }, "{\"user\": \"petrov\", \"password\": \"nope\"}");
            // A wrong password leaves no cookies at all, not merely no forms cookie.
            Assert.Equal(0, wrong.Context.Response.Cookies.Count);
        }

        [Fact]
        public void NoMalformedOrForgedLicenceIsValid()
        {
            Assert.Equal(LicenseRestrictType.Invalid, CryptoUtility.GetCurrentRestrict(null, PublicKey));
            Assert.Equal(LicenseRestrictType.Invalid, CryptoUtility.GetCurrentRestrict("", PublicKey));
            Assert.Equal(LicenseRestrictType.Invalid, CryptoUtility.GetCurrentRestrict("<License><Data>not base64", PublicKey));
            var data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Type=NoLimits;Expire=2099-01-01"));
            // The data is signed with a newly generated 1024-bit key, not the key matching
            // PublicKey, so the signature must fail verification.
            using (var other = new System.Security.Cryptography.RSACryptoServiceProvider(1024))
            {
                var signature = Convert.ToBase64String(other.SignData(Convert.FromBase64String(data), "SHA1"));
                var forged = "<License><Data>" + data + "</Data><Signature>" + signature + "</Signature></License>";
                Assert.Equal(LicenseRestrictType.Invalid, CryptoUtility.GetCurrentRestrict(forged, PublicKey));
                // Reading the expiry of a licence whose signature fails throws
                // InvalidDataException, not a default date.
                Assert.Throws<System.IO.InvalidDataException>(() => CryptoUtility.GetExpireDate(forged, PublicKey));
            }
            // Invalid is not 0, the enum's default value.
            Assert.NotEqual(0, (int)LicenseRestrictType.Invalid);
        }

        [Fact]
        public void HandlerRequestWithoutLicenceAnswersLicenseError()
        {
            // The same request through Web.Process returns rows in the last test, so the licence
            // error comes from the ProcessRequest path.
            var answer = Web.ProcessRequest(new ViewHandler(), "admin", "GET", new { name = "ProjectView" });
            var json = JObject.Parse(answer.Text);
            Assert.True((bool)json["thisIsError"]);
            Assert.Equal("##LicenseError##", (string)json["message"]);
        }

        [Fact]
        public void RoutesGiveEachRequestANewHandlerWithItsRouteData()
        {
            // RouteTable.Routes is static and shared across tests, so routes are registered only
            // while the table is still empty.
            if (System.Web.Routing.RouteTable.Routes.Count == 0)
                typeof(Global).GetMethod("Application_Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Global(), new object[] { null, EventArgs.Empty });
            var context = new System.Web.HttpContextWrapper(new System.Web.HttpContext(new TestRequest("view/ProjectView", "", "GET", null, null, new System.IO.StringWriter())));
            var route = System.Web.Routing.RouteTable.Routes.GetRouteData(context);
            var first = route.RouteHandler.GetHttpHandler(new System.Web.Routing.RequestContext(context, route));
            var second = route.RouteHandler.GetHttpHandler(new System.Web.Routing.RequestContext(context, route));
            Assert.IsType<ViewHandler>(first);
            // Two calls for the same route give two handler objects, so no handler instance is
            // shared between requests.
            Assert.NotSame(first, second);
            Assert.Equal("ProjectView", ((ViewHandler)first).RouteData.Values["name"]);
        }

        [Fact]
        public void ViewHandlerReadsRowsThroughTheStandIn()
        {
            var answer = Web.Process(new ViewHandler(), "admin", "GET", new { name = "ProjectView" });
            var json = JObject.Parse(answer.Text);
            Assert.Equal("Project", (string)json["EntityName"]);
            // The seeded Project table has three rows, and one has a fractional budget.
            Assert.Equal(3, ((JArray)json["data"]).Count);
            Assert.Contains(json["data"], r => (string)r["Name"] == "Внедрение CRM" && (double)r["Budget"] == 420000.5);
        }
    }
}
