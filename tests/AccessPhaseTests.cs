/*
 * Sends form, access-matrix, local-profile and phase requests through the web handlers as
 * different seeded accounts. The tests check the JSON or HTML that comes back and the rows left in
 * the database. AccessTests covers how field and element rights are combined from defaults, roles,
 * rules, review cycles and a record's local profile, along with the handlers that edit those
 * rights. PhaseTests covers listing a record's phases and moving it forward, back or by a control
 * point. Several tests change rows through Scalar before asserting, so their expectations depend
 * on that changed seeded data.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using PMPractice.Db;
using PMPractice.Db.Web.Access;
using Xunit;

namespace GALTARIA.Tests
{
    public class AccessTests : DbTest
    {
        /// <summary>
        /// Requests the project edit form for the given record as the given account and keeps only
        /// its __access__ object, which maps each field or element name to flags such as IsVisible,
        /// IsReadonly and the review-cycle or change-request details.
        /// </summary>
        private static JObject Access(string account, string id)
        {
            return (JObject)JObject.Parse(Web.Process(new FormHandler(), account, "GET", new { form = "ProjectEditForm", id = id }).Text)["__access__"];
        }

        [Fact]
        public void UserWithoutRolesGetsTheDefaultsAndTheLocalProfile()
        {
            // This account holds no role on the project, so the hidden and read-only defaults
            // apply, and the local profile of record 1 adds change request 1 on Status.
            var access = Access("kozlov", "1");
            Assert.False((bool)access["Budget"]["IsVisible"]);
            Assert.True((bool)access["Name"]["IsReadonly"]);
            Assert.False((bool)access["Code"]["IsVisible"]);
            Assert.False((bool)access["tabSheettabMain"]["IsVisible"]);
            Assert.True((bool)access["Status"]["IsReadonly"]);
            Assert.Equal(1, (long)access["Status"]["ChangeRequestId"]);
        }

        [Fact]
        public void RoleHoldersGetTheirRoleRightsAndReviewCycles()
        {
            // The first account gets the manager role's rights, with Budget visible and editable.
            // The second holds a role that leaves Budget read-only and sends it through a review
            // cycle whose reviewers are listed in order.
            var manager = Access("ivanov", "1");
            Assert.True((bool)manager["Budget"]["IsVisible"]);
            Assert.False((bool)manager["Budget"]["IsReadonly"]);
            Assert.False((bool)manager["Name"]["IsReadonly"]);
            var team = Access("petrov", "1");
            Assert.True((bool)team["Budget"]["IsReadonly"]);
            Assert.Equal("Согласование бюджета", (string)team["Budget"]["ReviewCycleName"]);
            Assert.Equal(new[] { "Администратор", "Petrov Petr" }, team["Budget"]["Reviewers"].Select(r => (string)r["Name"]));
        }

        [Fact]
        public void AdministratorHasEverythingOpenButFieldsUnderAChangeRequest()
        {
            // The administrator gets Budget editable with review cycle 0, meaning none, yet Status
            // stays read-only because the record's change request on it still applies.
            var access = Access("admin", "1");
            Assert.False((bool)access["Budget"]["IsReadonly"]);
            Assert.Equal(0, (long)access["Budget"]["ReviewCycleId"]);
            Assert.True((bool)access["Status"]["IsReadonly"]);
        }

        [Fact]
        public void RuleItemsApplyWhenTheirRuleHolds()
        {
            // Builds EntityAccess for phase 3 directly from the record values passed in. With
            // StatusId 3 the rule item makes that field read-only; with StatusId 2 no rule holds,
            // so RuleItems is empty.
            using (var session = new Session())
            {
                var project = new Model(session.Db).Entities.Find("Project");
                var closed = new EntityAccess(project, 3, session.Db, new System.Collections.Generic.Dictionary<string, object> { { "StatusId", 3 } });
                Assert.True(closed.GetItems().Single(i => i.ItemId == "22222222000000000000000000000002").DefaultIsReadonly);
                var open = new EntityAccess(project, 3, session.Db, new System.Collections.Generic.Dictionary<string, object> { { "StatusId", 2 } });
                Assert.Empty(open.RuleItems);
            }
        }

        /// <summary>
        /// Calls the page's non-public BuildTable instance method through reflection. If the method
        /// is renamed or gains parameters, GetMethod returns null or Invoke rejects the call, and
        /// the test fails there.
        /// </summary>
        private static string BuildTable(object page)
        {
            return (string)page.GetType().GetMethod("BuildTable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(page, null);
        }

        [Fact]
        public void AccessMatrixTableShowsEachItemsRights()
        {
            // BuildTable reads these page fields, so they are filled by hand: the default items of
            // phase 3, role names keyed by role id, and review-cycle names keyed by ReviewCycleId
            // from GetReviewCycleInfo.
            Web.Context("admin");
            var page = new AccessMatrixPage();
            page.Entity = page.Model.Entities.Find("Project");
            page.PhaseId = 3;
            page.AccessItems = new EntityAccess(page.Entity, 3, 0).DefaultItems;
            foreach (var role in page.Entity.Roles)
                page.Roles[role.Id] = role.Name;
            foreach (System.Data.DataRow row in page.DBSession.DAO.GetReviewCycleInfo(page.Entity.Id).Rows)
                page.Reviews[DbUtility.DbToLong(row["ReviewCycleId"])] = DbUtility.DbToString(row["Name"]);
            var html = BuildTable(page);
            Assert.Contains("Согласование бюджета", html);
            Assert.Contains("<tr id='field22222222000000000000000000000004'>", html);
            // The search for "checked" starts at that field's row, so a checkbox ticked in an
            // earlier row cannot satisfy the assertion.
            Assert.Contains("checked", html.Substring(html.IndexOf("field22222222000000000000000000000004")));
            Assert.Contains("<span class='tree-item'>Бюджет указан", html);
            Assert.Contains(">Дата начала указана</option>", html);
        }

        [Fact]
        public void ProfileTableShowsDefaultsAndTheRecordsProfile()
        {
            Web.Context("admin");
            var page = new ProfilePage();
            page.Entity = page.Model.Entities.Find("Project");
            page.Id = "1";
            page.ProfileItems = LocalProfile.Get(page.DBSession, page.Entity, "1").ToList();
            // Renames every phase used by a point template to a name containing angle brackets, so
            // the last assertion can check that phase names are HTML-encoded in the table.
            Scalar("UPDATE ActivityPhase SET Name = '<Архив>' WHERE ActivityPhaseId IN (SELECT ActivityPhaseId FROM PointTemplate)");
            page.EntityAccess = new EntityAccess(page.Entity, 3, page.DBSession, new System.Collections.Generic.Dictionary<string, object> { { "StatusId", 2 } });
            var html = BuildTable(page);
            // Each row is cut at its first closing tr, so the selected option and the title are
            // checked only inside that field's row.
            var code = html.Substring(html.IndexOf("<tr id='field22222222000000000000000000000003'>"));
            Assert.Contains("<option value='3' selected>", code.Substring(0, code.IndexOf("</tr>")));
            var budget = html.Substring(html.IndexOf("<tr id='field22222222000000000000000000000004'>"));
            Assert.Contains("title='Обязательно'", budget.Substring(0, budget.IndexOf("</tr>")));
            Assert.Contains("<tr id='phase4'>", html);
            Assert.Contains("padding: 50px'>&lt;Архив&gt;</span>", html);
        }

        [Fact]
        public void AccessMatrixHandlerCreatesUpdatesAndDeletesItems()
        {
            // One JSON body describes a field item in phase 2 with a single role override. Later
            // requests reuse it through string replacements, so each replaced fragment must appear
            // in it exactly as written, spaces included.
            var body = "{\"EntityId\": \"11111111-0000-0000-0000-000000000001\", \"PhaseId\": 2, \"ItemType\": \"field\", \"ItemId\": \"22222222000000000000000000000005\"," +
                " \"IsRequired\": true, \"DefaultIsVisible\": true, \"DefaultIsReadonly\": true, \"DefaultIsSeparate\": false, \"DefaultReviewCycleId\": 0," +
                " \"RoleDefaultIsVisible\": true, \"RoleDefaultIsReadonly\": false, \"RoleDefaultIsSeparate\": false, \"RoleDefaultReviewCycleId\": 0," +
                " \"Roles\": {\"Role1\": {\"RoleId\": 1, \"IsVisible\": true, \"IsReadonly\": false}}}";
            var created = JObject.Parse(Web.Process(new AccessMatrixHandler(), "admin", "POST", null, body).Text);
            Assert.Equal("Руководитель проекта", (string)created["Roles"]["Role1"]["RoleName"]);
            var id = (long)created["Id"];
            // Adding the returned Id turns the same body into an update of that item, which must
            // keep its id and take the new IsRequired value.
            var updated = JObject.Parse(Web.Process(new AccessMatrixHandler(), "admin", "POST", null, body.Replace("\"PhaseId\": 2,", "\"PhaseId\": 2, \"Id\": " + id + ",").Replace("\"IsRequired\": true", "\"IsRequired\": false")).Text);
            Assert.Equal(id, (long)updated["Id"]);
            Assert.False((bool)updated["IsRequired"]);
            // Switches to a form element in phase 1 whose ItemId contains escaped quotes, and
            // checks that the id comes back as Tab "Main".
            var element = JObject.Parse(Web.Process(new AccessMatrixHandler(), "admin", "POST", null, body.Replace("\"PhaseId\": 2,", "\"PhaseId\": 1,").Replace("\"field\"", "\"formElement\"").Replace("\"22222222000000000000000000000005\"", "\"Tab \\\"Main\\\"\"")).Text);
            Assert.Equal("Tab \"Main\"", (string)element["ItemId"]);
            // Deleting an id that does not exist answers with empty text, while deleting the
            // created item answers {}. Afterwards phase 2 has no access items left, while the
            // phase 1 element stays.
            Assert.Equal("", Web.Process(new AccessMatrixHandler(), "admin", "DELETE", null, "{\"EntityId\": \"11111111-0000-0000-0000-000000000001\", \"PhaseId\": 2, \"ItemType\": \"field\", \"Id\": 999}").Text);
            Assert.Equal("{}", Web.Process(new AccessMatrixHandler(), "admin", "DELETE", null, "{\"EntityId\": \"11111111-0000-0000-0000-000000000001\", \"PhaseId\": 2, \"ItemType\": \"field\", \"Id\": " + id + "}").Text);
            using (var session = new Session())
                Assert.Equal(0L, session.Db.ExecuteScalar("SELECT COUNT(*) FROM AccessItem WHERE ActivityPhaseId = 2"));
        }

        [Fact]
        public void LocalProfileHandlerSetsAndRemovesForAnAdministratorOnly()
        {
            // A non-administrator's post is refused with status 403. For the administrator, value
            // 1 adds a field entry to the record's profile, and the value "none" removes it again;
            // both answers are the profile list as a JSON array.
            var route = (object)null;
            var set = "{\"entityId\": \"Project\", \"dataId\": \"2\", \"itemType\": \"field\", \"itemId\": \"22222222000000000000000000000004\", \"value\": 1}";
            Assert.Equal(403, Web.Process(new LocalProfileHandler(), "ivanov", "POST", route, set).Status);
            var after = JArray.Parse(Web.Process(new LocalProfileHandler(), "admin", "POST", route, set).Text);
            Assert.Contains(after, p => (string)p["itemType"] == "field" && (int)p["value"] == 1);
            var removed = JArray.Parse(Web.Process(new LocalProfileHandler(), "admin", "POST", route, set.Replace("\"value\": 1", "\"value\": \"none\"")).Text);
            Assert.DoesNotContain(removed, p => (string)p["itemType"] == "field");
        }
    }

    public class PhaseTests : DbTest
    {

        /// <summary>
        /// A null body makes this a GET that lists the record's phases, and any other body makes it
        /// a POST. The default {} asks for a move to the next phase, as the archive test shows.
        /// </summary>
        private static Answer Phase(string account, long id, string body = "{}")
        {
            return Web.Process(new PhaseHandler(), account, body == null ? "GET" : "POST", new { entity = "Project", id = id }, body);
        }

        [Fact]
        public void PhasesAreListedAsTheUserMaySeeThem()
        {
            // Record 1 lists its four phases in order, and the third has status 2. Tooltips show
            // plan and fact dates in the account's language. The account without roles does not
            // get the planning phase at all.
            var all = JArray.Parse(Phase("ivanov", 1, null).Text);
            Assert.Equal(new[] { "Инициация", "Планирование", "Исполнение", "Архив" }, all.Select(p => (string)p["name"]));
            Assert.Equal(2, (int)all[2]["status"]);
            Assert.Equal("Устав и команда<br>План: 01.02.2026<br>Факт: 03.02.2026", (string)all[0]["tooltip"]);
            Assert.Contains("<br>Plan: 01.02.2026<br>Actual: 03.02.2026", (string)JArray.Parse(Phase("petrov", 1, null).Text)[0]["tooltip"]);
            var limited = JArray.Parse(Phase("kozlov", 1, null).Text);
            Assert.DoesNotContain(limited, p => (string)p["name"] == "Планирование");
        }

        [Fact]
        public void MovingIntoTheArchiveWaitsForOpenPoints()
        {
            // Record 1 cannot move into the archive while point 3 is open. Once the point is
            // finished, the move goes to phase 4 and stamps today as that phase's fact date. A
            // further move is refused because phase 4 is the last one.
            var refused = JObject.Parse(Phase("ivanov", 1).Text);
            Assert.Contains("Есть незакрытые контрольные точки", (string)refused["info"]);
            Scalar("UPDATE Point SET IsFinished = 1 WHERE PointId = 3");
            var moved = JObject.Parse(Phase("ivanov", 1).Text);
            Assert.Equal(4, (int)moved["nextPhaseId"]);
            Assert.Equal(4L, System.Convert.ToInt64(Scalar("SELECT ActivityPhaseId FROM Activity WHERE ActivityId = 1")));
            Assert.Equal(System.DateTime.Today.ToString("dd.MM.yyyy"), (string)JArray.Parse(Phase("ivanov", 1, null).Text)[3]["fact"]);
            Assert.Contains("Это последняя фаза", (string)JObject.Parse(Phase("ivanov", 1).Text)["info"]);
        }

        [Fact]
        public void EveryFailedCheckIsListedAndNothingMoves()
        {
            // A check action lists every failed condition at once and moves nothing. Record 2
            // lacks the team role and the charter document, but the charter-approval point is not
            // reported yet. Clearing the start date adds a message, and so does deleting the
            // record's local profile rows; the record still stays in phase 1.
            var answer = JObject.Parse(Phase("admin", 2, "{\"ActionType\": \"check\"}").Text);
            var info = (string)answer["info"];
            Assert.Contains("Заполните роль: Команда", info);
            Assert.Contains("Приложите документ: Устав проекта", info);
            Assert.DoesNotContain("Утверждение устава", info);
            Scalar("UPDATE Project SET StartDate = NULL WHERE ProjectId = 2");
            Assert.Contains("Укажите дату начала", (string)JObject.Parse(Phase("admin", 2).Text)["info"]);
            Scalar("DELETE FROM LocalProfile WHERE DataId = '2'");
            Assert.Contains("Создайте контрольную точку: Утверждение устава", (string)JObject.Parse(Phase("admin", 2).Text)["info"]);
            Assert.Equal(1L, System.Convert.ToInt64(Scalar("SELECT ActivityPhaseId FROM Activity WHERE ActivityId = 2")));
        }

        [Fact]
        public void MovingBackIsForAnAdministrator()
        {
            // The manager account is refused a move back, while the administrator's move back
            // succeeds. Record 2, already in its first phase, is told there is no phase before it.
            Assert.Contains("Только для функционального администратора", (string)JObject.Parse(Phase("ivanov", 1, "{\"ActionType\": \"prev\"}").Text)["info"]);
            Assert.Equal("{ \"success\" : true }", Phase("admin", 1, "{\"ActionType\": \"prev\"}").Text);
            // The administrator holds no role on the project, so the phase hidden without roles is skipped.
            Assert.Equal(1L, System.Convert.ToInt64(Scalar("SELECT ActivityPhaseId FROM Project WHERE ProjectId = 1")));
            Assert.Contains("Это первая фаза", (string)JObject.Parse(Phase("admin", 2, "{\"ActionType\": \"prev\"}").Text)["info"]);
        }

        [Fact]
        public void PointsOfTheCurrentPhaseAndMovingByAPoint()
        {
            // checkPoint answers success for point 3 of record 1 but not for point 1. After point
            // 3 is finished, a point move on record 3 answers with next phase 4.
            Assert.Equal("{\"success\": true}", Phase("ivanov", 1, "{\"ActionType\": \"checkPoint\", \"SourcePointId\": 3}").Text);
            Assert.Equal("{\"success\": false}", Phase("ivanov", 1, "{\"ActionType\": \"checkPoint\", \"SourcePointId\": 1}").Text);
            Scalar("UPDATE Point SET IsFinished = 1 WHERE PointId = 3");
            Assert.Contains("\"nextPhaseId\": 4", Phase("ivanov", 3, "{\"ActionType\": \"point\"}").Text);
        }

        [Fact]
        public void PointTemplateChecksCountFinishedPoints()
        {
            using (var session = new Session())
            {
                // For record 1 and phase 3, CheckUnclosedPoints2 returns 0 with a null third
                // argument and 1 with 3. CheckUnclosedPoints returns true for record 1 and false
                // for record 2.
                Assert.Equal(0, session.Db.DAO.CheckUnclosedPoints2(1, 3, null));
                Assert.Equal(1, session.Db.DAO.CheckUnclosedPoints2(1, 3, 3L));
                Assert.True(session.Db.DAO.CheckUnclosedPoints(1));
                Assert.False(session.Db.DAO.CheckUnclosedPoints(2));
            }
        }
    }
}
