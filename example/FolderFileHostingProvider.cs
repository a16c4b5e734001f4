/*
 * Hosts downloads and uploads of the files directly in one folder. A request call opens a
 * FileStream and registers it under a new Guid. The byte-range calls look the stream up by that
 * Guid, and JobComplete removes it, closes it and, for a cancelled upload, deletes the file.
 * Listing and metadata read the folder without jobs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvovex.Proto;
using Google.Protobuf.WellKnownTypes;

namespace IxroRa.Qvx.QvxLibrary.Example
{
    /// <summary>
    /// File host over the files of one folder. A job is an open file: read at a position for a
    /// download, appended to for an upload.
    /// </summary>
    public class FolderFileHostingProvider : FileHostingProviderBase
    {
        private readonly string folder;
        /// <summary>
        /// Open streams by job id; an id missing from it makes the byte-range calls throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, FileStream> jobs = new ConcurrentDictionary<Guid, FileStream>();

        public FolderFileHostingProvider(string folder)
        {
            this.folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        }

        /// <summary>
        /// The full path of a file in the folder, or null for a name that leaves the folder.
        /// </summary>
        public static string GetPath(string folder, string fileName)
        {
            var path = Path.GetFullPath(Path.Combine(folder, fileName));
            // Path.GetFullPath resolves .. segments first, so folder/../x and folder/sub/x both
            // fail the check; only a file directly in the folder passes.
            return Path.GetDirectoryName(path) == folder ? path : null;
        }

        #region Jobs

        public override bool RequestDownloadJob(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName, out Guid downloadJobId)
        {
            var path = GetPath(folder, fileName);
            // A missing file or a name outside the folder opens nothing, so StartJob returns false
            // with an empty id.
            return StartJob(path != null && File.Exists(path) ? File.OpenRead(path) : null, out downloadJobId);
        }

        public override bool RequestUploadJob(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName, out Guid uploadJobId)
        {
            var path = GetPath(folder, fileName);
            // File.Create makes or truncates the file, so an upload replaces an existing file.
            return StartJob(path != null ? File.Create(path) : null, out uploadJobId);
        }

        public override bool ReadByteRange(EngineCallContext engineCallContext, Guid downloadJobId, byte[] buffer, int startPosition, int bufferSize, out int bytesWritten)
        {
            var stream = jobs[downloadJobId];
            // Each read seeks first, so ranges may be asked for in any order.
            stream.Position = startPosition;
            // Reads until bufferSize bytes or end of file: near the end bytesWritten is smaller,
            // and past it 0.
            bytesWritten = stream.ReadAtLeast(buffer.AsSpan(0, bufferSize), bufferSize, false);
            return true;
        }

        public override bool WriteByteRange(EngineCallContext engineCallContext, Guid uploadJobId, byte[] buffer)
        {
            // There is no seek, so chunks are appended in the order they arrive.
            jobs[uploadJobId].Write(buffer);
            return true;
        }

        public override void JobComplete(Guid jobId, bool cancel)
        {
            // TryRemove makes a second completion of the same job a no-op.
            if (jobs.TryRemove(jobId, out var stream))
            {
                // Read before Dispose, because a disposed stream reports CanWrite false. Upload
                // streams come from File.Create and are writable; download streams from
                // File.OpenRead are not.
                var upload = stream.CanWrite;
                stream.Dispose();

                // A cancelled upload keeps no part of the file
                if (cancel && upload)
                {
                    File.Delete(stream.Name);
                }
            }
        }

        private bool StartJob(FileStream stream, out Guid jobId)
        {
            jobId = stream != null ? Guid.NewGuid() : Guid.Empty;
            if (stream != null)
            {
                jobs[jobId] = stream;
            }
            return stream != null;
        }

        #endregion

        #region Folder

        public override Capabilities GetCapabilities(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo)
        {
            return new Capabilities() { SupportsList = true, SupportsMetadata = true, SupportsDownload = true, SupportsUpload = true };
        }

        public override FileMeta GetFileMetadata(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string fileName)
        {
            return GetFileMeta(new FileInfo(GetPath(folder, fileName)));
        }

        public override IEnumerable<ListItem> GetFileList(EngineCallContext engineCallContext, GrpcRawConnectionInfo rawConnectionInfo, string pathPattern)
        {
            return Directory.GetFiles(folder, string.IsNullOrEmpty(pathPattern) ? "*" : pathPattern)
                .Select(path => new ListItem() { Meta = GetFileMeta(new FileInfo(path)) });
        }

        private static FileMeta GetFileMeta(FileInfo file)
        {
            // LastWriteTimeUtc is used because Timestamp.FromDateTime accepts only UTC times.
            return new FileMeta() { Name = file.Name, Size = file.Length, LastModified = Timestamp.FromDateTime(file.LastWriteTimeUtc) };
        }

        #endregion
    }
}
