/*
 * Serves data loads and generic commands from CSV files in one folder. A load runs GetTable in the
 * metadata step, which stores the table in a variable captured by CreateGetDataTask's lambdas.
 * StartGetData then reads the rows of that same table on a worker task into a buffer that the
 * caller drains. Field types come from the first data row, and later cells are parsed to the type
 * their column was given. File names go through GetPath, so only files directly in the folder are
 * read.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Proto;
using Grpc.Core;

namespace IxroRa.Qvx.QvxLibrary.Example
{
    /// <summary>
    /// Data handlers over a folder of CSV files. A statement is a file name; its first line holds
    /// the field names, comma separated and not quoted, and the first data row gives each field's
    /// type: integer, floating point, yyyy-MM-dd date, else text. An empty cell is null.
    /// </summary>
    public class CsvConnector
    {
        private const string DateFormat = "yyyy-MM-dd";

        private readonly string folder;

        public CsvConnector(string folder)
        {
            // The full path with no trailing separator compares equal to what
            // Path.GetDirectoryName returns in FolderFileHostingProvider.GetPath.
            this.folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        }

        #region Data load

        /// <summary>
        /// Creates the task for one data load, with the token that cancels it.
        /// </summary>
        public GetDataTask CreateGetDataTask(DataRequest request, ServerCallContext context, CancellationToken token)
        {
            // Shared by the metadata and data lambdas: the statement step must run before the data
            // step, or StartGetData works on a null table.
            QvxDataTable table = null;

            // The connection string is not used; each load gets a fresh QvxConnection, and
            // disconnecting does nothing.
            return new GetDataTask(new ConnectorQvxExecute(
                connectionString => new QvxConnection(),
                (connection, statement) => table = GetTable(statement),
                (connection, rows, options, cancellationToken) => StartGetData(connection, table, rows, options, cancellationToken),
                connection => { },
                null,
                null,
                token), new ExecuteInfo());
        }

        private QvxDataTable GetTable(string statement)
        {
            // Reads only the header and the first data row, so sampling the types costs two lines
            // whatever the file size.
            var lines = File.ReadLines(GetPath(statement)).Take(2).ToArray();
            var sample = lines.Length > 1 ? lines[1].Split(',') : new string[0];

            return new QvxDataTable()
            {
                TableName = statement,
                Fields = lines[0].Split(',').Select((name, i) => GetField(name, i < sample.Length ? sample[i] : "")).ToArray(),
            };
        }

        private static QvxField GetField(string name, string sample)
        {
            var field = new QvxField() { FieldName = name, Type = QvxFieldType.FloatingPoint };

            // Checks run from strictest to loosest: "42" parses as long and becomes Integer, "4.2"
            // fails that and becomes Real, a yyyy-MM-dd cell fails both number checks and becomes
            // Date, and anything else, including an empty cell, becomes Text. Real and Date keep
            // the FloatingPoint type set above.
            if (long.TryParse(sample, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                field.Type = QvxFieldType.Integer;
                field.FieldFormat.Type = FieldAttrType.Integer;
            }
            else if (double.TryParse(sample, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                field.FieldFormat.Type = FieldAttrType.Real;
            }
            else if (DateTime.TryParseExact(sample, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                field.FieldFormat.Type = FieldAttrType.Date;
            }
            else
            {
                field.Type = QvxFieldType.Text;
                field.FieldFormat.Type = FieldAttrType.Ascii;
            }
            return field;
        }

        private static object GetValue(string cell, QvxField field)
        {
            // An empty cell gives null for every type, before any parse is tried.
            if (cell.Length == 0)
                return null;

            // Parses by the sampled format; a later cell that does not fit it throws, and
            // StartGetData turns that into a failed load.
            switch (field.FieldFormat.Type)
            {
                case FieldAttrType.Integer:
                    return long.Parse(cell, CultureInfo.InvariantCulture);
                case FieldAttrType.Real:
                    return double.Parse(cell, CultureInfo.InvariantCulture);
                case FieldAttrType.Date:
                    return DateTime.ParseExact(cell, DateFormat, CultureInfo.InvariantCulture);
                default:
                    return cell;
            }
        }

        /// <summary>
        /// Adds the rows of the table from a worker task, up to the row limit (-1: all rows). An
        /// error is handed on in the connection, which fails the load.
        /// </summary>
        private WriteDataInfo StartGetData(QvxConnection connection, QvxDataTable table, BlockingCollection<object[]> rows, GetDataOptions options, CancellationToken token)
        {
            var writeDataInfo = new WriteDataInfo()
            {
                RowCollection = rows,
                Token = token,
                GetRowsCompleteEvent = new ManualResetEventSlim(),
                GetDataCompleteEvent = new ManualResetEventSlim(),
            };

            // The returned WriteDataInfo reaches the caller while rows are still being added to
            // the shared buffer.
            Task.Run(() =>
            {
                try
                {
                    // Skip(1) drops the header line; empty lines are dropped before the limit, so
                    // they don't count against it.
                    var lines = File.ReadLines(GetPath(table.TableName)).Skip(1).Where(line => line.Length > 0);
                    if (options.RowLimit >= 0)
                    {
                        // A limit of 5 takes the first five non-empty data rows; any negative
                        // limit keeps all rows.
                        lines = lines.Take((int)options.RowLimit);
                    }

                    foreach (var line in lines)
                    {
                        var cells = line.Split(',');
                        // Each row has one value per field: missing trailing cells become null and
                        // extra cells are ignored. Add throws once the token is cancelled.
                        rows.Add(table.Fields.Select((field, i) => i < cells.Length ? GetValue(cells[i], field) : null).ToArray(), token);
                    }
                }
                catch (Exception e)
                {
                    // Covers parse errors, missing files and cancellation alike; the exception is
                    // left on the connection, not thrown on this worker.
                    connection.Exception = e;
                }
                finally
                {
                    // Runs on success and failure, so a consumer waiting on the buffer always
                    // stops.
                    rows.CompleteAdding();
                    writeDataInfo.GetDataCompleteEvent.Set();
                }
            });

            return writeDataInfo;
        }

        #endregion

        #region Generic commands

        /// <summary>
        /// Answers getInfo, getDataSources, getDatabases, getTables and getFields (with the table
        /// as parameter) with JSON in OutputValues[0].
        /// </summary>
        public QvxReply ExecuteGenericCommand(QvxRequest request)
        {
            QvDataContractResponse response;

            switch (request.Command)
            {
                case "getInfo":
                    response = new Info() { qMessage = "CSV files in " + folder };
                    break;
                case "getDataSources":
                    response = new QvDataContractDatasourcesListResponse() { Datasources = new[] { new DataSource() { Id = folder, Name = folder } } };
                    break;
                case "getDatabases":
                    response = new QvDataContractDatabaseListResponse() { qDatabases = new[] { new Database() { qName = folder } } };
                    break;
                case "getTables":
                    response = new QvDataContractTableListResponse()
                    {
                        qTables = Directory.GetFiles(folder, "*.csv").Select(path => new QvxTable() { TableName = Path.GetFileName(path) }).ToList(),
                    };
                    break;
                case "getFields":
                    response = new QvDataContractFieldListResponse() { qFields = GetTable(request.Parameters[0]).Fields };
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + request.Command);
            }

            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(response.GetType()).WriteObject(stream, response);

                var reply = new QvxReply();
                reply.OutputValues.Add(Encoding.UTF8.GetString(stream.ToArray()));
                return reply;
            }
        }

        #endregion

        private string GetPath(string fileName)
        {
            // A name such as ../a.csv or sub/a.csv resolves outside the folder itself, so GetPath
            // gives null and this throws instead.
            return FolderFileHostingProvider.GetPath(folder, fileName) ?? throw new FileNotFoundException("No such file in the folder: " + fileName);
        }
    }
}
