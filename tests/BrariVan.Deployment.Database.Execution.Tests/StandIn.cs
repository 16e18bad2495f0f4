using System;
using System.Data.Common;
using System.IO;

using BrariVan.Deployment.Common;
using BrariVan.Stubs.SqlServer;
using Microsoft.Data.SqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariVan.Deployment.Database.Execution.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once for the tests that need a database; each test makes its own database.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string SaPassword = "Sa-Passw0rd";

        /// <summary>
        /// Created when the fixture is built and deleted recursively in Dispose.
        /// </summary>
        private readonly string _dataFolder = Directory.CreateTempSubdirectory("standin").FullName;

        private readonly TdsServer _server;

        public StandIn()
        {
            // Lets code that looks up the provider by this name through DbProviderFactories get
            // SqlClient, so it must happen before any such lookup.
            DbProviderFactories.RegisterFactory(DatabaseConnectionHelper.SqlServerProvider, SqlClientFactory.Instance);
            _server = new TdsServer(_dataFolder, SaPassword);
            // The value Start returns follows a comma, which is SqlClient's "host,port" server
            // form.
            ServerName = "127.0.0.1," + _server.Start(0);
        }

        public string ServerName { get; private set; }

        public void Dispose()
        {
            _server.Dispose();
            // Drops pooled connections after the server stops and before the data folder is
            // deleted.
            SqlConnection.ClearAllPools();
            Directory.Delete(_dataFolder, true);
        }

        /// <summary>
        /// Makes a new database, runs the SQL batches in it, and returns the sa connection to it.
        /// </summary>
        public DatabaseConnectionInfo NewDatabase(params string[] batches)
        {
            // "N" formats the GUID as 32 hex digits with no hyphens, so the name is "db" plus 12
            // hex digits. It starts with a letter and can go unquoted into CREATE DATABASE.
            string name = "db" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Execute("master", "CREATE DATABASE " + name);
            foreach (string batch in batches)
            {
                // Each batch runs as one command on a new connection; a failing batch throws and
                // leaves the database in place.
                Execute(name, batch);
            }

            return ConnectionInfo(name, "sa", SaPassword);
        }

        public DatabaseConnectionInfo ConnectionInfo(string database, string user, string password)
        {
            return new DatabaseConnectionInfo(
                new DatabaseInfo { DatabaseType = TargetDBMS.SqlServer, DatabaseServerName = ServerName, DatabaseName = database },
                new DatabaseCredentials { UserName = user, Password = password });
        }

        public string[] InstallerArguments(DatabaseConnectionInfo connectionInfo, params string[] options)
        {
            // Only the database name comes from connectionInfo; the credentials are always sa.
            string[] connection = { "/Server=" + ServerName, "/Database=" + connectionInfo.DatabaseName, "/User=sa", "/Password=" + SaPassword };
            // Connection arguments come first, then the options in their given order.
            string[] arguments = new string[connection.Length + options.Length];
            connection.CopyTo(arguments, 0);
            options.CopyTo(arguments, connection.Length);
            return arguments;
        }

        public int Execute(string database, string sql)
        {
            using (SqlConnection connection = Open(database))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        public object Scalar(string database, string sql)
        {
            using (SqlConnection connection = Open(database))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The connection is returned open, and the caller must dispose it.
        /// </summary>
        public SqlConnection Open(string database, string user = "sa", string password = SaPassword)
        {
            SqlConnection connection = new SqlConnection(DatabaseConnectionHelper.GetConnectionString(ConnectionInfo(database, user, password)));
            connection.Open();
            return connection;
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<StandIn>
    {
    }

    /// <summary>
    /// Writes what the program logs to the console into a string while it lives.
    /// </summary>
    public sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter _original = Console.Out;

        private readonly StringWriter _writer = new StringWriter();

        public ConsoleCapture()
        {
            Console.SetOut(_writer);
        }

        public string Text
        {
            get { return _writer.ToString(); }
        }

        public void Dispose()
        {
            // The writer stays undisposed, so Text can still be read after this.
            Console.SetOut(_original);
        }
    }
}
