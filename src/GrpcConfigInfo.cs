namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Knobs of the gRPC services: how many reloads may run at once, and how data chunks are sized
    /// and packed.
    /// </summary>
    public class GrpcConfigInfo
    {
        /// <summary>
        /// Most reloads that may run at once. 0 sets no limit.
        /// </summary>
        public int MaxActiveReloads { get; set; } = 0;

        /// <summary>
        /// Target size of one data chunk in bytes, well under gRPC's 4 MB default message limit.
        /// </summary>
        public int DataChunkSize { get; set; } = 1024 * 1024;

        /// <summary>
        /// Percent of repeated values above which a field reuses its strings within a chunk. 0 or
        /// less turns string reuse off.
        /// </summary>
        public int DataFieldOptimizationThreshold { get; set; } = 50;
    }
}
