/*
 * Runs the database administrator against new databases and checks its results by querying those
 * databases directly. Each test gets a database from the StandIn fixture, sometimes shaped by
 * setup SQL. It builds an administrator through the factory, calls one operation, and then counts
 * or reads rows with scalar queries. The cases cover version detection from the shape of the
 * schema, writing and reading back the deployment log, the sysadmin check, and a non-update
 * deployment that keeps going after a failed statement.
 */
using System;
using System.IO;
using System.Linq;

using BrariVan.Deployment.Common;
using BrariVan.Deployment.Database.BOM;
using BrariVan.Deployment.Database.Execution;
using Xunit;

namespace BrariVan.Deployment.Database.Execution.Tests
{
    /// <summary>
    /// xunit does not run tests in the same Database collection in parallel, so the database test
    /// classes never touch the server at the same time.
    /// </summary>
    [Collection("Database")]
    public class DatabaseAdministratorTests
    {
        private readonly StandIn _standIn;

        public DatabaseAdministratorTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        private static DatabaseAdministrator Administrator(DatabaseConnectionInfo connectionInfo)
        {
            return new DatabaseAdministratorFactory().GetDatabaseAdministrator(connectionInfo);
        }

        /// <summary>
        /// count(*) comes back boxed, so it is converted to int. In the sysobjects checks a result
        /// of 1 means the object exists and 0 means it does not.
        /// </summary>
        private int Count(DatabaseConnectionInfo connectionInfo, string sql)
        {
            return Convert.ToInt32(_standIn.Scalar(connectionInfo.DatabaseName, sql));
        }

        [Fact]
        public void EmptyDatabaseIsNotInstalledAndGetsTheDeploymentLog()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase();

            // Passing true asks for the detected version to be written. The empty database reads
            // as the all-zero version. The log table and its last-entry view are still created,
            // but no row is logged for it.
            ProductVersionInfo version = Administrator(connectionInfo).ReadProductVersionInfo(true);

            Assert.Equal("00.0.000.0000", version.VersionNameSortString);
            Assert.Equal(1, Count(connectionInfo, "select count(*) from sysobjects where name = 'DatabaseDeploymentLog' and type = 'U'"));
            Assert.Equal(1, Count(connectionInfo, "select count(*) from sysobjects where name = 'vDBDeploymentLogLastEntry' and type = 'V'"));
            Assert.Equal(0, Count(connectionInfo, "select count(*) from DatabaseDeploymentLog"));
        }

        [Fact]
        public void DatabaseWithTasksIsVersion6AndIsWrittenWhenAsked()
        {
            // A TASKS table alone is expected to read as version 6. Because true was passed, a log
            // row with major number 6 must exist afterwards.
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase("CREATE TABLE TASKS (ID int)");

            ProductVersionInfo version = Administrator(connectionInfo).ReadProductVersionInfo(true);

            Assert.Equal("06.0.000.0000", version.VersionNameSortString);
            Assert.Equal(1, Count(connectionInfo, "select count(*) from DatabaseDeploymentLog where ReleaseMajorNumber = 6"));

            // The Violet 7 column without the Kechapi procedure is the release between Jaboticaba and Kechapi.
            DatabaseConnectionInfo violet = _standIn.NewDatabase("CREATE TABLE TASKS (ID int, AGENTLEVELREQ int)");
            // Passing false reads without writing a log entry.
            Assert.Equal("07.0.018.0015", Administrator(violet).ReadProductVersionInfo(false).VersionNameSortString);
        }

        [Fact]
        public void WrittenVersionIsReadBackAndMakesTheLogWhenMissing()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase();
            // The arguments are major 8, minor 9, a third part of 2 and build 3, as a patch
            // release. CompareTo must return 0 for the read-back value and a negative number
            // against 8.10, so minor 9 must sort before minor 10.
            var written = new ProductVersionInfo(8, 9, 2, 3, "BrariVan!", "Bamboo", ReleaseType.Patch, 2);

            // The database starts without the log table, so this write must create it before
            // storing the row.
            Administrator(connectionInfo).WriteProductVersionInfo(written, "<log/>");
            ProductVersionInfo read = Administrator(connectionInfo).ReadProductVersionInfo(false);

            Assert.Equal(0, read.CompareTo(written));
            Assert.True(read.CompareTo(new ProductVersionInfo(8, 10, 0, 0, "BrariVan!", "Later", ReleaseType.Release, 0)) < 0);
            Assert.Equal("Bamboo", read.ReleaseName);
            Assert.Equal(ReleaseType.Patch, read.ReleaseType);
        }

        [Fact]
        public void OnlySysadminIsSystemAdministrator()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase();
            // The new login gets the test database as its default but is not given the sysadmin
            // role. The check must be true for the connection that NewDatabase returned and false
            // for this login.
            _standIn.Execute("master", "sp_addlogin 'installer', 'Installer-1', '" + connectionInfo.DatabaseName + "'");

            Assert.True(Administrator(connectionInfo).IsSystemAdministratorConnection());
            Assert.False(Administrator(_standIn.ConnectionInfo(connectionInfo.DatabaseName, "installer", "Installer-1")).IsSystemAdministratorConnection());
        }

        [Fact]
        public void NonUpdateDeploymentCountsAFailureAndRunsTheRest()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase();
            DatabaseConnectionInfo other = _standIn.NewDatabase();
            var script = new UpgradeDeploymentScript();
            var command = new DeploymentCommand();
            // The middle statement of this command fails because the table Missing does not exist.
            // The third statement still has to run and must pick up the environment suffix.
            command.SqlCommands.Add(new BOM.SqlCommand("CREATE TABLE Logins (Name varchar(50))"));
            command.SqlCommands.Add(new BOM.SqlCommand("INSERT INTO Missing VALUES (1)"));
            command.SqlCommands.Add(new BOM.SqlCommand("INSERT INTO Logins VALUES ('BrariVanApp$(DatabaseEnvironmentSuffix)')"));
            script.DeploymentCommands.Add(command);
            // ExecuteInAlternateDatabaseName sends this command to the second database, so its
            // table must show up there and not in the first one.
            var otherCommand = new DeploymentCommand { ExecuteInAlternateDatabaseName = other.DatabaseName };
            otherCommand.SqlCommands.Add(new BOM.SqlCommand("CREATE TABLE Elsewhere (A int)"));
            script.DeploymentCommands.Add(otherCommand);
            // The run is expected to leave one result file in the test base directory, named after
            // the database with an _sa_ part.
            string resultPattern = connectionInfo.DatabaseName + "_sa_*.xml";

            // The "_7" argument replaces $(DatabaseEnvironmentSuffix), so the inserted name
            // becomes BrariVanApp_7.
            ExecutionStatistics statistics = Administrator(connectionInfo).ExecuteNonUpdateDeployment(connectionInfo, connectionInfo, script, "en-US", "_7", string.Empty, string.Empty, false);

            // Four statements are executed: three in the first command and one in the other
            // database. The failed insert counts both as executed and as the single error.
            Assert.Equal(4, statistics.ExecutedCount);
            Assert.Equal(1, statistics.ErrorCount);
            Assert.Equal("BrariVanApp_7", _standIn.Scalar(connectionInfo.DatabaseName, "select Name from Logins"));
            Assert.Equal(1, Count(other, "select count(*) from sysobjects where name = 'Elsewhere'"));
            string resultFile = Assert.Single(Directory.GetFiles(AppContext.BaseDirectory, resultPattern));
            // The result file is the serialized script with its statistics attached, so its error
            // count must match the returned count.
            Assert.Equal(1, SerializationHelper.DeserializeFromXML<UpgradeDeploymentScript>(resultFile).ExecutionStatistics.ErrorCount);
        }
    }
}
