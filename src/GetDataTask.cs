/*
 * Holds the state of one data request: the connector, its ExecuteInfo, an Exception slot and a
 * bounded row queue. Dispose releases the queue and drops the references.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Garvovex.Proto;

namespace IxroRa.Qvx.QvxLibrary
{
    public class GetDataTask : ServiceRequestTask, IDisposable
    {
        /// <summary>
        /// Once this many rows are buffered, BlockingCollection.Add blocks the producer until rows
        /// are taken.
        /// </summary>
        private int rowCacheCount = 10000;
        public GetDataTask(IConnectorQvxExecute connectorQvxExecute, ExecuteInfo executeInfo)
        {
            this.ConnectorQvxExecute = connectorQvxExecute;
            this.ExecuteInfo = executeInfo;
            SourceDataRows = new BlockingCollection<object[]>(rowCacheCount);
        }
        public IConnectorQvxExecute ConnectorQvxExecute { get; set; }
        public ExecuteInfo ExecuteInfo { get; set; }

        /// <summary>
        /// Holding all data from table.
        /// </summary>
        public BlockingCollection<object[]> SourceDataRows { get; set; }

        public Exception Exception { get; set; }

        public void Dispose()
        {
            // After this, any further use of the collection throws ObjectDisposedException, so the
            // producer and the consumer should both be finished first.
            SourceDataRows.Dispose();
            ConnectorQvxExecute = null;
            ExecuteInfo = null;
        }
    }


    public class ServiceRequestTask
    {
        public ServiceRequestTask()
        {
        }
    }
}
