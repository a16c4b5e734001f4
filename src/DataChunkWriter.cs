/*
 * Turns rows taken from a blocking collection into protobuf DataChunk messages and streams them to
 * a gRPC server stream. The constructor picks one writer per field from its declared type; each
 * writer appends one cell to a DataChunkWorkingSet of string and number code lists and, for reals,
 * money, dates and intervals, writes the value straight into the current chunk's DoubleBucket.
 * WriteRows packages the working set into the chunk when a row target or an estimated size is
 * reached, starts sending it while the next chunk fills, and recycles the sent chunk once its
 * write completes. The first size-triggered chunk also sets the row target and decides which
 * columns reuse repeated strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxroRa.Qvx.QvxLibrary.Logging;
using Garvovex.Proto;
using Google.Protobuf.Collections;

namespace IxroRa.Qvx.QvxLibrary
{

    public class DataChunkWriter
    {
        /// <summary>
        /// Starts with a fresh DataChunk; the other constructor lets the caller supply the first
        /// chunk to fill.
        /// </summary>
        public DataChunkWriter(List<FieldInfo> fieldInfos, GrpcConfigInfo grpcConfigInfo, EngineCallContext engineCallContext) : this(new DataChunk(), fieldInfos, grpcConfigInfo, engineCallContext)
        {
        }
        public DataChunkWriter(DataChunk chunk, List<FieldInfo> fieldInfos, GrpcConfigInfo grpcConfigInfo, EngineCallContext engineCallContext)
        {
            _engineCallContext = engineCallContext;
            _chunk = chunk;
            _fieldInfos = fieldInfos;

            _dataChunkSize = grpcConfigInfo.DataChunkSize;
            _dataFieldOptimizationThreshold = grpcConfigInfo.DataFieldOptimizationThreshold;

            // The threshold is a percent; zero or less turns string reuse off for every column,
            // and the per-column maps are then never created.
            _optimizeBuckets = _dataFieldOptimizationThreshold > 0;

            _fieldCount = fieldInfos.Count;
            // For example, 500 rows of 4 fields gives 2000 preallocated code slots.
            _cellsPerChunk = _rowsPerChunk * _fieldCount;

            // _dataChunkWorkingSet is a mutable struct held in a field, so these calls change the
            // field itself; copying it into a local would send later changes to the copy.
            _dataChunkWorkingSet.Init(_cellsPerChunk);

            if(_optimizeBuckets)
            {
                _fieldStringBucketIndexMap = new List<Dictionary<string, int>>();
                _optimizeFieldBucket = new List<bool>(_fieldCount);

                // Every column starts with reuse on; the first size sample may turn individual
                // columns off.
                fieldInfos.ForEach((fi) => {
                    _fieldStringBucketIndexMap.Add(new Dictionary<string, int>());
                    _optimizeFieldBucket.Add(true);
                });
            }

            // Values in a row are dispatched by position, so each row is expected to hold one
            // value per field in the same order as fieldInfos.
            _fieldWriteMap = new List<Action<object, int>>(_fieldCount);

            fieldInfos.ForEach((fi) => {
                // Checked in this order: Ascii, Integer, Real, FixedDec, then Time, Date or
                // Timestamp and Interval only when the semantic type is Values; anything else,
                // including a date type with another semantic type, is written as its ToString
                // text.
                if(IsStringType(fi.FieldAttributes.Type))
                {
                    _fieldWriteMap.Add(WriteStringField);
                }
                else if(IsIntegerType(fi.FieldAttributes.Type))
                {
                    _fieldWriteMap.Add(WriteIntField);
                }
                else if(IsDoubleType(fi.FieldAttributes.Type))
                {
                    _fieldWriteMap.Add(WriteDoubleField);
                }
                else if(IsMoneyType(fi.FieldAttributes.Type))
                {
                    _fieldWriteMap.Add(WriteMoneyDoubleField);
                }
                else if(IsDateTimeDoubleType(fi.FieldAttributes.Type, fi.SemanticType))
                {
                    _fieldWriteMap.Add(WriteDateTimeDoubleField);
                }
                else if(IsTimeSpanDoubleType(fi.FieldAttributes.Type, fi.SemanticType))
                {
                    _fieldWriteMap.Add(WriteTimeSpanDoubleField);
                }
                else
                {
                    _fieldWriteMap.Add(WriteStringField);
                }
            });
            
            // Clears the reuse maps; it runs again for every new chunk because the indices stored
            // in them point into that chunk's string bucket.
            InitializeDataChunk();
        }

        // Represents the chunk data object Write* methods will append to.
        public DataChunk Chunk { get { return _chunk; } }

        // Create a new outbound chunk to make it ready for appending.
        public void CreateNextChunk()
        {
            lock (_chunk)
            {
                // Takes the chunk emptied by RecycleChunk when one is waiting, otherwise
                // allocates; clearing _recycledChunk ensures the same object is not handed out
                // twice.
                _chunk = _recycledChunk != null ? _recycledChunk : new DataChunk();

                _recycledChunk = null;

                InitializeDataChunk();
            }
        }

        public void WriteIntField(object field, int columnIndex)
        {
            if (field != null)
            {
                // An integer takes two NumberCodes entries, a -2 marker followed by the value
                // itself (see AddIntValue); null writes -1 in both code lists.
                _dataChunkWorkingSet.AddIntValue(Convert.ToInt64(field));
            }
            else
            {
                _dataChunkWorkingSet.AddCodeIndex(-1, -1L);
            }

        }

        // See WriteMoneyDoubleField as this code needs to be the same
        public void WriteDoubleField(object field, int columnIndex)
        {
            // The number code is the value's index in the chunk's DoubleBucket, or -1 for null;
            // with three doubles already in the bucket, the next value gets code 3.
            int doubleIndex = -1;

            if (field != null)
            {
                doubleIndex = _chunk.DoubleBucket.Count;

                _chunk.DoubleBucket.Add(Convert.ToDouble(field));
            }

            _dataChunkWorkingSet.AddCodeIndex(-1, doubleIndex);
        }

        // See WriteDoubleField as this code needs to be the same
        public void WriteMoneyDoubleField(object field, int columnIndex)
        {
            int doubleIndex = -1;

            if (field != null)
            {
                doubleIndex = _chunk.DoubleBucket.Count;

                _chunk.DoubleBucket.Add(Convert.ToDouble(field));
            }

            _dataChunkWorkingSet.AddCodeIndex(-1, doubleIndex);
        }

        public void WriteDateTimeDoubleField(object field, int columnIndex)
        {
            int doubleIndex = -1;

            if (field is DateTime)
            {
                doubleIndex = _chunk.DoubleBucket.Count;

                var dateTimeValue = (DateTime)field;

                // Dates before year 100 cannot be converted by ToOADate, count the days from the OLE date zero instead.
                if (dateTimeValue.Date.Year < 100)
                {
                    // The difference is truncated to whole days and negated, so a date N days
                    // before the OLE zero date is stored as -N and its time of day is dropped.
                    DateTime DateZero18991230 = DateTime.ParseExact("12/30/1899", "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    var span = DateZero18991230 - dateTimeValue;
                    double corrected = span.Days * -1;

                    _chunk.DoubleBucket.Add(corrected);
                }
                else
                {
                    _chunk.DoubleBucket.Add(dateTimeValue.ToOADate());
                }
            }
            else if (field is string)
            {
                string fieldString = field as string;
                if (!String.IsNullOrEmpty(fieldString))
                {
                    doubleIndex = _chunk.DoubleBucket.Count;

                    _chunk.DoubleBucket.Add(Convert.ToDouble(field));
                }
            }
            else if (field is TimeSpan)
            {
                doubleIndex = _chunk.DoubleBucket.Count;

                // For example, a 12-hour interval is stored as 0.5.
                _chunk.DoubleBucket.Add(((TimeSpan)field).TotalDays);
            }
            else if (field != null)
            {
                doubleIndex = _chunk.DoubleBucket.Count;

                _chunk.DoubleBucket.Add(Convert.ToDouble(field));
            }

            _dataChunkWorkingSet.AddCodeIndex(-1, doubleIndex);
        }

        public void WriteTimeSpanDoubleField(object field, int columnIndex)
        {
            int doubleIndex = -1;

            if (field is TimeSpan)
            {
                doubleIndex = _chunk.DoubleBucket.Count;

                _chunk.DoubleBucket.Add(((TimeSpan)field).TotalDays);
            }
            else if (field != null)
            {
                doubleIndex = _chunk.DoubleBucket.Count;

                _chunk.DoubleBucket.Add(Convert.ToDouble(field));
            }

            _dataChunkWorkingSet.AddCodeIndex(-1, doubleIndex);
        }

        public void WriteStringField(object field, int columnIndex)
        {
            // String codes are an index into the chunk's string bucket, -1 for null and -2 for an
            // empty string; the number code for a string cell is always -1.
            int stringIndex = -1;
            long stringCode = -1;

            if (field != null)
            {
                string fieldString = field.ToString();

                if (!String.IsNullOrEmpty(fieldString))
                {
                    int bucketIndex = -1;

                    // With reuse on for this column, a value already seen in the current chunk
                    // takes its earlier index; on a miss TryGetValue leaves 0 in bucketIndex, so
                    // it has to be set back to -1 to mean not found.
                    if (_optimizeBuckets
                        && _optimizeFieldBucket[columnIndex]
                        && !_fieldStringBucketIndexMap[columnIndex].TryGetValue(fieldString, out bucketIndex)
                        )
                    {
                        bucketIndex = -1;
                    }

                    if (bucketIndex == -1)
                    {
                        // A new value takes the next position in the working string list, which
                        // PackageDataChunk appends to the chunk's emptied StringBucket, so the
                        // index is valid within that chunk only.
                        stringIndex = _dataChunkWorkingSet.CurrentWorkingFields.Count;

                        _dataChunkWorkingSet.CurrentWorkingFields.Add(fieldString);
                        // This running character total feeds the size estimate used while
                        // sampling.
                        _dataChunkWorkingSet.CurrentWorkingFieldsTotalCharCount += (ulong)fieldString.Length;

                        if(_optimizeBuckets && _optimizeFieldBucket[columnIndex])
                        {
                            // Later equal values in this column then share one entry; for example
                            // "A", "B", "A" stores two strings and gives codes 0, 1, 0.
                            _fieldStringBucketIndexMap[columnIndex][fieldString] = stringIndex;
                        }
                    }
                    else
                    {
                        stringIndex = bucketIndex;
                    }
                }
                else
                {
                    stringIndex = -2;
                }
            }

            _dataChunkWorkingSet.AddCodeIndex(stringIndex, stringCode);
        }

        public async Task<WriteRowInfo> WriteRows(Grpc.Core.IServerStreamWriter<DataChunk> responseStream, BlockingCollection<object[]> rowCollection, CancellationToken token)
        {
            // Rows in the chunk being filled; set back to zero each time a chunk is packaged.
            int currentRow = 0;

            ulong totalRows = 0;
            ulong bytesLoaded = 0;
            long totalChunksSent = 0;
            bool isCancelled = false;

            DateTime startWriteTime = DateTime.Now;
            TimeSpan totalChunkWaitTime = new TimeSpan();

            // At most one chunk is in flight: sendingChunk is the chunk last passed to WriteAsync
            // and sendingChunkTask is its pending write.
            Task sendingChunkTask = null;
            DataChunk sendingChunk = null;

            WriteRowDelegate writeRow = (rawFieldsArray) =>
            {
                var d = 0;

                foreach(var field in rawFieldsArray)
                {
                    // d is the column index; each writer adds exactly one StringCodes entry, so
                    // codes are laid out row by row, field by field.
                    _fieldWriteMap[d](field, d);

                    d++;
                }

                ++currentRow;

                var isDataChunkSizeSample = false;

                if (_sampleDataChunkSize)
                {
                    if (currentRow % 10 == 0) // Sample every 10 rows
                    {
                        // Target working chunk size we don't exceed the dataChunkSize mb/rowCount row chunk size
                        // Chunk size integer based on char count + double bucket count * 2, double value is 2 chars
                        if ((ulong)_dataChunkSize < ((_dataChunkWorkingSet.CurrentWorkingFieldsTotalCharCount + (ulong)_chunk.DoubleBucket.Count) * 2))
                        {
                            // For example, 300000 characters plus 20000 doubles estimate (300000 +
                            // 20000) * 2 = 640000, which is over a DataChunkSize of 500000, so
                            // this row closes the chunk early.
                            isDataChunkSizeSample = true;
                        }
                    }
                }

                // If a chunk reaches the row target before the estimate trips, sampling carries on
                // into the next chunk with the same target.
                if (currentRow == _rowsPerChunk || isDataChunkSizeSample)
                {
                    int packagedChunkRowCount = currentRow;

                    // A sample chunk is trimmed while packaging because it fills fewer cells than
                    // were preallocated; a chunk closed by the row target fills every slot and
                    // needs no trim.
                    currentRow = 0;

                    // Package up the current chunk and queue it up to send
                    int packagedChunkSize = PackageDataChunk(_chunk, isDataChunkSizeSample);

                    if(isDataChunkSizeSample)
                    {
                        // Scales the sampled row count by target size over actual size: a 1000000
                        // target with 250 rows packaging to 200000 bytes gives 5 * 250 = 1250 rows
                        // per chunk.
                        _rowsPerChunk = (int)(((double)_dataChunkSize / (double)packagedChunkSize) * packagedChunkRowCount);
                        _cellsPerChunk = _rowsPerChunk * _fieldCount;

                        _dataChunkWorkingSet.Reset(_cellsPerChunk);

                        var debug = String.Format("Data chunk target size: {0}, Data chunk size estimated sample actual size: {1}, First chunk row count: {2}, Calculated chunk row count: {3}, Calculated cells per chunk: {4}."
                            , _dataChunkSize, packagedChunkSize, packagedChunkRowCount, _rowsPerChunk, _cellsPerChunk
                            );

                        QvxLogger.Debug(debug, _engineCallContext);

                        // Runs before CreateNextChunk clears the maps, because each map's size is
                        // this chunk's unique count for its column; requiring more than one row
                        // avoids dividing by zero.
                        if(_optimizeBuckets && packagedChunkRowCount > 1)
                        {
                            var packagedChunkRowCountDouble = (double)packagedChunkRowCount;

                            QvxLogger.Debug(String.Format("Optimizing buckets for {0} rows with {1}% reuse limit:", packagedChunkRowCount, _dataFieldOptimizationThreshold), _engineCallContext);

                            for(var e = 0; e < _fieldCount; ++e)
                            {
                                var uniqueFields = _fieldStringBucketIndexMap[e].Count();
                                // For example, 101 rows with 11 unique values gives 100 - 11 / 100
                                // * 100 = 89% reuse, kept on with a threshold of 50; columns not
                                // written as strings have empty maps, show 100% and stay on
                                // without effect.
                                var reusePercent = 100.0d - ((uniqueFields / (packagedChunkRowCountDouble - 1.0d)) * 100.0d);
                                var optimizeFieldBucket = reusePercent > _dataFieldOptimizationThreshold;

                                QvxLogger.Debug(String.Format("field [{0}] unique fields: {1} ({2:n2}% reuse) => {3}", e, uniqueFields, reusePercent, optimizeFieldBucket ? "Enabled" : "OFF"), _engineCallContext);

                                _optimizeFieldBucket[e] = optimizeFieldBucket;
                            }
                        }

                        // Sizing happens once; every later chunk uses only the computed row
                        // target.
                        _sampleDataChunkSize = false;
                    }

                    totalRows += (ulong)packagedChunkRowCount;

                    // The previous write has to finish before the stream is given another chunk: a
                    // faulted write aborts the load, and a pending one is waited on synchronously
                    // with the delay added to totalChunkWaitTime.
                    if (sendingChunkTask != null)
                    {
                        if (sendingChunkTask.Exception != null)
                        {
                            QvxLogger.Error("Error writing data chunk...aborting load", _engineCallContext);
                            throw sendingChunkTask.Exception;
                        }

                        if (!sendingChunkTask.IsCompleted)
                        {
                            var waitBegin = DateTime.Now;
                            sendingChunkTask.Wait();
                            var waitDelay = new TimeSpan(DateTime.Now.Ticks - waitBegin.Ticks);
                            QvxLogger.Debug(string.Format("DELAY!: Waited for chunk to complete: {0}", waitDelay), _engineCallContext);
                            totalChunkWaitTime += waitDelay;
                        }

                        // The previous chunk is cleared and kept for reuse only after its write
                        // has completed, so a chunk is never changed while it is being sent.
                        RecycleChunk(sendingChunk);
                    }

                    sendingChunk = _chunk;

                    // Not awaited, so filling the next chunk overlaps with sending this one.
                    sendingChunkTask = responseStream.WriteAsync(sendingChunk);

                    ++totalChunksSent;

                    // This will create a new data chunk so if there is more data processing
                    // we are ready to go right away and keep data processing running in
                    // parallel with sending data to the Engine.
                    CreateNextChunk();

                    // bytesLoaded sums the serialized size of each chunk, not the size of the
                    // source data.
                    bytesLoaded += (ulong)packagedChunkSize;
                }
            };

            try
            {
                // Blocks until the producer adds rows or marks adding complete; a cancelled token
                // makes the enumeration throw. When a row's first element is a RowBatch, the
                // batch's rows are written and the rest of that array is ignored.
                foreach (object[] rowData in rowCollection.GetConsumingEnumerable(token))
                {
                    if (rowData[0] is RowBatch)
                    {
                        RowBatch batch = rowData[0] as RowBatch;
                        foreach (var rawRow in batch.Rows)
                        {
                            writeRow(rawRow);
                        }
                    }
                    else
                    {
                        writeRow(rowData);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception counts as a cancel once the token is set; other exceptions
                // propagate to the caller.
                if (token.IsCancellationRequested)
                    isCancelled = true;
                else
                    throw ex;
            }
            
            // Rows in the unfinished chunk are counted even on cancel, although that chunk is not
            // sent.
            totalRows += (ulong)currentRow;
            
            if (!isCancelled)
            {
                // Let the last chunk finish sending
                if (sendingChunkTask != null)
                {
                    if (!sendingChunkTask.IsCompleted)
                    {
                        sendingChunkTask.Wait();
                    }
                }

                // The tail chunk is always trimmed because it is usually partial; a chunk with
                // nothing in it serializes to zero bytes and is not sent.
                int lastChunkSize = PackageDataChunk(_chunk, true);

                // Write the last chunk
                if (lastChunkSize > 0)
                {
                    await responseStream.WriteAsync(_chunk);
                    ++totalChunksSent;

                    bytesLoaded += (ulong)lastChunkSize;
                }

                var finishedWritingChunk = DateTime.Now;
                var totalChunkWriteTime = new TimeSpan(finishedWritingChunk.Ticks - startWriteTime.Ticks);

                QvxLogger.Info(
                    "DataChunkWriter complete summary",
                    _engineCallContext,
                    GetLoadSummaryLoggingProperties(totalRows, bytesLoaded, totalChunksSent, totalChunkWaitTime, totalChunkWriteTime)
                    );
            }
            else
            {
                QvxLogger.Info("Load data cancelled", _engineCallContext);
            }
            // Cancelled tells the caller the totals cover only rows read before the cancel.
            return new WriteRowInfo
            {
                TotalRows = totalRows,
                BytesLoaded = bytesLoaded,
                Cancelled = isCancelled
            };
        }

        private IDictionary<string, string> GetLoadSummaryLoggingProperties(ulong totalRows, ulong bytesLoaded, long totalChunksSent, TimeSpan totalChunkWaitTime, TimeSpan totalChunkWriteTime)
        {
            var dict = new Dictionary<string, string>();
            dict.Add("TotalRows", totalRows.ToString());
            dict.Add("TotalBytes", bytesLoaded.ToString());
            dict.Add("TotalChunksSent", totalChunksSent.ToString());
            dict.Add("TotalChunkWaitTime", totalChunkWaitTime.ToString());
            dict.Add("TotalChunkWriteTime", totalChunkWriteTime.ToString());

            return dict;
        }

        private void InitializeDataChunk()
        {
            if(_optimizeBuckets)
            {
                _fieldStringBucketIndexMap.ForEach((map) => {
                    map.Clear();
                });
            }
        }

        /// <summary>
        /// Moves the working strings and both code lists into the chunk, whose DoubleBucket the
        /// field writers already filled. It then resets the working set to the current cells per
        /// chunk and returns the chunk's serialized size.
        /// </summary>
        private int PackageDataChunk(DataChunk targetDataChunk, bool trim = false)
        {
            lock (targetDataChunk)
            {
                if (trim)
                {
                    _dataChunkWorkingSet.Trim();
                }

                targetDataChunk.StringBucket.AddRange(_dataChunkWorkingSet.CurrentWorkingFields);

                targetDataChunk.StringCodes.AddRange(_dataChunkWorkingSet.StringCodes);
                targetDataChunk.NumberCodes.AddRange(_dataChunkWorkingSet.NumberCodes);

                _dataChunkWorkingSet.Reset(_cellsPerChunk);
            }

            return targetDataChunk.CalculateSize();
        }

        // Recycling the underlying DataChunk containers helps keep the GC system from
        // constantly allocating and deallocating memory needlessly.
        private void RecycleChunk(DataChunk completedChunk)
        {
            // All four lists are emptied, so indices written into the next chunk start at zero
            // again.
            completedChunk.StringBucket.Clear();
            completedChunk.StringCodes.Clear();
            completedChunk.DoubleBucket.Clear();
            completedChunk.NumberCodes.Clear();

            _recycledChunk = completedChunk;
        }

        private void DumpChunkDebugInfo(DataChunk dumpChunk, int dataChunkSize, int currentChunkSize, int sendingChunkRowCount)
        {
            QvxLogger.Debug("StringBucket length:" + _chunk.StringBucket.Count().ToString(), _engineCallContext);
            QvxLogger.Debug("fieldInfos.Count: " + _fieldInfos.Count.ToString(), _engineCallContext);
            QvxLogger.Debug("Dump the chunk....", _engineCallContext);
            var row = 1;
            var f = 1;
            var i = 0;

            foreach (var code in _chunk.StringCodes)
            {
                QvxLogger.Debug(row.ToString() + ":" + f.ToString() + " => chunk.StringCodes[" + i.ToString() + "] = " + code.ToString() + " for : " + (code >= 0 ? _chunk.StringBucket[code] : "-"), _engineCallContext);
                i++;
                if (f == _fieldCount)
                {
                    row++;
                    f = 0;
                }
                f++;
            }

            i = 0;
            foreach (var str in _chunk.StringBucket)
            {
                QvxLogger.Debug("chunk.StringBucket[" + i.ToString() + "] = " + _chunk.StringBucket[i], _engineCallContext);
                i++;
            }
        }

        private bool IsStringType(FieldAttrType type)
        {
            return type == FieldAttrType.Ascii;
        }

        private bool IsIntegerType(FieldAttrType type)
        {
            return type == FieldAttrType.Integer;
        }

        private bool IsDoubleType(FieldAttrType type)
        {
            return type == FieldAttrType.Real;
        }

        private bool IsMoneyType(FieldAttrType type)
        {
            return type == FieldAttrType.FixedDec;
        }

        // FieldAttrTypes.Time, .Date, and .Timestamp are all based on
        // .NET DateTime, we can write them all the same.
        private bool IsDateTimeDoubleType(FieldAttrType type, SemanticType semanticType)
        {
            return semanticType == SemanticType.Values && (type == FieldAttrType.Time || type == FieldAttrType.Date || type == FieldAttrType.Timestamp);
        }

        private bool IsTimeSpanDoubleType(FieldAttrType type, SemanticType semanticType)
        {
            return semanticType == SemanticType.Values && type == FieldAttrType.Interval;
        }

        private delegate void WriteRowDelegate(object[] rawFieldsArray);

        private EngineCallContext _engineCallContext;
        private DataChunk _chunk;
        private DataChunk _recycledChunk;

        /// <summary>
        /// Starting row target, used until a size sample recomputes it.
        /// </summary>
        private int _rowsPerChunk = 500;
        private List<FieldInfo> _fieldInfos;
        private List<Action<object, int>> _fieldWriteMap;

        private int _cellsPerChunk;
        private int _fieldCount;

        private DataChunkWorkingSet _dataChunkWorkingSet;

        private List<Dictionary<string, int>> _fieldStringBucketIndexMap; // Key: field value, Value: Index of field value in string bucket.
        private bool _optimizeBuckets;
        private List<bool> _optimizeFieldBucket; // Optimize or not.
        /// <summary>
        /// Stays true until a size-triggered chunk has set _rowsPerChunk.
        /// </summary>
        private bool _sampleDataChunkSize = true;
        /// <summary>
        /// Target serialized chunk size, used both for the running estimate and to scale the row
        /// target.
        /// </summary>
        private int _dataChunkSize;
        private int _dataFieldOptimizationThreshold; // Percent

    }

    /// <summary>
    /// Holds the reusable code lists for one chunk. Each cell adds one StringCodes entry (string
    /// index, -1 for null or number, -2 for empty) and one NumberCodes entry (double index, -1 for
    /// none, -2 when an integer follows); each integer adds one more NumberCodes entry holding its
    /// value, counted by _numberCodeShift. The lists are preallocated with -1 and overwritten by
    /// position.
    /// </summary>
    public struct DataChunkWorkingSet
    {
        public void Init(int chunkCellCount)
        {
            _chunkCellCount = chunkCellCount;
            
            // StringCodes stays at the cell count, while NumberCodes grows past it by one entry
            // per integer written.
            StringCodes = new RepeatedField<int>();
            StringCodes.AddRange(Enumerable.Repeat(-1, chunkCellCount));
            
            NumberCodes = new RepeatedField<long>();
            NumberCodes.AddRange(Enumerable.Repeat((long)-1, chunkCellCount));

            CurrentWorkingFields = new List<string>(chunkCellCount);
        }

        public void Reset(int newChunkCellCount)
        {
            // Extra integer entries are dropped first so both lists have the same length before
            // resizing.
            ResetNumberCodeShift();

            if (_chunkCellCount != newChunkCellCount)
            {
                // For example, going from 1500 to 6000 cells appends 4500 slots of -1 to each
                // list, while shrinking removes entries from the end of both.
                var cellCountDelta = newChunkCellCount - _chunkCellCount;
            
                if(cellCountDelta > 0)
                {
                    StringCodes.AddRange(Enumerable.Repeat(-1, cellCountDelta));
                    NumberCodes.AddRange(Enumerable.Repeat((long)-1, cellCountDelta));
                }
                else if(cellCountDelta < 0)
                {
                    var absDelta = Math.Abs(cellCountDelta);
                    TrimCodes(absDelta, true);
                }

                _chunkCellCount = newChunkCellCount;
            }
                      
            _codeCount = 0;
            CurrentWorkingFields.Clear();
        }

        private void ResetNumberCodeShift()
        {
            while (NumberCodes.Count > StringCodes.Count)
            {
                NumberCodes.RemoveAt(NumberCodes.Count - 1);
            }

            _numberCodeShift = 0;
        }

        public void Trim()
        {
            // Cuts StringCodes to _codeCount entries and NumberCodes to _codeCount +
            // _numberCodeShift, which is exactly what was written; _chunkCellCount follows, so the
            // next Reset grows both lists back.
            if (StringCodes.Count > _codeCount)
            {
                TrimCodes(StringCodes.Count - _codeCount);
        
                _chunkCellCount = _codeCount;
            }
        }

        /// <summary>
        /// Removes entries from the end. Without resetShift, NumberCodes loses the entry at the
        /// shifted index only while that index exists, so unused trailing slots go first and
        /// written integer values are kept.
        /// </summary>
        private void TrimCodes(int trimCount, bool resetShift = false)
        {
            while (trimCount > 0)
            {
                var removeIndex = StringCodes.Count - 1;

                StringCodes.RemoveAt(removeIndex);

                if(resetShift)
                {
                    NumberCodes.RemoveAt(removeIndex);
                }
                else if(NumberCodes.Count > (removeIndex + _numberCodeShift))
                {
                    NumberCodes.RemoveAt(removeIndex + _numberCodeShift);
                }

                --trimCount;
            }
        }

        public void AddCodeIndex(int stringIndex, long numberIndex)
        {
            // Overwrites the next preallocated slot; the NumberCodes position is offset by the
            // integers written so far and falls back to appending when it runs past the end.
            if (_codeCount < StringCodes.Count)
            {
                StringCodes[_codeCount] = stringIndex;

                if ((_codeCount + _numberCodeShift) < NumberCodes.Count)
                {
                    NumberCodes[(_codeCount + _numberCodeShift)] = numberIndex;
                }
                else
                {
                    NumberCodes.Add(numberIndex);
                }
            }
            else
            {
                StringCodes.Add(stringIndex);
                NumberCodes.Add(numberIndex);
            }

            ++_codeCount;
        }

        public void AddIntValue(long value)
        {
            // Traced from empty, the value 7 gives StringCodes[0] = -1, NumberCodes[0] = -2 and
            // NumberCodes[1] = 7, and the shift becomes 1, so the next cell's number code lands at
            // index 2.
            AddCodeIndex(-1, -2L);

            if((_codeCount + _numberCodeShift) < NumberCodes.Count)
            {
                NumberCodes[(_codeCount + _numberCodeShift)] = value;
            }
            else
            {
                NumberCodes.Add(value);
            }
            ++_numberCodeShift;
        }

        /// <summary>
        /// Running total of string lengths added to CurrentWorkingFields, read only by the size
        /// sample.
        /// </summary>
        public ulong CurrentWorkingFieldsTotalCharCount;
        
        public RepeatedField<int> StringCodes;
        public RepeatedField<long> NumberCodes;

        public List<string> CurrentWorkingFields;

        private int _codeCount;
        private int _numberCodeShift;
        /// <summary>
        /// Cell slots currently allocated in StringCodes; changed by Reset and Trim.
        /// </summary>
        private int _chunkCellCount;
    }
}
