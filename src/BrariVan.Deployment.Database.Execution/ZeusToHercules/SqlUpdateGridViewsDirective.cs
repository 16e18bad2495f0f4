/*
 * Supplies the SQL Server connection, "@" parameter prefix, layout parameter and no-commit setting
 * that the base grid-view update directive uses.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace BrariVan.Deployment.Database.Execution.ZeusToHercules
{
    public class SqlUpdateGridViewsDirective : UpdateGridViewsDirective
    {
        protected override DbConnection GetDbConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        protected override void AddLayoutParameterToCommand(DbCommand updateCmd, string layoutStr)
        {
            // Binds the layout text as an input string value under the base class's ParameterName
            // rather than placing it in the command text.
            SqlParameter pLayout = new SqlParameter();
            pLayout.ParameterName = ParameterName;
            pLayout.DbType = DbType.String;
            pLayout.Direction = ParameterDirection.Input;
            pLayout.Value = layoutStr;
            updateCmd.Parameters.Add(pLayout);
        }

        protected override string ParameterPrefix
        {
            get { return "@"; }
        }

        protected override bool CommitRequired
        {
            get { return false; }
        }
    }
}
