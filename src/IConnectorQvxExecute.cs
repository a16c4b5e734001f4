using System.Collections.Concurrent;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// The steps of a data load that ConnectorGrpcService drives: connect, read the table
    /// metadata, fill the row buffer, and disconnect.
    /// </summary>
    public interface IConnectorQvxExecute
    {
        QvxConnection Connect(string connectionString);
        QvxDataTable GetTableMetadata(QvxConnection connection, string statement);
        QvxDataTable GetTableMetadata(QvxConnection connection);
        WriteDataInfo StartGetData(QvxConnection connection, BlockingCollection<object[]> sourceDataRows, GetDataOptions options);
        void EndGetData();
        void Disconnect(QvxConnection connection);
        void Summary(ExecuteInfo info);
    }
}
