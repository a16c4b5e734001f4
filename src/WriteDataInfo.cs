using System.Collections.Concurrent;
using System.Threading;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// What the connector hands back when it starts reading rows.
    /// </summary>
    public class WriteDataInfo
    {
        /// <summary>
        /// The buffer the connector adds rows to. CompleteAdding ends the load.
        /// </summary>
        public BlockingCollection<object[]> RowCollection { get; set; }

        /// <summary>
        /// Cancels reading rows from the buffer.
        /// </summary>
        public CancellationToken Token { get; set; }

        /// <summary>
        /// Set once all rows have been taken from the buffer.
        /// </summary>
        public ManualResetEventSlim GetRowsCompleteEvent { get; set; }

        /// <summary>
        /// Set by the connector once its data gathering is complete.
        /// </summary>
        public ManualResetEventSlim GetDataCompleteEvent { get; set; }
    }

    /// <summary>
    /// Totals of the rows written to the response stream.
    /// </summary>
    public class WriteRowInfo
    {
        public ulong TotalRows { get; set; }
        public ulong BytesLoaded { get; set; }
        public bool Cancelled { get; set; }
    }
}
