/*
 * Page that runs the shared user and license check and, when the license check result allows it,
 * sends the digest mail through MailSender with the SMTP settings from Settings.Default; otherwise
 * it shows a license-expired alert.
 */
using PMPractice.Db;
using PMPractice.Db.Web;
using GALTARIA.Properties;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;

namespace GALTARIA
{
    public class Digest : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // A non-empty Body from CommonUserAndLicenseCheck is the page's whole output, and no
            // mail is sent.
            Body = CommonUserAndLicenseCheck();
            if (!string.IsNullOrEmpty(Body))
            {
                return;
            }
            else 
            {
                // The digest is sent only when GetCurrentRestrict, given the model's license and
                // the embedded public key, returns -1; any other result renders the alert with the
                // user name.
                if ((int)CryptoUtility.GetCurrentRestrict(Model.License,
                    @"<RSAKeyValue><Modulus>ucw1NBwykfmHaugxhl4/X96uG6rKEoeg7REG88sqT84GdLxZEXojpI/H3bx86OI53pu7cJYF6PyN9B8yEyXob8+JfBRJuvz/5w1FwpgZV9F1p4GXoPe3vQqckSS465hsg7uZr7oUOtAiJ8FLxqzXqrhbuJKAw8hSXa+fUh3DxVc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>")
                    == -1)
                {
                    MailSender.SendDigest(Model, Settings.Default.SmtpServer, Settings.Default.SmtpPort, Settings.Default.SmtpEmail, Settings.Default.SmtpPassword);
                }
                else
                {
                    Body = "<div class='alert alert-error'>" + UserName + ": " + PMPractice.Db.MultiLanguageUtils.Resources.ASPXLicenseExpired + "</div>";
                }
            }
        }
    }
}
