/*
 * Runs the Connector service on an in-process gRPC server bound to a free local port and drives it
 * through a generated client. MemoryTable supplies the handlers a connector would pass in, and a
 * background task feeds its rows into the collection the service hands over. Serve wires those
 * handlers and an echoing generic-command handler into a server that Dispose later kills. Load
 * reads the table header from a binary response header, then decodes every streamed DataChunk into
 * rows of objects for the tests to compare with the source. ExampleTests reuses Request and Load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Proto;
using Grpc.Core;
using Xunit;

namespace IxroRa.Qvx.QvxLibrary.Tests
{
    /// <summary>
    /// The Connector service on a real in-process gRPC server, with the handlers a connector
    /// author hands in: a table served from memory.
    /// </summary>
    public class ConnectorGrpcServiceTests : IDisposable
    {
        #region Connector author's part

        /// <summary>
        /// Flags set before Serve shape each call: HeadersFromData makes the metadata handler
        /// return null and gives the connection a headers-ready event, Failure makes that handler
        /// throw, and Gate holds back the row feed until a test releases it.
        /// </summary>
        private class MemoryTable
        {
            public QvxDataTable Table;
            public List<object[]> Rows = new List<object[]>();
            public bool HeadersFromData;
            public Exception Failure;
            public ManualResetEventSlim Gate;
            /// <summary>
            /// Captured from the last StartGetData call so a test can check what the service handed
            /// the connector, such as the row limit.
            /// </summary>
            public GetDataOptions Options;

            public GetDataTask CreateGetDataTask(DataRequest request, ServerCallContext context, CancellationToken token)
            {
                // The metadata handler throws Failure first if one is set, then returns null when
                // headers are to come from the data, and otherwise returns Table; the last
                // connection handler always answers with Table.
                return new GetDataTask(new ConnectorQvxExecute(
                    connectionString => new QvxConnection() { TableHeadersReadyEvent = HeadersFromData ? new ManualResetEventSlim() : null },
                    (connection, statement) => Failure != null ? throw Failure : HeadersFromData ? null : Table,
                    StartGetData, connection => { }, null, connection => Table, token), new ExecuteInfo());
            }

            /// <summary>
            /// Returns at once with the shared collection and events, leaving the rows to a
            /// background task so the service can start reading while they are produced.
            /// </summary>
            private WriteDataInfo StartGetData(QvxConnection connection, BlockingCollection<object[]> rows, GetDataOptions options, CancellationToken token)
            {
                Options = options;
                var info = new WriteDataInfo() { RowCollection = rows, Token = token, GetRowsCompleteEvent = new ManualResetEventSlim(), GetDataCompleteEvent = new ManualResetEventSlim() };
                Task.Run(() =>
                {
                    // Blocks only when a test has set a Gate, which keeps this load active for the
                    // MaxActiveReloads test.
                    Gate?.Wait();
                    // Signals headers before any row is added; the event exists only when
                    // HeadersFromData is set.
                    connection.TableHeadersReadyEvent?.Set();
                    Rows.ForEach(row => rows.Add(row));
                    // Ends the collection so a consumer enumerating it stops after the last row
                    // instead of waiting for more.
                    rows.CompleteAdding();
                    info.GetDataCompleteEvent.Set();
                });
                return info;
            }
        }

        #endregion

        #region Hosting

        private readonly List<Server> servers = new List<Server>();

        private Connector.ConnectorClient Serve(MemoryTable source, GrpcConfigInfo config = null)
        {
            // The generic command handler echoes the command and its comma-joined parameters, so
            // getFields with T and x replies getFields:T,x.
            var service = new ConnectorGrpcService(request =>
            {
                var reply = new QvxReply();
                reply.OutputValues.Add(request.Command + ":" + string.Join(",", request.Parameters));
                return reply;
            }, config ?? new GrpcConfigInfo(), source.CreateGetDataTask);

            // Port 0 lets the system choose a free port; BoundPort holds the chosen one only after
            // Start.
            var server = new Server()
            {
                Services = { Connector.BindService(service) },
                Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) },
            };
            server.Start();
            // Tracked so Dispose can kill every server a test started.
            servers.Add(server);
            return new Connector.ConnectorClient(new Channel("127.0.0.1", server.Ports.First().BoundPort, ChannelCredentials.Insecure));
        }

        public void Dispose()
        {
            servers.ForEach(server => server.KillAsync().Wait());
        }

        /// <summary>
        /// Builds the request both test classes send; the statement defaults to the small table's
        /// name.
        /// </summary>
        internal static DataRequest Request(string statement = "T", FirstRowsOnly firstRowsOnly = null)
        {
            return new DataRequest()
            {
                Connection = new ConnectionInfo() { ConnectionString = "memory;" },
                SessionInfo = new SessionInfo() { User = "engine-user" },
                Parameters = new Parameters() { Statement = statement, FirstRowsOnly = firstRowsOnly },
            };
        }

        internal static async Task<(GetDataResponse Header, List<object[]> Rows)> Load(AsyncServerStreamingCall<DataChunk> call)
        {
            // The table header travels as a serialized GetDataResponse in a binary response
            // header, so it is read before any chunk and fixes the field count used to cut cells
            // into rows.
            var header = GetDataResponse.Parser.ParseFrom((await call.ResponseHeadersAsync).GetValueBytes("x-garvovex-getdata-bin"));
            var rows = new List<object[]>();
            var fieldCount = header.FieldInfo.Count;

            while (await call.ResponseStream.MoveNext())
            {
                var chunk = call.ResponseStream.Current;
                // Decodes the cell codes as the DataChunk message describes them.
                var n = 0;
                // Cells are laid out row after row, and a new row starts at every multiple of the
                // field count; because i restarts at zero for each chunk, this relies on each
                // chunk beginning on a row boundary.
                for (var i = 0; i < chunk.StringCodes.Count; i++)
                {
                    if (i % fieldCount == 0)
                        rows.Add(new object[fieldCount]);

                    var s = chunk.StringCodes[i];
                    // Each cell consumes one number code, even a string cell, and a number code of
                    // -2 consumes one more that holds the value itself.
                    var number = chunk.NumberCodes[n++];
                    // A string code of 0 or more indexes StringBucket, and -2 means an empty
                    // string, kept apart from null; otherwise the number code picks an inline
                    // value, a DoubleBucket index, or null. With two fields, StringCodes [-1, 0]
                    // and NumberCodes [-2, 7, -1] decode to the row {7, StringBucket[0]}.
                    rows[^1][i % fieldCount] = s >= 0 ? chunk.StringBucket[s] : s == -2 ? "" :
                        number == -2 ? chunk.NumberCodes[n++] : number >= 0 ? chunk.DoubleBucket[(int)number] : (object)null;
                }
            }
            return (header, rows);
        }

        private static QvxField Field(string name, QvxFieldType type, FieldAttrType format = FieldAttrType.Unknown, int nDec = 0)
        {
            return new QvxField() { FieldName = name, Type = type, FieldFormat = new FieldAttributes() { Type = format, nDec = nDec } };
        }

        private static MemoryTable SmallTable()
        {
            // One Integer field Id with the rows 1, 2 and 3 held as int; they come back decoded as
            // long.
            var source = new MemoryTable() { Table = new QvxDataTable() { TableName = "T", Fields = new[] { Field("Id", QvxFieldType.Integer) } } };
            source.Rows.AddRange(Enumerable.Range(1, 3).Select(i => new object[] { i }));
            return source;
        }

        #endregion

        #region Tests

        [Fact]
        public async Task GetMetaInfo_NamesTheDeveloper()
        {
            var info = await Serve(SmallTable()).GetMetaInfoAsync(new MetaInfoRequest());

            Assert.Equal("Garvovex", info.Developer);
            Assert.False(string.IsNullOrEmpty(info.Name));
        }

        /// <summary>
        /// The three cases vary the chunk size and the field optimization threshold, and the
        /// decoded rows must match in each.
        /// </summary>
        [Theory]
        [InlineData(1024 * 1024, 50)]
        [InlineData(2000, 0)]
        [InlineData(2000, 90)]
        public async Task GetData_SendsHeadersAndEveryRowForEachWriter(int dataChunkSize, int threshold)
        {
            var day = new DateTime(2024, 2, 29);
            var source = new MemoryTable()
            {
                Table = new QvxDataTable()
                {
                    TableName = "Orders",
                    Fields = new[]
                    {
                        Field("Name", QvxFieldType.Text),
                        Field("Count", QvxFieldType.Integer),
                        Field("Ratio", QvxFieldType.FloatingPoint),
                        Field("Price", QvxFieldType.FloatingPoint, FieldAttrType.FixedDec, 2),
                        Field("Day", QvxFieldType.FloatingPoint, FieldAttrType.Date),
                        Field("Span", QvxFieldType.FloatingPoint, FieldAttrType.Interval),
                        Field("DayText", QvxFieldType.Text, FieldAttrType.Date),
                    },
                },
            };
            var expected = new List<object[]>();
            // Row i mixes nulls and empty strings: i=90 has a null name and a null count, and i=31
            // has an empty name. For i=36 the name is name1, the count is null and the 36-hour
            // span is expected as 1.5 days.
            for (var i = 0; i < 1200; i++)
            {
                var name = i % 10 == 0 ? null : i % 10 == 1 ? "" : "name" + (i % 7);
                object count = i % 9 == 0 ? null : (object)(long)i;
                source.Rows.Add(new object[] { name, count, i * 0.5, i * 1.25, day.AddDays(i), TimeSpan.FromHours(i), day.AddDays(i).ToString("yyyy-MM-dd") });
                // Expected values are what the service should send: a DateTime as its OADate
                // double, a TimeSpan as days (i / 24.0), integers as long, and the Date-formatted
                // text field unchanged.
                expected.Add(new object[] { name, count, i * 0.5, i * 1.25, day.AddDays(i).ToOADate(), i / 24.0, day.AddDays(i).ToString("yyyy-MM-dd") });
            }

            var config = new GrpcConfigInfo() { DataChunkSize = dataChunkSize, DataFieldOptimizationThreshold = threshold };
            var (header, rows) = await Load(Serve(source, config).GetData(Request()));

            Assert.Equal("Orders", header.TableName);
            // Text maps to Ascii and FloatingPoint without a format maps to Real, while the text
            // field with a Date format keeps Date as its type; its semantic type, checked next, is
            // Text.
            Assert.Equal(new[] { FieldAttrType.Ascii, FieldAttrType.Integer, FieldAttrType.Real, FieldAttrType.FixedDec, FieldAttrType.Date, FieldAttrType.Interval, FieldAttrType.Date },
                header.FieldInfo.Select(field => field.FieldAttributes.Type));
            Assert.Equal(SemanticType.Text, header.FieldInfo[6].SemanticType);
            Assert.Equal(expected, rows);
        }

        [Fact]
        public async Task GetData_HandsFirstRowsOnlyToTheConnector()
        {
            var source = SmallTable();

            // Only the option handed over is checked; MemoryTable ignores the limit and still
            // feeds all three rows.
            await Load(Serve(source).GetData(Request(firstRowsOnly: new FirstRowsOnly() { HasValue = true, Value = 2 })));

            Assert.Equal(2, source.Options.RowLimit);
        }

        [Fact]
        public async Task GetData_TakesHeadersFromDataWhenMetadataIsNull()
        {
            var source = SmallTable();
            // The metadata handler now returns null, yet the header must still name Id, and the
            // int rows must arrive as long.
            source.HeadersFromData = true;

            var (header, rows) = await Load(Serve(source).GetData(Request()));

            Assert.Equal("Id", header.FieldInfo.Single().Name);
            Assert.Equal(new object[] { 1L, 2L, 3L }, rows.Select(row => row[0]));
        }

        [Fact]
        public async Task GetData_RejectsReloadsOverMaxActiveReloads()
        {
            var source = SmallTable();
            // An unset gate keeps the first load active until it is released.
            source.Gate = new ManualResetEventSlim();
            var client = Serve(source, new GrpcConfigInfo() { MaxActiveReloads = 1 });

            var first = client.GetData(Request());
            // This load's headers come from Table before the gated rows, so awaiting them makes
            // sure the first load is running before the second is tried.
            await first.ResponseHeadersAsync;
            var rejected = await Assert.ThrowsAsync<RpcException>(() => client.GetData(Request()).ResponseStream.MoveNext());
            // Released only after the rejection, so the first load counts as active throughout; it
            // must then still deliver all three rows.
            source.Gate.Set();

            Assert.Equal(StatusCode.ResourceExhausted, rejected.StatusCode);
            Assert.Equal(3, (await Load(first)).Rows.Count);
        }

        [Fact]
        public async Task GetData_FailingHandlerGivesInternalWithTheState()
        {
            var source = SmallTable();
            // Thrown by the metadata handler, this error must reach the client as Internal, with
            // the service's state at that point in the detail.
            source.Failure = new InvalidOperationException("no such table");

            var error = await Assert.ThrowsAsync<RpcException>(() => Serve(source).GetData(Request()).ResponseStream.MoveNext());

            Assert.Equal(StatusCode.Internal, error.StatusCode);
            Assert.Contains("state: GettingTableHeaders - no such table", error.Status.Detail);
        }

        [Theory]
        [InlineData(false, "<QvxReply><OutputValues><String>getFields:T,x</String></OutputValues></QvxReply>")]
        [InlineData(true, "getFields:T,x")]
        public async Task ExecuteGenericCommand_RepliesInXmlOrJson(bool asJson, string expected)
        {
            // An XML QvxRequest that the echo handler turns into getFields:T,x, returned wrapped
            // in QvxReply XML or, in JSON mode, as that text alone.
            var command = "<QvxRequest><Command>getFields</Command><Parameters><String>T</String><String>x</String></Parameters></QvxRequest>";

            var response = await Serve(SmallTable()).ExecuteGenericCommandAsync(new RawGenericCommand() { Command = command, AsJson = asJson });

            Assert.Equal(expected, response.Data);
        }

        [Fact]
        public async Task ExecuteGenericCommand_MalformedXmlGivesTheErrorText()
        {
            // An unclosed element makes the XML parse fail, and the reply is a JSON error whose
            // detail carries the parser's message.
            var response = await Serve(SmallTable()).ExecuteGenericCommandAsync(new RawGenericCommand() { Command = "<QvxRequest>" });

            Assert.StartsWith("{ \"success\": false, \"message\": \"Unknown error\", \"detailMessage\": \"", response.Data);
            Assert.Contains("Unexpected end of file", response.Data);
        }

        #endregion
    }
}
