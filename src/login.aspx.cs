/*
 * Checks a login form's user name and password against the User and Account tables and signs the
 * user in with forms authentication. ValidateUser rejects empty input, then a settings flag
 * chooses between comparing a stored plain password and recomputing a salted hash with
 * CryptoUtility. Both checks open their own DbSession, read by account name through a query
 * parameter, trace and swallow any exception, and close the session in finally, so a database
 * failure ends as a failed login. The button handlers sign in, sign out or redirect.
 */
using System;
using PMPractice.Db;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.Diagnostics;
using System.Data;
using PMPractice.Db.Web;

namespace GALTARIA
{
    public partial class login : System.Web.UI.Page
    {

        /// <summary>
        /// Проверка на корректность логина и пароля
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private bool ValidateUser(string userName, string password)
        {
            if (String.IsNullOrEmpty(userName))
            {
                System.Diagnostics.Trace.WriteLine("[ValidateUser] Input validation of userName failed.");
                return false;
            }

            if (String.IsNullOrEmpty(password))
            {
                System.Diagnostics.Trace.WriteLine("[ValidateUser] Input validation of password failed.");
                return false;
            }
            // UseHashPassword decides which stored columns are read: PasswordHash and PasswordSalt
            // when true, Password when false.
            if (Properties.Settings.Default.UseHashPassword)
            {
                return CheckPasswordHashCompare(userName, password);
            }
            else
            {
                return CheckPasswordCompare(userName, password);
            }
        }

        private bool CheckPasswordCompare(string userName, string password)
        {
            string passwordValue = "";
            DbSession session = new DbSession(AreaManager.GetAreaConnectionString(HttpContext.Current.Request));
            try
            {
                session.Open();
                passwordValue = DbUtility.DbToString(session.ExecuteScalar("SELECT u.Password FROM [User] u INNER JOIN Account a ON u.UserId = a.AccountId WHERE a.Account = @UserName", new SqlParam("UserName", userName)));
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[ValidateUser] Exception " + e.Message);
            }
            finally
            {
                if (session != null && session.Active)
                {
                    session.Close();
                }
            }

            // No row, a null or empty stored password, or a failed query all leave passwordValue
            // empty and return false.
            if (String.IsNullOrEmpty(passwordValue))
            {
                return false;
            }
            // String.Compare with ignoreCase false makes the match case-sensitive, and 0 means
            // equal.
            return String.Compare(passwordValue, password, false) == 0;
        }

        private bool CheckPasswordHashCompare(string userName, string password)
        {
            string hashValue = "";
            string saltValue = "";
            DbSession session = new DbSession(AreaManager.GetAreaConnectionString(HttpContext.Current.Request));
            try
            {
                session.Open();

                using (DataTable dt = session.ExecuteDataTable("SELECT u.PasswordHash, u.PasswordSalt FROM [User] u INNER JOIN Account a ON u.UserId = a.AccountId WHERE a.Account = @UserName", new SqlParam("UserName", userName)))
                {
                    // Exactly one matching account is required; zero or several rows return false,
                    // and finally still closes the session.
                    if (dt.Rows.Count == 1)
                    {
                        hashValue = DbUtility.DbToString(dt.Rows[0]["PasswordHash"]);
                        saltValue = DbUtility.DbToString(dt.Rows[0]["PasswordSalt"]);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[ValidateUser] Exception " + e.Message);
            }
            finally
            {
                if (session != null && session.Active)
                {
                    session.Close();
                }
            }

            // An empty hash or salt, including one left empty after a swallowed exception, fails
            // the login before any hash is computed.
            if (String.IsNullOrEmpty(hashValue) || String.IsNullOrEmpty(saltValue))
            {
                return false;
            }

            // The entered password is hashed with the stored salt, and the result is compared
            // case-sensitively with the stored hash.
            string newHashValue = CryptoUtility.GenerateHash(password, saltValue);
            return String.Compare(newHashValue, hashValue, false) == 0;
        }

        protected void LoginSubmitButton_Click(object sender, EventArgs e)
        {
            if (ValidateUser(UserName.Value, UserPassword.Value))
            {
                InvalidPassword.Text = String.Empty;
                // RedirectFromLoginPage issues the forms authentication cookie for the user name,
                // persistent when the checkbox is ticked, and redirects to the return URL or the
                // default page.
                FormsAuthentication.RedirectFromLoginPage(UserName.Value, PersistCookie.Checked);
            }
            else
            {
                InvalidPassword.Text = "Неверное имя пользователя или пароль";
            }
        }

        protected void LogoutButton_Click(object sender, EventArgs e)
        {
            FormsAuthentication.SignOut();
            // After SignOut, the response cookie, if any, also has its value cleared.
            HttpCookie cookie = HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName];
            if (cookie != null)
                cookie.Value = String.Empty;
        }

        protected void CancelButton_Click(object sender, EventArgs e)
        {
            // The current query string is kept on the redirect to authselect.html.
            Response.Redirect("~/authselect.html" + Request.Url.Query);
        }
    }
}
