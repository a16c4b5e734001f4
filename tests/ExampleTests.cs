/*
 * Starts the example connector through its own Program on a free port over a temporary folder
 * holding a CSV file and a text file. One channel is shared by a Connector client and a
 * HostedDrive client. The Download and Upload helpers run the file host's streaming protocols,
 * where a first message names the file and chunks follow. FailingStore wraps the example's folder
 * provider so reads and some writes fail, and is served from a second server on the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Garvovex.Proto;
using Google.Protobuf;
using Grpc.Core;
using IxroRa.Qvx.QvxLibrary.Example;
using Xunit;

namespace IxroRa.Qvx.QvxLibrary.Tests
{
    /// <summary>
    /// The example connector, wired by its own Program on port 0, over a folder of files.
    /// </summary>
    public class ExampleTests : IDisposable
    {
        /// <summary>
        /// 69 characters in four lines; row 2 has an empty name and row 3 an empty price and day,
        /// all expected back as null.
        /// </summary>
        private const string Orders = "Id,Name,Price,Day\n1,apple,1.5,2024-01-31\n2,,2.25,2024-02-01\n3,pear,,\n";

        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly Server server;
        private readonly Connector.ConnectorClient connector;
        /// <summary>
        /// Not readonly because the failing-store test points it at a second server.
        /// </summary>
        private HostedDrive.HostedDriveClient drive;

        public ExampleTests()
        {
            File.WriteAllText(Path.Combine(folder, "orders.csv"), Orders);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a table");

            // Port 0 picks a free port, which is read back from the started server's first port.
            server = Program.StartServer(folder, 0);
            var channel = new Channel("127.0.0.1", server.Ports.First().BoundPort, ChannelCredentials.Insecure);
            connector = new Connector.ConnectorClient(channel);
            drive = new HostedDrive.HostedDriveClient(channel);
        }

        public void Dispose()
        {
            server.KillAsync().Wait();
            // Recursive, so files a test uploaded are removed too.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The example's file host over a store that fails: no read succeeds, and a chunk
        /// reading "fail" is not written.
        /// </summary>
        private class FailingStore : FolderFileHostingProvider
        {
            public FailingStore(string folder) : base(folder) { }

            /// <summary>
            /// Reports failure with nothing written, so no download can produce data.
            /// </summary>
            public override bool ReadByteRange(EngineCallContext engineCallContext, Guid downloadJobId, byte[] buffer, int startPosition, int bufferSize, out int bytesWritten)
            {
                bytesWritten = 0;
                return false;
            }

            public override bool WriteByteRange(EngineCallContext engineCallContext, Guid uploadJobId, byte[] buffer)
            {
                // Throws only for a chunk whose UTF-8 text is exactly fail; every other chunk goes
                // to the folder provider.
                return Encoding.UTF8.GetString(buffer) == "fail" ? throw new IOException("disk full") : base.WriteByteRange(engineCallContext, uploadJobId, buffer);
            }
        }

        /// <summary>
        /// The server answers the naming message with one response before any chunk. It then
        /// answers each chunk request of the given length with one chunk, until a chunk marked
        /// Last. After the client completes, the response stream must end.
        /// </summary>
        private async Task<List<DownloadResponse.Types.Chunk>> Download(string fileName, int length)
        {
            using var call = drive.Download();
            await call.RequestStream.WriteAsync(new DownloadRequest() { File = new DownloadRequest.Types.File() { Name = fileName } });
            Assert.True(await call.ResponseStream.MoveNext());

            var chunks = new List<DownloadResponse.Types.Chunk>();
            do
            {
                await call.RequestStream.WriteAsync(new DownloadRequest() { Chunk = new DownloadRequest.Types.Chunk() { Length = length } });
                Assert.True(await call.ResponseStream.MoveNext());
                chunks.Add(call.ResponseStream.Current.Chunk);
            }
            while (!chunks[^1].Last);

            await call.RequestStream.CompleteAsync();
            Assert.False(await call.ResponseStream.MoveNext());
            return chunks;
        }

        /// <summary>
        /// Sends the file name, then each string as a UTF-8 chunk; awaiting the response raises the
        /// server's failure as an RpcException.
        /// </summary>
        private async Task Upload(string fileName, params string[] chunks)
        {
            using var call = drive.Upload();
            await call.RequestStream.WriteAsync(new UploadRequest() { File = new UploadRequest.Types.File() { Name = fileName } });
            foreach (var chunk in chunks)
            {
                await call.RequestStream.WriteAsync(new UploadRequest() { Chunk = new UploadRequest.Types.Chunk() { Data = ByteString.CopyFromUtf8(chunk) } });
            }
            await call.RequestStream.CompleteAsync();
            await call.ResponseAsync;
        }

        [Fact]
        public async Task GetData_LoadsACsvFile()
        {
            var (header, rows) = await ConnectorGrpcServiceTests.Load(connector.GetData(ConnectorGrpcServiceTests.Request("orders.csv")));

            // Id, Name, Price and Day are expected as Integer, Ascii, Real and Date, with dates as
            // OADate values and empty cells as null rather than empty strings.
            Assert.Equal(new[] { FieldAttrType.Integer, FieldAttrType.Ascii, FieldAttrType.Real, FieldAttrType.Date },
                header.FieldInfo.Select(field => field.FieldAttributes.Type));
            Assert.Equal(new[]
            {
                new object[] { 1L, "apple", 1.5, new DateTime(2024, 1, 31).ToOADate() },
                new object[] { 2L, null, 2.25, new DateTime(2024, 2, 1).ToOADate() },
                new object[] { 3L, "pear", null, null },
            }, rows);
        }

        [Fact]
        public async Task ExecuteGenericCommand_GetFieldsRepliesInJson()
        {
            var command = "<QvxRequest><Command>getFields</Command><Parameters><String>orders.csv</String></Parameters></QvxRequest>";

            var response = await connector.ExecuteGenericCommandAsync(new RawGenericCommand() { Command = command, AsJson = true });

            // Only the first and last field entries are checked, each carrying the field's
            // attributes, name and type under q-prefixed keys.
            Assert.StartsWith("{\"qFields\":[{\"qFieldAttributes\":{\"qType\":2,\"qnDec\":0},\"qName\":\"Id\",\"qType\":1},", response.Data);
            Assert.EndsWith("{\"qFieldAttributes\":{\"qType\":5,\"qnDec\":0},\"qName\":\"Day\",\"qType\":2}]}", response.Data);
        }

        [Fact]
        public async Task GetCapabilities_AnswersForTheFolder()
        {
            var capabilities = await drive.GetCapabilitiesAsync(new CapabilitiesRequest() { Setup = new Setup() });

            Assert.True(capabilities.SupportsList && capabilities.SupportsMetadata && capabilities.SupportsDownload && capabilities.SupportsUpload);
        }

        [Fact]
        public async Task List_GivesTheFilesMatchingThePattern()
        {
            // The pattern leaves out notes.txt, so orders.csv must be the one item.
            using var call = drive.List(new ListRequest() { Setup = new Setup(), PathPattern = "*.csv" });

            var items = new List<ListItem>();
            while (await call.ResponseStream.MoveNext())
            {
                items.Add(call.ResponseStream.Current);
            }

            Assert.Equal("orders.csv", items.Single().Meta.Name);
        }

        [Fact]
        public async Task Metadata_DescribesAFile()
        {
            var meta = await drive.MetadataAsync(new MetadataRequest() { Setup = new Setup(), FileName = "orders.csv" });

            Assert.Equal("orders.csv", meta.Name);
            // Size counts bytes; the text is ASCII, so it equals the 69 characters.
            Assert.Equal(Orders.Length, meta.Size);
        }

        [Fact]
        public async Task Download_SendsTheFileInChunksTheLastMarked()
        {
            var chunks = await Download("orders.csv", 16);

            Assert.Equal(Orders, string.Concat(chunks.Select(chunk => chunk.Data.ToStringUtf8())));
            // A ceiling division: 69 characters in 16-byte chunks make (69 + 15) / 16 = 5 chunks,
            // and the last one holds 5 bytes.
            Assert.Equal((Orders.Length + 15) / 16, chunks.Count);
            Assert.All(chunks.SkipLast(1), chunk => Assert.False(chunk.Last));
        }

        [Fact]
        public async Task Upload_StoresTheFileToReadBack()
        {
            await Upload("uploaded.txt", "first chunk, ", "second chunk");

            // A 1024-byte request covers all 25 bytes, so both uploaded chunks come back joined in
            // a single chunk.
            var chunks = await Download("uploaded.txt", 1024);

            Assert.Equal("first chunk, second chunk", chunks.Single().Data.ToStringUtf8());
        }

        [Fact]
        public async Task DownloadAndUpload_RefusedNameGiveNotFound()
        {
            var download = await Assert.ThrowsAsync<RpcException>(() => Download("missing.csv", 16));
            // A name that leaves the folder is refused like a missing file, with NotFound.
            var upload = await Assert.ThrowsAsync<RpcException>(() => Upload("../outside.txt"));

            Assert.Equal(StatusCode.NotFound, download.StatusCode);
            Assert.Equal(StatusCode.NotFound, upload.StatusCode);
        }

        [Fact]
        public async Task DownloadAndUpload_FailingStoreFailsTheCallAndKeepsNoFile()
        {
            // A separate server over the same folder; the constructor's server stays up and is
            // killed by Dispose, while this one is killed in the test.
            var failingServer = new Server()
            {
                Services = { HostedDrive.BindService(new ConnectorFileHostingGrpcService(new GrpcConfigInfo(), new FailingStore(folder))) },
                Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) },
            };
            failingServer.Start();
            drive = new HostedDrive.HostedDriveClient(new Channel("127.0.0.1", failingServer.Ports.First().BoundPort, ChannelCredentials.Insecure));

            var download = await Assert.ThrowsAsync<RpcException>(() => Download("orders.csv", 16));
            // The first chunk is written before fail throws, yet no uploaded.txt may remain
            // afterwards.
            await Assert.ThrowsAsync<RpcException>(() => Upload("uploaded.txt", "first, ", "fail", "third"));
            await failingServer.KillAsync();

            Assert.Equal(StatusCode.Internal, download.StatusCode);
            Assert.False(File.Exists(Path.Combine(folder, "uploaded.txt")));
        }
    }
}
