/*
 * Collects index fragmentation figures for a list of tables in the dbo schema of the connected SQL
 * Server database. The query object carries the table names and creates its executor. The executor
 * opens an SMO view of the database and walks each named table and each of its indexes. It adds
 * one SqlIndexFragmentationInfo per row returned by SMO's fragmentation enumeration, in table and
 * index order.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.SqlServer.Management.Smo;

namespace BrariVan.Deployment.Database.Execution
{
    public class SqlIndexFragmentationInfoQuery : MetadataQuery
    {
        public string[] TableNames { get; set; }

        #region Constuctors
        /// <summary>
        /// A null array fails the assertion, while an empty array is allowed and gives an empty
        /// result.
        /// </summary>
        public SqlIndexFragmentationInfoQuery(string[] tableNames)
        {
            Utility.Common.ValueUtility.AssertNotNullObject("tableNames", tableNames);

            TableNames = tableNames;
        }
        #endregion

        internal override MetadataQueryExecutor GetMetadataQueryExecutor()
        {
            return new SqlIndexFragmentationInfoQueryExecutor(this);
        }        
    }

    internal class SqlIndexFragmentationInfoQueryExecutor : MetadataQueryExecutor
    {
        /// <summary>
        /// Column names read from the DataTable returned by Index.EnumFragmentation.
        /// </summary>
        private const string AverageFragmentationColumnName = "AverageFragmentation";
        private const string PagesColumnName = "Pages";
        private const string DboSchemaName = "dbo";

        public SqlIndexFragmentationInfoQueryExecutor(SqlIndexFragmentationInfoQuery sqlIndexFragmentationInfoQuery) : base(sqlIndexFragmentationInfoQuery)
        {
        }
        
        public override T Execute<T>(DbConnection dbConnection)
        {
            Utility.Common.ValueUtility.AssertNotNullObject("dbConnection", dbConnection);

            // T must be exactly ICollection<SqlIndexFragmentationInfo>. Asking for the concrete
            // Collection type or a list throws.
            if (typeof(T) != typeof(ICollection<SqlIndexFragmentationInfo>)) {
                throw new System.InvalidOperationException("Invalid type specified for generic method.");
            }

            ICollection<SqlIndexFragmentationInfo> sqlIndexFragmentationInfos = new System.Collections.ObjectModel.Collection<SqlIndexFragmentationInfo>();

            // The constructor accepts only a SqlIndexFragmentationInfoQuery for the base, so this
            // cast matches what was passed in.
            SqlIndexFragmentationInfoQuery sqlIndexFragmentationInfoQuery = (SqlIndexFragmentationInfoQuery)Query;

            Microsoft.SqlServer.Management.Common.ServerConnection serverConnection = new Microsoft.SqlServer.Management.Common.ServerConnection((Microsoft.Data.SqlClient.SqlConnection)dbConnection);
            serverConnection.StatementTimeout = 0;
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
            Microsoft.SqlServer.Management.Smo.Database database = server.Databases[dbConnection.Database];

            Table table;
            foreach (string tableName in sqlIndexFragmentationInfoQuery.TableNames) {
                // Tables are looked up by name in the fixed dbo schema. A name given twice is
                // processed twice and adds duplicate entries.
                table = database.Tables[tableName, DboSchemaName];
                Execute(sqlIndexFragmentationInfos, table);
            }

            return (T)((object)sqlIndexFragmentationInfos);
        }

        private void Execute(ICollection<SqlIndexFragmentationInfo> sqlIndexFragmentationInfos, Table table)
        {
            foreach (Microsoft.SqlServer.Management.Smo.Index index in table.Indexes) {
                Execute(sqlIndexFragmentationInfos, table, index);
            }
        }

        private void Execute(ICollection<SqlIndexFragmentationInfo> sqlIndexFragmentationInfos, Table table, Microsoft.SqlServer.Management.Smo.Index index)
        {
            // Each row becomes a separate entry carrying the same table and index name, so one
            // index may appear more than once.
            DataRowCollection rows = index.EnumFragmentation().Rows;

            double fragmentation;
            long pages;
            SqlIndexFragmentationInfo sqlIndexFragmentationInfo;
            foreach (DataRow dataRow in rows) {
                // DBNull counts as 0, so a missing figure reads as 0.0 fragmentation or 0 pages.
                // Non-null values are unboxed directly, so these columns must hold double and
                // long.
                fragmentation = 0.0d;
                if (!System.Convert.IsDBNull(dataRow[AverageFragmentationColumnName])) {
                    fragmentation = (double)dataRow[AverageFragmentationColumnName];
                }

                pages = 0;
                if (!System.Convert.IsDBNull(dataRow[PagesColumnName])) {
                    pages = (long)dataRow[PagesColumnName];
                }

                sqlIndexFragmentationInfo = new SqlIndexFragmentationInfo(table.Name, index.Name, fragmentation, pages);
                sqlIndexFragmentationInfos.Add(sqlIndexFragmentationInfo);
            }            
        }
    }
}
