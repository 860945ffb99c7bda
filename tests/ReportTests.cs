/*
 * Checks the reporting layer. It reads a report definition from its stored files and resolves
 * links between parameters and data sets. It also checks that data set query errors surface, that
 * report access depends on the account, that parameter selections and command values are handled,
 * that expressions are evaluated, and that page-level dates are validated. ReportView keeps its
 * Report property and processing methods non-public, so the tests reach them through reflection.
 * Any exception those methods throw therefore arrives wrapped in TargetInvocationException.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using GALTARIA.Reporting;
using Xunit;

namespace GALTARIA.Tests
{
    public class ReportTests : DbTest
    {
        /// <summary>
        /// Reads the English Projects files for account 2 and takes the body of the row marked
        /// ReportingMainFile. MoveToContent positions the reader on the root element, so the
        /// serializer is built with whatever namespace the file declares. The report is fully built
        /// before the using blocks close, so it outlives the session. Subreports is set to an empty
        /// list.
        /// </summary>
        private static Report LoadDemoReport()
        {
            using (var session = new Session())
            using (var files = session.Db.DAO.GetReportFiles(2, "Projects", "en"))
            {
                Assert.Equal("Projects", (string)files.Rows[0]["Title"]);
                var body = (byte[])files.Rows.Cast<DataRow>().Single(r => (string)r["Identifier"] == "ReportingMainFile")["Body"];
                var reader = XmlReader.Create(new MemoryStream(body));
                reader.MoveToContent();
                var report = (Report)new XmlSerializer(typeof(Report), reader.NamespaceURI).Deserialize(reader);
                report.Subreports = new System.Collections.Generic.List<Report>();
                return report;
            }
        }

        [Fact]
        public void ReportDefinitionIsReadWithItsDependencies()
        {
            var report = LoadDemoReport();
            // After resolving, StatusId gets its valid values from the Statuses data set and lists
            // Projects as depending on it. Statuses needs no query parameters, but Projects does.
            report.ResolveDependencies();
            var status = report.Parameters.Single(p => p.Name == "StatusId");
            Assert.Equal(DataTypeEnum.Integer, status.DataType);
            Assert.Equal("Statuses", status.ValidValues.DataSetReference.DataSet.Name);
            Assert.Equal(new[] { "Projects" }, status.DependentDataSets.Select(d => d.Name));
            Assert.True(report.DataSets.Single(d => d.Name == "Statuses").HasNoQueryParams);
            Assert.False(report.DataSets.Single(d => d.Name == "Projects").HasNoQueryParams);
            // A data set flagged NeedProcess that has a Query reports that it can be processed.
            Assert.True(new GALTARIA.Reporting.DataSet { NeedProcess = true, Query = new Query() }.CanProcess);
        }

        [Fact]
        public void FailedDataSetQueryFailsTheReport()
        {
            // The page needs a web context before use. Its Report property is set by reflection
            // because the page does not expose it.
            Web.Context("admin");
            var page = new ReportView();
            typeof(ReportView).GetProperty("Report", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, LoadDemoReport());
            // Main is the data source name, and the command text selects from a table that does
            // not exist, so the query itself fails.
            var broken = new GALTARIA.Reporting.DataSet { Name = "Broken", Query = new Query { DataSourceName = "Main", CommandType = CommandType.Text, CommandText = "SELECT Nothing FROM Nowhere" } };
            // Both overloads, the plain one and the one taking a parameter collection and a parent
            // report (null here), let the SqlException escape rather than swallowing it.
            var main = Assert.Throws<TargetInvocationException>(() => typeof(ReportView).GetMethod("ProcessDataSet", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(GALTARIA.Reporting.DataSet) }, null).Invoke(page, new object[] { broken }));
            Assert.IsType<System.Data.SqlClient.SqlException>(main.InnerException);
            var sub = Assert.Throws<TargetInvocationException>(() => typeof(ReportView).GetMethod("ProcessDataSet", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(GALTARIA.Reporting.DataSet), typeof(Microsoft.Reporting.WebForms.ReportParameterInfoCollection), typeof(Report) }, null)
                .Invoke(page, new object[] { broken, new Microsoft.Reporting.WebForms.ReportParameterInfoCollection(new Microsoft.Reporting.WebForms.ReportParameterInfo[0]), null }));
            Assert.IsType<System.Data.SqlClient.SqlException>(sub.InnerException);
        }

        [Fact]
        public void OnlyAccountsWithAccessGetARestrictedReport()
        {
            using (var session = new Session())
            {
                // Once an access row links report 1 to account 3, account 2 gets no Projects files
                // and account 3 gets two rows.
                session.Db.ExecuteNonQuery("INSERT INTO ReportAccess (ReportId, AccountId) VALUES (1, 3)");
                Assert.Empty(session.Db.DAO.GetReportFiles(2, "Projects", "ru").Rows.Cast<DataRow>());
                Assert.Equal(2, session.Db.DAO.GetReportFiles(3, "Projects", "ru").Rows.Count);
            }
        }

        [Fact]
        public void ParameterKeepsOnlyValidSelectionsAndGivesQueryValues()
        {
            // The valid values are 1 and 2, so after Invalidate the selection "2,9" keeps only 2.
            // GetCmdValue then gives "2" and the parameter is valid.
            var parameter = new ReportParameter { Name = "StatusId", DataType = DataTypeEnum.Integer, MultiValue = true };
            parameter.SetValues(new[] { "1", "2" }.Select(v => new ParameterValue { Value = v, Label = "L" + v }).ToList());
            parameter.SetSelectedValues("2,9");
            parameter.Invalidate();
            Assert.Equal(new[] { "2" }, parameter.SelectedValues);
            Assert.Equal("2", parameter.GetCmdValue());
            Assert.True(parameter.IsValid);
            var date = new ReportParameter { Name = "From", DataType = DataTypeEnum.DateTime };
            // A DateTime parameter with nothing selected is not valid. Its text is then read with
            // the day first into a DateTime value.
            Assert.False(date.IsValid);
            date.SetSelectedValues("05.03.2026 10:30");
            Assert.Equal(new System.DateTime(2026, 3, 5, 10, 30, 0), date.GetCmdValue());
        }

        [Fact]
        public void ExpressionsTakeParameterAndUserValues()
        {
            var status = new ReportParameter { Name = "StatusId" };
            status.SetSelectedValues("3");
            var parameters = new[] { status };
            // Evaluate takes the parameters and a user id of "7". Parameters!X.Value gives X's
            // selected value, User!UserID gives that user id, a quoted literal gives its text, and
            // an unknown parameter gives null.
            Assert.Equal("3", ParameterEvaluator.GetEvaluator("@StatusId", "=Parameters!StatusId.Value").Evaluate(parameters, "7", null));
            Assert.Equal("7", ParameterEvaluator.GetEvaluator("@UserId", "=User!UserID").Evaluate(parameters, "7", null));
            Assert.Equal("текст", ParameterEvaluator.GetEvaluator("@Text", "=\"текст\"").Evaluate(parameters, "7", null));
            Assert.Null(ParameterEvaluator.GetEvaluator("@None", "=Parameters!Missing.Value").Evaluate(parameters, "7", null));
        }

        [Fact]
        public void PageRefusesDatesOutsideItsFormats()
        {
            // The day-first date with a time passes, the year-first date-only text fails, and a
            // blank value passes because the parameter is Nullable. Errors are keyed by Name, and
            // each message contains the Prompt.
            var validate = typeof(ReportView).GetMethod("ValidateRuntimeParameters", BindingFlags.NonPublic | BindingFlags.Instance);
            var good = new ReportParameter { Name = "From", Prompt = "С даты", DataType = DataTypeEnum.DateTime };
            good.SetSelectedValues("05.03.2026 10:30");
            var bad = new ReportParameter { Name = "To", Prompt = "По дату", DataType = DataTypeEnum.DateTime };
            bad.SetSelectedValues("2026-03-05");
            var blank = new ReportParameter { Name = "Until", Prompt = "До", DataType = DataTypeEnum.DateTime, Nullable = true };
            blank.SetSelectedValues("");
            var result = (ParameterValidationResult)validate.Invoke(new ReportView(), new object[] { new[] { good, bad, blank } });
            Assert.Equal(new[] { "To" }, result.Errors.Keys);
            Assert.Contains("По дату", result.Errors["To"]);
        }
    }
}
