// Stand-in for Google.Cloud.BigQuery.V2 and for Khaos.Avalanche's batch pipeline into it: each row
// is appended as a JSON line to <Stubs:DataPath>/bigquery/<dataset>.<table>.jsonl.
using Google.Cloud.BigQuery.V2;
using Newtonsoft.Json;
using Stubs;

namespace Google.Cloud.BigQuery.V2
{
    public class BigQueryInsertRow : Dictionary<string, object>;

    public class BigQueryClient(StubData data)
    {
        /// <summary>
        /// Nothing reaches the BigQuery service here and no insert results come back, unlike
        /// Google's client, which streams the rows into the table and returns the outcome of the
        /// insert.
        /// </summary>
        public async Task InsertRowsAsync(string datasetId, string tableId, IEnumerable<BigQueryInsertRow> rows,
            CancellationToken cancellationToken = default)
        {
            var folder = Path.Combine(data.DataPath, "bigquery");
            Directory.CreateDirectory(folder);
            await File.AppendAllLinesAsync(Path.Combine(folder, $"{datasetId}.{tableId}.jsonl"),
                rows.Select(row => JsonConvert.SerializeObject(row)), cancellationToken);
        }
    }
}

namespace Khaos.Avalanche
{
    public interface ISink<T>
    {
        Task Write(IReadOnlyList<T> batch, CancellationToken cancellationToken);
    }

    public sealed class SinkPipeline<T>(IAsyncEnumerable<IReadOnlyList<T>> batches, ISink<T> sink)
    {
        public async Task Run(CancellationToken cancellationToken = default)
        {
            await foreach (var batch in batches.WithCancellation(cancellationToken))
            {
                await sink.Write(batch, cancellationToken);
            }
        }
    }

    public static class AsyncEnumerableExtensions
    {
        public static async IAsyncEnumerable<IReadOnlyList<T>> Batch<T>(this IAsyncEnumerable<T> source, int size)
        {
            var batch = new List<T>(size);
            await foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    batch = new List<T>(size);
                }
            }

            if (batch.Count > 0)
            {
                yield return batch;
            }
        }

        public static SinkPipeline<T> SinkInto<T>(this IAsyncEnumerable<IReadOnlyList<T>> batches, ISink<T> sink) =>
            new(batches, sink);
    }
}

namespace Khaos.Avalanche.BigQuery
{
    /// <summary>
    /// The stand-in writes every batch whole; the last argument of the real sink changes nothing
    /// here.
    /// </summary>
    public sealed class BigQueryBulkTableSink(BigQueryClient client, string dataset, string table, bool _ = true)
        : Avalanche.ISink<BigQueryInsertRow>
    {
        public Task Write(IReadOnlyList<BigQueryInsertRow> batch, CancellationToken cancellationToken) =>
            client.InsertRowsAsync(dataset, table, batch, cancellationToken);
    }
}
