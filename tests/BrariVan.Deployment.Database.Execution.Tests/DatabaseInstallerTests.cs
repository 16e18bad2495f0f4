/*
 * Drives the installer's Main end to end, with one test per /Command value. Results are checked in
 * a per-test database or in files under a temporary folder. Options use the /Name=value form, and
 * InstallerArguments on the StandIn fixture adds the connection options for a database. Console
 * output is captured so that messages can be asserted. Scripts and version files are prepared with
 * SerializationHelper, and passwords stored in STAF and TIUSER are checked by decrypting them with
 * ComponentEncryption. The last test writes the options into the executable's appSettings instead
 * and removes them afterwards.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;

using BrariVan.Deployment.Common;
using BrariVan.Deployment.Database.BOM;
using BrariVan.Deployment.Database.Execution;
using BrariVan.Utility.Encryption;
using Xunit;

namespace BrariVan.Deployment.Database.Execution.Tests
{
    /// <summary>
    /// _root and WriteFile come from the TempFolderTest base. The Database collection keeps these
    /// tests from running in parallel with the other database test classes.
    /// </summary>
    [Collection("Database")]
    public class DatabaseInstallerTests : TempFolderTest
    {
        /// <summary>
        /// This is a minimal STAF table with the columns the administrator-user and technician
        /// commands touch. ID is an identity, so rows inserted without an ID are numbered 1, 2 and
        /// so on in insert order.
        /// </summary>
        private const string StafTable = "CREATE TABLE STAF (ID int IDENTITY(1,1) NOT NULL, NAME varchar(50), LOGIN varchar(50), PASSWORD varchar(255), LICENSE_TYPE_ID int, SECPOLICYID int, PO_OVERDUE int, WO_OVERDUE int, PASSREQ int, CONSTRAINT STAF_XPK PRIMARY KEY CLUSTERED (ID ASC))";

        private readonly StandIn _standIn;

        public DatabaseInstallerTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// Builds a one-command upgrade script holding a single SQL statement. The tests serialize
        /// it to a file because the installer reads scripts from files.
        /// </summary>
        private static UpgradeDeploymentScript Script(ProductVersionInfo initialVersion, ProductVersionInfo goalVersion, string sql)
        {
            var script = new UpgradeDeploymentScript { InitialVersion = initialVersion, GoalVersion = goalVersion };
            script.DeploymentCommands.Add(new DeploymentCommand());
            script.DeploymentCommands[0].SqlCommands.Add(new BOM.SqlCommand(sql));
            return script;
        }

        /// <summary>
        /// The third version part is always 0 and the names are fixed, so Version(8, 0, 3) has the
        /// sort string 08.0.000.0003.
        /// </summary>
        private static ProductVersionInfo Version(int major, int minor, int build)
        {
            return new ProductVersionInfo(major, minor, 0, build, "BrariVan!", "Test", ReleaseType.Release, 0);
        }

        /// <summary>
        /// The output is read inside the using block, before the capture is disposed. Main's return
        /// value is the exit code, and the tests expect 0 for success.
        /// </summary>
        private static int Run(out string output, params string[] args)
        {
            using (var console = new ConsoleCapture())
            {
                int exitCode = DatabaseInstaller.Main(args);
                output = console.Text;
                return exitCode;
            }
        }

        /// <summary>
        /// Adds the connection options for the given database in front of the command options and
        /// discards the console output.
        /// </summary>
        private int Run(DatabaseConnectionInfo connectionInfo, params string[] options)
        {
            string output;
            return Run(out output, _standIn.InstallerArguments(connectionInfo, options));
        }

        [Fact]
        public void PackageSqlScriptsWritesTheDeploymentScript()
        {
            // WriteFile returns the path of the file it wrote, and the serialized version then
            // overwrites that empty file. Both ends of the range need a parameter file named by
            // its sort string.
            SerializationHelper.SerializeXMLToFile(Version(7, 0, 0), WriteFile("versions/07.0.000.0000.xml", string.Empty));
            SerializationHelper.SerializeXMLToFile(Version(8, 0, 3), WriteFile("versions/08.0.000.0003.xml", string.Empty));
            // One GO inside a single file should give two SQL commands in the first deployment
            // command of the package.
            WriteFile("source/Tables/01.sql", "CREATE TABLE A (X int)\nGO\nCREATE TABLE B (X int)\n");
            string library = Path.Combine(_root, "library");

            string output;
            int exitCode = Run(out output, "/Command=PackageSqlScripts", "/DeploymentLibraryDirectory=" + library, "/SourceScriptDirectory=" + Path.Combine(_root, "source"), "/ProductVersionInfoDirectory=" + Path.Combine(_root, "versions"), "/SourceVersionString=07.0.000.0000", "/TargetVersionString=08.0.000.0003");

            Assert.Equal(0, exitCode);
            // The packaged script is named <source>_to_<target>.xml and placed in the library
            // directory.
            var script = SerializationHelper.DeserializeFromXML<UpgradeDeploymentScript>(Path.Combine(library, "07.0.000.0000_to_08.0.000.0003.xml"));
            Assert.Equal("08.0.000.0003", script.GoalVersion.VersionNameSortString);
            Assert.Equal(2, script.DeploymentCommands[0].SqlCommands.Count);
        }

        [Fact]
        public void UpgradeDatabaseFromSqlFilesRunsTheFiles()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase();
            // The file has two batches split by GO. The second batch relies on
            // $(DatabaseEnvironmentSuffix) being replaced by the _3 given in
            // /DatabaseEnvironmentSuffix.
            WriteFile("source/Schema/01.sql", "CREATE TABLE Env (Name varchar(50))\nGO\nINSERT INTO Env VALUES ('BrariVan$(DatabaseEnvironmentSuffix)')\nGO\n");

            Assert.Equal(0, Run(connectionInfo, "/Command=UpgradeDatabaseFromSqlFiles", "/SourceScriptDirectory=" + Path.Combine(_root, "source"), "/TargetVersionString=08.0.000.0003", "/DatabaseEnvironmentSuffix=_3"));

            Assert.Equal("BrariVan_3", _standIn.Scalar(connectionInfo.DatabaseName, "select Name from Env"));
        }

        [Fact]
        public void UpgradeDatabaseFromDeploymentXmlFileWritesTheGoalVersion()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase();
            string fileName = WriteFile("script.xml", string.Empty);
            // The file is created empty first and then overwritten with a serialized script that
            // goes from 7.0 to 8.0.3.
            SerializationHelper.SerializeXMLToFile(Script(Version(7, 0, 0), Version(8, 0, 3), "CREATE TABLE Upgraded (A int)"), fileName);

            string output;
            int exitCode = Run(out output, _standIn.InstallerArguments(connectionInfo, "/Command=UpgradeDatabaseFromDeploymentXmlFile", "/DeploymentXMLFileName=" + fileName));

            Assert.Equal(0, exitCode);
            Assert.Contains("Upgraded database " + connectionInfo.DatabaseName + " to 08.0.000.0003", output);
            // Build number 3 in the last log entry shows that the goal version was logged after
            // the script ran.
            Assert.Equal(3, _standIn.Scalar(connectionInfo.DatabaseName, "select ReleaseBuildNumber from vDBDeploymentLogLastEntry"));
        }

        [Fact]
        public void DetermineDatabaseProductVersionWritesTheVersion()
        {
            // An SL_License table alone is expected to be detected as 07.0.000.0000. With
            // /ShouldWriteProductVersionInfo=true, that version is also logged.
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase("CREATE TABLE SL_License (ID int)");

            string output;
            int exitCode = Run(out output, _standIn.InstallerArguments(connectionInfo, "/Command=DetermineDatabaseProductVersion", "/ShouldWriteProductVersionInfo=true"));

            Assert.Equal(0, exitCode);
            Assert.Contains("Database product version: 07.0.000.0000", output);
            Assert.Equal(7, _standIn.Scalar(connectionInfo.DatabaseName, "select ReleaseMajorNumber from vDBDeploymentLogLastEntry"));
        }

        [Fact]
        public void UpgradeDatabaseRunsTheChainAndConvertsPasswords()
        {
            // 'P.3&6!' and '156@&6' are the 7.x forms of "secret" and "tiuser".
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase(
                "CREATE TABLE SL_License (ID int)",
                StafTable,
                "INSERT INTO STAF (NAME, LOGIN, PASSWORD) VALUES ('Administrator', 'Administrator', 'P.3&6!')",
                "CREATE TABLE TIUSER (USERID int, PASSWORD varchar(255))",
                "INSERT INTO TIUSER VALUES (4, '156@&6')");
            string library = Path.Combine(_root, "library");
            // The two scripts chain 7.0 to 7.5 and 7.5 to 8.0.3 in the MSSQLLibrary folder. Both
            // must run, one after the other, to reach the target.
            SerializationHelper.SerializeXMLToFile(Script(Version(7, 0, 0), Version(7, 5, 0), "CREATE TABLE Step1 (A int)"), WriteFile("library/MSSQLLibrary/a.xml", string.Empty));
            SerializationHelper.SerializeXMLToFile(Script(Version(7, 5, 0), Version(8, 0, 3), "CREATE TABLE Step2 (A int)"), WriteFile("library/MSSQLLibrary/b.xml", string.Empty));

            // No source version is passed, so the starting point comes from detecting the
            // SL_License table as 7.0.
            Assert.Equal(0, Run(connectionInfo, "/Command=UpgradeDatabase", "/DeploymentLibraryDirectory=" + library, "/TargetVersionString=08.0.000.0003"));

            Assert.Equal(2, _standIn.Scalar(connectionInfo.DatabaseName, "select count(*) from sysobjects where name in ('Step1', 'Step2')"));
            Assert.Equal(8, _standIn.Scalar(connectionInfo.DatabaseName, "select ReleaseMajorNumber from vDBDeploymentLogLastEntry"));
            // After the upgrade, both stored passwords must decrypt with ComponentEncryption to
            // the plain values named in the comment above.
            Assert.Equal("secret", ComponentEncryption.DecryptData((string)_standIn.Scalar(connectionInfo.DatabaseName, "select PASSWORD from STAF")));
            Assert.Equal("tiuser", ComponentEncryption.DecryptData((string)_standIn.Scalar(connectionInfo.DatabaseName, "select PASSWORD from TIUSER")));
        }

        [Fact]
        public void CreateBrariVanAdministratorUserInsertsThenUpdates()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase(StafTable);

            // License letter C is expected to store LICENSE_TYPE_ID 1, and the password is stored
            // encrypted.
            Assert.Equal(0, Run(connectionInfo, "/Command=CreateBrariVanAdministratorUser", "/CreateAdminUserId=Admin", "/CreateAdminUserPassword=First-1", "/CreateAdminUserLicenseType_CNB=C"));
            Assert.Equal("First-1", ComponentEncryption.DecryptData((string)_standIn.Scalar(connectionInfo.DatabaseName, "select PASSWORD from STAF where LOGIN = 'Admin' and LICENSE_TYPE_ID = 1")));

            // A second run for the same login must update the existing row instead of adding a new
            // one. Here B is expected to map to license type 2.
            Assert.Equal(0, Run(connectionInfo, "/Command=CreateBrariVanAdministratorUser", "/CreateAdminUserId=Admin", "/CreateAdminUserPassword=Second-2", "/CreateAdminUserLicenseType_CNB=B"));
            Assert.Equal(1, _standIn.Scalar(connectionInfo.DatabaseName, "select count(*) from STAF"));
            Assert.Equal("Second-2", ComponentEncryption.DecryptData((string)_standIn.Scalar(connectionInfo.DatabaseName, "select PASSWORD from STAF where LICENSE_TYPE_ID = 2")));
        }

        [Fact]
        public void MigrateDefaultErmTechnicianAddsThenUpdatesTheProperty()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase(
                StafTable,
                "INSERT INTO STAF (NAME, LOGIN) VALUES ('Somebody', 'Somebody')",
                "INSERT INTO STAF (NAME, LOGIN) VALUES ('Administrator', 'Administrator')",
                "CREATE TABLE PolicyComponent (POLICYCOMPONENTID int NOT NULL PRIMARY KEY, PolicyComponentTypeId int)",
                "INSERT INTO PolicyComponent VALUES (5, 5)",
                "INSERT INTO PolicyComponent VALUES (10, 5)",
                "CREATE TABLE PolicyComponentProperty (PolicyComponentPropertyId int NOT NULL PRIMARY KEY, PolicyComponentId int, PropertyName varchar(100), StringValue varchar(255))",
                "INSERT INTO PolicyComponentProperty VALUES (50, 5, 'Subject', 'Not the default policy')",
                "CREATE TABLE TI_IdGenerator (TableName varchar(100), NextIdValue int)",
                "INSERT INTO TI_IdGenerator VALUES ('PolicyComponentProperty.PolicyComponentPropertyId', 100)");
            // Administrator is the second STAF insert, so its identity ID is 2. The new property
            // is expected to get ID 101 while the generator row holds 100, and to belong to policy
            // component 10.
            const string technician = "select StringValue from PolicyComponentProperty where PolicyComponentPropertyId = 101 and PolicyComponentId = 10 and PropertyName = 'AssignedTechnicianId'";

            Assert.Equal(0, Run(connectionInfo, "/Command=MigrateDefaultErmTechnician", "/DefaultErmTechnician=Administrator"));
            Assert.Equal("2", _standIn.Scalar(connectionInfo.DatabaseName, technician));

            // Setting every StringValue to '1' means the rerun has to overwrite the technician
            // value back to 2. A count of 2 rows (50 and 101) shows that no extra property row was
            // added.
            _standIn.Execute(connectionInfo.DatabaseName, "UPDATE PolicyComponentProperty SET StringValue = '1'");
            Assert.Equal(0, Run(connectionInfo, "/Command=MigrateDefaultErmTechnician", "/DefaultErmTechnician=Administrator"));
            Assert.Equal("2", _standIn.Scalar(connectionInfo.DatabaseName, technician));
            Assert.Equal(2, _standIn.Scalar(connectionInfo.DatabaseName, "select count(*) from PolicyComponentProperty"));
        }

        [Fact]
        public void FixBrariVanDatabaseConnectionPasswordSetsTheDefaultPassword()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase();
            // The login name is built from the database name, so each test database gets its own
            // login.
            string login = "BrariVanApp_" + connectionInfo.DatabaseName;
            _standIn.Execute("master", "sp_addlogin '" + login + "', 'Old-Pass1', '" + connectionInfo.DatabaseName + "'");
            string encrypted = ComponentEncryption.EncryptData("New-Pass1");
            // The Default entry holds the encrypted new password, and the BrariVan entry holds the
            // literal text corrupt. The command is expected to give the named connection the
            // Default password.
            string fileName = WriteFile("DataAccess.xml", "<configuration><rampComponent><section name=\"DatabaseConnections\"><Default user=\"sa\" password=\"" + encrypted + "\" /><BrariVan user=\"" + login + "\" password=\"corrupt\" /></section></rampComponent></configuration>");

            Assert.Equal(0, Run(connectionInfo, "/Command=FixBrariVanDatabaseConnectionPassword", "/DatabaseConnectionName=BrariVan", "/DataAccessXmlFileName=" + fileName));

            var dataAccess = new XmlDocument();
            dataAccess.Load(fileName);
            // The BrariVan entry must now carry exactly the same encrypted text as Default.
            Assert.Equal(encrypted, dataAccess.SelectSingleNode("//BrariVan/@password").Value);
            // Opening a connection as the login with New-Pass1 throws unless the server password
            // was changed too. The empty block only disposes the connection.
            using (_standIn.Open(connectionInfo.DatabaseName, login, "New-Pass1"))
            {
            }
        }

        [Fact]
        public void UnknownCommandFails()
        {
            string output;

            Assert.NotEqual(0, Run(out output, "/Command=Explode"));
            // An unknown command must give a non-zero exit code and name the command in the
            // output.
            Assert.Contains("Unknown Commands 'Explode'", output);
        }

        [Fact]
        public void UseSettingsTakesTheOptionsFromTheAppSettings()
        {
            DatabaseConnectionInfo connectionInfo = _standIn.NewDatabase("CREATE TABLE TASKS (ID int)");
            // The options go into the test executable's own config file. RefreshSection makes
            // ConfigurationManager read them again within this process.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string[] settings = { "Command=DetermineDatabaseProductVersion", "Server=" + _standIn.ServerName, "Database=" + connectionInfo.DatabaseName, "User=sa", "Password=" + StandIn.SaPassword };
            foreach (string setting in settings)
            {
                // Each setting is split at its first '=' into key and value, so a value that
                // contains '=' stays whole.
                configuration.AppSettings.Settings.Add(setting.Substring(0, setting.IndexOf('=')), setting.Substring(setting.IndexOf('=') + 1));
            }

            configuration.Save();
            ConfigurationManager.RefreshSection("appSettings");
            try
            {
                string output;
                // With /Mode=UseSettings the options come from appSettings. The command-line
                // /Command=Explode is ignored, and the DetermineDatabaseProductVersion setting
                // runs against the TASKS database.
                Assert.Equal(0, Run(out output, "/Mode=UseSettings", "/Command=Explode"));
                Assert.Contains("Database product version: 06.0.000.0000", output);
            }
            finally
            {
                // The same keys are removed and saved again in finally, so the config file is
                // restored even when an assertion fails.
                foreach (string setting in settings)
                {
                    configuration.AppSettings.Settings.Remove(setting.Substring(0, setting.IndexOf('=')));
                }

                configuration.Save();
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
