/*
 * Checks against the demo database that forms render with stored, default and initial values, that
 * entities produce their own forms and views, that the project list query returns its rows, and
 * that views and add rights differ between accounts. xUnit builds a new instance for every test,
 * so the constructor runs before each one. It resets the database and sets an admin web context
 * first. The RenderForm helper then builds the model, language utilities and form builder in that
 * order, against one open session.
 */
using System.Data;
using System.Linq;
using PMPractice.Db;
using PMPractice.Db.Web;
using Xunit;

namespace GALTARIA.Tests
{
    public class PageTests
    {
        /// <summary>
        /// Resetting here gives every test the same demo rows, so changes made by one test never
        /// reach another. The admin web context is set before any page code runs.
        /// </summary>
        public PageTests()
        {
            TestDb.Reset();
            Web.Context("admin");
        }

        private static string RenderForm(Session session, string formName, object id, string initValues, bool noaction)
        {
            var model = new Model(session.Db);
            MultiLanguageUtils.Init(System.Web.HttpContext.Current, session.Db);
            var builder = new BootstrapFormBuilder(model.Forms.Find(formName), session.Db, id, PMPractice.Db.Data.User.Get(session.Db, "admin"));
            builder.InitValues = initValues;
            return builder.Render(noaction);
        }

        [Fact]
        public void FormBuilderRendersAnExistingRecordWithItsValues()
        {
            using (var session = new Session())
            {
                // Record 1 comes back with its stored name, and both lookup lists mark option 2 as
                // selected. This shows that stored foreign keys pick the matching option.
                var html = RenderForm(session, "ProjectEditForm", "1", null, false);
                Assert.Contains("value='Строительство склада'", html);
                Assert.Contains("<option value='2' selected>Исполнение</option>", html);
                Assert.Contains("<option value='2' selected>Иванов Иван</option>", html);
                Assert.Contains("<legend>Основное</legend>", html);
                Assert.Contains("form-actions", html);
            }
        }

        [Fact]
        public void FormBuilderRendersANewRecordWithDefaultsAndInitialValues()
        {
            using (var session = new Session())
            {
                // With no id, Code takes its default prefix and Name takes the JSON value instead
                // of an empty field.
                var html = RenderForm(session, "ProjectEditForm", null, "{\"Name\": \"Из списка\"}", true);
                Assert.Contains("name='Code' id='Code' value='PRJ-'", html);
                Assert.Contains("value='Из списка'", html);
                Assert.DoesNotContain("form-actions", html);
                // A view form renders its inputs with the disabled attribute, so the same builder
                // also serves read-only pages.
                var view = RenderForm(session, "ProjectViewForm", "2", null, true);
                Assert.Contains("value='Внедрение CRM' disabled", view);
                Assert.Contains("<p>Добавить</p>", view);
            }
        }

        [Fact]
        public void GeneratedFormAndViewCoverTheEntitysFields()
        {
            using (var session = new Session())
            {
                var model = new Model(session.Db);
                var status = model.Entities.Find("ProjectStatus");
                // The generated form holds only Name, while the generated view also puts the key
                // StatusId first. Selecting with a null second argument returns three demo rows.
                Assert.Equal(new[] { "Name" }, status.CreateAutoForm(false).Elements.Select(e => e.Name));
                var view = status.CreateAutoView();
                Assert.Equal(new[] { "StatusId", "Name" }, view.Columns.Select(c => c.Name));
                Assert.Equal(3, view.Select(session.Db, null).Rows.Count);
                // The generated form takes the field's picklist and required flag.
                var task = new BootstrapFormBuilder(model.Entities.Find("Task").CreateAutoForm(false), session.Db, "1", PMPractice.Db.Data.User.Get(session.Db, "admin")).Render(true);
                Assert.Contains("<option value='1' selected>Строительство склада</option>", task);
                Assert.Contains("name='Name' id='Name' value='Заливка фундамента' required/>", task);
            }
        }

        [Fact]
        public void EntityListQueryReturnsTheDemoRows()
        {
            using (var session = new Session())
            {
                var model = new Model(session.Db);
                // The expected names are in sorted order, and sequence equality checks that order
                // too. The key column comes first, and ActivityPhaseId is left out of the display
                // result.
                using (var table = session.Db.DAO.GetEntityDisplayQuery(model.Entities.Find("Project")))
                {
                    Assert.Equal(new[] { "Внедрение CRM", "Ремонт офиса", "Строительство склада" }, table.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
                    Assert.Equal("ProjectId", table.Columns[0].ColumnName);
                    Assert.False(table.Columns.Contains("ActivityPhaseId"));
                }
            }
        }

        [Fact]
        public void AllowedViewsAndAddPermissionArePerAccount()
        {
            using (var session = new Session())
            {
                var dao = session.Db.DAO;
                // Single fails unless account 2 has exactly one allowed view. Auto views are
                // allowed for account 3 only, and only account 2 has a modified entity.
                Assert.Equal("33333333-0000-0000-0000-000000000002", dao.GetAllowedViews(2).Rows.Cast<DataRow>().Single()["AllowedViewId"].ToString());
                Assert.True(dao.HasAllowAutoView(3));
                Assert.False(dao.HasAllowAutoView(2));
                Assert.Single(dao.GetModifiedEntities(2).Rows);
                Assert.Empty(dao.GetModifiedEntities(3).Rows.Cast<DataRow>());
            }
        }
    }
}
