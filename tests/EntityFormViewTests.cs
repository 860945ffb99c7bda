/*
 * Drives the record, form, form action, view, view sample, rule, data source, data set, page and
 * script handlers through Web.Process as accounts with different rights, checking JSON answers and
 * database rows. Saves behave as transactions: a failed check or a database error gives
 * thisIsError and leaves no part of the request's writes behind. Two nested subclasses expose a
 * handler's Session, so a test can keep using the session after the request. Results depend on
 * seeded projects, forms, views, samples and accounts.
 */
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;
using PMPractice.Db;
using Xunit;

namespace GALTARIA.Tests
{
    public class EntityFormViewTests : DbTest
    {

        [Fact]
        public void EntityHandlerGivesNewAndExistingRecords()
        {
            // A new record comes as a template: Code holds only its prefix PRJ-, and __userid__ is
            // the caller's id, 2 for ivanov.
            var fresh = JObject.Parse(Web.Process(new EntityHandler(), "ivanov", "GET", new { entity = "Project", id = "new" }).Text);
            Assert.Equal("PRJ-", (string)fresh["Code"]);
            Assert.Equal(2, (long)fresh["__userid__"]);
            // The isAccessNeed flag in the body adds __access__ with per-field rights; for ivanov,
            // Name is read-only. ManagerId comes back as an array of account ids.
            var existing = JObject.Parse(Web.Process(new EntityHandler(), "ivanov", "GET", new { entity = "Project", id = "1" }, "{\"isAccessNeed\": true}").Text);
            Assert.Equal("Строительство склада", (string)existing["Name"]);
            Assert.Equal(new[] { 2L }, existing["ManagerId"].Select(v => (long)v));
            Assert.True((bool)existing["__access__"]["Name"]["IsReadonly"]);
            Assert.Equal("ivanov", (string)existing["__useraccount__"]);
        }

        [Fact]
        public void EntityHandlerSavesAndRollsBackOnFailedChecks()
        {
            // ManagerId [3] is stored not in Project but as a RoleMember row for role 1, with the
            // new record's id as text in DataId.
            var inserted = JObject.Parse(Web.Process(new EntityHandler(), "admin", "POST", new { entity = "Project", id = "new" }, "{\"Name\": \"Новый\", \"Budget\": 10, \"ManagerId\": [3]}").Text);
            var id = (long)inserted["id"];
            Assert.Equal("Новый", Scalar("SELECT Name FROM Project WHERE ProjectId = " + id));
            Assert.Equal(3L, System.Convert.ToInt64(Scalar("SELECT AccountId FROM RoleMember WHERE RoleId = 1 AND DataId = '" + id + "'")));

            // A budget of -5 breaks a validation rule. The answer carries thisIsError and the
            // rule's message, and project 2 keeps its budget of 420000.5.
            var failed = JObject.Parse(Web.Process(new EntityHandler(), "admin", "POST", new { entity = "Project", id = "2" }, "{\"Budget\": -5}").Text);
            Assert.True((bool)failed["thisIsError"]);
            Assert.Contains("Бюджет не может быть отрицательным", (string)failed["info"]);
            Assert.Equal(420000.5, Scalar("SELECT Budget FROM Project WHERE ProjectId = 2"));
        }

        /// <summary>
        /// Exposes the handler's Session after a request, so the test can write through it and
        /// close it.
        /// </summary>
        private sealed class OpenEntityHandler : EntityHandler { public DbSession Db { get { return Session; } } }
        private sealed class OpenFormHandler : FormHandler { public DbSession Db { get { return Session; } } }

        [Fact]
        public void TooLongTextIsReportedAndItsSaveRolledBack()
        {
            // The trigger makes SQLite abort any update that sets a Code longer than 10
            // characters. PRJ-000000002 has 13, so both saves below hit a database error partway
            // through.
            using (var connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + System.IO.Path.Combine(TestDb.Folder, "asyst.db")))
            using (var command = new Mono.Data.Sqlite.SqliteCommand("CREATE TRIGGER CodeLength BEFORE UPDATE OF Code ON Project WHEN length(NEW.Code) > 10 BEGIN SELECT RAISE(ABORT, 'string or blob too big'); END", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            var entity = new OpenEntityHandler();
            Assert.True((bool)JObject.Parse(Web.Process(entity, "admin", "POST", new { entity = "Project", id = "2" }, "{\"Code\": \"PRJ-000000002\"}").Text)["thisIsError"]);
            var form = new OpenFormHandler();
            Assert.True((bool)JObject.Parse(Web.Process(form, "admin", "POST", new { form = "ProjectEditForm", id = "2" }, "{\"Code\": \"PRJ-000000002\"}").Text)["thisIsError"]);
            // No transaction stays open: what the request writes afterwards is kept when its session closes.
            foreach (var session in new[] { entity.Db, form.Db })
            {
                // One row is written per handler; the count of 2 below shows that both sessions
                // kept their write after the failed save.
                session.ExecuteNonQuery("INSERT INTO Log (Source, Message) VALUES ('Test', 'after')");
                session.Close();
            }
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM Log WHERE Source = 'Test'"));
        }

        [Fact]
        public void EntityHandlerDeleteReportsRelatedRecords()
        {
            // Project 1 has related records, so its delete is refused with the message
            // ReferenceError. Project 3 has none, and its delete answers the bare text true.
            var refused = JObject.Parse(Web.Process(new EntityHandler(), "admin", "DELETE", new { entity = "Project", id = "1" }).Text);
            Assert.Equal("ReferenceError", (string)refused["message"]);
            Assert.Equal("true", Web.Process(new EntityHandler(), "admin", "DELETE", new { entity = "Project", id = "3" }).Text);
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Project WHERE ProjectId = 3"));
            // An identity never gives a deleted record's id again.
            var inserted = JObject.Parse(Web.Process(new EntityHandler(), "admin", "POST", new { entity = "Project", id = "new" }, "{\"Name\": \"Новый\"}").Text);
            // Ids 1 to 3 were used before the delete, so the new record gets 4.
            Assert.Equal(4L, (long)inserted["id"]);
        }

        [Fact]
        public void FormHandlerGivesNewRecordAndSavesOneOrAPacket()
        {
            // A new form record fills in the caller's data: Account is petrov's login, Lang his
            // language en, and __userid__ his id 3.
            var fresh = JObject.Parse(Web.Process(new FormHandler(), "petrov", "GET", new { form = "ProjectEditForm", id = "new" }).Text);
            Assert.Equal("petrov", (string)fresh["Account"]);
            Assert.Equal("en", (string)fresh["Lang"]);
            Assert.Equal(3, (long)fresh["__userid__"]);

            // A single save answers an object with the saved id. A packet answers an array with
            // one entry per item, in item order.
            var one = JObject.Parse(Web.Process(new FormHandler(), "admin", "POST", new { form = "ProjectEditForm", id = "2" }, "{\"Name\": \"CRM 2\", \"Budget\": 1}").Text);
            Assert.Equal(2, (long)one["id"]);
            Assert.Equal("CRM 2", Scalar("SELECT Name FROM Project WHERE ProjectId = 2"));

            // __packet__ holds several saves in one request, each with its own id and data: here
            // one insert and one update of project 1.
            var packet = JArray.Parse(Web.Process(new FormHandler(), "admin", "POST", new { form = "ProjectEditForm", id = "new" },
                "{\"__packet__\": [{\"id\": \"new\", \"data\": {\"Name\": \"A\"}}, {\"id\": \"1\", \"data\": {\"Name\": \"B\"}}]}").Text);
            Assert.Equal(2, packet.Count);
            Assert.Equal(1, (long)packet[1]["id"]);
            Assert.Equal("B", Scalar("SELECT Name FROM Project WHERE ProjectId = 1"));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Project WHERE Name = 'A'"));
        }

        [Fact]
        public void FormHandlerPacketIsRolledBackWhenOneItemFailsItsCheck()
        {
            // The second item fails the budget rule, and the first item's insert of A is undone as
            // well, so a packet is saved all or nothing.
            var answer = JObject.Parse(Web.Process(new FormHandler(), "admin", "POST", new { form = "ProjectEditForm", id = "new" },
                "{\"__packet__\": [{\"id\": \"new\", \"data\": {\"Name\": \"A\"}}, {\"id\": \"1\", \"data\": {\"Budget\": -1}}]}").Text);
            Assert.True((bool)answer["thisIsError"]);
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Project WHERE Name = 'A'"));
        }

        [Fact]
        public void FormActionHandlerRunsTheHandlersAction()
        {
            // The route names the form, the handler's name and the action's id; CloseProject sets
            // project 2 to status 3. An unknown handler name throws ModelException out of
            // Web.Process instead of giving an error answer.
            Web.Process(new FormActionHandler(), "admin", "POST",
                new { form = "ProjectEditForm", handler = "CloseProject", action = "77777777-0000-0000-0000-000000000001", flag = "true" }, "{\"ProjectId\": 2}");
            Assert.Equal(3L, System.Convert.ToInt64(Scalar("SELECT StatusId FROM Project WHERE ProjectId = 2")));
            Assert.Throws<PMPractice.Db.Meta.Model.ModelException>(() => Web.Process(new FormActionHandler(), "admin", "POST",
                new { form = "ProjectEditForm", handler = "Nope", action = "77777777-0000-0000-0000-000000000001", flag = "true" }, "{}"));
        }

        [Fact]
        public void ViewHandlerFindsViewsFiltersAndFallsBack()
        {
            // Looked up by view name, with the body acting as a filter, so Code 002 leaves one
            // row. The answer also carries the key column, the filters in order, the groups,
            // ivanov's sample and the columns without the key.
            var byEntity = JObject.Parse(Web.Process(new ViewHandler(), "ivanov", "GET", new { name = "ProjectView" }, "{\"Code\": \"002\"}").Text);
            Assert.Equal("ProjectId", (string)byEntity["KeyName"]);
            Assert.Single(byEntity["data"]);
            Assert.Equal(new[] { 1, 2 }, byEntity["filters"].Select(f => (int)f["order"]));
            Assert.Equal("Status", (string)byEntity["groups"][0]["name"]);
            Assert.Equal("{\"sort\": \"Name\"}".Replace(" ", ""), byEntity["viewSample"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.DoesNotContain(byEntity["columns"], c => (string)c["id"] == "ProjectId");

            // Fallbacks: the entity name Project gives all 3 projects, ProjectStatus gives a
            // generated view with 3 rows, and an unknown name gives an empty array.
            var byEntityName = JObject.Parse(Web.Process(new ViewHandler(), "admin", "GET", new { name = "Project" }).Text);
            Assert.Equal(3, ((JArray)byEntityName["data"]).Count);
            var generated = JObject.Parse(Web.Process(new ViewHandler(), "admin", "GET", new { name = "ProjectStatus" }).Text);
            Assert.Equal(3, ((JArray)generated["data"]).Count);
            Assert.Equal("[]", Web.Process(new ViewHandler(), "admin", "GET", new { name = "Nothing" }).Text);
            // Without the id column the view names no key.
            Scalar("DELETE FROM MetaViewColumn WHERE ViewId = '33333333-0000-0000-0000-000000000002' AND Name = 'ProjectId'");
            // KeyName is present as a JSON null rather than missing once ProjectBudgetView loses
            // its ProjectId column; a missing property would make .Type throw.
            Assert.Equal(JTokenType.Null, JObject.Parse(Web.Process(new ViewHandler(), "admin", "GET", new { name = "ProjectBudgetView" }).Text)["KeyName"].Type);
        }

        [Fact]
        public void ViewSampleHandlerGetsSavesAndDeletesSamples()
        {
            // The sample comes back as the stored raw text with its spaces kept. The posted sample
            // is a JSON string inside the body and is stored as that text.
            Assert.Equal("{\"sort\": \"Name\"}", Web.Process(new ViewSampleHandler(), "ivanov", "GET", new { name = "ProjectView" }).Text);
            Web.Process(new ViewSampleHandler(), "ivanov", "POST", new { name = "ProjectView" }, "{\"name\": \"По бюджету\", \"sample\": \"{\\\"sort\\\": \\\"-Budget\\\"}\"}");
            Assert.Equal("{\"sort\": \"-Budget\"}", Scalar("SELECT Sample FROM ViewSample WHERE Name = 'По бюджету'"));
            // After deleting by viewSampleId, no sample with a name remains. petrov has no sample
            // for the view, and his answer is the text null.
            Web.Process(new ViewSampleHandler(), "ivanov", "DELETE", new { name = "ProjectView" }, "{\"viewSampleId\": \"cccccccc-0000-0000-0000-000000000002\"}");
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM ViewSample WHERE Name IS NOT NULL"));
            Assert.Equal("null", Web.Process(new ViewSampleHandler(), "petrov", "GET", new { name = "ProjectView" }).Text);
        }

        [Fact]
        public void RuleHandlerChecksTheRuleOverTheData()
        {
            // The rule is checked against the posted data alone, with no record, and answers the
            // bare text true or false.
            Assert.Equal("true", Web.Process(new RuleHandler(), "admin", "POST", new { type = "Validation", name = "BudgetPositive" }, "{\"Budget\": 5}").Text);
            Assert.Equal("false", Web.Process(new RuleHandler(), "admin", "POST", new { type = "Validation", name = "BudgetPositive" }, "{\"Budget\": -5}").Text);
        }

        [Fact]
        public void DataSourceHandlerServesTablesAndPicklistTrees()
        {
            // element=null passed as a string gives the whole entity table. A field element
            // together with the isPicklist header gives that field's picklist as a tree whose
            // first node is Планирование.
            var entity = JArray.Parse(Web.Process(new DataSourceHandler(), "admin", "GET", new { source = "entity", name = "Project", element = "null" }).Text);
            Assert.Equal(3, entity.Count);
            var headers = new NameValueCollection { { "isPicklist", "true" } };
            var tree = JArray.Parse(Web.Process(new DataSourceHandler(), "admin", "GET", new { source = "entity", name = "Project", element = "StatusId" }, null, "", headers).Text);
            Assert.Equal("Планирование", (string)tree[0]["name"]);
            // A role element lists accounts, and account 1 is absent from that list.
            var role = JArray.Parse(Web.Process(new DataSourceHandler(), "admin", "GET", new { source = "entity", name = "Project", element = "Team" }).Text);
            Assert.DoesNotContain(role, r => (long)r["AccountId"] == 1);
            var element = JArray.Parse(Web.Process(new DataSourceHandler(), "admin", "GET", new { source = "form", name = "ProjectEditForm", element = "Status" }).Text);
            Assert.Equal(3, element.Count);
            // The page's MyProjects element answers ivanov with project 1 only.
            var page = JArray.Parse(Web.Process(new DataSourceHandler(), "ivanov", "GET", new { source = "page", name = "Dashboard", element = "MyProjects" }).Text);
            Assert.Equal("Строительство склада", (string)page.Single()["Name"]);
            var view = JArray.Parse(Web.Process(new DataSourceHandler(), "admin", "GET", new { source = "view", name = "AccountView", element = "" }).Text);
            Assert.Equal(5, view.Count);
        }

        [Fact]
        public void DataSetHandlerAnswersEveryTable()
        {
            // One request answers an array of tables. The first reports ProjectCount 3, and with
            // StatusId 1 the second holds the single project Внедрение CRM.
            var tables = JArray.Parse(Web.Process(new DataSetHandler(), "admin", "POST", new { datasetName = "ProjectSummary" }, "{\"StatusId\": 1}").Text);
            Assert.Equal(3, (long)tables[0][0]["ProjectCount"]);
            Assert.Equal("Внедрение CRM", (string)tables[1].Single()["Name"]);
        }

        [Fact]
        public void PageHandlerRendersKnownPagesOnly()
        {
            // The rendered Dashboard page has its heading, data cells and a translated button
            // label. An unknown page gives 404, and sidorov gets the Войти снова text instead of
            // the page.
            var html = Web.Process(new PageHandler(), "ivanov", "GET", new { pageName = "Dashboard" }).Text;
            Assert.Contains("<h1>Проекты</h1>", html);
            Assert.Contains("<td>PRJ-001</td>", html);
            Assert.Contains("Обновить", html);
            Assert.Equal(404, Web.Process(new PageHandler(), "ivanov", "GET", new { pageName = "Nope" }).Status);
            Assert.Contains("Войти снова", Web.Process(new PageHandler(), "sidorov", "GET", new { pageName = "Dashboard" }).Text);
        }

        [Fact]
        public void JSLibraryHandlerTranslatesTheScript()
        {
            // For petrov the script's label values are translated to English.
            Assert.Equal("var Labels = { add: \"Add\", refresh: \"Refresh\" };", Web.Process(new JSLibraryHandler(), "petrov", "GET", new { name = "common" }).Text);
        }
    }
}
