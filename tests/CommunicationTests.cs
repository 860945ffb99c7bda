using System.Linq;
using GALTARIA.Properties;
using Newtonsoft.Json.Linq;
using PMPractice.Db;
using PMPractice.Db.Web;
using Xunit;

namespace GALTARIA.Tests
{
    public class CommunicationTests : DbTest
    {

        [Fact]
        public void CommentsAreAddedAnsweredCountedAndDeleted()
        {
            // The POST replies to comment 1 through parentId. The list then holds two comments:
            // the original carries answerCount 1, and the reply names its parent's author.
            var route = new { entity = "Project", id = "1" };
            Web.Process(new CommentsHandler(), "petrov", "POST", route, "{\"content\": \"Вопрос\", \"parentId\": 1}");
            var list = JArray.Parse(Web.Process(new CommentsHandler(), "admin", "GET", route).Text);
            Assert.Equal(2, list.Count);
            Assert.Equal("1", (string)list[0]["answerCount"]);
            Assert.Equal("Иванов Иван", (string)list[1]["parentAuthor"]);
            // With count=true and CommentId=1 the answer is an object with a count instead of the
            // list; after the single reply above, the count is 1.
            var count = JObject.Parse(Web.Process(new CommentsHandler(), "admin", "GET", route, null, "count=true&CommentId=1").Text);
            Assert.Equal("1", (string)count["count"]);
            // Deletion keeps the row: comment 2 is still found by its CommentListID, now with a
            // DeletionDate set.
            Web.Process(new CommentsHandler(), "admin", "DELETE", route, "{\"CommentId\": 2}");
            Assert.NotNull(Scalar("SELECT DeletionDate FROM Comment WHERE CommentListID = 2"));
        }

        [Fact]
        public void BoardPostsAreListedAndMarkedRead()
        {
            // petrov's new post makes three unread for ivanov, and checkUnread answers the bare
            // number as text.
            Web.Process(new BoardHandler(), "petrov", "POST", null, "{\"Body\": \"Третье\"}");
            Assert.Equal("3", Web.Process(new BoardHandler(), "ivanov", "GET", null, null, "action=checkUnread").Text);
            // LastId=1 returns only the two newer posts, newest first. Listing them marks every
            // post read, even post 1 which is not in the answer, so checkUnread drops to 0.
            var posts = JArray.Parse(Web.Process(new BoardHandler(), "ivanov", "GET", null, null, "LastId=1").Text);
            Assert.Equal(new[] { "Третье", "Отчёт готов" }, posts.Select(p => (string)p["Body"]));
            Assert.Equal("0", Web.Process(new BoardHandler(), "ivanov", "GET", null, null, "action=checkUnread").Text);
        }

        [Fact]
        public void ChatTemplatesAndANoteToTheRoleMembers()
        {
            // AddTemplate appends one template, but SaveTemplates replaces the whole list.
            // GetTemplates therefore returns only the two saved ones and not Срочно.
            Web.Process(new ChatHandler(), "ivanov", "POST", null, "{\"ActionType\": \"AddTemplate\", \"Template\": \"Срочно\"}");
            Web.Process(new ChatHandler(), "ivanov", "POST", null, "{\"ActionType\": \"SaveTemplates\", \"Templates\": [\"Один\", \"Два\"]}");
            Assert.Equal("[\"Один\",\"Два\"]", Web.Process(new ChatHandler(), "ivanov", "GET", null, null, "ActionType=GetTemplates").Text);
            // A note to the Team role of project 1 adds a Note row for member account 3 and queues
            // a letter to petrov with Attempts 0. The letter links to the record's view form and
            // includes its code.
            Web.Process(new ChatHandler(), "admin", "POST", null, "{\"EntityName\": \"Project\", \"DataId\": 1, \"Role\": \"Team\", \"Priority\": 1, \"Body\": \"Зайдите\"}");
            Assert.Equal("Зайдите", Scalar("SELECT Body FROM Note WHERE AccountId = 3"));
            var letter = (string)Scalar("SELECT Body FROM MailQueue WHERE Recipient = 'petrov@example.test' AND Attempts = 0");
            Assert.Contains("/asyst/Project/form/auto/1?mode=view", letter);
            Assert.Contains("PRJ-001", letter);
            // The record's name reaches the letter as text.
            Scalar("UPDATE Project SET Name = '<b>Склад</b>' WHERE ProjectId = 1");
            // The second letter is found by its body. The tagged name arrives HTML-encoded, so
            // markup in a record name is shown literally and not rendered.
            Web.Process(new ChatHandler(), "admin", "POST", null, "{\"EntityName\": \"Project\", \"DataId\": 1, \"Role\": \"Team\", \"Priority\": 1, \"Body\": \"Ещё\"}");
            Assert.Contains("&lt;b&gt;Склад&lt;/b&gt;", (string)Scalar("SELECT Body FROM MailQueue WHERE Recipient = 'petrov@example.test' AND Body LIKE '%Ещё%'"));
        }

        [Fact]
        public void GlobalSearchFindsEntitiesAndRunsTheSearchProcedure()
        {
            // With useSearchProc=false, entity names are matched directly, and only one project
            // name contains склад.
            var found = JArray.Parse(Web.Process(new GlobalSearchHandler(), "admin", "GET", null, null, "text=склад&action=entitysearch&useSearchProc=false").Text);
            Assert.Equal("Строительство склада", (string)found.Single()["Name"]);
            // LIKE ignores the case of every letter, as SQL Server's collation does.
            var anyCase = JArray.Parse(Web.Process(new GlobalSearchHandler(), "admin", "GET", null, null, "text=ремонт&action=entitysearch&useSearchProc=false").Text);
            Assert.Equal("Ремонт офиса", (string)anyCase.Single()["Name"]);
            // Two projects and one task hold the letter; each entity gives at most entityMaxCount.
            var limited = JArray.Parse(Web.Process(new GlobalSearchHandler(), "admin", "GET", null, null, "text=о&action=entitysearch&useSearchProc=false&entityMaxCount=1").Text);
            // With entityMaxCount=1 the second matching project is dropped, leaving one Project
            // row and one Task row in that order.
            Assert.Equal(new[] { "Project", "Task" }, limited.Select(r => (string)r["EntityName"]));
            // With useSearchProc=true and an empty action, the search goes through the search
            // procedure; for CRM it finds only the project coded PRJ-002.
            var proc = JArray.Parse(Web.Process(new GlobalSearchHandler(), "admin", "GET", null, null, "text=CRM&action=&useSearchProc=true").Text);
            Assert.Equal("PRJ-002", (string)proc.Single()["Code"]);
            // Empty search text gives an empty array rather than every record.
            Assert.Equal("[]", Web.Process(new GlobalSearchHandler(), "admin", "GET", null, null, "text=&action=&useSearchProc=false").Text);
        }

        [Fact]
        public void GleaningTagsAreGroupedUnderEntitiesAndTypes()
        {
            // Nodes carry their text in data.title. The first root's children are sorted here
            // because their order is not part of the check, while the tags under the second root's
            // first child must come in this order.
            var tree = JArray.Parse(Web.Process(new GleaningTreeHandler(), "admin", "GET", null).Text);
            Assert.Equal(new[] { "Задачи", "Проекты" }, tree[0]["children"].Select(c => (string)c["data"]["title"]).OrderBy(t => t, System.StringComparer.Ordinal));
            Assert.Equal(new[] { "Казань", "Москва" }, tree[1]["children"][0]["children"].Select(c => (string)c["data"]["title"]));
        }

        [Fact]
        public void MailQueueAndDigestGoOverSmtp()
        {
            // The count is taken first so that only the letters sent during this test are
            // compared.
            var before = Smtp.Letters().Count;
            using (var session = new Session())
            {
                var model = new Model(session.Db);
                // Of the queued letters, Напоминание gets a SentDate and Старое keeps none. The
                // value goes through DbUtility.FromDb before Assert.Null, since a null column read
                // by ExecuteScalar may come back as DBNull rather than null.
                MailSender.ProcessMail(model, "127.0.0.1", 2526, "asyst@example.test", null, 3);
                Assert.NotNull(session.Db.ExecuteScalar("SELECT SentDate FROM MailQueue WHERE Subject = 'Напоминание'"));
                Assert.Null(DbUtility.FromDb(session.Db.ExecuteScalar("SELECT SentDate FROM MailQueue WHERE Subject = 'Старое'")));
                // SendDigest mails the pending notes and stamps their DigestDate. Together with
                // the queue letter this makes the two new letters counted below.
                MailSender.SendDigest(model, "127.0.0.1", 2526, "asyst@example.test", null);
                Assert.NotNull(session.Db.ExecuteScalar("SELECT DigestDate FROM Note"));
            }
            var letters = Smtp.Letters();
            Assert.Equal(before + 2, letters.Count);
            Assert.Contains(letters, l => l.Contains("To: ivanov@example.test"));
        }

        [Fact]
        public void FailedSendingCountsAnAttempt()
        {
            using (var session = new Session())
            {
                // Sending to port 1 fails, so Напоминание stays unsent and its Attempts rises to
                // 1; the later run on port 2526 sends it.
                MailSender.ProcessMail(new Model(session.Db), "127.0.0.1", 1, "asyst@example.test", null, 3);
                Assert.Equal(1L, System.Convert.ToInt64(session.Db.ExecuteScalar("SELECT Attempts FROM MailQueue WHERE Subject = 'Напоминание'")));
                // A malformed address fails its own letter only; the queue and the digest go on.
                Scalar("INSERT INTO MailQueue (MailQueueId, Recipient, Subject) VALUES (0, 'no address', 'Плохое')");
                // Breaking account 2's address makes its digest fail. Account 2's note keeps a
                // null DigestDate, while the note just added for account 3 is digested.
                Scalar("UPDATE Account SET Email = 'no address' WHERE AccountId = 2");
                Scalar("INSERT INTO Note (AccountId, Subject, Body) VALUES (3, 'Тема', 'Текст')");
                // Counted after the failing run, so the two expected letters are Напоминание and
                // account 3's digest. The malformed letter adds one attempt and no letter.
                var letters = Smtp.Letters().Count;
                MailSender.ProcessMail(new Model(session.Db), "127.0.0.1", 2526, "asyst@example.test", null, 3);
                MailSender.SendDigest(new Model(session.Db), "127.0.0.1", 2526, "asyst@example.test", null);
                Assert.Equal(1L, System.Convert.ToInt64(session.Db.ExecuteScalar("SELECT Attempts FROM MailQueue WHERE Subject = 'Плохое'")));
                Assert.NotNull(session.Db.ExecuteScalar("SELECT SentDate FROM MailQueue WHERE Subject = 'Напоминание'"));
                Assert.Equal(2L, System.Convert.ToInt64(session.Db.ExecuteScalar("SELECT AccountId FROM Note WHERE DigestDate IS NULL")));
                Assert.Equal(letters + 2, Smtp.Letters().Count);
            }
        }
    }
}
namespace GALTARIA.Tests
{
    public class DataHandlerTests : DbTest
    {
        [Fact]
        public void DeferredHandlersAreQueuedAndRunByTheWarmUp()
        {
            using (var session = new Session())
            {
                var project = new Model(session.Db).Entities.Find("Project");
                // The old and new rows differ only in Budget, 10 to 20. The handler for this
                // change is not run yet: only one DeferredHandler row appears.
                DataHandlerExecutor.ExecuteHandlers(session.Db, project,
                    new System.Collections.Generic.Dictionary<string, object> { { "ProjectId", 1 }, { "Budget", 10 } },
                    new System.Collections.Generic.Dictionary<string, object> { { "ProjectId", 1 }, { "Budget", 20 } });
                Assert.Equal(1L, session.Db.ExecuteScalar("SELECT COUNT(*) FROM DeferredHandler"));
                // Running the queue takes a connection string rather than the session. It writes
                // the log message built from the old and new Budget values and removes the queued
                // row, both seen through the same session afterwards.
                DataHandlerExecutor.ExecuteDefferedHandlers(session.Db.ConnectionString);
                Assert.Equal("Project 1: 10 -> 20", session.Db.ExecuteScalar("SELECT Message FROM Log WHERE Source = 'BudgetLog'"));
                Assert.Equal(0L, session.Db.ExecuteScalar("SELECT COUNT(*) FROM DeferredHandler"));
            }
        }
    }
}
