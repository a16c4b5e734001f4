/*
 * Serves file transfers over gRPC streams on top of a storage back end that subclasses supply
 * through the abstract members. Download and Upload each expect the first stream item to be a File
 * request, which opens a job through RequestDownloadJob or RequestUploadJob and yields the job id.
 * Every later Chunk item is read through ReadByteRange or written through WriteByteRange against
 * that id. Items that arrive out of order, or of an unknown kind, end the call with
 * InvalidArgument. Once a job has been opened, each method's finally block passes its id to
 * JobComplete, so the back end can release it whether the stream ends normally or by exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Google.Protobuf;
using Grpc.Core;
using Garvovex.Proto;

using IxroRa.Qvx.QvxLibrary.Logging;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Hosting provider base
    /// </summary>
    public abstract class FileHostingProviderBase : IFileHostingProvider
    {
        /// <summary>
        /// Returning false makes Download fail with NotFound. The out id is what later
        /// ReadByteRange and JobComplete calls receive, and Guid.Empty is read as meaning no job
        /// was opened.
        /// </summary>
        public abstract bool RequestDownloadJob(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName, out Guid downloadJobId);
        /// <summary>
        /// As with downloads, false becomes NotFound. The out id feeds WriteByteRange and
        /// JobComplete, and JobComplete is skipped if it is left as Guid.Empty.
        /// </summary>
        public abstract bool RequestUploadJob(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName, out Guid uploadJobId);
        /// <summary>
        /// Expected to copy up to bufferSize bytes, starting at startPosition, into buffer and
        /// report the count in bytesWritten. Returning false becomes an Internal error that names
        /// the chunk number.
        /// </summary>
        public abstract bool ReadByteRange(EngineCallContext engineCallContext, Guid downloadJobId, byte[] buffer, int startPosition, int bufferSize, out int bytesWritten);
        /// <summary>
        /// Receives each upload chunk in arrival order with no offset, so the implementation has to
        /// track the write position for each job itself.
        /// </summary>
        public abstract bool WriteByteRange(EngineCallContext engineCallContext, Guid uploadJobId, byte[] buffer);
        /// <summary>
        /// Called once per Download or Upload call, from its finally block, when a job id was
        /// obtained. cancel is true only for an upload whose request stream did not finish
        /// normally.
        /// </summary>
        public abstract void JobComplete(Guid jobId, bool cancel);
        public abstract Capabilities GetCapabilities(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo);
        public abstract FileMeta GetFileMetadata(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName);
        public abstract IEnumerable<ListItem> GetFileList(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string pathPattern);

        /// <summary>
        /// Handle Download stream request
        /// </summary>
        /// <param name="engineCallContext"></param>
        /// <param name="requestStream"></param>
        /// <param name="responseStream"></param>
        /// <returns></returns>
        public virtual async Task Download(EngineCallContext engineCallContext,
            IAsyncStreamReader<DownloadRequest> requestStream, IServerStreamWriter<DownloadResponse> responseStream)
        {
            // Stays Guid.Empty until a File request opens a job, which is how the finally block
            // knows whether JobComplete is needed.
            Guid downloadJobId = Guid.Empty;

            try
            {
                string fileName = null;
                // Byte offset of the next read. It advances by the bytes actually returned, not by
                // the length the client asked for.
                int fileStreamPosition = 0;
                int chunkCount = 0;
                // Reused read buffer, kept together with chunkSize so that a new array is
                // allocated only when a chunk request asks for a different length.
                byte[] byteArray = null;
                int chunkSize = 0;

                while (await requestStream.MoveNext())
                {
                    var downloadRequest = requestStream.Current;

                    // The File request opens the job and is answered with an empty Response before
                    // any data flows.
                    if (downloadRequest.DataCase == DownloadRequest.DataOneofCase.File)
                    {
                        // Initial file specification request
                        var fileRequest = downloadRequest.File;
                        fileName = fileRequest.Name;

                        //Get connection info 
                        var connectionInfo = GrpcServiceUtils.GetConnectionInfoFromRequest(fileRequest.Setup);
                        var retVal = RequestDownloadJob(engineCallContext, connectionInfo, fileName, out downloadJobId);

                        if (retVal == false)
                        {
                            //its an error
                            var error = "No file metadatas found with user ID: " + engineCallContext.UserId + ", tenant ID: " + engineCallContext.TenantId + ", name: " + fileName;
                            throw new RpcException(new Status(StatusCode.NotFound, error));
                        }

                        // return a valid response for the initial file request
                        await responseStream.WriteAsync(new DownloadResponse()
                        {
                            Response = new DownloadResponse.Types.Response()
                        });
                    }
                    else if (downloadRequest.DataCase == DownloadRequest.DataOneofCase.Chunk)
                    {
                        // Continue after retrieving chunk(s)
                        if (fileName == null)
                        {
                            // fileName is set only by a File request, so it also serves as the
                            // flag that a job is open; a Chunk that arrives before it is rejected.
                            var error = "DownloadRequest stream items not recieved in the correct order.  Recieved a Chunk request before a File request.";
                            throw new RpcException(new Status(StatusCode.InvalidArgument, error));
                        }

                        try
                        {
                            // Each Chunk request carries the length the client wants for this
                            // piece, and that length can change from one request to the next.
                            var incomingChunkSize = (int)downloadRequest.Chunk.Length;

                            // Allocate the incoming chunk size array if its different than the previous allocated size
                            if (byteArray == null || chunkSize != incomingChunkSize)
                            {
                                chunkSize = incomingChunkSize;
                                byteArray = new byte[chunkSize];
                            }

                            // Grab the chunk
                            if (!ReadByteRange(engineCallContext, downloadJobId, byteArray, fileStreamPosition, chunkSize, out var bytesWritten))
                            {
                                var error = $"Unable to read chunk #{chunkCount + 1} of file: {fileName}";
                                throw new RpcException(new Status(StatusCode.Internal, error));
                            }

                            // Only the bytesWritten bytes are sent, and Last is set when a read
                            // comes up short. For example, a 10000-byte file read in 4096-byte
                            // chunks sends 4096, 4096 and 1808 bytes, with Last true only on the
                            // third. An 8192-byte file read the same way marks neither full chunk
                            // as Last.
                            using (var chunkStream = new MemoryStream(byteArray, 0, bytesWritten))
                            {
                                // Write chunk to the output stream
                                await responseStream.WriteAsync(new DownloadResponse()
                                {
                                    Chunk = new DownloadResponse.Types.Chunk()
                                    {
                                        Data = ByteString.CopyFrom(chunkStream.ToArray()),
                                        Last = bytesWritten < chunkSize
                                    }
                                });

                                // Update the position based on the chunk size
                                fileStreamPosition += bytesWritten;

                                chunkCount++;
                                QvxLogger.Debug($"gRPC FileHostingProvider - Write Chunk #{chunkCount} Complete (bytes: {chunkStream.Length})");
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catch exceptions in the chunk processing while responding to the client
                            QvxLogger.Error($"Exception in writing response chunk: {ex.Message}", ex);
                            // A bare throw keeps the original exception, so an RpcException raised
                            // above reaches the client with its own status code.
                            throw; // The chunk is not sent, so the client is told the download failed
                        }
                    }
                    else
                    {
                        var error = $"Unexpected DownloadRequest stream item type: {downloadRequest.DataCase}";
                        throw new RpcException(new Status(StatusCode.InvalidArgument, error));
                    }
                }
            }
            finally
            {
                // cleanup
                if (downloadJobId != Guid.Empty)
                {
                    // Downloads are always completed with cancel set to false, including when the
                    // loop ended by exception.
                    JobComplete(downloadJobId, false);
                }
            }
        }

        /// <summary>
        /// Handle UploadRequest stream
        /// </summary>
        /// <param name="requestStream"></param>
        /// <returns></returns>
        public virtual async Task<UploadResponse> Upload(EngineCallContext engineCallContext,
            IAsyncStreamReader<UploadRequest> requestStream)
        {
            var uploadJobId = Guid.Empty;
            // Starts true and is cleared only after the request stream has been fully drained, so
            // any exception leaves the job cancelled in the finally block.
            var cancel = true;

            try
            {
                string fileName = null;
                int chunkCount = 0;

                while (await requestStream.MoveNext())
                {
                    UploadRequest uploadRequest = requestStream.Current;

                    // The File request opens the upload job. Unlike Download, nothing is written
                    // back to the client until the whole stream has ended.
                    if (uploadRequest.DataCase == UploadRequest.DataOneofCase.File)
                    {
                        var fileRequest = uploadRequest.File;
                        fileName = fileRequest.Name;

                        //Get connection info 
                        var connectionInfo = GrpcServiceUtils.GetConnectionInfoFromRequest(fileRequest.Setup);

                        var retVal = RequestUploadJob(engineCallContext, connectionInfo, fileName, out uploadJobId);

                        if (retVal == false)
                        {
                            //its an error
                            var error = "No file metadatas found with user ID: " + engineCallContext.UserId + ", tenant ID: " + engineCallContext.TenantId + ", name: " + fileName;
                            throw new RpcException(new Status(StatusCode.NotFound, error));
                        }
                    }
                    else if (uploadRequest.DataCase == UploadRequest.DataOneofCase.Chunk)
                    {
                        // Continue after retrieving chunk(s)
                        if (fileName == null)
                        {
                            // As in Download, fileName being null means no File request has opened
                            // a job yet.
                            var error = "UploadRequest stream items not recieved in the correct order.  Recieved a Chunk request before a File request.";
                            throw new RpcException(new Status(StatusCode.InvalidArgument, error));
                        }

                        // ToByteArray hands the back end its own copy of the chunk's bytes.
                        try
                        {
                            // Write the chunk to the specified by byte range
                            if (!WriteByteRange(engineCallContext, uploadJobId, uploadRequest.Chunk.Data.ToByteArray()))
                            {
                                var error = $"Unable to write chunk #{chunkCount + 1} of file: {fileName}";
                                throw new RpcException(new Status(StatusCode.Internal, error));
                            }

                            chunkCount++;
                            QvxLogger.Debug($"gRPC FileHostingProvider - Read Chunk #{chunkCount} Complete (bytes: {uploadRequest.Chunk.Data.Length})");
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Catch exceptions in the chunk processing while responding to the client
                            QvxLogger.Error($"Exception in reading response chunk: {ex.Message}", ex);
                            throw; // The chunk is not stored, so the upload fails and its job is cancelled
                        }
                    }
                    else
                    {
                        var error = $"Unexpected UploadRequest stream item type: {uploadRequest.DataCase}";
                        throw new RpcException(new Status(StatusCode.InvalidArgument, error));
                    }
                }

                // Reached only when MoveNext returns false without an exception, that is, when the
                // client has finished sending.
                cancel = false;
            }
            finally
            {
                // cleanup - cancel the job unless every chunk was stored
                if (uploadJobId != Guid.Empty)
                {
                    JobComplete(uploadJobId, cancel);
                }
            }

            // The single reply is returned only after JobComplete has run with cancel set to
            // false.
            return new UploadResponse();
        }
    }
}
