/*
 * Describes a Table-type plan block with no child blocks, holding the table name, index name and
 * joined table passed to the constructor, each exposed read-only and never changed afterwards.
 */
namespace VistaDB.Provider
{
    internal class VistaDBPlanTableBlock : VistaDBPlanBlock
    {
        string tableName;
        string indexName;
        string joinedTable;

        internal VistaDBPlanTableBlock(string tableName, string indexName, string joinedTable) :
            base(VistaDBPlanBlock.BlockType.Table, null)
        {
            this.tableName = tableName;
            // The index and joined-table names are stored as given, nulls included, with no checks
            // here.
            this.indexName = indexName;
            this.joinedTable = joinedTable;
        }

        public string TableName
        {
            get
            {
                return tableName;
            }
        }

        public string IndexName
        {
            get
            {
                return indexName;
            }
        }

        public string JoinedTable
        {
            get
            {
                return joinedTable;
            }
        }
    }
}
