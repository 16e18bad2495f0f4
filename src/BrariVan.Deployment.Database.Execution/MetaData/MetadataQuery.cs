/*
 * Pairs a public query object with an internal executor: each MetadataQuery subclass creates its
 * executor through GetMetadataQueryExecutor, and that executor runs against a DbConnection to
 * produce a caller-typed result.
 */
using System.Data.Common;
using BrariVan.Utility.Common;

namespace BrariVan.Deployment.Database.Execution
{
    internal abstract class MetadataQueryExecutor
    {
        public MetadataQueryExecutor(MetadataQuery query)
        {
            ValueUtility.AssertNotNullObject("query", query);
            
            Query = query;
        }

        public MetadataQuery Query { get; private set; }

        /// <summary>
        /// The caller picks T; implementations decide which result types they accept.
        /// </summary>
        public abstract T Execute<T>(DbConnection dbConnection);        
    }

    public abstract class MetadataQuery
    {
        protected MetadataQuery()
        {            
        }

        internal abstract MetadataQueryExecutor GetMetadataQueryExecutor();
    }
}
