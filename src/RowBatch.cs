using System.Collections.Generic;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// A rowBatch represents a list of objectArrays.
    /// Each objectArray may in turn be either a RowBatch or a regular objectArray.
    /// The objectArrays in the RowBatch represents data rows.
    /// </summary>
    public class RowBatch
    {
        /// <summary>
        /// batchSize only sets the starting capacity of the list, not a limit on how many rows it
        /// holds.
        /// </summary>
        public RowBatch(int batchSize)
        {
            Rows = new List<object[]>(batchSize);
        }

        public List<object[]> Rows { get; private set; }
    }
}
