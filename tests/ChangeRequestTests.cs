/*
 * Tests the change request workflow on the Project edit form: creating requests, agreeing,
 * declining, external review and list-valued changes. Every call goes through the Request helper
 * as a chosen account. The effect is read back from ChangeRequest, ChangeRequestReview, Project,
 * RoleMember, ChangeLog and the request log. Some tests first clear IsSuper on seeded request 1
 * with an UPDATE sent through Scalar, so that one reviewer's agreement is not enough.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace GALTARIA.Tests
{
    public class ChangeRequestTests : DbTest
    {

        /// <summary>
        /// Posts a body to the change request handler for the ProjectEditForm of the Project with
        /// the given id.
        /// </summary>
        private static Answer Request(string account, string id, string body)
        {
            return Web.Process(new ChangeRequestHandler(), account, "POST", new { entity = "Project", form = "ProjectEditForm", id = id }, body);
        }

        /// <summary>
        /// MISPRINT is a placeholder that tests replace with a JSON true or false, for example
        /// Replace("MISPRINT", "false") gives "Missprint": false. Left unreplaced, the body is not
        /// valid JSON.
        /// </summary>
        private const string BudgetRequest = "{\"Requests\": [{\"ReviewCycleId\": 1, \"Title\": \"Бюджет\", \"ElementName\": \"Budget\", \"PropertyName\": \"Budget\", \"Description\": \"Рост цен\"," +
            " \"Comment1\": \"\", \"Comment2\": \"\", \"Comment3\": \"\", \"OldValue\": 420000.5, \"OldDisplayValue\": \"420 000,5\", \"NewValue\": 500000, \"NewDisplayValue\": \"500 000\", \"FileId\": null, \"Missprint\": MISPRINT}]}";

        [Fact]
        public void RequestIsCreatedWithTheCyclesReviewersAndAppliedWhenAgreed()
        {
            // Creation answers with a JSON array of new request ids, one per item in Requests.
            var ids = JArray.Parse(Request("petrov", "2", BudgetRequest.Replace("MISPRINT", "false")).Text);
            var id = (long)ids[0];
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ChangeRequestReview WHERE ChangeRequestId = " + id));
            Assert.Equal(1L, System.Convert.ToInt64(Scalar("SELECT IsSuper FROM ChangeRequest WHERE ChangeRequestId = " + id)));
            // The log line records the state change on creation, from 1 to 1.
            Assert.Equal("Request " + id + ": 1 -> 1", Scalar("SELECT Message FROM Log WHERE Source = 'RequestLog'"));
            Request("admin", "2", "{\"ActionType\": \"agree\", \"ChangeRequestId\": " + id + ", \"Comment\": \"Да\"}");
            // After one administrator agreement the new budget is written to project 2, the
            // request moves to state 2 and a ChangeLog row links the Budget change to the request.
            Assert.Equal(500000.0, Scalar("SELECT Budget FROM Project WHERE ProjectId = 2"));
            Assert.Equal(2L, System.Convert.ToInt64(Scalar("SELECT State FROM ChangeRequest WHERE ChangeRequestId = " + id)));
            Assert.Equal((long)id, System.Convert.ToInt64(Scalar("SELECT ChangeRequestId FROM ChangeLog WHERE FieldName = 'Budget'")));
        }

        [Fact]
        public void MisprintGoesToTheMisprintCycle()
        {
            var id = (long)JArray.Parse(Request("petrov", "2", BudgetRequest.Replace("MISPRINT", "true")).Text)[0];
            // Missprint true stores the request in review cycle 2 even though the body names cycle
            // 1.
            Assert.Equal(2L, System.Convert.ToInt64(Scalar("SELECT ReviewCycleId FROM ChangeRequest WHERE ChangeRequestId = " + id)));
        }

        [Fact]
        public void AgreementOfOneOfSeveralReviewersDoesNotApply()
        {
            Scalar("UPDATE ChangeRequest SET IsSuper = 0 WHERE ChangeRequestId = 1");
            // With IsSuper cleared, the first agreement leaves the request in state 1 and the
            // project status at 2. The status becomes 3 only after the second reviewer agrees.
            Request("admin", "1", "{\"ActionType\": \"agree\", \"ChangeRequestId\": 1, \"Comment\": \"\"}");
            Assert.Equal(1L, System.Convert.ToInt64(Scalar("SELECT State FROM ChangeRequest WHERE ChangeRequestId = 1")));
            Assert.Equal(2L, System.Convert.ToInt64(Scalar("SELECT StatusId FROM Project WHERE ProjectId = 1")));
            Request("ivanov", "1", "{\"ActionType\": \"agree\", \"ChangeRequestId\": 1, \"Comment\": \"\"}");
            Assert.Equal(3L, System.Convert.ToInt64(Scalar("SELECT StatusId FROM Project WHERE ProjectId = 1")));
        }

        [Fact]
        public void DeclineDeclinesTheRequest()
        {
            Request("ivanov", "1", "{\"ActionType\": \"decline\", \"ChangeRequestId\": 1, \"Comment\": \"Нет\"}");
            // Decline sets state 3, logs "1 -> 3" and leaves the project status at 2.
            Assert.Equal(3L, System.Convert.ToInt64(Scalar("SELECT State FROM ChangeRequest WHERE ChangeRequestId = 1")));
            Assert.Equal("Request 1: 1 -> 3", Scalar("SELECT Message FROM Log WHERE Source = 'RequestLog'"));
            Assert.Equal(2L, System.Convert.ToInt64(Scalar("SELECT StatusId FROM Project WHERE ProjectId = 1")));
        }

        [Fact]
        public void OnlyAnAdministratorActsForAnotherReviewer()
        {
            Scalar("UPDATE ChangeRequest SET IsSuper = 0 WHERE ChangeRequestId = 1");
            // A non-administrator passing another reviewer's UserId changes nothing. Both review
            // rows and the request stay in state 1.
            Request("kozlov", "1", "{\"ActionType\": \"agree\", \"ChangeRequestId\": 1, \"Comment\": \"\", \"UserId\": 1}");
            Request("kozlov", "1", "{\"ActionType\": \"decline\", \"ChangeRequestId\": 1, \"Comment\": \"\", \"UserId\": 2}");
            Assert.Equal("1|1|1", Scalar("SELECT group_concat(State, '|') FROM (SELECT State FROM ChangeRequestReview WHERE ChangeRequestId = 1 UNION ALL SELECT State FROM ChangeRequest WHERE ChangeRequestId = 1)"));
            // An administrator may act for reviewer 2, and only that reviewer's review row moves
            // to state 2.
            Request("admin", "1", "{\"ActionType\": \"agree\", \"ChangeRequestId\": 1, \"Comment\": \"\", \"UserId\": 2}");
            Assert.Equal(2L, System.Convert.ToInt64(Scalar("SELECT State FROM ChangeRequestReview WHERE ChangeRequestId = 1 AND AccountId = 2")));
        }

        [Fact]
        public void ExternalReviewAgreeAndDeclineAreForAnAdministrator()
        {
            Request("ivanov", "1", "{\"ActionType\": \"externalReviewStart\", \"ChangeRequestId\": 1}");
            Assert.Equal(1L, System.Convert.ToInt64(Scalar("SELECT ExternalState FROM ChangeRequest WHERE ChangeRequestId = 1")));
            // A plain user can start external review, but their decline leaves ExternalState at 1.
            Request("ivanov", "1", "{\"ActionType\": \"externalReviewDecline\", \"ChangeRequestId\": 1}");
            Assert.Equal(1L, System.Convert.ToInt64(Scalar("SELECT ExternalState FROM ChangeRequest WHERE ChangeRequestId = 1")));
            Request("admin", "1", "{\"ActionType\": \"externalReviewAgree\", \"ChangeRequestId\": 1, \"Issues\": \"мелочи\"}");
            // An administrator's external agreement sets ExternalState 4 and State 2, and applies
            // the change, moving the project status to 3.
            Assert.Equal("4|2", Scalar("SELECT ExternalState || '|' || State FROM ChangeRequest WHERE ChangeRequestId = 1"));
            Assert.Equal(3L, System.Convert.ToInt64(Scalar("SELECT StatusId FROM Project WHERE ProjectId = 1")));
        }

        [Fact]
        public void ListRequestsAddToARole()
        {
            var body = "{\"Requests\": [{\"ReviewCycleId\": 2, \"Title\": \"Команда\", \"ElementName\": \"Team\", \"PropertyName\": \"Team\", \"Description\": \"\", \"Comment1\": \"\", \"Comment2\": \"\", \"Comment3\": \"\"," +
                " \"OldValue\": null, \"OldDisplayValue\": \"\", \"NewValue\": [5], \"NewDisplayValue\": \"Козлов\", \"FileId\": null, \"Missprint\": false, \"ChangeRequestType\": 1}]}";
            // ChangeRequestType 1 with NewValue [5] adds account 5 to the Team role, so RoleId 2
            // on project 1 ends up with two members.
            var id = (long)JArray.Parse(Request("petrov", "1", body).Text)[0];
            Request("admin", "1", "{\"ActionType\": \"agree\", \"ChangeRequestId\": " + id + ", \"Comment\": \"\"}");
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM RoleMember WHERE DataId = '1' AND RoleId = 2"));
            // A value for an element the form does not hold is stored and left out when applied.
            var missing = (long)JArray.Parse(Request("petrov", "2", BudgetRequest.Replace("MISPRINT", "false").Replace("\"Budget\"", "\"Gone\"")).Text)[0];
            Request("admin", "2", "{\"ActionType\": \"agree\", \"ChangeRequestId\": " + missing + ", \"Comment\": \"\"}");
            Assert.Equal(2L, System.Convert.ToInt64(Scalar("SELECT State FROM ChangeRequest WHERE ChangeRequestId = " + missing)));
        }
    }
}
