using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PMPractice.Db.Data;

namespace PMPractice.Db.Web
{
    /// <summary>
    /// A handler or page that receives the RouteData of the route that chose it.
    /// </summary>
    public interface IHttpHandlerRouted
    {
        RouteData RouteData { get; set; }
    }

    /// <summary>
    /// Makes a new instance of the handler type for each request and hands it the route data.
    /// </summary>
    public class RoutedHandlerFactory : IRouteHandler
    {
        private readonly Type _handlerType;

        public RoutedHandlerFactory(Type handlerType)
        {
            _handlerType = handlerType;
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            var handler = (IHttpHandler)Activator.CreateInstance(_handlerType);
            var routed = handler as IHttpHandlerRouted;
            if (routed != null)
                routed.RouteData = requestContext.RouteData;
            return handler;
        }
    }

    public static class RouteCollectionExtensions
    {
        public static Route MapHttpHandlerRoute(this RouteCollection routes, string url, Type handlerType)
        {
            var route = new Route(url, new RoutedHandlerFactory(handlerType));
            routes.Add(route);
            return route;
        }
    }

    /// <summary>
    /// JSON of the handlers: Newtonsoft with Microsoft dates; objects read as dictionaries and
    /// arrays as lists.
    /// </summary>
    public static class JsonHelper
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat });
        }

        public static object DeserializeJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.DateTime })
                return ToPlain(JToken.ReadFrom(reader));
        }

        private static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dictionary = new Dictionary<string, object>();
                    foreach (var property in ((JObject)token).Properties())
                        dictionary[property.Name] = ToPlain(property.Value);
                    return dictionary;
                case JTokenType.Array:
                    return token.Select(ToPlain).ToList();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>
        /// The request's values: query string, then form, then a JSON body object, later ones
        /// replacing earlier ones of the same name.
        /// </summary>
        public static IDictionary<string, object> DeserializeRequest(HttpContext context)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var request = context.Request;
            foreach (string key in request.QueryString.AllKeys.Where(k => k != null))
                result[key] = request.QueryString[key];
            if (request.ContentType == null || !request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                foreach (string key in request.Form.AllKeys.Where(k => k != null))
                    result[key] = request.Form[key];
            if (request.InputStream.CanSeek)
                request.InputStream.Position = 0;
            string body;
            var reader = new StreamReader(request.InputStream);
            body = reader.ReadToEnd();
            if (request.InputStream.CanSeek)
                request.InputStream.Position = 0;
            if (body.TrimStart().StartsWith("{"))
            {
                var json = DeserializeJson(body) as IDictionary<string, object>;
                if (json != null)
                    foreach (var pair in json)
                        result[pair.Key] = pair.Value;
            }
            return result;
        }
    }

    /// <summary>
    /// Who is working: the signed-in user, or the principal a deputy works for.
    /// </summary>
    public interface IZimbarUserContext
    {
        string UserName { get; }
        User User { get; }
        /// <summary>The signed-in deputy when User is the principal it stands in for, else null.</summary>
        User DeputyUser { get; }
    }

    public class ZimbarUserContext : IZimbarUserContext
    {
        public string UserName { get; set; }
        public User User { get; set; }
        public User DeputyUser { get; set; }
    }

    public static class WebUtils
    {
        /// <summary>
        /// The signed-in account (forms or Windows name) and its User. When principalAccount names
        /// an account whose deputy the signed-in user is today, that account becomes the User and
        /// the signed-in one the DeputyUser.
        /// </summary>
        public static IZimbarUserContext GetZimbarUserContext(HttpContext context, DbSession session, string principalAccount)
        {
            var name = context != null && context.User != null && context.User.Identity != null ? context.User.Identity.Name : string.Empty;
            var result = new ZimbarUserContext { UserName = name, User = User.Get(session, name) };
            if (result.User != null && !string.IsNullOrEmpty(principalAccount))
            {
                var principal = User.Get(session, principalAccount);
                if (principal != null && DbUtility.DbToLong(session.ExecuteScalar(
                        "SELECT COUNT(*) FROM Deputy WHERE AccountId = @PrincipalId AND DeputyId = @DeputyId AND BeginDate <= @Now AND EndDate >= @Now",
                        new SqlParam("PrincipalId", principal.Id), new SqlParam("DeputyId", result.User.Id), new SqlParam("Now", DateTime.Now))) > 0)
                {
                    result.DeputyUser = result.User;
                    result.User = principal;
                    result.UserName = principal.Account;
                }
            }
            return result;
        }

        public static string GetRequestTraceUserName(HttpContext context)
        {
            return context != null && context.User != null ? context.User.Identity.Name : string.Empty;
        }

        public static void SetErorResponse(HttpResponse response, int statusCode)
        {
            response.StatusCode = statusCode;
            response.TrySkipIisCustomErrors = true;
        }

        /// <summary>The table as a JSON array of row objects.</summary>
        public static void WriteDataTableToResponse(HttpResponse response, DataTable table)
        {
            var rows = new List<Dictionary<string, object>>();
            if (table != null)
                foreach (DataRow row in table.Rows)
                {
                    var item = new Dictionary<string, object>();
                    foreach (DataColumn column in table.Columns)
                        item[column.ColumnName] = row[column] is MLString ? DbUtility.DbToString(row[column]) : DbUtility.FromDb(row[column]);
                    rows.Add(item);
                }
            response.Write(JsonHelper.Serialize(rows));
        }

        /// <summary>Adds the account, its id and the language to request data.</summary>
        public static void AddAccountAndLangData(IDictionary<string, object> data, string userName, long userId)
        {
            data["Account"] = userName;
            data["AccountId"] = userId;
            data["Lang"] = MultiLanguageUtils.CurrentLanguage;
        }

        /// <summary>The MIME type of a file extension (with or without the dot).</summary>
        public static string GetFileExtension(string extension)
        {
            return MimeMapping.GetMimeMapping("file." + (extension ?? string.Empty).TrimStart('.'));
        }
    }

    /// <summary>
    /// The database of a request: the site's connection string, or in cloud mode the area whose
    /// host is the request's host (from the areas database).
    /// </summary>
    public static class AreaManager
    {
        private static Dictionary<string, string> _areas;

        public static bool IsCloud
        {
            get { return Configuration.DbConfig.IsCloud; }
        }

        public static string GetAreaConnectionString(HttpRequest request)
        {
            if (!IsCloud)
                return Configuration.DbConfig.ConnectionString;
            return FindAreaConnectionString(request.Url.Authority);
        }

        /// <summary>The connection string of the area of a host (host:port), or null.</summary>
        public static string FindAreaConnectionString(string host)
        {
            if (_areas == null)
                RefreshAreaList(true);
            string connectionString;
            return _areas.TryGetValue(host, out connectionString) ? connectionString : null;
        }

        /// <summary>Reloads the areas; when onlyIfEmpty is true a loaded list is kept.</summary>
        public static void RefreshAreaList(bool onlyIfEmpty)
        {
            if (onlyIfEmpty && _areas != null)
                return;
            var areas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var session = new DbSession(Configuration.DbConfig.AreaConnectionString);
            try
            {
                session.Open();
                using (var table = session.ExecuteDataTable("SELECT host, ConnectionString FROM Area"))
                    foreach (DataRow row in table.Rows)
                        areas[DbUtility.DbToString(row["host"])] = DbUtility.DbToString(row["ConnectionString"]);
            }
            finally
            {
                if (session.Active)
                    session.Close();
            }
            _areas = areas;
        }
    }
}
