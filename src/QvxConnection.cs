using System;
using System.Threading;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// A connection made by the connector for one data load.
    /// </summary>
    public class QvxConnection
    {
        /// <summary>
        /// Who the load runs for.
        /// </summary>
        public EngineCallContext CallContext { get; set; }

        /// <summary>
        /// Set by the connector once the table headers can be read from the data. Null when the
        /// headers are ready from the start.
        /// </summary>
        public ManualResetEventSlim TableHeadersReadyEvent { get; set; }

        /// <summary>
        /// An error the connector met while reading data. It fails the load.
        /// </summary>
        public Exception Exception { get; set; }
    }
}
