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
            administrator.WriteProductVersionInfo(version, string.Empty);

            administrator.AddServerErrorMessages();

            Assert.Equal(2, _standIn.Scalar(connectionInfo.DatabaseName, "select count(*) from DatabaseDeploymentLog"));
            Assert.Contains("sp_addmessage", (string)_standIn.Scalar(connectionInfo.DatabaseName, "select InstallationLogXML from vDBDeploymentLogLastEntry"));
            Assert.Equal(0, administrator.ReadProductVersionInfo(false).CompareTo(version));
        }

        [Fact]
        public void UpdateGridViewsRewritesLayoutsAndFailsOnABadOne()
        {
            var conditions = new ArrayList { "[Priority] > 2", 7 };
            string encoded;
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, conditions);
                encoded = Convert.ToBase64String(stream.ToArray());
            }

            string layout = StringUtility.CompressText("<layout><property name='UserFormatConditions'>~Xtra#Base64" + encoded + "</property></layout>");
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase(
                "CREATE TABLE GridView (GridViewId int NOT NULL PRIMARY KEY, StaffId int, RenderType varchar(20), Layout text)",
                "INSERT INTO GridView VALUES (1, 5, 'Grid', '" + layout + "')",
                "INSERT INTO GridView VALUES (2, NULL, 'Grid', 'not a layout')");
            var directive = new SqlUpdateGridViewsDirective { ConnectionString = DatabaseConnectionHelper.GetConnectionString(connectionInfo) };

            using (var console = new ConsoleCapture())
            {
                Assert.Equal(0, directive.Execute());
                Assert.Contains("Update GridView: Id = 1 ResultCode = 1", console.Text);
            }

            var stored = new XmlDocument();
            stored.LoadXml(StringUtility.DecompressText((string)_standIn.Scalar(connectionInfo.DatabaseName, "select Layout from GridView where GridViewId = 1")));
            Assert.StartsWith("<layout><property name=\"UserFormatConditions\">", stored.OuterXml);
            using (var stream = new MemoryStream(Convert.FromBase64String(stored.InnerText.Substring("~Xtra#Base64".Length))))
            {
                Assert.Equal(conditions, (ArrayList)new BinaryFormatter().Deserialize(stream));
            }

            _standIn.Execute(connectionInfo.DatabaseName, "INSERT INTO GridView VALUES (3, 5, NULL, 'not a layout')");
            Assert.Throws<DatabaseDirectiveException>(() => directive.Execute());
        }
    }
}
