/*
 * Serves a named script library from the model as JavaScript on GET requests. The library is
 * reloaded first, and its text is passed through MultiLanguageUtils.ReplaceSubstring. Other
 * request methods write nothing.
 */
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;

namespace GALTARIA
{
    public class JSLibraryHandler : BaseHandler
    {
        public override void Process(HttpContext context)
        {
            if (context.Request.RequestType == "GET")
            {
                JSLibrary library = Model.JSLibraries[DbUtility.DbToString(RouteData.Values["name"])];
                library.Reload();
                context.Response.ContentType = "application/x-javascript";
                context.Response.Write(MultiLanguageUtils.ReplaceSubstring(library.Script));
            }
        }
    }
}
