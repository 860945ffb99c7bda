using System;
using System.Linq;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using PMPractice.Db.Web.Access;

namespace GALTARIA
{
    /// <summary>
    /// The local profile of a record, for the profile page's script: GET lists the record's
    /// entries; POST sets an item's value (1 required, 2 recommended, 3 hidden) or, with any other
    /// value, removes it - for a functional administrator only.
    /// </summary>
    public class LocalProfileHandler : BaseHandler
    {
        public override void Process(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            Entity entity = Model.Entities.Find(DbUtility.DbToString(Data["entityId"]));
            object dataId = Data["dataId"];
            if (context.Request.RequestType == "POST")
            {
                if (!User.IsFunctionalAdministrator)
                {
                    WebUtils.SetErorResponse(context.Response, 403);
                    return;
                }
                int value;
                bool known = int.TryParse(DbUtility.DbToString(Data.ContainsKey("value") ? Data["value"] : null), out value) && Enum.IsDefined(typeof(LocalProfileValue), value);
                LocalProfile.Set(Session, entity, dataId, AccessUtils.FromString(DbUtility.DbToString(Data["itemType"])), DbUtility.DbToString(Data["itemId"]),
                    known ? (LocalProfileValue?)value : null);
            }
            context.Response.Write(JsonHelper.Serialize(LocalProfile.Get(Session, entity, dataId)
                .Select(p => new { itemType = p.ItemType.ToJSString(), itemId = p.ItemId, value = (int)p.Value })));
        }
    }
}
