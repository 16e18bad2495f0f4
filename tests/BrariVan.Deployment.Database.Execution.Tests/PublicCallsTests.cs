/*
 * Covers two entry points that need a live database: AddServerErrorMessages on the SQL Server
 * administrator, and SqlUpdateGridViewsDirective, which rewrites stored grid layouts. Layout
 * builds a stored layout in the shape the directive reads. Format conditions are
 * binary-serialized, turned into base64 after the ~Xtra#Base64 marker inside an XML property, and
 * the result is compressed with StringUtility. The grid test undoes the same steps in reverse to
 * check a rewritten layout.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;

using BrariVan.Deployment.Common;
using BrariVan.Deployment.Database.BOM;
using BrariVan.Deployment.Database.Execution;
using BrariVan.Deployment.Database.Execution.ZeusToHercules;
using BrariVan.Utility.Common;
using Xunit;

namespace BrariVan.Deployment.Database.Execution.Tests
{
    [Collection("Database")]
    public class PublicCallsTests
    {
        private readonly StandIn _standIn;

        public PublicCallsTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public void AddServerErrorMessagesRunsAndLogsTheScript()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase();
            var administrator = (SqlServerDatabaseAdministrator)new DatabaseAdministratorFactory().GetDatabaseAdministrator(connectionInfo);
            var version = new ProductVersionInfo(8, 0, 0, 3, "BrariVan!", "Bamboo", ReleaseType.Release, 0);
            // A version is written first, so the log already has one row. AddServerErrorMessages
            // must add a second row whose log XML holds its sp_addmessage script, without changing
            // the version that is read back.
            administrator.WriteProductVersionInfo(version, string.Empty);

            administrator.AddServerErrorMessages();

            Assert.Equal(2, _standIn.Scalar(connectionInfo.DatabaseName, "select count(*) from DatabaseDeploymentLog"));
            Assert.Contains("sp_addmessage", (string)_standIn.Scalar(connectionInfo.DatabaseName, "select InstallationLogXML from vDBDeploymentLogLastEntry"));
            Assert.Equal(0, administrator.ReadProductVersionInfo(false).CompareTo(version));
        }

        private static string Layout(ArrayList conditions)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, conditions);
                // The property uses single-quoted attributes here, and the rewritten layout is
                // expected to come back with double quotes.
                return StringUtility.CompressText("<layout><property name='UserFormatConditions'>~Xtra#Base64" + Convert.ToBase64String(stream.ToArray()) + "</property></layout>");
            }
        }

        [Fact]
        public void UpdateGridViewsRewritesLayoutsAndFailsOnABadOne()
        {
            // A string and an int, so the round trip must give back a list equal to this one.
            var conditions = new ArrayList { "[Priority] > 2", 7 };
            string layout = Layout(conditions);
            // Row 2 has a NULL StaffId and text that is not a layout, and the first run must still
            // return 0.
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase(
                "CREATE TABLE GridView (GridViewId int NOT NULL PRIMARY KEY, StaffId int, RenderType varchar(20), Layout text)",
                "INSERT INTO GridView VALUES (1, 5, 'Grid', '" + layout + "')",
                "INSERT INTO GridView VALUES (2, NULL, 'Grid', 'not a layout')");
            var directive = new SqlUpdateGridViewsDirective { ConnectionString = DatabaseConnectionHelper.GetConnectionString(connectionInfo) };

            using (var console = new ConsoleCapture())
            {
                // The console must show ResultCode 1 for row 1.
                Assert.Equal(0, directive.Execute());
                Assert.Contains("Update GridView: Id = 1 ResultCode = 1", console.Text);
            }

            var stored = new XmlDocument();
            // The stored layout is decompressed and parsed. The text after the marker must
            // deserialize to the original conditions.
            stored.LoadXml(StringUtility.DecompressText((string)_standIn.Scalar(connectionInfo.DatabaseName, "select Layout from GridView where GridViewId = 1")));
            Assert.StartsWith("<layout><property name=\"UserFormatConditions\">", stored.OuterXml);
            using (var stream = new MemoryStream(Convert.FromBase64String(stored.InnerText.Substring("~Xtra#Base64".Length))))
            {
                Assert.Equal(conditions, (ArrayList)new BinaryFormatter().Deserialize(stream));
            }

            _standIn.Execute(connectionInfo.DatabaseName, "INSERT INTO GridView VALUES (3, 5, NULL, 'not a layout')");
            // Row 3 has StaffId 5 and text that is not a layout, so the run must throw
            // DatabaseDirectiveException.
            Assert.Throws<DatabaseDirectiveException>(() => directive.Execute());

            // Format conditions that name a type outside the grid's namespace and the core library are not read.
            string outside = Layout(new ArrayList { new System.Collections.Specialized.StringCollection { "[Priority] > 2" } });
            _standIn.Execute(connectionInfo.DatabaseName, "UPDATE GridView SET Layout = '" + outside + "' WHERE GridViewId = 1");
            // Row 3 is removed so that only the rewritten row 1 can cause the next failure.
            _standIn.Execute(connectionInfo.DatabaseName, "DELETE FROM GridView WHERE GridViewId = 3");
            Assert.Throws<DatabaseDirectiveException>(() => directive.Execute());
            // The failing row keeps its compressed text exactly as written, so a failed read does
            // not change the stored layout.
            Assert.Equal(outside, _standIn.Scalar(connectionInfo.DatabaseName, "select Layout from GridView where GridViewId = 1"));
        }
    }
}
