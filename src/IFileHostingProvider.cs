/*
 * Defines what a file host must serve: its capabilities, a file listing by path pattern, one
 * file's metadata, and streamed downloads and uploads.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Grpc.Core;
using Garvovex.Proto;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// The file host that ConnectorFileHostingGrpcService forwards its calls to.
    /// </summary>
    public interface IFileHostingProvider
    {
        Capabilities GetCapabilities(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo);
        IEnumerable<ListItem> GetFileList(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string pathPattern);
        FileMeta GetFileMetadata(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName);
        /// <summary>
        /// Download and Upload take the gRPC request stream and, for downloads, the response
        /// stream, not single values.
        /// </summary>
        Task Download(EngineCallContext engineCallContext, IAsyncStreamReader<DownloadRequest> requestStream, IServerStreamWriter<DownloadResponse> responseStream);
        Task<UploadResponse> Upload(EngineCallContext engineCallContext, IAsyncStreamReader<UploadRequest> requestStream);
    }
}
