/*
 * Reads an Outlook Table in batches through GetArray, turning each row into a dictionary keyed by
 * the requested column names, and can sum the Size column.
 */
using Microsoft.Office.Interop.Outlook;

namespace SystemMigration.Data.Providers.Outlook
{
    /// <summary>
    /// Faster alternative of the Outlook class <seealso cref="Table"/>.
    /// </summary>
    internal class TableReader
    {
        private readonly Table _table;
        private readonly int _batchSize;

        public TableReader(Table table, int batchSize)
        {
            _table = table;
            _batchSize = batchSize;
        }

        /// <summary>
        /// Each Size value is unboxed as int and then widened, so the sum runs in long: sizes
        /// 2000000000 and 500000000 total 2500000000 without int overflow.
        /// </summary>
        public long GetSize() => 
            GetRows(new [] { "Size" })
                .SelectMany(r => r)
                .Select(m => (long)(int)m.Value)
                .Sum();

        /// <summary>
        /// Runs only when enumerated, and it replaces the table's columns, which every sequence
        /// from this reader shares.
        /// </summary>
        public IEnumerable<IDictionary<string, object>> GetRows(string[] columnNames)
        {
            _table.Columns.RemoveAll();
            foreach (var columnName in columnNames)
            {
                _table.Columns.Add(columnName);
            }

            int thisBatchSize;
            do
            {
                object[,] batch = _table.GetArray(_batchSize);
                // GetArray returns rows by columns, so Length divided by the column count is the
                // row count: with 3 columns, 300 elements give 100 rows, and a batch shorter than
                // _batchSize ends the loop.
                thisBatchSize = batch.Length / columnNames.Length;

                for (var i = 0; i < thisBatchSize; i++)
                {
                    var row = new Dictionary<string, object?>(columnNames.Length);
                    for (var j = 0; j < columnNames.Length; j++)
                    {
                        row[columnNames[j]] = batch[i, j];
                    }
                    yield return row!;
                }
            } while (thisBatchSize == _batchSize);
        }
    }
}
