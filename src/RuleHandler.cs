using System;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using System.Web;

namespace GALTARIA
{
    /// <summary>
    /// Checks one named rule of a rule type against the request data and writes the boolean result
    /// as JSON. The rule type and name come from the route.
    /// </summary>
    public class RuleHandler : BaseHandler
    {
        public override void Process(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            // забираем данные из параметров запроса для вызова обработчика
            // тип правила
            string ruleTypeName = Convert.ToString(RouteData.Values["type"]);
            // идентификатор правила
            string ruleName = Convert.ToString(RouteData.Values["name"]);
            // поиск правила в модели
            bool result = Model.RuleTypes[ruleTypeName].Rules.Find(ruleName).Check(Session, Data);
            // передача результата в клиентский код
            context.Response.Write(JsonHelper.Serialize(result));
        }
    }
}
