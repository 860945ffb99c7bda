/*
 * Turns a named view into one JSON grid payload. If no view has that name, it falls back to the
 * default view of an entity with that name, or to an auto-created view. Process runs the view's
 * select and then streams a single object holding entity metadata, visible column definitions,
 * filter definitions, groups, data rows and, when enabled, a view sample. The view and recCount
 * fields are set during Process and read later by the speedtestInfo property, so that data only
 * reflects a request once Process has run.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta.Model;
using Newtonsoft.Json;
using PMPractice.Db.Meta;

namespace GALTARIA
{
	public partial class ViewHandler : BaseHandler, ISpeedtestInfo
	{
		/// <summary>
		/// Set by Process and read by FillInfo; it stays null when neither a view nor an entity
		/// matched the name.
		/// </summary>
		View view;
		/// <summary>
		/// Row count of the last selected table; zero also means FillInfo leaves Value unset.
		/// </summary>
		int recCount = 0;

		public override void Process(HttpContext context)
		{
			context.Response.ContentType = "application/json";
			string name = Convert.ToString(RouteData.Values["name"]);
			view = Model.Views.Find(name);
			if (view == null)
			{			
				Entity ent = Model.Entities.Find(name);
				if (ent != null)
				{
					view = ent.DefaultView;
					if (view == null)
						view = ent.CreateAutoView();
				}
			}
			// An unknown name answers with an empty JSON array rather than the usual object.
			if (view == null)
			{
				context.Response.Write("[]");
				return;
			}
			string keyFieldName = null;
			// KeyName is filled only when the entity's id field is also a view column; otherwise
			// it is written as null.
			if (view.Entity != null && !String.IsNullOrEmpty(view.Entity.EntityIdFieldName) && view.Columns.Contains(view.Entity.EntityIdFieldName))
				keyFieldName = view.Entity.EntityIdFieldName;
			using (DataTable dt = view.Select(Session, Data))
			{
				using (StringWriter sw = new StringWriter())
				{
					using (JsonTextWriter writer = new JsonTextWriter(sw))
					{
						// Dates are written in the Microsoft "/Date(...)/" form and normalised to
						// UTC.
						writer.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;
						writer.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
						writer.WriteStartObject();
						if (view.Entity != null)
						{
							writer.WritePropertyName("EntityId");
							writer.WriteValue(view.Entity.Id);
							writer.WritePropertyName("EntityName");
							writer.WriteValue(view.Entity.Name);
							writer.WritePropertyName("KeyName");
							writer.WriteValue(keyFieldName);
							
							writer.WritePropertyName("EditFormName");
							writer.WriteValue(view.EditForm == null ? null : view.EditForm.Name);
						}
						writer.WritePropertyName("columns");
						writer.WriteStartArray();
						// Hidden columns are left out of this array, but the data rows below list
						// every column of the selected table regardless of IsVisible.
						foreach (ViewColumn column in view.Columns)
						{
							if (column.IsVisible)
							{
								writer.WriteStartObject();
								writer.WritePropertyName("id");
								// id and name pass through DbUtility.FromDb, while field keeps the
								// raw column name that matches the data row keys.
								writer.WriteValue(DbUtility.FromDb(column.Name));
								writer.WritePropertyName("name");
								writer.WriteValue(DbUtility.FromDb(column.CultureTitle));
								writer.WritePropertyName("field");
								writer.WriteValue(column.Name);
								writer.WritePropertyName("width");
								writer.WriteValue(column.GetDisplayWidth());
								writer.WritePropertyName("sortable");
								writer.WriteValue(true);
								writer.WritePropertyName("kind");
								writer.WriteValue(column.DataTypeKind.ToString().ToLower());
								writer.WritePropertyName("format");
								writer.WriteValue(column.DisplayMask);
								// expression and url are emitted only when non-empty, after
								// MultiLanguageUtils.ReplaceSubstring has processed them.
								if (!String.IsNullOrEmpty(column.Expression))
								{
									writer.WritePropertyName("expression");
									writer.WriteValue(MultiLanguageUtils.ReplaceSubstring(column.Expression));
								}
								if (!String.IsNullOrEmpty(column.Url))
								{
									writer.WritePropertyName("url");
									writer.WriteValue(MultiLanguageUtils.ReplaceSubstring(column.Url));
								}
								writer.WritePropertyName("cssClass");
								writer.WriteValue(column.HtmlClass);

								writer.WritePropertyName("editField");
								writer.WriteValue(column.EditField);

								// isNullable comes from the entity's edit form element whose
								// FieldName equals the column's EditField. It is omitted when the
								// entity, its form or a matching element is absent.
								var el = view.Entity == null ? null : view.Entity.EditForm == null ? null : view.Entity.EditForm.GetElementList().FirstOrDefault(el1 => el1.FieldName == column.EditField);
								if (el != null)
								{
									writer.WritePropertyName("isNullable");
									writer.WriteValue(el.IsNullable);
								}

								writer.WriteEndObject();
							}
						}
						writer.WriteEndArray();

						writer.WritePropertyName("filters");
						writer.WriteStartArray();
						// j counts every column, hidden ones included, so the order values can
						// skip: visible A, hidden B and visible C give orders 1 and 3.
						int j = 0;
						// With no configured filters, every visible column becomes a text filter;
						// otherwise the configured filters are written in Position order.
						if (view.Filters.Count == 0)
						{
							foreach (ViewColumn column in view.Columns)
							{
								j++;
								if (column.IsVisible)
								{
									writer.WriteStartObject();
									writer.WritePropertyName("order");
									writer.WriteValue(j);
									writer.WritePropertyName("title");
									writer.WriteValue(DbUtility.FromDb(column.CultureTitle));
									writer.WritePropertyName("fieldName");
									writer.WriteValue(column.Name);
									writer.WritePropertyName("width");
									writer.WriteValue(column.GetDisplayWidth());
									writer.WritePropertyName("kind");
									writer.WriteValue("text");
									writer.WriteEndObject();
								}
							}
						}
						else
						{
							foreach (ViewFilter filter in view.Filters.OrderBy(a => a.Position))
							{
								writer.WriteStartObject();
								writer.WritePropertyName("order");
								writer.WriteValue(filter.Position);
								writer.WritePropertyName("title");
								writer.WriteValue(DbUtility.FromDb(filter.CultureTitle));
								writer.WritePropertyName("fieldName");
								writer.WriteValue(filter.Name);
								writer.WritePropertyName("kind");
								writer.WriteValue("text");
								writer.WriteEndObject();
							}
						}
						writer.WriteEndArray();
						

						writer.WritePropertyName("groups");
						writer.WriteStartArray();
						foreach (ViewGroup g in view.Groups)
						{
							writer.WriteStartObject();
							writer.WritePropertyName("name");
							writer.WriteValue(g.Name);
							writer.WritePropertyName("expression");
							writer.WriteValue(g.Expression);
							writer.WriteEndObject();
						}
						writer.WriteEndArray();
						
						
						writer.WritePropertyName("data");
						writer.WriteStartArray();
						// i gives each row a 1-based synthetic id, written before the table's own
						// columns.
						int i = 0;
						recCount = dt.Rows.Count;
						foreach (DataRow row in dt.Rows)
						{
							i++;
							writer.WriteStartObject();
							writer.WritePropertyName("id");
							writer.WriteValue(i);
							foreach (DataColumn column in dt.Columns)
							{
								writer.WritePropertyName(column.ColumnName);
								// Null and DBNull become an empty string rather than JSON null;
								// string and MLString values go through DbToString.
								if (row[column] == null || row[column] is DBNull)
								{
									writer.WriteValue("");
								}
								else if (column.DataType == typeof(string) || column.DataType == typeof(MLString))
								{
									writer.WriteValue(DbUtility.DbToString(row[column]));
								}
								else
								{
									writer.WriteValue(row[column]);
								}

							}
							writer.WriteEndObject();
						}

						writer.WriteEndArray();

						// The sample is inserted as raw JSON, so GetViewSample must return
						// well-formed JSON text.
						if (view.Entity != null && view.Entity.IsViewSampled)
						{
							string viewSample = ViewSampleHandler.GetViewSample(Session, User, name, Data);
							writer.WritePropertyName("viewSample");
							writer.WriteRawValue(viewSample);
						}
						
						writer.WriteEndObject();
					}
					// The whole payload is buffered in the StringWriter and written to the
					// response in one call.
					context.Response.Write(sw.ToString());
				}
			}
		}	

		#region ISpeedtestInfo Members

		public SpeedtestInfo speedtestInfo
		{
			get
			{
				return this.FillInfo();
			}
		}


		/// <summary>
		/// A new SpeedtestInfo is built on each property read; Ip comes from HttpContext.Current,
		/// so this needs an active request.
		/// </summary>
		private SpeedtestInfo FillInfo()
		{
			SpeedtestInfo speedtestInfo = new SpeedtestInfo();

			if (null != view && null != view.Entity)
			{
				speedtestInfo.EntityId = view.Entity.Id;
			}

			speedtestInfo.Account = this.UserName;

			if (null != User)
			{
				speedtestInfo.AccountId = User.Id;
			}

			speedtestInfo.Ip = HttpContext.Current.Request.UserHostAddress;
			speedtestInfo.ElementType = "View";

			if (null != view)
			{
				speedtestInfo.ElementName = view.Name;
			}

			// Zero rows, or a call before Process, leaves Value unset.
			if (recCount != 0)
			{
				speedtestInfo.Value = recCount.ToString();
			}

			return speedtestInfo;
		}

		#endregion
	}
}
