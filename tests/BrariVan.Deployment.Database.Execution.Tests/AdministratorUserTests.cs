/*
 * Checks that the SQL Server administrator doubles the apostrophes in a staff name and password
 * inside the one command it builds. The test covers the lookup, the update and the insert parts of
 * that command.
 */
using BrariVan.Deployment.Common;
using BrariVan.Deployment.Database.Execution;
using Xunit;

namespace BrariVan.Deployment.Database.Execution.Tests
{
    public class AdministratorUserTests
    {
        [Fact]
        public void CreateBrarivanAdministratorStaffUserEscapesQuotes()
        {
            var connectionInfo = new DatabaseConnectionInfo(new DatabaseInfo { DatabaseType = TargetDBMS.SqlServer, DatabaseName = "BrariVan" }, new DatabaseCredentials());
            var administrator = new DatabaseAdministratorFactory().GetDatabaseAdministrator(connectionInfo);

            var commands = administrator.CreateBrarivanAdministratorStaffUser("O'Brien", "pa'ss", 1);

            // Assert.Single fails unless exactly one command comes back, so the lookup, update and
            // insert must all sit in one command text.
            string sql = Assert.Single(commands).CommandText;
            Assert.Contains("WHERE [NAME] = 'O''Brien' OR [LOGIN] = 'O''Brien'", sql);
            Assert.Contains("PASSWORD = 'pa''ss', LICENSE_TYPE_ID =1", sql);
            Assert.Contains("select 'O''Brien' AS name,'O''Brien' AS login, 'pa''ss' AS PASSWORD, 1 AS LICENSE_TYPE_ID", sql);
        }
    }
}
