/*
 * Exercises DeploymentLibrary without a database. The tests turn a tree of .sql files into an
 * upgrade script, write scripts as XML and read them back, pick a chain of scripts between two
 * versions, and look up version parameter files. Each test works in a temporary folder and passes
 * empty strings for the library folders it does not need.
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
    public class DeploymentLibraryTests : TempFolderTest
    {
        /// <summary>
        /// Only the major and build parts vary, so Version(7, 2) has the sort string 07.0.000.0002.
        /// </summary>
        private static ProductVersionInfo Version(int major, int build)
        {
            return new ProductVersionInfo(major, 0, 0, build, "BrariVan!", "Test", ReleaseType.Release, 0);
        }

        [Fact]
        public void ConvertSqlFilesToUpgradeScriptSplitsFilesInNameOrder()
        {
            // Files are written out of order. The expected commands follow folder A, then B, and
            // file names within each folder. The .txt file and the file marked PACKAGE ONLY IF
            // CURRENT are not among the three commands for this call.
            WriteFile("src/B/02_second.sql", "use otherdb\nGO\nUPDATE T SET A = 2\n");
            // GO splits batches in either case. The blank line between batches must not produce an
            // empty command.
            WriteFile("src/B/01_first.sql", "CREATE TABLE T (A int)\nGO\n\nINSERT INTO T VALUES (1)\ngo\n");
            WriteFile("src/A/current.sql", "-- PACKAGE ONLY IF CURRENT\nDROP TABLE T\n");
            WriteFile("src/A/skipped.txt", "DROP TABLE T\n");
            WriteFile("src/A/first.sql", "CREATE TABLE S (A int)\n");
            var library = new DeploymentLibrary(Path.Combine(_root, "lib"), Path.Combine(_root, "src"), string.Empty, TargetDBMS.SqlServer);

            UpgradeDeploymentScript script = library.ConvertSqlFilesToUpgradeScript(Version(8, 3));

            // The three commands are A/first.sql, B/01_first.sql and B/02_second.sql, one command
            // per file.
            Assert.Equal(3, script.DeploymentCommands.Count);
            Assert.EndsWith("first.sql", script.DeploymentCommands[0].BeginCommentBody);
            DeploymentCommand first = script.DeploymentCommands[1];
            Assert.Null(first.ExecuteInAlternateDatabaseName);
            // The split text keeps its surrounding newlines, so the commands are trimmed before
            // they are compared.
            Assert.Equal(new[] { "CREATE TABLE T (A int)", "INSERT INTO T VALUES (1)" }, first.SqlCommands.Select(c => c.CommandText.Trim()));
            Assert.EndsWith("01_first.sql", first.BeginCommentBody);
            DeploymentCommand second = script.DeploymentCommands[2];
            // The leading use statement does not stay as SQL. It becomes the command's alternate
            // database, which leaves only the UPDATE.
            Assert.Equal("otherdb", second.ExecuteInAlternateDatabaseName);
            Assert.Equal("UPDATE T SET A = 2", Assert.Single(second.SqlCommands).CommandText.Trim());
        }

        [Fact]
        public void WrittenUpgradeScriptReadsBack()
        {
            var library = new DeploymentLibrary(Path.Combine(_root, "lib"), string.Empty, string.Empty, TargetDBMS.SqlServer);
            var script = new UpgradeDeploymentScript { InitialVersion = Version(7, 1), GoalVersion = Version(8, 3), TargetDBMS = TargetDBMS.MSSQL };
            var command = new DeploymentCommand { ExecuteInAlternateDatabaseName = "master" };
            command.SqlCommands.Add(new BOM.SqlCommand("SELECT 1", "one"));
            script.DeploymentCommands.Add(command);

            library.WriteUpgradeScript(script);
            string fileName = library.GetUpgradeDeploymentScriptFileName(script);
            UpgradeDeploymentScript read = library.ReadUpgradeDeploymentScript(fileName);

            // The file name joins the initial and goal sort strings with _to_ and sits in the
            // library folder.
            Assert.Equal(Path.Combine(_root, "lib", "07.0.000.0001_to_08.0.000.0003.xml"), fileName);
            Assert.Equal("08.0.000.0003", read.GoalVersion.VersionNameSortString);
            // The script was built with TargetDBMS.MSSQL, and it must read back equal to
            // TargetDBMS.SqlServer.
            Assert.Equal(TargetDBMS.SqlServer, read.TargetDBMS);
            Assert.Equal("master", read.DeploymentCommands[0].ExecuteInAlternateDatabaseName);
            Assert.Equal("SELECT 1", read.DeploymentCommands[0].SqlCommands[0].CommandText);
            // An empty file name raises DeploymentException with InvalidArgument, not an I/O
            // error.
            var error = Assert.Throws<DeploymentException>(() => library.ReadUpgradeDeploymentScript(string.Empty));
            Assert.Equal(Framework.ErrorHandling.ErrorCode.InvalidArgument, error.ErrorCode);
        }

        [Fact]
        public void DetermineUpgradeScriptsToRunFollowsTheChain()
        {
            var library = new DeploymentLibrary(_root, string.Empty, string.Empty, TargetDBMS.SqlServer);
            string folder = Path.Combine(_root, "MSSQLLibrary");
            // The pairs from 1→2 through 5→6 form one chain. They are written out of order, each
            // to a file named after its start build.
            foreach (var (from, to) in new[] { (1, 2), (2, 3), (5, 6), (3, 4), (4, 5) })
            {
                var script = new UpgradeDeploymentScript { InitialVersion = Version(7, from), GoalVersion = Version(7, to) };
                library.WriteUpgradeScript(script, Path.Combine(folder, string.Format("{0}.xml", from)));
            }
            // Reaches the target from another version and sorts first.
            library.WriteUpgradeScript(new UpgradeDeploymentScript { InitialVersion = Version(7, 1), GoalVersion = Version(7, 4) }, Path.Combine(folder, "0.xml"));

            // Going from build 2 to build 4 must take 2.xml then 3.xml. The 1→4 script starts at
            // 1, and 4.xml and 5.xml lie past the target.
            var scripts = library.DetermineUpgradeScriptsToRun("07.0.000.0002", "07.0.000.0004", TargetDBMS.SqlServer);

            Assert.Equal(new[] { "2.xml", "3.xml" }, scripts.Select(Path.GetFileName));
        }

        [Fact]
        public void MissingParameterFileIsAnInvalidArgument()
        {
            // Only the 8.0.3 parameter file exists, so the 9.0.000.0000 lookup must fail with
            // InvalidArgument.
            WriteFile("versions/08.0.000.0003.xml", SerializationHelper.SerializeToXML(Version(8, 3)));
            var library = new DeploymentLibrary(_root, string.Empty, Path.Combine(_root, "versions"), TargetDBMS.SqlServer);

            string found = library.GetProductVersionInfoParamaterFileNameFromVersionString("08.0.000.0003");
            var error = Assert.Throws<DeploymentException>(() => library.GetProductVersionInfoParamaterFileNameFromVersionString("09.0.000.0000"));

            Assert.Equal(3, SerializationHelper.DeserializeFromXML<ProductVersionInfo>(found).BuildNumber);
            Assert.Equal(Framework.ErrorHandling.ErrorCode.InvalidArgument, error.ErrorCode);
        }
    }
}
