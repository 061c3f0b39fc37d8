// Stand-in for an Apache Kafka broker, for tests and local runs: keeps everything in memory and speaks
// only the part of the Kafka wire protocol this project's clients need. This file: the TCP server,
// the connection loop, the in-memory state (topics, partition logs, groups) and the advertised API versions.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace KafkaBrokerStub;

/// <summary>A single-node, in-memory stand-in for a Kafka broker listening on 127.0.0.1.</summary>
public sealed partial class Broker : IDisposable
{
    private const int NodeId = 1;
    private const string Host = "127.0.0.1";
    private const string ClusterId = "stand-in-kafka-cluster";
    private const int MaxFetchWaitMs = 100; // caps the client's fetch.wait.max.ms (500) so idle long-polls do not hold up other requests on the connection
    private const int MaxRequestSize = 200 * 1024 * 1024;

    /// <summary>API key → supported (non-flexible) versions.</summary>
    private static readonly SortedDictionary<short, (short Min, short Max)> Apis = new()
    {
        [0] = (3, 7),   // Produce (record batches, magic 2)
        [1] = (4, 11),  // Fetch
        [2] = (1, 3),   // ListOffsets (no leader epochs)
        [3] = (0, 6),   // Metadata (no leader epochs)
        [8] = (0, 7),   // OffsetCommit
        [9] = (0, 5),   // OffsetFetch
        [10] = (0, 2),  // FindCoordinator
        [11] = (0, 5),  // JoinGroup
        [12] = (0, 3),  // Heartbeat
        [13] = (0, 2),  // LeaveGroup
        [14] = (0, 3),  // SyncGroup
        [18] = (0, 2),  // ApiVersions
        [19] = (0, 4),  // CreateTopics
        [20] = (0, 3),  // DeleteTopics
        [32] = (0, 3),  // DescribeConfigs
        [37] = (0, 1),  // CreatePartitions
        [44] = (0, 0),  // IncrementalAlterConfigs
    };

    private sealed class PartitionLog
    {
        public readonly List<(long BaseOffset, long LastOffset, byte[] Data)> Batches = [];
        public long EndOffset;
    }

    private sealed class TopicState
    {
        public readonly List<PartitionLog> Partitions = [];
        public Dictionary<string, string> Configs = [];
    }

    private sealed class GroupState
    {
        public string? MemberId, ProtocolName, ProtocolType;
        public int Generation;
        public byte[] MemberMetadata = [], Assignment = [];
        public int SessionTimeoutMs;
        public long LastSeen;
        public readonly Dictionary<(string Topic, int Partition), (long Offset, string? Metadata)> Offsets = [];

        /// <summary>Drops the member when it has not been heard of within its session timeout.</summary>
        public void ExpireIfStale()
        {
            if (MemberId != null && Environment.TickCount64 - LastSeen > SessionTimeoutMs) MemberId = null;
        }
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, TopicState> _topics = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GroupState> _groups = new(StringComparer.Ordinal);
    private TaskCompletionSource _dataArrived = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    private readonly Task _acceptLoop;
    private int _disposed;

    /// <summary>The port the broker listens on.</summary>
    public int Port { get; }

    /// <summary>The value for the clients' bootstrap.servers setting.</summary>
    public string BootstrapServers => $"{Host}:{Port}";

    private Broker(TcpListener listener)
    {
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    /// <summary>Starts a broker on 127.0.0.1:<paramref name="port"/>; 0 picks a free port.</summary>
    public static Broker Start(int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return new Broker(listener);
    }

    /// <summary>Stops listening and closes every client connection.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        _listener.Stop();
        foreach (var client in _clients.Keys) client.Dispose();
        _acceptLoop.Wait(TimeSpan.FromSeconds(2));
        _stop.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            client.NoDelay = true;
            _clients[client] = 0;
            if (_stop.IsCancellationRequested) { client.Dispose(); return; } // raced with Dispose
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var ct = _stop.Token;
        try
        {
            var stream = client.GetStream();
            var sizeBuf = new byte[4];
            while (!ct.IsCancellationRequested)
            {
                if (!await ReadExactAsync(stream, sizeBuf, ct)) return;
                int size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(sizeBuf);
                if (size < 8 || size > MaxRequestSize) { Log($"bad request size {size}, closing connection"); return; }
                var body = new byte[size];
                if (!await ReadExactAsync(stream, body, ct)) return;

                var reader = new KafkaReader(body);
                short apiKey = reader.Int16(), version = reader.Int16();
                int correlationId = reader.Int32();
                string clientId = reader.NullableString() ?? "";
                var writer = new KafkaWriter();
                writer.Int32(correlationId); // response header v0

                bool respond;
                if (apiKey == 18 && (version < 0 || version > Apis[18].Max))
                {
                    WriteApiVersions(writer, 0, ErrorCode.UnsupportedVersion); // client retries with a version we list
                    respond = true;
                }
                else if (!Apis.TryGetValue(apiKey, out var range) || version < range.Min || version > range.Max)
                {
                    Log($"unsupported API key {apiKey} version {version} from '{clientId}', closing connection");
                    return;
                }
                else respond = await HandleAsync(apiKey, version, reader, writer, clientId, ct);

                if (respond) await stream.WriteAsync(writer.ToFrame(), ct);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        catch (Exception e) { Log($"closing connection after error: {e}"); }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Dispose();
        }
    }

    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>Answers one request; false when no response is to be sent (Produce with acks 0).</summary>
    private async Task<bool> HandleAsync(short apiKey, short v, KafkaReader r, KafkaWriter w, string clientId, CancellationToken ct)
    {
        switch (apiKey)
        {
            case 0: return Produce(v, r, w);
            case 1: await FetchAsync(v, r, w, ct); break;
            case 2: ListOffsets(v, r, w); break;
            case 3: Metadata(v, r, w); break;
            case 8: OffsetCommit(v, r, w); break;
            case 9: OffsetFetch(v, r, w); break;
            case 10: FindCoordinator(v, r, w); break;
            case 11: JoinGroup(v, r, w, clientId); break;
            case 12: Heartbeat(v, r, w); break;
            case 13: LeaveGroup(v, r, w); break;
            case 14: SyncGroup(v, r, w); break;
            case 18: WriteApiVersions(w, v, ErrorCode.None); break;
            case 19: CreateTopics(v, r, w); break;
            case 20: DeleteTopics(v, r, w); break;
            case 32: DescribeConfigs(v, r, w); break;
            case 37: CreatePartitions(v, r, w); break;
            case 44: IncrementalAlterConfigs(v, r, w); break;
        }
        return true;
    }

    private static void WriteApiVersions(KafkaWriter w, short v, short error)
    {
        w.Int16(error);
        w.Array(Apis, (w, a) => { w.Int16(a.Key); w.Int16(a.Value.Min); w.Int16(a.Value.Max); });
        if (v >= 1) w.Int32(0); // throttle_time_ms
    }

    private static void Log(string message) => Console.Error.WriteLine($"[stand-in kafka] {message}");

    /// <summary>Wakes fetches waiting for data; call with the lock held after appending.</summary>
    private void SignalData()
    {
        var old = _dataArrived;
        _dataArrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        old.TrySetResult();
    }

    private PartitionLog? FindPartition(string topic, int partition) =>
        _topics.TryGetValue(topic, out var t) && partition >= 0 && partition < t.Partitions.Count ? t.Partitions[partition] : null;

    private GroupState Group(string groupId)
    {
        if (!_groups.TryGetValue(groupId, out var g)) _groups[groupId] = g = new GroupState();
        return g;
    }
}
