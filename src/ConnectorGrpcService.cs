using System;
using System.Threading.Tasks;

using Google.Protobuf;
using Grpc.Core;
using Garvovex.Proto;

using IxroRa.Qvx.QvxLibrary.Logging;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// This is the GRPC service that the connector will expose via GRPC
    /// </summary>
    public class ConnectorGrpcService : Connector.ConnectorBase
    {
        // Create an instance of IConnectorQvxExecute and return it
        private Func<DataRequest, ServerCallContext, System.Threading.CancellationToken, GetDataTask> getDataTaskFactory;

        /// <summary>
        /// Generic Command Request - XML converted to QvxRequest and then handed off to the passed-in handler
        /// </summary>
        private Func<QvxRequest, QvxReply> genericCommandHandler;

        // Knobs, and knob tweaking process tracking
        private GrpcConfigInfo grpcConfigInfo;
        /// <summary>
        /// Shared by every GetData call on this instance and changed only while holding the lock on
        /// grpcConfigInfo.
        /// </summary>
        private int activeReloadCount = 0;
        /// <summary>
        /// Read without taking the lock, so the value can lag behind a concurrent increment or
        /// decrement.
        /// </summary>
        public int ActiveReloadCount { get => activeReloadCount; }

        /// <summary>
        /// Constructor - pass in lambdas that customer is using
        /// </summary>
        /// <param name="genericCommandHandler"></param>
        /// <param name="grpcConfigInfo"></param>
        /// <param name="getDataTaskFactory"></param>
        public ConnectorGrpcService(Func<QvxRequest, QvxReply> genericCommandHandler, GrpcConfigInfo grpcConfigInfo,
            Func<DataRequest, ServerCallContext, System.Threading.CancellationToken, GetDataTask> getDataTaskFactory)
        {
            this.getDataTaskFactory = getDataTaskFactory;
            this.genericCommandHandler = genericCommandHandler;
            this.grpcConfigInfo = grpcConfigInfo;
        }

        /// <summary>
        /// Return the connectors meta information. Name, version and developer.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public async override Task<MetaInfo> GetMetaInfo(MetaInfoRequest request, ServerCallContext context)
        {
            GetConnectorInfo(out string connectorName, out string version);
            return await Task.FromResult(new MetaInfo()
            {
                Name = connectorName,
                Version = version,
                Developer = "Garvovex",
            });
        }

        /// <summary>
        /// The most important method, this is the main one that handles getting data.
        /// </summary>
        /// <param name="request">request parameters - data request, connection, etc.</param>
        /// <param name="responseStream">stream that can be used to send data back</param>
        /// <param name="context">GRPC context for the stream</param>
        /// <returns></returns>
        public override async Task GetData(DataRequest request, IServerStreamWriter<DataChunk> responseStream, ServerCallContext context)
        {
            GetDataTask getDataTask = null;
            QvxConnection connection = null;
            bool disconnectCalled = false;

            EngineCallContext engineCallContext = null;

            // The check and the increment happen under one lock, so two calls cannot both pass
            // when one slot is left. A MaxActiveReloads of zero or less disables the limit.
            lock (grpcConfigInfo)
            {
                if (grpcConfigInfo.MaxActiveReloads > 0 && activeReloadCount >= grpcConfigInfo.MaxActiveReloads)
                {
                    // The rejection is thrown before the increment and outside the try, so the
                    // finally block never decrements for a rejected call. Leaving the lock
                    // statement by an exception still releases the lock. Moving this block inside
                    // the try would make the finally decrement for calls that were never counted.
                    ThrowGetDataRejection(request, context);
                }

                ++activeReloadCount;
            }

            try
            {
                engineCallContext = GrpcServiceUtils.GetEngineCallContext(request, context);

                QvxLogger.Debug("reload-intialize", engineCallContext);

                // The factory receives the call's own cancellation token, so the created task can
                // observe a client cancel.
                getDataTask = getDataTaskFactory(request, context, context.CancellationToken);

                if (getDataTask == null)
                    throw new NullReferenceException("The GetDataTask creation returned null");

                QvxLogger.Info("reload-start", engineCallContext, AdditionalInfoHelper.GetReloadInfo(getDataTask.ExecuteInfo));

                IConnectorQvxExecute myQvxData = getDataTask.ConnectorQvxExecute;

                getDataTask.ExecuteInfo.StartTime = DateTime.UtcNow;
                getDataTask.ExecuteInfo.Result = ExecuteResult.Incomplete;

                // Each stage is recorded before it runs. ThrowGetDataError reports this state, so
                // a failure names the stage it happened in.
                getDataTask.ExecuteInfo.State = ExecuteState.IntializeConnection;

                // Stored as received, before the user and password are appended below, so this
                // value does not include those credentials.
                getDataTask.ExecuteInfo.ConnectionString = request.Connection.ConnectionString;
                getDataTask.ExecuteInfo.SelectStatement = request.Parameters.Statement;

                // Add Username and Password to the connection string, if needed
                string newConnectionString = request.Connection.ConnectionString;
                if (!string.IsNullOrWhiteSpace(request.Connection.User))
                {
                    // Pairs are appended with no separator in front, so the incoming string must
                    // already end with ";". For example, "Host=db;" and user "bob" give
                    // "Host=db;UserId=bob;".
                    newConnectionString += $"UserId={request.Connection.User};";
                }
                if (!string.IsNullOrWhiteSpace(request.Connection.Password))
                {
                    newConnectionString += $"Password={request.Connection.Password};";
                }

                // Establish connection and get data from customer
                connection = myQvxData.Connect(newConnectionString);
                // Attached before any metadata or data call, so logging through
                // connection.CallContext, as below, carries the engine's call context.
                connection.CallContext = engineCallContext;

                // Log the request.SessionInfo.User value to aid with QDC debugging.
                if (request.SessionInfo.User != null)
                {
                    QvxLogger.Info($"request.SessionInfo.User = {request.SessionInfo.User}", connection.CallContext);
                }

                getDataTask.ExecuteInfo.State = ExecuteState.GettingTableHeaders;
                var tableMetadata = myQvxData.GetTableMetadata(connection, request.Parameters.Statement);

                System.Collections.Generic.List<Garvovex.Proto.FieldInfo> fieldInfos = null;

                // Headers come from statement metadata only when it lists at least one field.
                // Otherwise they are read from the data after StartGetData.
                if ((tableMetadata != null) && (tableMetadata.Fields != null) && (tableMetadata.Fields.Length > 0))
                {
                    QvxLogger.Info($"Retrieved headers from metadata", engineCallContext, AdditionalInfoHelper.GetReloadInfo(getDataTask.ExecuteInfo));
                    // SendHeaders writes gRPC response headers, which can be sent only once and
                    // before any streamed message. At most one of the two SendHeaders calls runs,
                    // and both come before WriteRows.
                    fieldInfos = await SendHeaders(getDataTask, context, tableMetadata);
                }

                WriteDataInfo startGetDataArgs = myQvxData.StartGetData(connection, getDataTask.SourceDataRows,
                    new GetDataOptions()
                    {
                        RowLimit = request.Parameters.FirstRowsOnly != null && request.Parameters.FirstRowsOnly.HasValue ? request.Parameters.FirstRowsOnly.Value : -1
                    });

                if (fieldInfos == null)
                {
                    getDataTask.ExecuteInfo.State = ExecuteState.GettingTableHeaders;

                    // Wait for the data version of the headers to be read - these can be different then the metadata versions
                    connection.TableHeadersReadyEvent?.Wait();

                    tableMetadata = myQvxData.GetTableMetadata(connection);
                    if (tableMetadata != null)
                    {
                        QvxLogger.Info($"Retrieved headers from data", engineCallContext, AdditionalInfoHelper.GetReloadInfo(getDataTask.ExecuteInfo));
                        fieldInfos = await SendHeaders(getDataTask, context, tableMetadata);
                    }
                }

                // An exception recorded while headers were produced stops the reload before any
                // rows are sent. The catch below turns it into an RpcException.
                if (connection.Exception != null)
                {
                    getDataTask.ExecuteInfo.Error = connection.Exception.GetBaseException().Message;
                    getDataTask.Exception = connection.Exception;
                    throw connection.Exception; // This exception will be handled by the catch statement
                }

                // Neither metadata nor data yielded headers, and rows cannot be written without
                // field definitions.
                if (fieldInfos == null)
                {
                    getDataTask.ExecuteInfo.Error = "unable to retrieve headers for table";
                    throw new ApplicationException(getDataTask.ExecuteInfo.Error);
                }

                getDataTask.ExecuteInfo.State = ExecuteState.GettingRows;

                // Rows are written against the same field list that was sent in the headers.
                var dataChunkWriter = new DataChunkWriter(fieldInfos, grpcConfigInfo, engineCallContext);
                WriteRowInfo rowInfo = await dataChunkWriter.WriteRows(responseStream, startGetDataArgs.RowCollection, startGetDataArgs.Token);

                myQvxData.EndGetData();

                // Wait until the customers GetDataWorker is complete (that is their data gathering function
                // - there can be a lag from the end of the row transfers to when their function is complete)
                startGetDataArgs.GetDataCompleteEvent.Wait();

                // A cancelled transfer skips this check, so a cancelled reload ends as Aborted
                // even if the connection recorded an exception.
                if (!rowInfo.Cancelled)
                {
                    // Check for connection exceptions
                    if (connection.Exception != null)
                    {
                        getDataTask.ExecuteInfo.Error = connection.Exception.GetBaseException().Message;
                        getDataTask.Exception = connection.Exception;
                        throw connection.Exception; // This exception will be handled by the catch statement
                    }
                }

                getDataTask.ExecuteInfo.Progress.BytesRead = rowInfo.BytesLoaded;
                getDataTask.ExecuteInfo.Progress.RowsRead = rowInfo.TotalRows;
                getDataTask.ExecuteInfo.State = ExecuteState.RowsSent;

                // Disconnect for cleanup - this is also done in the finally block in case the code exits early
                myQvxData.Disconnect(connection);
                // Marks the connection as closed so the finally block does not disconnect it a
                // second time.
                disconnectCalled = true;

                if (!rowInfo.Cancelled)
                {
                    // Checked only after disconnecting, so the connection is released before the
                    // rethrow. A cancelled reload ignores it.
                    if (getDataTask.Exception != null)
                        throw getDataTask.Exception; // This will cause our thread to terminate with a server error
                }

                // Log the final reload as complete. If there isn't some exception we actually made it to the end
                getDataTask.ExecuteInfo.State = ExecuteState.Complete;
                getDataTask.ExecuteInfo.Result = rowInfo.Cancelled ? ExecuteResult.Aborted : ExecuteResult.Success;
                getDataTask.ExecuteInfo.EndTime = DateTime.UtcNow;
            }
            catch (Exception e) // Caught Reload Exception
            {
                // ThrowGetDataError always throws, so this catch never completes normally, and the
                // error reaches the client as an Internal RpcException.
                if (getDataTask != null)
                    getDataTask.ExecuteInfo.Result = ExecuteResult.Error;

                ThrowGetDataError(getDataTask, context,
                    engineCallContext != null ? engineCallContext : EngineCallContext.UnavailableEngineCallContext,
                    e);
            }
            finally
            {
                // Exceptions here are logged and swallowed. An exception thrown from a finally
                // block would replace the RpcException from the catch, or fail a reload that
                // already succeeded.
                try
                {
                    lock (grpcConfigInfo)
                    {
                        // Runs for every call that passed admission, pairing with the increment
                        // above.
                        --activeReloadCount;
                    }

                    /*
                     * Write Summary Log
                    */
                    QvxLogger.Info("reload-end",
                        engineCallContext != null ? engineCallContext : EngineCallContext.UnavailableEngineCallContext,
                        getDataTask != null ? AdditionalInfoHelper.GetReloadSummaryInfo(getDataTask.ExecuteInfo) : null);

                    /*
                     * Cleanup Memory
                    */
                    if (getDataTask != null)
                    {
                        // Disconnect if not already done
                        if (!disconnectCalled)
                        {
                            // connection is still null when the failure came before Connect
                            // returned.
                            getDataTask.ConnectorQvxExecute.Disconnect(connection);
                            connection = null;
                        }

                        // Summary sees the final ExecuteInfo, including the Result set on success
                        // or in the catch, before the task is disposed.
                        getDataTask.ConnectorQvxExecute.Summary(getDataTask.ExecuteInfo);
                        getDataTask.Dispose();
                        getDataTask = null;
                    }
                }
                catch (Exception e) // Error while disconnecting/cleaning-up
                {
                    QvxLogger.Error("Error in GetData during cleanup. Client can treat this as success.", e);
                }
            }
        }

        /// <summary>
        /// This method handles Generic Commands - this is used to query the connector and the data source it is connected to.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public async override Task<GenericCommandResponse> ExecuteGenericCommand(RawGenericCommand request, ServerCallContext context)
        {
            // Every failure is returned as a JSON error body in Data rather than as a gRPC error.
            // This covers bad XML, a handler exception, or an empty OutputValues in JSON mode, and
            // applies even when XML was requested.
            var doc = new System.Xml.XmlDocument();

            string result = null;

            try
            {
                doc.LoadXml(request.Command);
                var reply = genericCommandHandler(new QvxRequest(doc));

                if (request.AsJson)
                {
                    // JSON mode returns only the first output value, so the handler must put the
                    // whole JSON document there.
                    result = reply.OutputValues[0];
                }
                else
                {
                    // The XmlTextWriter is disposed before sw.ToString(), so its buffered output
                    // is flushed into the StringWriter.
                    using (var sw = new System.IO.StringWriter())
                    {
                        using (var xw = new System.Xml.XmlTextWriter(sw))
                        {
                            reply.GenerateXML(xw);
                        }

                        result = sw.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                string errorMessage = e.GetBaseException().Message;
                // Serializing the message as a JSON string escapes it, so a double quote in the
                // message appears as \" and cannot break the surrounding object.
                result = "{ \"success\": false, \"message\": \"Unknown error\", \"detailMessage\": " + System.Text.Json.JsonSerializer.Serialize(errorMessage) + " }";
                QvxLogger.Error("Error executing command", e);
            }

            return await Task.FromResult(new GenericCommandResponse() { Data = result });
        }

        /// <summary>
        /// Convert the QVX Field information to GRPC Field information
        /// </summary>
        /// <param name="qvxDataTable"></param>
        /// <returns></returns>
        private System.Collections.Generic.List<Garvovex.Proto.FieldInfo> GetFieldMetadata(QvxDataTable qvxDataTable)
        {
            var qvxFields = new System.Collections.Generic.List<Garvovex.Proto.FieldInfo>();
            // Order follows qvxDataTable.Fields, and the same list is both sent as headers and
            // used for writing rows.
            foreach (var qvxField in qvxDataTable.Fields)
            {
                Garvovex.Proto.SemanticType semanticType;
                // Field type, format type and decimal count together select both the gRPC type and
                // the semantic type.
                var fieldType = QvxUtil.GetGrpcFieldType(qvxField.Type, qvxField.FieldFormat.Type, qvxField.FieldFormat.nDec, out semanticType);

                qvxFields.Add(new Garvovex.Proto.FieldInfo()
                {
                    Name = qvxField.FieldName,
                    FieldAttributes = new Garvovex.Proto.FieldAttributes()
                    {
                        Type = fieldType,
                    },
                    SemanticType = semanticType
                });
            }

            return qvxFields;
        }

        /// <summary>
        /// Transmit the headers (list of fields) as GRPC field information.
        /// </summary>
        /// <param name="getDataTask"></param>
        /// <param name="context"></param>
        /// <param name="qvxDataTable"></param>
        /// <returns></returns>
        private async Task<System.Collections.Generic.List<Garvovex.Proto.FieldInfo>> SendHeaders(GetDataTask getDataTask, ServerCallContext context, QvxDataTable qvxDataTable)
        {
            getDataTask.ExecuteInfo.State = ExecuteState.SendingTableHeaders;

            var fieldInfos = GetFieldMetadata(qvxDataTable);

            // Send the headers and capture the result (the number of headers transmitted)
            int headersCount = await SendHeaderData(context, fieldInfos, qvxDataTable.TableName);

            // The number of fields actually placed in the header message.
            getDataTask.ExecuteInfo.ColumnCount = headersCount;

            getDataTask.ExecuteInfo.State = ExecuteState.TableHeadersSent;

            // Return the FieldInfo for the number of headers transmitted
            return fieldInfos;
        }

        /// <summary>
        /// Transmit the headers (list of fields) as GRPC field information.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fieldInfos"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private async Task<int> SendHeaderData(ServerCallContext context, System.Collections.Generic.IEnumerable<Garvovex.Proto.FieldInfo> fieldInfos, string tableName)
        {
            var data = new Garvovex.Proto.GetDataResponse();

            // Send GetDataResponse headers
            data.TableName = tableName;

            data.FieldInfo.AddRange(fieldInfos);

            Metadata headers = new Metadata();
            // gRPC metadata keys ending in "-bin" carry binary values, and Grpc.Core rejects a
            // byte array under any other key. The value is the serialized GetDataResponse holding
            // the table name and fields.
            headers.Add("x-garvovex-getdata-bin", data.ToByteArray());

            await context.WriteResponseHeadersAsync(headers);

            return data.FieldInfo.Count;
        }

        /// <summary>
        /// If an exception occurs during a GetData call, this will throw a new RpcException with the appropriate state info/error message.
        /// </summary>
        /// <param name="getDataTask"></param>
        /// <param name="context"></param>
        /// <param name="engineCallContext"></param>
        /// <param name="exception"></param>
        private void ThrowGetDataError(GetDataTask getDataTask, ServerCallContext context, EngineCallContext engineCallContext, Exception exception)
        {
            // Only the innermost exception's message reaches the client; the full exception goes
            // to the log.
            var errorMessage = exception.GetBaseException().Message;
            var executeState = getDataTask != null ?
                getDataTask.ExecuteInfo.State : ExecuteState.NotStarted;

            string exceptionErrorMessage = $"Error loading data - state: {executeState} - {errorMessage}";

            // Build an additional info dictionary to log the error
            var additionalInfo = new System.Collections.Generic.Dictionary<string, string>();
            // Every reload failure maps to StatusCode.Internal, whatever the exception type.
            var status = new Status(StatusCode.Internal, exceptionErrorMessage);

            additionalInfo.Add("ExecuteState", executeState.ToString());
            additionalInfo.Add("gRPC StatusCode", status.StatusCode.ToString());

            QvxLogger.Error("reload-error exception details:", engineCallContext, exception, additionalInfo);

            // Client is on the receiving end, so send it the status and error message
            throw new RpcException(status, exceptionErrorMessage);
        }

        /// <summary>
        /// If the active reload threshold has been hit, this will cause a new RpcException about the rejection.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        private void ThrowGetDataRejection(DataRequest request, ServerCallContext context)
        {
            // Called while the lock on grpcConfigInfo is held, and it always throws.
            string errorMessage = $"GetData rejected. The connector has already reach the max number of active reloads: {grpcConfigInfo.MaxActiveReloads}";

            // ResourceExhausted separates a capacity rejection from reload failures, which use
            // Internal.
            var status = new Status(StatusCode.ResourceExhausted, errorMessage);

            // Build an additional info dictionary to log the error
            var additionalInfo = new System.Collections.Generic.Dictionary<string, string>();
            additionalInfo.Add("ExecuteState", ExecuteState.NotStarted.ToString());
            additionalInfo.Add("gRPC StatusCode", status.StatusCode.ToString());

            var exception = new RpcException(status, errorMessage);

            // Log the rejection
            QvxLogger.Error("reload-rejected:", GrpcServiceUtils.GetEngineCallContext(request, context), exception, additionalInfo);

            // Client is on the receiving end, so send it the status and error message
            throw exception;
        }

        /// <summary>
        /// Return the connectors name/and version.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="version"></param>
        private void GetConnectorInfo(out string name, out string version)
        {
            name = "unknown";
            version = "0";

            try
            {
                // GetEntryAssembly can return null when the process was started from unmanaged
                // code, and the empty catch then keeps the defaults. If Name was read before a
                // later step failed, name keeps it while version stays "0".
                var myAssembly = System.Reflection.Assembly.GetEntryAssembly();
                var assemblyName = myAssembly.GetName();

                name = assemblyName.Name;
                version = assemblyName.Version.ToString();
            }
            catch { }
        }
    }
}
