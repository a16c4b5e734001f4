using System.Collections.Generic;
using System.Threading.Tasks;
using Grpc.Core;
using IxroRa.Qvx.QvxLibrary.Logging;
using Garvovex.Proto;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// gRPC hosted-drive service that forwards capabilities, list, metadata, download and upload
    /// calls to the file hosting provider. Call setup is read from each request where the request
    /// carries one.
    /// </summary>
    public class ConnectorFileHostingGrpcService : Garvovex.Proto.HostedDrive.HostedDriveBase
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="grpcConfigInfo">grpcConfigInfo</param>
        /// <param name="fileHostingProvider">fileHostingProvider</param>
        public ConnectorFileHostingGrpcService(GrpcConfigInfo grpcConfigInfo, IFileHostingProvider fileHostingProvider)
        {
            this.grpcConfigInfo = grpcConfigInfo;
            
            this.fileHostingProvider = fileHostingProvider;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Provides information about the what the connector is capable of doing.
        /// </summary>
        /// <param name="request">web http request</param>
        /// <param name="context">engine call context</param>
        /// <returns>Capabilities of the connector</returns>
        public override Task<Capabilities> GetCapabilities(CapabilitiesRequest request, ServerCallContext context)
        {
            var callContext = GrpcServiceUtils.GetEngineCallContext(request.Setup, context);

            var connectionInfo = GrpcServiceUtils.GetConnectionInfoFromRequest(request.Setup);

            return Task.FromResult<Capabilities>(fileHostingProvider.GetCapabilities(callContext, connectionInfo));
        }

        /// <summary>
        /// Downloads the data from the file.
        /// </summary>
        /// <param name="requestStream">requestStream</param>
        /// <param name="responseStream">responseStream</param>
        /// <param name="context">engine call context</param>
        /// <returns>File meta data</returns>
        public override async Task Download(IAsyncStreamReader<DownloadRequest> requestStream, IServerStreamWriter<DownloadResponse> responseStream, ServerCallContext context)
        {
            // Streaming requests carry no Setup up front, so the call context is built from an
            // empty one.
            var callContext = GrpcServiceUtils.GetEngineCallContext(new Setup(), context);
            await fileHostingProvider.Download(callContext, requestStream, responseStream);
            QvxLogger.Debug("gRPC Service - Download Complete");
        }

        /// <summary>
        /// Uploads the data to a file
        /// </summary>
        /// <param name="requestStream">requestStream</param>
        /// <param name="context">engine call context</param>
        /// <returns>UploadResponse</returns>
        public override async Task<UploadResponse> Upload(IAsyncStreamReader<UploadRequest> requestStream, ServerCallContext context)
        {
            var callContext = GrpcServiceUtils.GetEngineCallContext(new Setup(), context);
            
            var response  = await fileHostingProvider.Upload(callContext, requestStream);
            
            QvxLogger.Debug("gRPC Service - Upload Complete");
            
            return response;
        }

        /// <summary>
        /// Methods lists the files based on the request passed
        /// </summary>
        /// <param name="request">list request</param>
        /// <param name="responseStream">responseStream</param>
        /// <param name="context">engine call context</param>
        /// <returns>List of files</returns>
        public override async Task List(ListRequest request, IServerStreamWriter<ListItem> responseStream, ServerCallContext context)
        {
            // Each listed item is written and awaited one at a time, because a gRPC response
            // stream accepts only one pending write.
            var callContext = GrpcServiceUtils.GetEngineCallContext(request.Setup, context);

            var connectionInfo = GrpcServiceUtils.GetConnectionInfoFromRequest(request.Setup);

            IEnumerable<ListItem> listItems = fileHostingProvider.GetFileList(callContext, connectionInfo, request.PathPattern);
            
            foreach (var listItem in listItems)
            {
                await responseStream.WriteAsync(listItem);
            }
        }

        /// <summary>
        /// Fetches file meta data for a file
        /// </summary>
        /// <param name="request">meta data request</param>
        /// <param name="context">engine call context</param>
        /// <returns>File meta data</returns>
        public override async Task<FileMeta> Metadata(MetadataRequest request, ServerCallContext context)
        {
            // Runs synchronously. async only wraps the provider's result in a task.
            var callContext = GrpcServiceUtils.GetEngineCallContext(request.Setup, context);

            var connectionInfo = GrpcServiceUtils.GetConnectionInfoFromRequest(request.Setup);
            
            return fileHostingProvider.GetFileMetadata(callContext, connectionInfo, request.FileName);
        }

        #endregion

        #region Private members

        private readonly GrpcConfigInfo grpcConfigInfo;
        private readonly IFileHostingProvider fileHostingProvider;
        
        #endregion
    }
    
}
