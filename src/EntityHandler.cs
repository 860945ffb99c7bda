/*
 * Serves one record of a model entity as JSON over HTTP: GET returns the record's data, or
 * defaults for a new one; POST saves it; DELETE removes it. Process reads the entity and the
 * record id from the route and then branches on the request method. The id stays null when the
 * route id is "new". A GET can also attach per-field and per-role access flags. The entity, id and
 * access flag are kept in fields so that speedtestInfo, read after Process, can report on that
 * request.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using PMPractice.Db.Web.Access;
using Newtonsoft.Json;

namespace GALTARIA
{
  /// <summary>
  /// Обработка запросов, связанных с изменением сущности
  /// </summary>
  public class EntityHandler : BaseHandler, ISpeedtestInfo
  {
    private Entity entity;
    private object isAccessNeed, id;

    /// <summary>
    /// With no license restriction type, GET requests pass (false means not restricted) and every
    /// other method is restricted; otherwise the base class decides.
    /// </summary>
    public override bool IsRestrict(HttpContext context)
    {
      if (currentLicense == LicenseRestrictType.None)
      {
        if (context.Request.RequestType == "GET")
          return false;
        return true;
      }
      return base.IsRestrict(context);
    }

    public override void Process(HttpContext context)
    {
      // A route id of "new" leaves id null, which later selects default data on GET and an insert
      // on POST.
      if (!string.Equals(RouteData.Values["id"].ToString(), "new"))
        id = RouteData.Values["id"];
      
      var entityGuidAsString = System.Convert.ToString(RouteData.Values["entity"]);
      entity = Model.Entities.Find(entityGuidAsString);

      if (context.Request.RequestType == "GET")
      {
        var dataAsDictionary = id == null
                                 ? EntityHelper.NewEntityData(Session, entity, true, ZimbarUserContext)
                                 : EntityHelper.GetEntityData(Session, entity, id, true);

        // A null result still gets a dictionary, so the user fields below can be added.
        if (dataAsDictionary == null)
          dataAsDictionary = new Dictionary<string, object>();

        // The access map is built only when the request data holds a boolean true under
        // isAccessNeed; that same field is set only here and also gates speedtestInfo.
        Data.TryGetValue("isAccessNeed", out isAccessNeed);
        if (isAccessNeed != null && isAccessNeed.Equals(true))
        {
          // Every column and role is marked visible, but only a functional administrator gets them
          // editable. Columns are keyed by PropertyName and roles by Identifier in one map, so a
          // role whose identifier equals a property name replaces that column's entry.
          var access = new Dictionary<string, ElementAccess>();
          foreach (var column in entity.GetColumns(true))
          {
            ElementAccess elementAccess = new ElementAccess(AccessItemType.Field.ToJSString());
            if (User.IsFunctionalAdministrator)
            {
              elementAccess.IsVisible = true;
              elementAccess.IsReadonly = false;
            }
            else
            {
              elementAccess.IsVisible = true;
              elementAccess.IsReadonly = true;
            }
            access[column.PropertyName] = elementAccess;
          }
          foreach (var role in entity.GetRoles(true))
          {
            ElementAccess elementAccess = new ElementAccess(AccessItemType.Role.ToJSString());
            if (User.IsFunctionalAdministrator)
            {
              elementAccess.IsVisible = true;
              elementAccess.IsReadonly = false;
            }
            else
            {
              elementAccess.IsVisible = true;
              elementAccess.IsReadonly = true;
            }
            access[role.Identifier] = elementAccess;
          }
          dataAsDictionary["__access__"] = access;
        }

        dataAsDictionary["__userid__"] = User.Id;
        dataAsDictionary["__useraccount__"] = User.Account;

        context.Response.ContentType = "application/json";
        context.Response.Write(JsonHelper.Serialize(dataAsDictionary));
      }
      else if (context.Request.RequestType == "POST")
      {
        // Only the exact header value "true" sets this flag, which is passed through to
        // SaveEntityData.
        bool needDontMakeMLChange = context.Request.Headers["DontMakeMLChange"] == "true";

        try
        {
          // The save and the post-save check run in one nested transaction, so a failed check
          // undoes the save.
          Session.NestedBeginTransaction();

          // The id == null argument chooses an insert; id is passed by ref, so an insert leaves
          // the new record's id in it for the check and the response.
          EntityHelper.SaveEntityData(Session, entity, ref id, Data, id == null, ZimbarUserContext, 0, needDontMakeMLChange);

          // Any returned error rolls back the save and reports all messages joined by commas; for
          // example, errors "A" and "B" become "A,B".
          var errors = CheckAfterSave(entity.Id, id.ToString());
          if (errors.Count > 0)
          {
            Session.NestedRollback();
            WriteError(context, MultiLanguageUtils.Resources.ErrorOnCheckSave, string.Join(",", errors));
            return;
          }
          Session.NestedCommit();

          using (var stream = new StringWriter())
          using (var jsonWriter = new JsonTextWriter(stream))
          {
            // The response is {"id": value}; the Microsoft date format matters only if the id is a
            // date.
            jsonWriter.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("id");
            jsonWriter.WriteValue(id);
            jsonWriter.WriteEndObject();
            jsonWriter.Flush();
            context.Response.ContentType = "application/json";
            context.Response.Write(stream.ToString());  
          }
        }
        catch (SqlException sqlException)
        {
          // The save is rolled back; errors 8152 and 6522 are both reported as text too long, and
          // any other SQL error is thrown again.
          Session.NestedRollback();
          if (sqlException.Number == 8152)
            WriteError(context, MultiLanguageUtils.Resources.ErrorTooLongText, string.Empty);
          else if (sqlException.Number == 6522)
            WriteError(context, MultiLanguageUtils.Resources.ErrorTooLongText, string.Empty);
          else
            throw;
        }
      }
      else if (context.Request.RequestType == "DELETE")
      {
        try
        {
          var res = EntityHelper.DeleteEntity(Session, entity, id, ZimbarUserContext);
          context.Response.ContentType = "application/json";
          context.Response.Write(JsonHelper.Serialize(res));
        }
        catch (SqlException sqlException)
        {
          // Error 547 is logged and reported as "ReferenceError" with a message about linked
          // cards; any other SQL error propagates.
          if (sqlException.Number == 547)
          {
            DbLog.WriteError(Session, UserName, sqlException);
            context.Response.ContentType = "application/json";
            WriteError(context, "ReferenceError", "Удаление невозможно. Есть связанные карточки");
          }
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Built anew on each read from the state Process left behind; it is null unless that request
    /// was a GET that asked for access data.
    /// </summary>
    public SpeedtestInfo speedtestInfo
    {
      get
      {
        return FillInfo();
      }
    }

    SpeedtestInfo FillInfo()
    {
      SpeedtestInfo result = new SpeedtestInfo();
      if (isAccessNeed != null && isAccessNeed.Equals(true))
      {
        if (entity != null)
          result.EntityId = entity.Id;

        result.Account = UserName;
        if (User != null)
          result.AccountId = User.Id;

        // The IP comes from the current request context, not from Process's argument.
        result.Ip = HttpContext.Current.Request.UserHostAddress;
        result.ElementType = "AutoFormData";
        if (id != null)
          result.ElementName = id.ToString();
      }
      else
        return null;
      return result;
    }
  }
}
