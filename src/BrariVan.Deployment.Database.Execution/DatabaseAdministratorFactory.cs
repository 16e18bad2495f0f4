using System;

using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Deployment.Common;

namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    ///   A factory class to create instances of the <see cref="DatabaseAdministrator"/>
    /// </summary>
    public class DatabaseAdministratorFactory
    {
        /// <summary>
        ///   Creates a new database administrator that connects with the supplied 
        ///   <paramref name="connectionInfo"/>.
        /// </summary>
        /// <param name="connectionInfo">The connection details information.</param>
        /// <returns>
        ///   A new instance of the appropriate <see cref="DatabaseAdministrator"/>.
        /// </returns>
        /// <exception cref="BrariVan.Framework.ErrorHandling.ApplicationException">
        ///   If an error occurs while creating a <see cref="DatabaseAdministrator"/>.
        /// </exception>
        public DatabaseAdministrator GetDatabaseAdministrator(DatabaseConnectionInfo connectionInfo)
        {
            // Checked first because the log line below reads TargetDBMS from the argument.
            ValueUtility.AssertNotNullObject("conectionInfo", connectionInfo);
            Log.Info("Creating DatabaseAdministrator. TargetDBMS={0}", connectionInfo.TargetDBMS);

            DatabaseAdministrator rval = null;

            switch (connectionInfo.TargetDBMS)
            {
                // Oracle is rejected outright instead of taking the SQL Server fallback below.
                case TargetDBMS.Oracle:
                    throw new NotSupportedException();
                case TargetDBMS.SqlServer:
                    rval = new SqlServerDatabaseAdministrator(connectionInfo);
                    break;
                // Any other TargetDBMS value, including one the enum does not define, falls back
                // to the SQL Server administrator, so this method never returns null.
                default:
                    rval = new SqlServerDatabaseAdministrator(connectionInfo);
                    break;
            }

            return rval;
        }
    }
}
