using System.Collections.Generic;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Builds the additional info that reload log lines carry.
    /// </summary>
    public static class AdditionalInfoHelper
    {
        #region Public methods

        /// <summary>
        /// The state and statement of a reload.
        /// </summary>
        /// <param name="executeInfo">reload info</param>
        /// <returns>additional info</returns>
        public static IDictionary<string, string> GetReloadInfo(ExecuteInfo executeInfo)
        {
            return new Dictionary<string, string>()
            {
                { "ExecuteState", executeInfo.State.ToString() },
                { "SelectStatement", executeInfo.SelectStatement },
            };
        }

        /// <summary>
        /// The reload info with the result, rows, bytes, columns, duration and error.
        /// </summary>
        /// <param name="executeInfo">reload info</param>
        /// <returns>additional info</returns>
        public static IDictionary<string, string> GetReloadSummaryInfo(ExecuteInfo executeInfo)
        {
            var additionalInfo = GetReloadInfo(executeInfo);

            additionalInfo.Add("ExecuteResult", executeInfo.Result.ToString());
            additionalInfo.Add("RowsRead", executeInfo.Progress.RowsRead.ToString());
            additionalInfo.Add("BytesRead", executeInfo.Progress.BytesRead.ToString());
            additionalInfo.Add("ColumnCount", executeInfo.ColumnCount.ToString());
            // The end time is only set when the reload completes.
            additionalInfo.Add("Duration", executeInfo.EndTime > executeInfo.StartTime ? (executeInfo.EndTime - executeInfo.StartTime).ToString() : "");
            additionalInfo.Add("Error", executeInfo.Error);

            return additionalInfo;
        }

        #endregion
    }
}
