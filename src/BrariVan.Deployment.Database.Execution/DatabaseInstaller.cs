/*
 * Runs one database deployment command from the command line and returns its exit code. Main reads
 * /Name=value arguments into a map keyed by option, or replaces that map with the program's app
 * settings when /Mode=UseSettings is given. It then registers the SQL Server client factory and
 * hands the map to Run. Run builds the connection info, administrator and deployment library from
 * the options and switches on the command. Any exception, including a bad option, is logged and
 * turned into exit code 1.
 */
namespace BrariVan.Deployment.Database.Execution
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.Common;
    using System.IO;
    using System.Linq;

    using Microsoft.Data.SqlClient;

    using BrariVan.Deployment.Common;
    using BrariVan.Deployment.Database.BOM;
    using BrariVan.Utility.Common.Logging;
    using BrariVan.Utility.Encryption;

    /// <summary>
    /// The command-line program that runs one database deployment command:
    /// <c>DatabaseInstaller /Command=DetermineDatabaseProductVersion /Server=host,port /Database=BrariVan /User=sa /Password=...</c>
    /// </summary>
    /// <remarks>
    /// The options are <see cref="InstallerOption"/> names. With <c>/Mode=UseSettings</c> they are read from the
    /// program's app settings instead of the arguments.
    /// </remarks>
    public static class DatabaseInstaller
    {
        /// <summary>
        /// Runs the command the options name.
        /// </summary>
        /// <param name="args">The options, as /Name=value.</param>
        /// <returns>0 when the command succeeded, otherwise 1.</returns>
        public static int Main(string[] args)
        {
            // Everything from argument parsing to the command itself is inside this try, so a bad
            // argument ends with a logged error and exit code 1 rather than an unhandled
            // exception.
            try
            {
                Dictionary<InstallerOption, string> options = ReadOptions(args);
                // In UseSettings mode the map holds only app settings, so Command must come from
                // the settings; a /Command argument is discarded with the rest.
                if (!options.ContainsKey(InstallerOption.Command))
                {
                    throw new ArgumentException("No /Command given. Commands: " + string.Join(", ", Enum.GetNames(typeof(Commands))));
                }

                // This maps the provider name to the SqlClient factory for any DbProviderFactories
                // lookup by that name; it has to happen before Run so every command's database
                // access can find it.
                DbProviderFactories.RegisterFactory(DatabaseConnectionHelper.SqlServerProvider, SqlClientFactory.Instance);
                Run(ParseName<Commands>(options[InstallerOption.Command]), options);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DatabaseInstaller failed: {0}", ex.Message);
                return 1;
            }
        }

        private static Dictionary<InstallerOption, string> ReadOptions(string[] args)
        {
            Dictionary<InstallerOption, string> options = new Dictionary<InstallerOption, string>();
            foreach (string arg in args)
            {
                // The value starts after the first '=', so it may contain more: "/Password=a=b"
                // gives Password "a=b".
                int equals = arg.IndexOf('=');
                if (!arg.StartsWith("/") || equals < 0)
                {
                    throw new ArgumentException(string.Format("Option '{0}' is not of the form /Name=value", arg));
                }

                // The name is matched case-insensitively, and a later argument for the same option
                // overwrites an earlier one.
                options[ParseName<InstallerOption>(arg.Substring(1, equals - 1))] = arg.Substring(equals + 1);
            }

            string mode;
            // Mode is parsed only when present, and an unknown mode name throws.
            if (options.TryGetValue(InstallerOption.Mode, out mode) && ParseName<Modes>(mode) == Modes.UseSettings)
            {
                InstallerOption option;
                // App setting keys that do not parse as an option are skipped. Two keys that
                // differ only in case name the same option, and ToDictionary then throws.
                options = ConfigurationManager.AppSettings.AllKeys
                    .Where(key => Enum.TryParse(key, true, out option))
                    .ToDictionary(key => ParseName<InstallerOption>(key), key => ConfigurationManager.AppSettings[key]);
            }

            return options;
        }

        private static T ParseName<T>(string name) where T : struct
        {
            T value;
            // Enum.TryParse also accepts numeric strings and comma-separated names, so the name
            // must also match a declared name ignoring case. For example, "1" parses as a value
            // but is rejected because it is not a name.
            if (!Enum.TryParse(name, true, out value) || !Enum.GetNames(typeof(T)).Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("Unknown {0} '{1}'. Known: {2}", typeof(T).Name, name, string.Join(", ", Enum.GetNames(typeof(T)))));
            }

            return value;
        }

        private static void Run(Commands command, Dictionary<InstallerOption, string> options)
        {
            // A missing option reads as an empty string, never null, so the rest of Run needs no
            // null checks.
            Func<InstallerOption, string> option = o => options.ContainsKey(o) ? options[o] : string.Empty;
            // Only "true", in any case, sets a flag; "1" or "yes" read as false.
            Func<InstallerOption, bool> flag = o => string.Equals(option(o), "true", StringComparison.OrdinalIgnoreCase);

            // With no DBMS option the target is SQL Server; an alias such as SqlServer2005 gives
            // the same value.
            TargetDBMS dbms = options.ContainsKey(InstallerOption.DBMS) ? ParseName<TargetDBMS>(option(InstallerOption.DBMS)) : TargetDBMS.SqlServer;
            DatabaseInfo databaseInfo = new DatabaseInfo
            {
                DatabaseType = dbms,
                DatabaseServerName = option(InstallerOption.Server) + (options.ContainsKey(InstallerOption.Port) ? "," + option(InstallerOption.Port) : string.Empty),
                DatabaseName = option(InstallerOption.Database),
                Suffix = option(InstallerOption.DatabaseEnvironmentSuffix)
            };
            DatabaseCredentials credentials = new DatabaseCredentials
            {
                UseIntegratedSecurity = flag(InstallerOption.UseIntegratedSecurity),
                UserName = option(InstallerOption.User),
                Password = option(InstallerOption.Password)
            };
            DatabaseConnectionInfo connection = new DatabaseConnectionInfo(databaseInfo, credentials);
            // The administrator and library are built for every command, including commands that
            // use neither.
            DatabaseAdministrator administrator = new DatabaseAdministratorFactory().GetDatabaseAdministrator(connection);
            DeploymentLibrary library = new DeploymentLibrary(option(InstallerOption.DeploymentLibraryDirectory), option(InstallerOption.SourceScriptDirectory), option(InstallerOption.ProductVersionInfoDirectory), dbms);
            string culture = option(InstallerOption.SystemCulture);
            string suffix = option(InstallerOption.DatabaseEnvironmentSuffix);
            string userPassword = option(InstallerOption.EncryptedDatabaseEnvironmentUserPassword);
            string tablespace = option(InstallerOption.TablespaceName);
            bool throwOnError = flag(InstallerOption.ShouldThrowExceptionOnSQLError);
            UpgradeDeploymentScript script;

            switch (command)
            {
                case Commands.PackageSqlScripts:
                    // The goal version is read first because the conversion needs it; the initial
                    // version is then read from its own parameter file.
                    ProductVersionInfo goalVersion = ReadVersion(library, option(InstallerOption.TargetVersionString));
                    script = library.ConvertSqlFilesToUpgradeScript(option(InstallerOption.FileMaskExpression), goalVersion);
                    script.InitialVersion = ReadVersion(library, option(InstallerOption.SourceVersionString));
                    script.GoalVersion = goalVersion;
                    script.TargetDBMS = dbms;
                    // An explicit DeploymentXMLFileName wins; otherwise the library derives the
                    // file name from the script.
                    string fileName = options.ContainsKey(InstallerOption.DeploymentXMLFileName) ? option(InstallerOption.DeploymentXMLFileName) : library.GetUpgradeDeploymentScriptFileName(script);
                    library.WriteUpgradeScript(script, fileName);
                    Log.Info("Wrote deployment script {0} with {1} deployment commands", fileName, script.DeploymentCommands.Count);
                    break;

                case Commands.UpgradeDatabaseFromSqlFiles:
                    // Empty parts are dropped and four zeros appended, so "8.1" gives 8,1,0,0,0,0
                    // and the version 8.1.0.0. Parts after the fourth are ignored, and a
                    // non-numeric part throws FormatException.
                    int[] numbers = option(InstallerOption.TargetVersionString).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Concat(new int[4]).ToArray();
                    ProductVersionInfo targetVersion = new ProductVersionInfo(numbers[0], numbers[1], numbers[2], numbers[3], "BrariVan!", string.Empty, ReleaseType.Release, 0);
                    script = library.ConvertSqlFilesToUpgradeScript(option(InstallerOption.FileMaskExpression), targetVersion);
                    // The same connection is passed twice, and this path uses the non-update
                    // deployment.
                    administrator.ExecuteNonUpdateDeployment(connection, connection, script, culture, suffix, userPassword, tablespace, throwOnError);
                    break;

                case Commands.UpgradeDatabaseFromDeploymentXmlFile:
                    script = library.ReadUpgradeDeploymentScript(option(InstallerOption.DeploymentXMLFileName));
                    administrator.Upgrade(connection, connection, script, culture, suffix, userPassword, throwOnError, tablespace);
                    Log.Info("Upgraded database {0} to {1}", connection.DatabaseName, script.GoalVersion.VersionNameSortString);
                    break;

                case Commands.DetermineDatabaseProductVersion:
                    ProductVersionInfo version = administrator.ReadProductVersionInfo(flag(InstallerOption.ShouldWriteProductVersionInfo));
                    Log.Info("Database product version: {0} ({1})", version.VersionNameSortString, version);
                    break;

                case Commands.UpgradeDatabase:
                    ProductVersionInfo currentVersion = administrator.ReadProductVersionInfo(false);
                    // The library picks the scripts from the current version's sort string and the
                    // target string. Each script is read and run in the order returned.
                    foreach (string scriptFileName in library.DetermineUpgradeScriptsToRun(currentVersion.VersionNameSortString, option(InstallerOption.TargetVersionString), dbms))
                    {
                        script = library.ReadUpgradeDeploymentScript(scriptFileName);
                        administrator.Upgrade(connection, connection, script, culture, suffix, userPassword, throwOnError, tablespace);
                        // Passwords are converted only when a script crosses major version 8: a
                        // script from 7.x to 8.0 triggers it, one from 8.0 to 8.1 does not.
                        if (script.InitialVersion.MajorNumber < 8 && script.GoalVersion.MajorNumber >= 8)
                        {
                            administrator.ConvertPasswords(script.InitialVersion, script.GoalVersion);
                        }
                    }

                    // The version is read again so the log shows the result of all the scripts
                    // that ran.
                    Log.Info("Database product version: {0}", administrator.ReadProductVersionInfo(false).VersionNameSortString);
                    break;

                case Commands.CreateBrariVanAdministratorUser:
                    // An unknown license type throws here, before any SQL is built or run.
                    UserLicenseType licenseType = ParseName<UserLicenseType>(option(InstallerOption.CreateAdminUserLicenseType_CNB));
                    // A one-command script is built in memory; the password is encrypted before it
                    // reaches the SQL, and errors always throw regardless of
                    // ShouldThrowExceptionOnSQLError.
                    script = new UpgradeDeploymentScript();
                    script.DeploymentCommands.Add(new DeploymentCommand
                    {
                        SqlCommands = administrator.CreateBrarivanAdministratorStaffUser(option(InstallerOption.CreateAdminUserId), ComponentEncryption.EncryptData(option(InstallerOption.CreateAdminUserPassword)), (int)licenseType)
                    });
                    administrator.ExecuteNonUpdateDeployment(connection, connection, script, culture, suffix, userPassword, tablespace, true);
                    Log.Info("BrariVan! administrator user {0} is set", option(InstallerOption.CreateAdminUserId));
                    break;

                case Commands.MigrateDefaultErmTechnician:
                    bool migrated = administrator.MigrateErmDefaultTechnician(option(InstallerOption.DefaultErmTechnician));
                    Log.Info("Default ERM technician migrated: {0}", migrated);
                    break;

                case Commands.FixBrariVanDatabaseConnectionPassword:
                    administrator.FixBrariVanDatabaseConnectionPassword(option(InstallerOption.DatabaseConnectionName), option(InstallerOption.DataAccessXmlFileName));
                    Log.Info("Password of database connection {0} fixed", option(InstallerOption.DatabaseConnectionName));
                    break;

                case Commands.BackupDatabase:
                    BackupSet backupSet = new BackupSet(new DirectoryInfo(option(InstallerOption.OutputDirectory)));
                    // Each Add creates the folder if needed and rewrites the properties file, so
                    // both values are on disk before the backup starts. A missing option is stored
                    // as an empty value.
                    backupSet.Properties.Add("EnvironmentSuffix", suffix);
                    backupSet.Properties.Add("EncryptedSystemDatabasePassword", userPassword);
                    // The DeploymentValues passed in has none of its properties set.
                    DatabaseBackupRestore.Create(connection).Backup(new DeploymentValues(), DatabaseBackupOption.Full, backupSet);
                    Log.Info("Backed up database {0} to {1}", connection.DatabaseName, backupSet.DatabaseDirectory.FullName);
                    break;

                case Commands.RestoreDatabase:
                    // Only the DataAccess file name is set before the restore; the logged database
                    // name is taken from these values after Restore returns, not from the
                    // connection.
                    DeploymentValues deploymentValues = new DeploymentValues { DataAccessXmlFileName = option(InstallerOption.DataAccessXmlFileName) };
                    DatabaseBackupRestore.Create(connection).Restore(deploymentValues, new BackupSet(new DirectoryInfo(option(InstallerOption.RestoreTargetDatabaseFrom))));
                    Log.Info("Restored database {0}", deploymentValues.DatabaseName);
                    break;
            }
        }

        /// <summary>
        /// The library maps the version string to a parameter file name, and that file is
        /// deserialized as XML; a missing file throws and ends the run with exit code 1.
        /// </summary>
        private static ProductVersionInfo ReadVersion(DeploymentLibrary library, string versionString)
        {
            return SerializationHelper.DeserializeFromXML<ProductVersionInfo>(library.GetProductVersionInfoParamaterFileNameFromVersionString(versionString));
        }
    }
}
