using System;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Outcome of a reload.
    /// </summary>
    public enum ExecuteResult
    {
        Incomplete,
        Success,
        Aborted,
        Error
    }

    /// <summary>
    /// Steps of a reload, in the order they are taken.
    /// </summary>
    public enum ExecuteState
    {
        NotStarted,
        IntializeConnection,
        GettingTableHeaders,
        SendingTableHeaders,
        TableHeadersSent,
        GettingRows,
        RowsSent,
        Complete
    }

    /// <summary>
    /// Bytes and rows a reload has sent.
    /// </summary>
    public class ExecuteProgress
    {
        public ulong BytesRead { get; set; }
        public ulong RowsRead { get; set; }
    }

    /// <summary>
    /// Tracks one reload: its statement, state, result and progress.
    /// </summary>
    public class ExecuteInfo
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public ExecuteResult Result { get; set; }
        public ExecuteState State { get; set; }
        public string ConnectionString { get; set; }
        public string SelectStatement { get; set; }
        public string Error { get; set; }
        public int ColumnCount { get; set; }
        public ExecuteProgress Progress { get; } = new ExecuteProgress();
    }
}
