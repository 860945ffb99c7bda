/*
 * Exercises file storage through NewFileHandler, whose route verb picks the operation; GETs by
 * guid and name serve a file's content. Helpers turn the url an upload returns into GET routes,
 * since its path segments carry the guid, an optional version and the file name. Access follows
 * document slots: kozlov meets 403 on the hidden slot 3 of project 1 and on writes to read-only
 * slots, while ivanov and admin read it. With the IsSharepointFileStorage setting, files are
 * written as real files under SharePoint.Folder. A last test finds files by name and by content
 * through GlobalSearchHandler.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GALTARIA.Tests
{
    public class FileTests : DbTest
    {

        /// <summary>
        /// Sent as the Content-Type of plain uploads, so the body is the file itself; the multipart
        /// upload below uses a boundary instead.
        /// </summary>
        private static readonly NameValueCollection Binary = new NameValueCollection { { "Content-Type", "application/octet-stream" } };

        /// <summary>
        /// qqfile names the file in the query. The default query places it in slot (documentId) 3
        /// of project 1, which kozlov may not see.
        /// </summary>
        private static JObject Upload(string account, string name, string content, string query = "dataId=1&documentId=3")
        {
            return JObject.Parse(Web.Process(new NewFileHandler(), account, "POST", new { verb = "upload" }, content, "qqfile=" + name + "&" + query, Binary).Text);
        }

        private static Answer Get(string account, string url)
        {
            // For /asyst/api/file/get/{guid}/{name} the split gives an empty first part, so
            // parts[4] is the verb, parts[5] the guid and parts[6] the name. getVersion urls put
            // the version at 6 and the name at 7.
            var parts = url.Split('/');
            return parts[4] == "getVersion"
                ? Web.Process(new NewFileHandler(), account, "GET", new { guid = parts[5], version = parts[6], filename = parts[7] })
                : Web.Process(new NewFileHandler(), account, "GET", new { guid = parts[5], filename = parts[6] });
        }

        private static Answer Copy(string account, long fileId, long documentId, string dataId)
        {
            // dataId is sent as a string, since the SharePoint tests pass a guid there instead of
            // a record id.
            return Web.Process(new NewFileHandler(), account, "POST", new { verb = "copy" }, "{\"fileId\": " + fileId + ", \"documentId\": " + documentId + ", \"dataId\": \"" + dataId + "\"}");
        }

        [Fact]
        public void UploadedFileIsServedWithItsVersions()
        {
            // The upload answers the file's id and url; the served content type follows the .txt
            // extension.
            var first = Upload("admin", "report.txt", "первая версия");
            var url = (string)first["url"];
            Assert.StartsWith("/asyst/api/file/get/", url);
            var answer = Get("admin", url);
            Assert.Equal("первая версия", answer.Text);
            Assert.Equal("text/plain", answer.Context.Response.ContentType);

            // isOverwrite with the file's id adds a version under the same guid instead of a new
            // file. The url then serves the newest content, and getVersion with 1 serves the
            // first.
            Upload("admin", "report.txt", "вторая версия", "dataId=1&documentId=3&isOverwrite=true&fileId=" + (long)first["id"]);
            Assert.Equal("вторая версия", Get("admin", url).Text);
            var guid = url.Split('/')[5];
            Assert.Equal("первая версия", Get("admin", "/asyst/api/file/getVersion/" + guid + "/1/report.txt").Text);
            // getFileInfo lists the versions newest first.
            var versions = JArray.Parse(Web.Process(new NewFileHandler(), "admin", "POST", new { verb = "getFileInfo" }, "{\"guid\": \"" + guid + "\"}").Text);
            Assert.Equal(new[] { 2, 1 }, versions.Select(v => (int)v["Version"]));
            // A form upload carries the file among the form's parts.
            var form = new NameValueCollection { { "Content-Type", "multipart/form-data; boundary=b" } };
            // The part named qqfile, with its filename, carries the file; the boundary b from the
            // header splits the body.
            var part = "--b\r\nContent-Disposition: form-data; name=\"qqfile\"; filename=\"note.txt\"\r\nContent-Type: text/plain\r\n\r\nзаметка\r\n--b--\r\n";
            var note = JObject.Parse(Web.Process(new NewFileHandler(), "admin", "POST", new { verb = "upload" }, part, "dataId=1&documentId=3", form).Text);
            Assert.Equal("заметка", Get("admin", (string)note["url"]).Text);
        }

        [Fact]
        public void NotModifiedAndForbiddenExtension()
        {
            var url = "/asyst/api/file/get/dddddddd-0000-0000-0000-000000000001/smeta.txt";
            var parts = url.Split('/');
            var headers = new NameValueCollection { { "If-Modified-Since", "Fri, 01 Jan 2027 00:00:00 GMT" } };
            // With this If-Modified-Since header the stored file counts as unchanged, and the
            // answer is status 304.
            Assert.Equal(304, Web.Process(new NewFileHandler(), "petrov", "GET", new { guid = parts[5], filename = parts[6] }, null, "", headers).Status);
            // An .exe upload is refused by its extension with an error text in the JSON, not by
            // status.
            Assert.Equal("Запрещенное расширение", (string)Upload("admin", "setup.exe", "MZ")["error"]);
        }

        [Fact]
        public void HiddenSlotIsForbiddenToAUserWithoutRoles()
        {
            // Uploaded into hidden slot 3 of project 1: kozlov gets 403, while ivanov reads the
            // file.
            var url = (string)Upload("admin", "contract.txt", "договор")["url"];
            Assert.Equal(403, Get("kozlov", url).Status);
            Assert.Equal("договор", Get("ivanov", url).Text);
            // For kozlov, getFilesInfo lists only slots 1 and 2. Slot 2 shows its file's tags in
            // stored order, is read-only for him and names the phases it belongs to.
            var slots = JObject.Parse(Web.Process(new NewFileHandler(), "kozlov", "POST", new { verb = "getFilesInfo" }, "{\"classname\": \"Project\", \"id\": 1, \"ActivityPhaseId\": 3}").Text)["documents"];
            Assert.Equal(new[] { 1, 2 }, slots.Select(d => (int)d["id"]));
            var estimate = slots.Single(d => (int)d["id"] == 2);
            Assert.Equal(new[] { "Москва", "Казань" }, estimate["files"][0]["tags"].Select(t => (string)t));
            Assert.True((bool)estimate["readonly"]);
            Assert.Equal(new[] { "Планирование", "Исполнение" }, estimate["phases"].Select(p => (string)p["Name"]));
            // Even the version list of the hidden file answers 403.
            Assert.Equal(403, Web.Process(new NewFileHandler(), "kozlov", "POST", new { verb = "getFileInfo" }, "{\"guid\": \"" + url.Split('/')[5] + "\"}").Status);
            // kozlov may change slot 1 of project 2, but not the read-only estimate he would overwrite.
            Assert.Equal(403, Web.Process(new NewFileHandler(), "kozlov", "POST", new { verb = "upload" }, "чужое", "qqfile=smeta.txt&dataId=2&documentId=1&isOverwrite=true&fileId=2", Binary).Status);
            // The refused overwrite leaves file 2's content unchanged.
            Assert.Equal("Смета: бетон 100 м3", Get("admin", "/asyst/api/file/get/dddddddd-0000-0000-0000-000000000001/smeta.txt").Text);
        }

        [Fact]
        public void LinksAreSavedAndFilesDeletedWithAccess()
        {
            // With fileId null, saveLink creates a link. The second call with its id renames and
            // repoints the same row, and the text undefined as fileId makes another new link.
            var link = JObject.Parse(Web.Process(new NewFileHandler(), "ivanov", "POST", new { verb = "saveLink" },
                "{\"linkName\": \"Сайт\", \"linkURL\": \"http://example.test\", \"dataId\": \"1\", \"documentId\": 1, \"fileId\": null, \"activityPhaseId\": 0}").Text);
            Assert.Equal("icon-link", (string)link["icon"]);
            Web.Process(new NewFileHandler(), "ivanov", "POST", new { verb = "saveLink" },
                "{\"linkName\": \"Портал\", \"linkURL\": \"http://portal.test\", \"dataId\": \"1\", \"documentId\": 1, \"fileId\": \"" + (long)link["id"] + "\", \"activityPhaseId\": 0}");
            Assert.Equal("Портал|http://portal.test", Scalar("SELECT Name || '|' || Url FROM DocumentFile WHERE FileId = " + (long)link["id"]));
            var other = JObject.Parse(Web.Process(new NewFileHandler(), "ivanov", "POST", new { verb = "saveLink" },
                "{\"linkName\": \"Почта\", \"linkURL\": \"http://mail.test\", \"dataId\": \"1\", \"documentId\": 1, \"fileId\": \"undefined\", \"activityPhaseId\": 0}").Text);
            // Links are deleted by fileId with an empty file name.
            Web.Process(new NewFileHandler(), "admin", "POST", new { verb = "delete" }, "{\"fileId\": " + (long)other["id"] + ", \"fileName\": \"\"}");
            var contract = (long)Upload("admin", "contract.txt", "договор")["id"];
            // kozlov may not delete a file in the hidden slot; successful deletes answer an empty
            // array.
            var deleted = Web.Process(new NewFileHandler(), "kozlov", "POST", new { verb = "delete" }, "{\"fileId\": " + contract + ", \"fileName\": \"contract.txt\"}");
            Assert.Equal(403, deleted.Status);
            // Deleting file 2 also removes every stored version under its guid.
            Assert.Equal("[]", Web.Process(new NewFileHandler(), "admin", "POST", new { verb = "delete" }, "{\"fileId\": 2, \"fileName\": \"smeta.txt\"}").Text);
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM FileStorageVersion WHERE FileStorageId = 'dddddddd-0000-0000-0000-000000000001'"));
            Assert.Equal("[]", Web.Process(new NewFileHandler(), "admin", "POST", new { verb = "delete" }, "{\"fileId\": " + (long)link["id"] + ", \"fileName\": \"\"}").Text);
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM DocumentFile"));
            var tags = JArray.Parse(Web.Process(new NewFileHandler(), "admin", "POST", new { verb = "getTagsInfo" }).Text);
            Assert.Equal(4, tags.Count);
        }

        [Fact]
        public void AccessAndCopyOfAFile()
        {
            // access answers the rights flags on a file; an unknown file id gives 404 rather than
            // an empty answer.
            var access = JObject.Parse(Web.Process(new NewFileHandler(), "petrov", "POST", new { verb = "access" }, "{\"fileId\": 2}").Text);
            Assert.True((bool)access["IsVisible"]);
            Assert.Equal(404, Web.Process(new NewFileHandler(), "petrov", "POST", new { verb = "access" }, "{\"fileId\": 99}").Status);
            // Copying file 2 into slot 2 of project 2 gives a new url with the same content.
            // kozlov is refused because that slot is read-only for him.
            var copy = JObject.Parse(Copy("admin", 2, 2, "2").Text);
            Assert.Equal("Смета: бетон 100 м3", Get("admin", (string)copy["url"]).Text);
            Assert.Equal(403, Copy("kozlov", 2, 2, "2").Status);
        }

        [Fact]
        public void CopyReadsOnlyAVisibleSourceAndAnswers404ForAnUnknownOne()
        {
            // kozlov may change slot 1 of project 2; slot 3 of project 1 is hidden from him.
            var hidden = (long)Upload("admin", "contract.txt", "договор")["id"];
            // A copy needs a visible source as well as a writable target: the hidden source gives
            // 403 even though the target is open, while visible file 2 is copied. An unknown file
            // or slot gives 404.
            Assert.Equal(403, Copy("kozlov", hidden, 1, "2").Status);
            Assert.Equal("Смета: бетон 100 м3", Get("kozlov", (string)JObject.Parse(Copy("kozlov", 2, 1, "2").Text)["url"]).Text);
            Assert.Equal(404, Copy("admin", 99, 1, "2").Status);
            Assert.Equal(404, Copy("admin", 2, 99, "2").Status);
        }

        [Fact]
        public void SharePointCopyIsWrittenIntoTheTargetRecordsFolder()
        {
            // With IsSharepointFileStorage true, files live at Documents/Project/{dataId}/{name}
            // under this folder. New guids as dataIds give each test its own folder.
            var folder = SharePoint.Folder;
            Scalar("INSERT INTO MetaSetting (Name, Value) VALUES ('IsSharepointFileStorage', 'true')");
            string source = Guid.NewGuid().ToString("N"), target = Guid.NewGuid().ToString("N");
            var uploaded = Upload("admin", "plan.txt", "план", "dataId=" + source + "&documentId=3");
            var copy = JObject.Parse(Copy("admin", (long)uploaded["id"], 2, target).Text);
            // The copy lands in the target record's folder, so its url carries the target id and
            // not the source id.
            Assert.Equal("/Documents/Project/" + target + "/plan.txt", (string)copy["url"]);
            Assert.Equal("план", File.ReadAllText(Path.Combine(folder, "Documents", "Project", target, "plan.txt")));
        }

        [Fact]
        public void SharePointStorageWritesAndDeletesThere()
        {
            var folder = SharePoint.Folder;
            Scalar("INSERT INTO MetaSetting (Name, Value) VALUES ('IsSharepointFileStorage', 'true')");
            var dataId = Guid.NewGuid().ToString("N");
            var uploaded = Upload("admin", "plan.txt", "план", "dataId=" + dataId + "&documentId=3");
            Assert.Equal("/Documents/Project/" + dataId + "/plan.txt", (string)uploaded["url"]);
            var file = Path.Combine(folder, "Documents", "Project", dataId, "plan.txt");
            Assert.Equal("план", File.ReadAllText(file));
            // A second file in the same folder shows that the delete below removes only the file
            // with the given id.
            Upload("admin", "keep.txt", "оставить", "dataId=" + dataId + "&documentId=3");
            // The file deleted is the one named by its id, whatever name the request gives.
            Web.Process(new NewFileHandler(), "admin", "POST", new { verb = "delete" }, "{\"fileId\": " + (long)uploaded["id"] + ", \"fileName\": \"keep.txt\"}");
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(Path.Combine(folder, "Documents", "Project", dataId, "keep.txt")));
        }

        [Fact]
        public void DocumentsAreFoundByNameAndContent()
        {
            // documentnamesearch matches file names. filesearch matches file content and answers
            // the file's id as ElementId, 2 for the smeta file.
            var byName = JArray.Parse(Web.Process(new GlobalSearchHandler(), "admin", "GET", null, null, "text=smeta&action=documentnamesearch&useSearchProc=false").Text);
            Assert.Equal("smeta.txt", (string)byName.Single()["Name"]);
            var byContent = JArray.Parse(Web.Process(new GlobalSearchHandler(), "admin", "GET", null, null, "text=бетон&action=filesearch&useSearchProc=false").Text);
            Assert.Equal("2", (string)byContent.Single()["ElementId"]);
        }
    }
}
