/*
 * Writes the fixed markup of a message board into Body: a message area, a post editor and a post
 * button. This happens only after the common user and license check passes; otherwise Body holds
 * that check's result. The thread culture captured at entry is restored in finally.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;

namespace GALTARIA
{
    public class BoardForm : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var ci = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                MultiLanguageUtils.Init(this.Context, Session);

                Body = CommonUserAndLicenseCheck();
                if (!string.IsNullOrEmpty(Body))
                    return;

                // The message area and the button are emitted empty, with only their ids and
                // classes.
                Body = "<div id=\"board\"><div id=\"board-messages\"></div><div id=\"board-controls\">";
                Body += "<table style=\"width:100%\"><tr><td><textarea id=\"post-editor\"></textarea></td><td style=\"width:100px; padding-left:16px;\"><a id=\"post-button\" class=\"btn btn-primary\"></a></td></tr></table>";
                Body += "</div></div>";
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            }

        }

         
    }
}
