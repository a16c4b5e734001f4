using Grpc.Core;
using Garvovex.Proto;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Connection details as a request carries them.
    /// </summary>
    public class GrpcRawConnectionInfo
    {
        public string ConnectionString { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Reads the call context and the connection details from gRPC requests.
    /// </summary>
    public static class GrpcServiceUtils
    {
        #region Public methods

        /// <summary>
        /// Builds the call context from the user and tenant of a call setup.
        /// </summary>
        /// <param name="setup">call setup, may be null</param>
        /// <param name="context">gRPC call context</param>
        /// <returns>EngineCallContext</returns>
        public static EngineCallContext GetEngineCallContext(Setup setup, ServerCallContext context)
        {
            return new EngineCallContext()
            {
                UserId = setup?.UserId,
                TenantId = setup?.TenantId,
            };
        }

        /// <summary>
        /// Builds the call context from the session user of a data request.
        /// </summary>
        /// <param name="request">data request</param>
        /// <param name="context">gRPC call context</param>
        /// <returns>EngineCallContext</returns>
        public static EngineCallContext GetEngineCallContext(DataRequest request, ServerCallContext context)
        {
            return new EngineCallContext()
            {
                UserId = request.SessionInfo?.User,
            };
        }

        /// <summary>
        /// Reads the connection string, user and password of a call setup.
        /// </summary>
        /// <param name="setup">call setup, may be null</param>
        /// <returns>GrpcRawConnectionInfo</returns>
        public static GrpcRawConnectionInfo GetConnectionInfoFromRequest(Setup setup)
        {
            var connection = setup?.Connection;

            return new GrpcRawConnectionInfo()
            {
                ConnectionString = connection?.ConnectionString,
                User = connection?.User,
                Password = connection?.Password,
            };
        }

        #endregion
    }
}
