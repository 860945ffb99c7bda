/*
 * Declares a master page class with four protected content placeholders: head, page header, main
 * content and page footer. Its load handler is empty, so it adds no behaviour of its own to
 * MasterPage.
 */
using PMPractice.Db;
using PMPractice.Db.Data;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using PMPractice.Db.Web.Access;
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Principal;

namespace GALTARIA
{
    public class BaseMaster : System.Web.UI.MasterPage
    {
        protected ContentPlaceHolder head;
        protected ContentPlaceHolder pageHeaderPlaceHolder;
        protected ContentPlaceHolder ContentPlaceHolder;
        protected ContentPlaceHolder pageFooterPlaceHolder;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
