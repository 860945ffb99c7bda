/*
 * Renders a metadata-defined page named in the route for GET requests and reports speed-test
 * details through ISpeedtestInfo. A missing or disabled user gets the logout file, an unknown page
 * name gets a 404, and POST ends with no output. The page found by Process is kept in a field so
 * that FillInfo can report its title afterwards.
 */
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using System;
using System.Web;

namespace GALTARIA
{
    public class PageHandler: BaseHandler, ISpeedtestInfo
    {
        /// <summary>
        /// Set by Process; it remains null before Process runs or when the name is not found, which
        /// FillInfo reports as the text null.
        /// </summary>
        private Page page;
        public override void Process(HttpContext context)
        {
            // The user check runs before the method and page checks, so a missing or disabled user
            // gets the logout file even for an unknown page.
            if(User==null || !User.Enabled)
            {
                context.Response.WriteFile(context.Server.MapPath(context.Request.ApplicationPath + "/anon/logoutProcess.html"));
                return;
            }
            string pageName = Convert.ToString(base.RouteData.Values["pageName"]);
            page = Model.Pages.Find(pageName);
            if(context.Request.RequestType=="GET")
            {
                if (page==null)
                {
                    WebUtils.SetErorResponse(context.Response, 404);
                    return;
                }
                string pageContent = new PageBuilder(page, Session, User).Render();
                context.Response.Write(pageContent);
                return;
            }
            if(context.Request.RequestType=="POST")
            {
                return;
            }
        }
        public SpeedtestInfo speedtestInfo
        {
            get
            {
                return FillInfo();
            }
        }

        /// <summary>
        /// Details are filled for GET only; for any other method the property returns null.
        /// AccountId stays unset when there is no user.
        /// </summary>
        SpeedtestInfo FillInfo()
        {
            SpeedtestInfo result = new SpeedtestInfo();
            if (context.Request.RequestType == "GET")
            {
                result.Account = this.UserName;
                if (User != null) result.AccountId = User.Id;
                result.Ip = HttpContext.Current.Request.UserHostAddress;
                result.ElementType = "AsystPage";
                result.ElementName = (page == null) ? "null" : page.Title;
            }
            else
            {
                return null;
            }
            return result;
        }
    }
}
