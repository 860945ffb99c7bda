/*
 * Runs one action of a form handler defined in the metadata model, chosen by the form, handler and
 * action values in the route. The form is looked up first and then its handler. If either is
 * missing, the request stops with a ModelException that carries a localized message. Otherwise the
 * action executes with the flag and the request data.
 */
using System;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Web;
using PMPractice.Db.Meta.Model;
using System.Web;

namespace GALTARIA
{
    public class FormActionHandler : BaseHandler
    {
        public override void Process(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            // забираем данные из параметров запроса для вызова обработчика
            // идентификатор формы
            string FormName = Convert.ToString(RouteData.Values["form"]);
            // идентификатор обработчика
            string HandlerId = Convert.ToString(RouteData.Values["handler"]);
            // идентификатор действия обработчика
            Guid ActionId = new Guid(Convert.ToString(RouteData.Values["action"]));
            // дополнительный флаг: указывает направление следования для цепочки действий
            bool optionalFlag = Convert.ToBoolean(RouteData.Values["flag"]);
            // поиск формы в модели
            Form form = Model.Forms.Find(FormName);
            if (form == null)
            {
                string errorTemplate = MultiLanguageUtils.Resources.NotFoundForm;
                throw new ModelException(Model, string.Format(errorTemplate, FormName));
            }
            // поиск обработчика
            PMPractice.Db.Meta.Model.FormHandler handler = form.Handlers.Find(HandlerId);
            if (handler == null)
            {
                string errorTemplate = MultiLanguageUtils.Resources.NotFoundHandler;
                throw new ModelException(Model, string.Format(errorTemplate, HandlerId));
            }
            // вызов обработчика
            handler.Actions.Items[ActionId].Execute(optionalFlag, Data);
        }
    }
}
