/*
 * Runs a series of startup tasks when the page loads: writing a one-byte file to the documents
 * folder, posting an empty table to an export service, running deferred data handlers and, in one
 * license state, processing mail. Each task has its own try block that logs through LogException
 * and moves on, so one failure does not stop the others. The thread's culture is saved first and
 * restored in a finally block.
 */
using PMPractice.Db;
using PMPractice.Db.Web;
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.UI;

namespace GALTARIA
{
    public class WarmUp : BasePage
    {
        //--- программный ключ данной лицензии
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>ucw1NBwykfmHaugxhl4/X96uG6rKEoeg7REG88sqT84GdLxZEXojpI/H3bx86OI53pu7cJYF6PyN9B8yEyXob8+JfBRJuvz/5w1FwpgZV9F1p4GXoPe3vQqckSS465hsg7uZr7oUOtAiJ8FLxqzXqrhbuJKAw8hSXa+fUh3DxVc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public string HTMLString; 

        protected void Page_Load(object sender, EventArgs e)
        {
            CultureInfo current = Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(this.Context, Session);
                try
                {
                    // Runs only when Model.IsSharepointFileStorage is set. It writes one zero byte
                    // as empty.dat under emptyFolder in the configured documents folder.
                    if (Model.IsSharepointFileStorage)
                    {
                        byte[] data = new byte[1];
                        SPUtils.WriteFile(Properties.Settings.Default.SPDocumentsSiteUrl, Properties.Settings.Default.SPDocumentsFolder + "/emptyFolder", "empty.dat", data);
                    }
                }
                catch (Exception err)
                {
                    LogException(err, Session);
                }
                try 
                {
                    // Posts a JSON body holding an empty table to the export service under the
                    // documents site URL, then closes the response without reading it.
                    HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(Properties.Settings.Default.SPDocumentsSiteUrl + "/asystSPUtil/SPUtil.asmx/SaveExcelExport"));
                    request.ContentType = "application/json; charset=utf-8";
                    request.Accept = "application/json, text/javascript, */*";

                    request.Method = "POST";

                    using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
                    {
                        sw.Write("{html : '<table></table>'}");
                    }

                    request.GetResponse().Close();
                }
                catch (Exception error)
                {
                    LogException(error, Session);
                } 
                try
                {
                    DataHandlerExecutor.ExecuteDefferedHandlers(Session.ConnectionString);
                }
                catch (Exception err)
                {
                    LogException(err, Session);
                }
                // The key constant and the model's license decide the restriction state. Mail is
                // processed only when that state is NOT_INSTALLED.
                var restrictType = CryptoUtility.GetCurrentRestrict(Model.License, LicensePublicKey);

                if (restrictType == LicenseRestrictType.NOT_INSTALLED)
                {
                    try
                    {
                        MailSender.ProcessMail(Model, Properties.Settings.Default.SmtpServer, Properties.Settings.Default.SmtpPort, Properties.Settings.Default.SmtpEmail, Properties.Settings.Default.SmtpPassword, Properties.Settings.Default.MailRetryLimit);
                    }
                    catch (Exception err)
                    {
                        LogException(err, Session);
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = current;
            }
        }
        
        /// <summary>
        /// Writes to the database log only when the session is active and an error is given. The
        /// message puts the error message, source, target site and stack trace on separate lines,
        /// and for a SqlException it adds the session's last query. The Session parameter hides the
        /// page's own Session property.
        /// </summary>
        void LogException(Exception error, DbSession Session)
        {
            if (Session.Active && error != null)
            {
                string message = error.Message + "\n" + error.Source + "\n" + error.TargetSite + "\n" + error.StackTrace;
                if (error is SqlException)
                    message += "\n" + Session.LastQuery;

                DbLog.WriteError(Session, UserName, GetType().Name, message);
            }
        }
    }
}
