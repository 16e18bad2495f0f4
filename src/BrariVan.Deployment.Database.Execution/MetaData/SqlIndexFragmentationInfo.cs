/*
 * Holds one index's fragmentation reading, with its owning table, index name, fragmentation value
 * and page count, all assigned once in the constructor and read-only afterwards.
 */
namespace BrariVan.Deployment.Database.Execution
{
    public class SqlIndexFragmentationInfo
    {
        public string TableName { get; private set; }

        public string IndexName { get; private set; }

        public double Fragmentation { get; private set; }

        public long Pages { get; private set; }

        public SqlIndexFragmentationInfo(string tableName, string indexName, double fragmentation, long pages)
        {
            TableName = tableName;
            IndexName = indexName;
            Fragmentation = fragmentation;
            Pages = pages;
        }
    }
}
