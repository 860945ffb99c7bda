/*
 * Renders the page that shows one data view in a grid, with a view selector, a saved-sample menu
 * and a toolbar, by appending HTML and inline script to Body. Page_PreInit picks the admin master
 * page, and Page_Load then resolves the requested view, builds the permitted list of sibling views
 * and writes the markup in order. The first script block defines the globals views, viewName and
 * viewTitle, which every later link and script refers to. getMenuTitle splits backslash-separated
 * titles into a group label and menu text, and ViewToJS packs each view's options into a
 * JSON.parse expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using System.Web.Routing;
using PMPractice.Db.Web;
using System.Configuration;
using System.Web;

namespace GALTARIA
{
    public class BrowseView : BasePage
    {
        /// <summary>
        /// Set from the model only at the very end of a full render, so they stay null whenever
        /// Page_Load returns early.
        /// </summary>
        public string ViewCSS;
        public string ViewJS;

        /// <summary>
        /// Request.Params combines query string, form, cookies and server variables, and only the
        /// exact lowercase string "true" counts, so "True" or "1" yields false.
        /// </summary>
        protected bool IsShowAdmin
        {
            get { return Request.Params["showadmin"] == "true"; }
        }
        public bool IsNoCSSJS
        {
            get { return Request.Params["nojscss"] == "true"; }
        }

        /// <summary>
        /// PreInit is the last page event in which MasterPageFile may be assigned; ASP.NET throws
        /// if it is changed later in the lifecycle.
        /// </summary>
        protected void Page_PreInit(Object sender, EventArgs e)
        {
            if (IsShowAdmin)
            {
                MasterPageFile = "~/Admin.Master";
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The culture is captured before any other call so the finally block can put it back
            // on every exit, including the early returns and exceptions.
            System.Globalization.CultureInfo oldCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(Context, Session);
                // A non-empty result is kept as the whole page body and processing stops, so
                // nothing below runs for a user who fails this check.
                Body = this.CommonUserAndLicenseCheck();
                if (!String.IsNullOrEmpty(Body)) return;

                // Asking for the admin layout without the functional administrator role replaces
                // the body with an error alert instead of the view.
                if (IsShowAdmin && !User.IsFunctionalAdministrator)
                {
                    Body = "<div class='alert alert-error'>" + MultiLanguageUtils.Resources.UserNotFA + "</div>";
                    return;
                }

                PMPractice.Db.Meta.Model.View view = null;
                Entity viewEntity = null;
                // Body is reset here, so only the markup appended below reaches the page.
                Body = "";

                bool autoViewCreated = false;
                // The route value is the default source, and a non-empty "view" request parameter
                // overrides it and sets isViewParam, which later makes the client ignore the
                // remembered view cookie.
                string viewName = RouteData != null ? (string)RouteData.Values["view"] : null;
                bool isViewParam = false;

                if (!String.IsNullOrEmpty(Request.Params["view"]))
                {
                    viewName = Request.Params["view"];
                    isViewParam = true;
                }

                // With no name from either source the page renders an empty body.
                if (viewName == null) return;

                // The name is tried as a view first, then as an entity. For example, "Tasks" with
                // no such view, but with an entity "Tasks" that has no default view, produces an
                // auto view renamed "Tasks" and sets autoViewCreated.
                view = Model.Views.Find(viewName);
                if (view == null)
                {
                    viewEntity = Model.Entities.Find(viewName);
                    // A name that matches neither a view nor an entity leaves Body empty.
                    if (viewEntity == null)
                        return;
                    else
                    {
                        view = viewEntity.DefaultView;
                        if (view == null)
                        {
                            view = viewEntity.CreateAutoView();
                            view.Name = viewName;
                            autoViewCreated = true;
                        }
                    }
                } else {
                    // viewEntity can still be null here for views that have no entity, which later
                    // hides the add/delete items and the sample menu.
                    viewEntity = view.Entity;
                }

                // menuViews holds the views offered in the selector, and displayedViews the subset
                // flagged isEditable in the generated script.
                List<View> menuViews = new List<View>();
                List<View> displayedViews = new List<View>();

                if (!User.IsFunctionalAdministrator)
                {
                    // A generated auto view is offered to an ordinary user only when the DAO
                    // reports that auto views are allowed for that user.
                    if (autoViewCreated && Session.DAO.HasAllowAutoView(User.Id))
                    {
                        menuViews.Add(view);
                        displayedViews.Add(view);
                    }

                    using (DataTable viewsTable = Session.DAO.GetAllowedViews(User.Id))
                    {
                        foreach (DataRow viewRow in viewsTable.Rows)
                        {
                            // Each allowed row is matched to a visible model view that shares the
                            // current view's entity or, for entity-less views, has the same name.
                            // SingleOrDefault throws if two model views carry the same Id.
                            View toAddView = Model.Views.SingleOrDefault(i => i.Id == DbUtility.DbToGuid(viewRow["AllowedViewId"])
                                && i.IsVisible && ((i.Entity == view.Entity && view.Entity != null)
                                || (view.Entity == null && i.Name == view.Name)));
                            if (toAddView != null)
                                menuViews.Add(toAddView);
                        }
                    }

                    // Each modified-entity row copies every menu view of that entity into
                    // displayedViews, so one view may be added several times; the later Any checks
                    // make repeats harmless.
                    using (DataTable toDisplayViewsTable = Session.DAO.GetModifiedEntities(User.Id))
                    {
                        foreach (DataRow dr in toDisplayViewsTable.Rows)
                        {
                            // AddRange enumerates the query at once, so the lambda reads this row
                            // within the same iteration.
                            DataRow row = dr;
                            displayedViews.AddRange(
                                menuViews.Where(i => i.Entity != null && i.Entity.Id == DbUtility.DbToGuid(row["ModifiedEntityId"]))
                            );
                        }
                    }

                    // A non-administrator with no matching permitted view gets an error alert and
                    // no grid.
                    if (menuViews.Count == 0)
                    {
                        Body += "<div class='alert alert-error'>" + MultiLanguageUtils.Resources.NotAllowedViews + "</div>";
                        return;
                    }

                    // If the requested view is not permitted, the first permitted one is used
                    // instead, in the order the DAO rows arrived, because sorting only happens
                    // afterwards.
                    if (menuViews.Count > 0 && !menuViews.Any(i => i.Id == view.Id))
                    {
                        view = menuViews[0];
                    }
                }
                else
                {
                    // Administrators get every visible sibling view, and all of them are marked
                    // editable.
                    menuViews.AddRange(Model.Views.Where(i => i.IsVisible && ((i.Entity == view.Entity && view.Entity != null)
                                || (view.Entity == null && i.Name == view.Name))));
                    displayedViews.AddRange(menuViews);
                    if (autoViewCreated)
                    {
                        menuViews.Add(view);
                        displayedViews.Add(view);
                    }
                }

                // Distinct drops repeated entries by View's equality, and ordering by Position
                // fixes the order of both the script registrations and the dropdown items.
                menuViews = menuViews.Distinct().OrderBy(i => i.Position).ToList();

                string group;
                // For a title such as "Finance\Budgets", group becomes "Finance" for the header
                // and viewTitle becomes "Budgets" for the selector button.
                string viewTitle = getMenuTitle(view.CultureTitle, out group);

                // Each view is registered twice: through Asyst.Workspace.addView with the JSON
                // options from ViewToJS, and as an entry in the views map keyed by name that the
                // selection logic below checks.
                Body += "<script type='text/javascript'>" + Environment.NewLine;
                Body += "    var views = {};" + Environment.NewLine;
                foreach (View v in menuViews)
                {
                    Body += " Asyst.Workspace.addView(" + ViewToJS(v, displayedViews.Any(i => i.Id == v.Id)) + ", " +JsonHelper.Serialize(v.Name) + ");" + Environment.NewLine;
                    Body += "    views['" + HttpUtility.JavaScriptStringEncode(v.Name) + "'] = {title:'" + HttpUtility.JavaScriptStringEncode(getMenuTitle(v.CultureTitle)) 
                         + "', isEditable:" + displayedViews.Any(i => i.Id == v.Id).ToString().ToLower() 
                         + ", isWideString:" + HttpUtility.JavaScriptStringEncode(v.IsWideString.ToString().ToLower())
                         + ", isInitiallyCollapsed: " + HttpUtility.JavaScriptStringEncode(v.IsInitiallyCollapsed.ToString().ToLower())
                         + ", isExtFilterVisible: " + HttpUtility.JavaScriptStringEncode(v.IsExtFilterVisible.ToString().ToLower())
                         + "};" + Environment.NewLine;
                }
                // Without an explicit parameter the client reuses the CurrentViewName cookie, but
                // only while that name is still in the views map; otherwise the server-chosen view
                // applies.
                if (!isViewParam)
                {
                    Body += "    var viewName = getPageCookie('CurrentViewName');" + Environment.NewLine;
                    Body += "    if(!viewName || !views[viewName]) viewName = '" + HttpUtility.JavaScriptStringEncode(view.Name) + "';" + Environment.NewLine;
                }
                else
                {
                    Body += "    viewName = '" + HttpUtility.JavaScriptStringEncode(view.Name) + "';" + Environment.NewLine;
                }

                // viewTitle stays empty if viewName is not in the map; the closing script sets the
                // button text only when it is non-empty.
                Body += "    var viewTitle = ''; if(views[viewName]) viewTitle = views[viewName].title;" + Environment.NewLine;
                
                // The stored body becomes a function named after the view with the parameters
                // (viewEl, data, columns, options, groups); the same text, after the same
                // substitution, is also passed as preprocessFunctionText in ViewToJS.
                if (!String.IsNullOrEmpty(view.PreprocessFunction))
                {
                    Body += "var " + view.Name + "PreprocessFunction = function (viewEl, data, columns, options, groups) {" + Environment.NewLine;
                    Body += MultiLanguageUtils.ReplaceSubstring(view.PreprocessFunction) + Environment.NewLine;
                    Body += "};" + Environment.NewLine;
                }

                Body += "</script>" + Environment.NewLine;



                Body += "<div id='viewHeader'>" + Environment.NewLine;

                // The home link appears only for entity views whose entity enables it.
                if (view.Entity != null && view.Entity.IsViewHomeVisible)
                {
                    Body += "<span class=\"title\"><a href=\"/asyst/default.aspx\"><i class=\"icon-home\" style=\"margin-top:2px;\"></i></a></span>" + Environment.NewLine;
                }

                // A group label exists only when the current view's title contains a backslash.
                if (!String.IsNullOrEmpty(group))
                {
                    Body += "   <span class='title'>" + HttpUtility.HtmlEncode(group) + "</span>" + Environment.NewLine;
                }

                // A plain title appears only when there is no selector. This can happen only for
                // administrators, because ordinary users with an empty list already returned
                // above.
                if (menuViews.Count == 0)
                {
                    Body += "   <span class='title'>" + HttpUtility.HtmlEncode(viewTitle) + "</span>" + Environment.NewLine;
                }

                Body += "   <div class='btn-toolbar'>" + Environment.NewLine;

                // The selector markup is always built but is appended only when menuViews is
                // non-empty.
                string menuHtml = "       <div class='btn-group' style='padding:0px 10px 0px 0px' >" + Environment.NewLine;
                menuHtml += "           <a class='btn dropdown-toggle' data-toggle='dropdown' style='font-size:16px;'><span id='viewSelectBtn'>" + HttpUtility.HtmlEncode(viewTitle) + "</span>&nbsp;&nbsp;<span class='caret'></span></a>" + Environment.NewLine;
                menuHtml += "           <ul class='dropdown-menu'>" + Environment.NewLine;
                Model.Views.SortByPosition();
                foreach (View v in menuViews)
                {
                    // Names and titles are JavaScript-encoded for the menuChangeView call, while
                    // the visible link text is HTML-encoded.
                    menuHtml += "           <li><a href=\"javascript: menuChangeView('" + HttpUtility.JavaScriptStringEncode(v.Name) + "', '" + HttpUtility.JavaScriptStringEncode(getMenuTitle(v.CultureTitle)) + "');void(0);\">" + HttpUtility.HtmlEncode(getMenuTitle(v.CultureTitle)) + "</a></li>" + Environment.NewLine;
                }
                menuHtml += "           </ul>" + Environment.NewLine;
                menuHtml += "       </div>" + Environment.NewLine;

                if (menuViews.Count > 0)
                    Body += menuHtml;

                // The "default" item reloads the grid without a sample, each saved item passes its
                // sample value as the third showBrowser argument, and delete and save act on the
                // grid object stored under window[viewName].
                string viewSampleHtml = "       <div class='btn-group'>" + Environment.NewLine;
                viewSampleHtml += "           <a class='btn dropdown-toggle' data-toggle='dropdown' style='font-size:16px;'><span id='viewSampleSelectBtn'>" + HttpUtility.HtmlEncode(MultiLanguageUtils.Resources.ViewSample) + "</span>&nbsp;&nbsp;<span class='caret'></span></a>" + Environment.NewLine;
                viewSampleHtml += "           <ul class='dropdown-menu' id='viewSampleMenu'>" + Environment.NewLine;
                viewSampleHtml += "           <li><a id=\"viewSampleDefault\" href=\"javascript: showBrowser('#view', viewName, null);$('#viewSampleSelectBtn').text('" + HttpUtility.HtmlEncode(MultiLanguageUtils.Resources.ViewSampleDefault) + "');void(0);\" >" + HttpUtility.HtmlEncode(MultiLanguageUtils.Resources.ViewSampleDefault) + "</a></li>" + Environment.NewLine;
                viewSampleHtml += "           <li class='divider' id='sampleMenuDividerFirst'></li>" + Environment.NewLine;
                // Each sample is a key/value pair: the key is the shown name and the value
                // identifies the sample in showBrowser and data-viewSampleId.
                foreach(var sample in ViewSampleHandler.GetViewSamples(Session, view.Name, User.Id))
                {
                    viewSampleHtml += "           <li><a href=\"javascript: viewName = '" + HttpUtility.JavaScriptStringEncode(view.Name) + "'; showBrowser('#view', '" + HttpUtility.JavaScriptStringEncode(view.Name) + "', '" + HttpUtility.JavaScriptStringEncode(Convert.ToString(sample.Value)) + "');$('#viewSampleSelectBtn').text('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(sample.Key)) + "');void(0);\" data-viewSampleId='" + HttpUtility.HtmlEncode(sample.Value) + "'>" + HttpUtility.HtmlEncode(sample.Key) + "</a></li>" + Environment.NewLine;
                }
                viewSampleHtml += "           <li class='divider' id='sampleMenuDividerSecond'></li>" + Environment.NewLine;
                viewSampleHtml += "           <li><a href='javascript:window[viewName].deleteNamedViewSample();void(0)'>" + HttpUtility.HtmlEncode(MultiLanguageUtils.Resources.ViewSampleDelete) + "</a></li>" + Environment.NewLine;
                viewSampleHtml += "           <li><a href='javascript:window[viewName].saveNamedViewSample();'>" + HttpUtility.HtmlEncode(MultiLanguageUtils.Resources.ViewSampleSaveAs) + "</a></li>" + Environment.NewLine;
                viewSampleHtml += "           </ul>" + Environment.NewLine;
                viewSampleHtml += "       </div>" + Environment.NewLine;

                // The sample menu needs a selector and an entity that has sampling switched on.
                if (menuViews.Count > 0 && viewEntity != null && viewEntity.IsViewSampled)
                    Body += viewSampleHtml;

                Body += "           <div class='btn-group pull-right mobile-collapse' id='BrowseSearchGroup'>" + Environment.NewLine;
                Body += "               <input id='BrowseSearch' class='search-query span3' type='text' placeholder='" + MultiLanguageUtils.Resources.ViewFind + "'>" + Environment.NewLine;
                Body += "               <span type='button' class='search-clear'></span>";
                Body += "           </div>" + Environment.NewLine;

                Body += "           <div class='btn-group pull-right' id='right-menu'>" + Environment.NewLine;
                Body += "               <a class='btn dropdown-toggle' data-toggle='dropdown' href='#'><i class='icon-cog'></i>&nbsp;<span class='caret'></span></a>" + Environment.NewLine;
                Body += "               <ul class='dropdown-menu'>" + Environment.NewLine;

                // The add item starts hidden, and the dialog's callback reloads the current grid
                // after saving; delete is written only for functional administrators.
                if (viewEntity != null)
                {
                    Body += "               <li id='menuItemAdd' style='display:none'><a href='javascript:Asyst.Workspace.openEntityDialog(\"" + HttpUtility.JavaScriptStringEncode(viewEntity.Name) + "\", \"" + HttpUtility.JavaScriptStringEncode(MultiLanguageUtils.TryThreadCultureString(viewEntity.Title)) + "\", undefined, function(){window[viewName].Reload(viewName);});void(0)'><i class='icon-plus'></i>&nbsp;" + MultiLanguageUtils.Resources.ViewAdd + "</a></li>" + Environment.NewLine;
                    if (User.IsFunctionalAdministrator)
                        Body += "                   <li id='menuItemDelete'><a href='javascript:window[viewName].DeleteSelected();void(0);'><i class='icon-trash'></i>&nbsp;" + MultiLanguageUtils.Resources.ViewDelete + "</a></li>" + Environment.NewLine;
                    Body += "                   <li class='divider'></li>" + Environment.NewLine;
                }
                Body += "                   <li><a href='javascript:window[viewName].ExpandAllGroups();void(0);'><i class='icon-plus-sign'></i>&nbsp;" + MultiLanguageUtils.Resources.ViewExpandAll + "</a></li>" + Environment.NewLine;
                Body += "                   <li><a href='javascript:window[viewName].CollapseAllGroups();void(0);'><i class='icon-minus-sign'></i>&nbsp;" + MultiLanguageUtils.Resources.ViewCollapseAll + "</a></li>" + Environment.NewLine;
                Body += "                   <li><a href='javascript:Grid.ExportToXlsx();void(0);'><i class='icon-upload'></i>&nbsp;" + MultiLanguageUtils.Resources.ViewExport + "</a></li>" + Environment.NewLine;
                Body += "                   <li class='divider ext-filter-menu' style='display:none'></li>";
                Body += "                   <li class='ext-filter-menu' style='display:none'><a href='javascript:window[viewName].ExtendFilter();void(0);'><i class='icon-search'></i>&nbsp;" + MultiLanguageUtils.Resources.ViewExtendFilter + "</a></li>";
                // With debug=true the settings menu also lists the identity names the request
                // resolves to, HTML-encoded.
                if (Context.Request["debug"] == "true")
                {
                    Body += "                   <li><i class='icon-minus-sign'></i>UserName " + HttpUtility.HtmlEncode(UserName) + "</li>" + Environment.NewLine;
                    Body += "                   <li><i class='icon-minus-sign'></i>User.Name " + HttpUtility.HtmlEncode(User.Name) + "</li>" + Environment.NewLine;
                    Body += "                   <li><i class='icon-minus-sign'></i>Context.Request.LogonUserIdentity.Name " + HttpUtility.HtmlEncode(Context.Request.LogonUserIdentity.Name) + "</li>" + Environment.NewLine;
                    Body += "                   <li><i class='icon-minus-sign'></i>Context.ApplicationInstance.Context.User.Identity.Name " + HttpUtility.HtmlEncode(Context.ApplicationInstance.Context.User.Identity.Name) + "</li>" + Environment.NewLine;
                }
                Body += "               </ul>" + Environment.NewLine;
                Body += "           </div>" + Environment.NewLine;
                Body += "           <div class='btn-group pull-right'>" + Environment.NewLine;
                Body += "               <a class='btn' href='javascript:window[viewName].Reload(viewName);'><i class='icon-refresh'></i><span class='mobile-collapse'>&nbsp;" + MultiLanguageUtils.Resources.ViewRefresh + "</span></a>" + Environment.NewLine;
                Body += "           </div>" + Environment.NewLine;

                // The clear-filter button and the filter line below start hidden.
                Body += "           <div class='btn-group pull-right' style='display:none' id='clearFilterButton'>" + Environment.NewLine;
                Body += "              <a class='btn' onClick='javascript:clearAllFilters();void(0);'><i class='icon-remove'></i><span class='mobile-collapse'>&nbsp;" + MultiLanguageUtils.Resources.ViewClearFilter + "</span></a>";
                Body += "           </div>";
                Body += "   </div>" + Environment.NewLine;
                Body += "</div>" + Environment.NewLine;

                Body += "<div id='filter-line' style='display:none; position:relative; background: #ccc;border-top: 1px solid #b2b2b2; height: 22px; padding-left: 10px'>";
                Body += "   <span id='filter-title'></span> ";
                Body += "      <a class='icon-remove-circle' onClick='javascript:Grid.ClearExtFilter(window[viewName]);void(0);' style='position:absolute;right:0px;margin-top:2px; margin-right:4px'></a>";
                Body += "      <a class='icon-pencil' onClick='javascript:window[viewName].ExtendFilter();void(0);' style='position:absolute;right:16px;margin-right: 5px; margin-top:2px '></a>";
                Body += "</div>";


                Body += "<div class='row-fluid'>";
                // The grid is drawn into this #view element by the showBrowser call in the script
                // that follows.
                Body += "<div id='view' style='background-color:white;width:100%;oveflow:hidden;'></div>" + Environment.NewLine;

                Body += "<script type='text/javascript'>" + Environment.NewLine;

                Body += "   if(window['viewTitle'])" + Environment.NewLine;
                Body += "       $('#viewSelectBtn').text(viewTitle);" + Environment.NewLine;

                // The grid is loaded 100 ms after this script runs, using the viewName chosen in
                // the first script block.
                Body += "   setTimeout(function(){" + Environment.NewLine;
                Body += "       showBrowser('#view', viewName);}, 100);" + Environment.NewLine;

                Body += "   " + Environment.NewLine;

                Body += "</script>" + Environment.NewLine;

                Body += "</div>" + Environment.NewLine;


                // The model's view-wide CSS and script are exposed only after the whole body has
                // been built.
                ViewCSS = Model.ViewCSSAsHTML();
                ViewJS = Model.ViewJSAsHTML();
            }
            finally
            {
                // Runs on every exit from the try block, so a culture set during the request does
                // not remain on the thread afterwards.
                System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }

        /// <summary>
        /// Overload for callers that need only the menu text and discard the group label.
        /// </summary>
        private string getMenuTitle(string text) {
            return getMenuTitle(text, out _);
        }

        /// <summary>
        /// "Projects\Active\Mine" sets label to "Projects" and returns "Active - Mine"; "Tasks"
        /// returns "Tasks" with an empty label; null or empty input is returned unchanged with an
        /// empty label.
        /// </summary>
        private string getMenuTitle(string text, out string label) {
            label = "";
            if (String.IsNullOrEmpty(text)) return text;
            String menuText = text;
            string[] arr = text.Split('\\');
            if (arr.Length > 1)
            {
                label = arr[0];
                menuText = arr[1];
                for (int i = 2; i < arr.Length; i++)
                    menuText += " - " + arr[i];
            }
            return menuText;
        }

        /// <summary>
        /// Builds a dictionary of display options, an entity sub-object or null, the preprocess
        /// text, an entity sampling flag and the user's saved samples, then serialises it for
        /// Asyst.Workspace.addView.
        /// </summary>
        private string ViewToJS(View view, bool isEditable)
        {
            var viewOptions = new Dictionary<string, object>
            {
                {"title", getMenuTitle(view.CultureTitle)},
                {"isEditable", isEditable },
                {"isWideString", view.IsWideString},
                {"isInitiallyCollapsed", view.IsInitiallyCollapsed},
                {"isExtFilterVisible", view.IsExtFilterVisible}
            };

            if (view.Entity == null)
            {
                // The key is always present, so client code receives an explicit null for
                // entity-less views rather than a missing property.
                viewOptions["entity"] = null;
            }
            else
            {
                var o = new Dictionary<string, object>();

                o["name"] = view.Entity.Name;
                // The entity title is passed as is, unlike the view title, which goes through
                // getMenuTitle.
                o["title"] = view.Entity.CultureTitle;
                o["idName"] = view.Entity.EntityIdFieldName;
                o["isViewProcessLink"] = view.Entity.IsViewProcessLink;

                viewOptions["entity"] = o;
            }

            viewOptions["preprocessFunctionText"] = MultiLanguageUtils.ReplaceSubstring(view.PreprocessFunction);

            if (view.Entity != null)
            {
                // isViewSampled is left out entirely for entity-less views, so it reads as
                // undefined on the client.
                viewOptions["isViewSampled"] = view.Entity.IsViewSampled;
            }

            var viewSamplesDictionary = new Dictionary<string, object>();
            // Samples are keyed by display name, so two samples with the same name leave only the
            // last value returned.
            foreach (var sample in ViewSampleHandler.GetViewSamples(Session, view.Name, User.Id))
            {
                viewSamplesDictionary[sample.Key] = sample.Value;
            }
            viewOptions["viewSamples"] = viewSamplesDictionary;

            // The JSON is encoded again as a JavaScript string literal, so {"title":"A"} is
            // emitted as JSON.parse("{\"title\":\"A\"}") and the quotes survive inside the inline
            // script.
            return "JSON.parse(\"" + HttpUtility.JavaScriptStringEncode(JsonHelper.Serialize(viewOptions)) + "\")";
        }
    }
}
