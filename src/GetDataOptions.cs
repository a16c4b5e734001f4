namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// GetDataOptions
    /// </summary>
    public class GetDataOptions
    {
        /// <summary>
        /// GetDataOptions
        /// </summary>
        public GetDataOptions()
        {
            // -1 is the default when no row limit is set.
            RowLimit = -1;
        }

        /// <summary>
        /// Row Limit
        /// </summary>
        public long RowLimit { get; set; }
    }
}
