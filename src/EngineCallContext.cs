namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Who the data engine calls on behalf of: the user and the tenant.
    /// </summary>
    public class EngineCallContext
    {
        /// <summary>
        /// The context to use when none could be built from the call.
        /// </summary>
        public static readonly EngineCallContext UnavailableEngineCallContext = new EngineCallContext()
        {
            UserId = "unavailable",
            TenantId = "unavailable",
        };

        /// <summary>
        /// User ID
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Tenant ID
        /// </summary>
        public string TenantId { get; set; }
    }
}
