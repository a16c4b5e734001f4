/*
 * Adapts caller-supplied delegates to IConnectorQvxExecute, forwarding each interface call to its
 * handler. StartGetData passes the cancellation token held since construction and keeps the
 * completion events from the returned WriteDataInfo, so a later EndGetData can signal the
 * connector that rows are finished. Summary runs an optional handler and logs, rather than
 * propagates, any exception it throws.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using IxroRa.Qvx.QvxLibrary.Logging;

namespace IxroRa.Qvx.QvxLibrary
{
    public class ConnectorQvxExecute : IConnectorQvxExecute
    {
        private Func<string, QvxConnection> connectHandler;
        private Func<QvxConnection, string, QvxDataTable> getTableMetadataHandler;
        private Func<QvxConnection, QvxDataTable> getTableMetadataFromDataHandler;
        private Func<QvxConnection, BlockingCollection<object[]>, GetDataOptions, CancellationToken, WriteDataInfo> startGetDataHandler;
        private Action<QvxConnection> disconnectHandler;
        private Action<ExecuteInfo> summaryHandler;
        private ManualResetEventSlim getRowsCompleteEvent;
        private ManualResetEventSlim getDataCompleteEvent;
        /// <summary>
        /// Every StartGetData call gets this same token, the one supplied at construction.
        /// </summary>
        private CancellationToken cancellationToken;

        public ConnectorQvxExecute(Func<string, QvxConnection> connectHandler, Func<QvxConnection, string, QvxDataTable> getTableMetadataHandler, Func<QvxConnection, BlockingCollection<object[]>, GetDataOptions, CancellationToken, WriteDataInfo> startGetDataHandler, Action<QvxConnection> disconnectHandler, Action<ExecuteInfo> summaryHandler, Func<QvxConnection, QvxDataTable> getTableMetadataFromDataHandler, CancellationToken cancellationToken)
        {
            // Only the connect, statement metadata, start-data and disconnect handlers are checked
            // here; the summary and from-data metadata handlers may be null.
            if (connectHandler == null || getTableMetadataHandler == null || startGetDataHandler == null || disconnectHandler == null)
            {
                throw new ArgumentNullException();
            }

            this.connectHandler = connectHandler;
            this.getTableMetadataHandler = getTableMetadataHandler;
            this.startGetDataHandler = startGetDataHandler;
            this.disconnectHandler = disconnectHandler;
            this.summaryHandler = summaryHandler;
            this.getTableMetadataFromDataHandler = getTableMetadataFromDataHandler;
            this.cancellationToken = cancellationToken;
        }

        public QvxConnection Connect(string connectionString)
        {
            return connectHandler(connectionString);
        }
        
        public QvxDataTable GetTableMetadata(QvxConnection connection, string statement)
        {
            return getTableMetadataHandler(connection, statement);
        }
        
        public QvxDataTable GetTableMetadata(QvxConnection connection)
        {
            return getTableMetadataFromDataHandler(connection);
        }

        public WriteDataInfo StartGetData(QvxConnection connection, BlockingCollection<object[]> sourceDataRows, GetDataOptions options)
        {
            //The connector returns an initial value in the writeDataInfo.bytesLoaded
            var writeDataInfo = startGetDataHandler(connection, sourceDataRows, options, cancellationToken);
            // Keeping the events lets EndGetData signal the connector after the data writer has
            // finished reading rows; only the rows-complete event is signalled in this class.
            getRowsCompleteEvent = writeDataInfo.GetRowsCompleteEvent;
            getDataCompleteEvent = writeDataInfo.GetDataCompleteEvent;
            return writeDataInfo;
        }
        
        public void EndGetData()
        {
            // Before any StartGetData call there is no event, so EndGetData then does nothing.
            if (getRowsCompleteEvent != null)
            {
                getRowsCompleteEvent.Set();
            }
        }
        
        public void Disconnect(QvxConnection connection)
        {
            this.disconnectHandler(connection);
        }

        /// <summary>
        /// Summary is called when the connector has finished its data loading and provides a summary of True Bytes Read
        /// This is used specifically when connectors are performing Bulk Downloads, HTTP loads, etc
        /// </summary>
        /// <param name="info"></param>
        public void Summary(ExecuteInfo info)
        {
            // A null handler makes Summary a no-op, and a handler exception is logged and
            // swallowed, so a failing summary cannot fail a load that has already finished.
            try
            {
                if (this.summaryHandler != null)
                {
                    this.summaryHandler(info);
                }
            }
            catch (Exception ex)
            {
                QvxLogger.Error("Error thrown from Summary handler", ex);
            }
        }
    }
}
