// Stand-in for an Apache Kafka broker, for tests and local runs: keeps everything in memory and speaks
// only the part of the Kafka wire protocol this project's clients need. This file: one handler per API,
// each reading its request (non-flexible versions) and answering from the in-memory state.
using System.Text.RegularExpressions;

namespace KafkaBrokerStub;

public sealed partial class Broker
{
    /// <summary>
    /// Only these three topic configs have defaults, so a topic's config listing holds just them
    /// plus any that were set. A Kafka broker reports every topic config. The values themselves
    /// match Kafka's defaults.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultTopicConfigs = new()
    {
        ["max.message.bytes"] = "1048588",
        ["retention.bytes"] = "-1",
        ["retention.ms"] = "604800000",
    };

    // ---------------------------------------------------------------- data

    private bool Produce(short v, KafkaReader r, KafkaWriter w)
    {
        r.NullableString(); // transactional_id
        // Only acks 0 changes the outcome, by sending no response. Any other value is accepted and
        // answered at once in this stub, while Kafka rejects acks values other than -1, 0 and 1.
        short acks = r.Int16();
        r.Int32(); // timeout_ms
        var topics = r.Array(r => (Name: r.String(), Parts: r.Array(r => (Index: r.Int32(), Records: r.NullableBytes()))));
        var results = new List<(string Name, List<(int Index, short Error, long BaseOffset)> Parts)>();
        lock (_lock)
        {
            foreach (var t in topics)
                results.Add((t.Name, t.Parts.Select(p =>
                {
                    short error = Append(t.Name, p.Index, p.Records, out long baseOffset);
                    return (p.Index, error, baseOffset);
                }).ToList()));
            SignalData();
        }
        if (acks == 0) return false;
        w.Array(results, (w, t) =>
        {
            w.String(t.Name);
            w.Array(t.Parts, (w, p) =>
            {
                w.Int32(p.Index); w.Int16(p.Error); w.Int64(p.BaseOffset);
                w.Int64(-1); // log_append_time_ms
                if (v >= 5) w.Int64(0); // log_start_offset
            });
        });
        w.Int32(0); // throttle_time_ms
        return true;
    }

    /// <summary>Appends the client's record batches, giving them real offsets; call with the lock held.</summary>
    private short Append(string topic, int partition, byte[]? records, out long baseOffset)
    {
        baseOffset = -1;
        if (!_topics.TryGetValue(topic, out var t) || FindPartition(topic, partition) is not { } log)
            return ErrorCode.UnknownTopicOrPartition;
        var batches = records is null ? null : RecordBatch.Split(records);
        // A batch is checked only for being splittable and for a non-negative last offset delta.
        // Unlike Kafka, this stub does not verify the batch CRC, so a batch with a wrong checksum
        // is stored.
        if (batches is null || batches.Any(b => RecordBatch.LastOffsetDelta(b) < 0)) return ErrorCode.CorruptMessage;
        int maxBytes = int.TryParse(ConfigValue(t, "max.message.bytes"), out int m) ? m : int.MaxValue;
        if (batches.Any(b => b.Length > maxBytes)) return ErrorCode.MessageTooLarge;
        baseOffset = log.EndOffset;
        // Batches are only ever added here, never removed. So retention.ms and retention.bytes are
        // stored but not applied, unlike Kafka, which deletes old log segments. The log start
        // offset written by Fetch therefore stays 0.
        foreach (var batch in batches)
        {
            long first = log.EndOffset, last = first + RecordBatch.LastOffsetDelta(batch);
            RecordBatch.SetBaseOffset(batch, first);
            log.Batches.Add((first, last, batch));
            log.EndOffset = last + 1;
        }
        return ErrorCode.None;
    }

    private async Task FetchAsync(short v, KafkaReader r, KafkaWriter w, CancellationToken ct)
    {
        r.Int32(); // replica_id
        int maxWaitMs = r.Int32(), minBytes = r.Int32(), maxBytes = r.Int32();
        r.Int8(); // isolation_level: everything is committed here
        if (v >= 7) { r.Int32(); r.Int32(); } // session_id, session_epoch: no fetch sessions, always full fetches
        var topics = r.Array(r => (Name: r.String(), Parts: r.Array(r =>
        {
            int index = r.Int32();
            if (v >= 9) r.Int32(); // current_leader_epoch
            long offset = r.Int64();
            if (v >= 5) r.Int64(); // log_start_offset
            return (Index: index, Offset: offset, MaxBytes: r.Int32());
        })));

        long deadline = Environment.TickCount64 + Math.Clamp(maxWaitMs, 0, MaxFetchWaitMs);
        List<(string Name, List<(int Index, short Error, long HighWatermark, List<byte[]> Batches)> Parts)> results;
        while (true)
        {
            Task dataArrived;
            int total = 0;
            bool anyError = false;
            lock (_lock)
            {
                dataArrived = _dataArrived.Task;
                results = topics.Select(t => (t.Name, t.Parts.Select(p =>
                {
                    var log = FindPartition(t.Name, p.Index);
                    if (log is null) { anyError = true; return (p.Index, ErrorCode.UnknownTopicOrPartition, -1L, new List<byte[]>()); }
                    if (p.Offset < 0 || p.Offset > log.EndOffset)
                    {
                        anyError = true;
                        return (p.Index, ErrorCode.OffsetOutOfRange, log.EndOffset, new List<byte[]>());
                    }
                    var batches = new List<byte[]>();
                    int partitionBytes = 0;
                    for (int i = FirstBatchAtOrAfter(log, p.Offset); i < log.Batches.Count; i++)
                    {
                        var data = log.Batches[i].Data;
                        if (batches.Count > 0 && (partitionBytes + data.Length > p.MaxBytes || total + data.Length > maxBytes)) break;
                        batches.Add(data);
                        partitionBytes += data.Length;
                        total += data.Length;
                    }
                    return (p.Index, ErrorCode.None, log.EndOffset, batches);
                }).ToList())).ToList();
            }
            long remaining = deadline - Environment.TickCount64;
            if (total >= minBytes || anyError || remaining <= 0) break;
            await Task.WhenAny(dataArrived, Task.Delay((int)remaining, ct));
            ct.ThrowIfCancellationRequested();
        }

        w.Int32(0); // throttle_time_ms
        if (v >= 7) { w.Int16(ErrorCode.None); w.Int32(0); } // error_code, session_id
        w.Array(results, (w, t) =>
        {
            w.String(t.Name);
            w.Array(t.Parts, (w, p) =>
            {
                w.Int32(p.Index); w.Int16(p.Error);
                w.Int64(p.HighWatermark);
                w.Int64(p.HighWatermark); // last_stable_offset
                if (v >= 5) w.Int64(p.Error == ErrorCode.UnknownTopicOrPartition ? -1 : 0); // log_start_offset
                w.Int32(0); // aborted_transactions: none
                if (v >= 11) w.Int32(-1); // preferred_read_replica
                w.Bytes(p.Batches);
            });
        });
    }

    /// <summary>Index of the first batch whose last offset is at or after <paramref name="offset"/>.</summary>
    private static int FirstBatchAtOrAfter(PartitionLog log, long offset)
    {
        int lo = 0, hi = log.Batches.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (log.Batches[mid].LastOffset < offset) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    private void ListOffsets(short v, KafkaReader r, KafkaWriter w)
    {
        r.Int32(); // replica_id
        if (v >= 2) r.Int8(); // isolation_level
        var topics = r.Array(r => (Name: r.String(), Parts: r.Array(r => (Index: r.Int32(), Timestamp: r.Int64()))));
        if (v >= 2) w.Int32(0); // throttle_time_ms
        lock (_lock)
        {
            w.Array(topics, (w, t) =>
            {
                w.String(t.Name);
                w.Array(t.Parts, (w, p) =>
                {
                    w.Int32(p.Index);
                    var log = FindPartition(t.Name, p.Index);
                    // Only the latest (-1) and earliest (-2) offsets; no search by time.
                    long offset = p.Timestamp == -1 ? log?.EndOffset ?? -1 : p.Timestamp == -2 && log != null ? 0 : -1;
                    w.Int16(log is null ? ErrorCode.UnknownTopicOrPartition : ErrorCode.None);
                    w.Int64(-1); // timestamp
                    w.Int64(offset);
                });
            });
        }
    }

    // ---------------------------------------------------------------- cluster and topics

    private void Metadata(short v, KafkaReader r, KafkaWriter w)
    {
        var requested = r.NullableArray(r => r.String());
        if (v >= 4) r.Bool(); // allow_auto_topic_creation: topics are never auto-created here
        if (v == 0 && requested is { Count: 0 }) requested = null;
        if (v >= 3) w.Int32(0); // throttle_time_ms
        w.Int32(1); // brokers
        w.Int32(NodeId); w.String(Host); w.Int32(Port);
        if (v >= 1) w.String(null); // rack
        if (v >= 2) w.String(ClusterId);
        if (v >= 1) w.Int32(NodeId); // controller_id
        lock (_lock)
        {
            w.Array(requested ?? _topics.Keys.ToList(), (w, name) =>
            {
                _topics.TryGetValue(name, out var t);
                w.Int16(t != null ? ErrorCode.None : ValidTopicName(name) ? ErrorCode.UnknownTopicOrPartition : ErrorCode.InvalidTopic);
                w.String(name);
                if (v >= 1) w.Bool(false); // is_internal
                w.Array(Enumerable.Range(0, t?.Partitions.Count ?? 0).ToList(), (w, p) =>
                {
                    w.Int16(ErrorCode.None); w.Int32(p); w.Int32(NodeId);
                    w.Int32(1); w.Int32(NodeId); // replica_nodes
                    w.Int32(1); w.Int32(NodeId); // isr_nodes
                    if (v >= 5) w.Int32(0); // offline_replicas
                });
            });
        }
    }

    private static bool ValidTopicName(string name) =>
        name.Length is > 0 and <= 249 && name != "." && name != ".." && Regex.IsMatch(name, "^[a-zA-Z0-9._-]+$");

    private void CreateTopics(short v, KafkaReader r, KafkaWriter w)
    {
        // Replica assignments count only through their length. The broker ids in them are never
        // checked here, whereas Kafka rejects an assignment that names an unknown broker.
        var topics = r.Array(r => (
            Name: r.String(), Partitions: r.Int32(), Replication: r.Int16(),
            Assignments: r.Array(r => { r.Int32(); return r.Array(r => r.Int32()); }),
            Configs: r.Array(r => (Name: r.String(), Value: r.NullableString()))));
        r.Int32(); // timeout_ms
        bool validateOnly = v >= 1 && r.Bool();
        var results = new List<(string Name, short Error, string? Message)>();
        lock (_lock)
        {
            foreach (var t in topics)
            {
                int partitions = t.Partitions == -1 ? Math.Max(1, t.Assignments.Count) : t.Partitions;
                var configs = t.Configs.Where(c => c.Value != null).ToDictionary(c => c.Name, c => c.Value!);
                // Only the three numeric configs are validated. Any other name, even one Kafka
                // does not know, is accepted and stored, while Kafka refuses unknown topic config
                // names with INVALID_CONFIG.
                string? configError = configs.Select(c => ValidateConfig(c.Key, c.Value)).FirstOrDefault(e => e != null);
                (short Error, string? Message) result =
                    !ValidTopicName(t.Name) ? (ErrorCode.InvalidTopic, $"Topic name '{t.Name}' is illegal.")
                    : _topics.ContainsKey(t.Name) ? (ErrorCode.TopicAlreadyExists, $"Topic '{t.Name}' already exists.")
                    : partitions < 1 ? (ErrorCode.InvalidPartitions, "Number of partitions must be larger than 0.")
                    : t.Replication is not (-1 or 1) ? (ErrorCode.InvalidReplicationFactor,
                        $"Replication factor {t.Replication} is invalid: this stand-in broker has exactly 1 broker.")
                    : configError != null ? (ErrorCode.InvalidConfig, configError)
                    : (ErrorCode.None, null);
                if (result.Error == ErrorCode.None && !validateOnly)
                {
                    var topic = new TopicState { Configs = configs };
                    for (int i = 0; i < partitions; i++) topic.Partitions.Add(new PartitionLog());
                    _topics[t.Name] = topic;
                }
                results.Add((t.Name, result.Error, result.Message));
            }
        }
        if (v >= 2) w.Int32(0); // throttle_time_ms
        w.Array(results, (w, x) => { w.String(x.Name); w.Int16(x.Error); if (v >= 1) w.String(x.Message); });
    }

    private void DeleteTopics(short v, KafkaReader r, KafkaWriter w)
    {
        var names = r.Array(r => r.String());
        r.Int32(); // timeout_ms
        var results = new List<(string, short)>();
        lock (_lock)
        {
            foreach (var name in names)
            {
                bool removed = _topics.Remove(name);
                if (removed)
                    foreach (var g in _groups.Values)
                        foreach (var key in g.Offsets.Keys.Where(k => k.Topic == name).ToList()) g.Offsets.Remove(key);
                results.Add((name, removed ? ErrorCode.None : ErrorCode.UnknownTopicOrPartition));
            }
            SignalData(); // waiting fetches of deleted topics answer now
        }
        if (v >= 1) w.Int32(0); // throttle_time_ms
        w.Array(results, (w, x) => { w.String(x.Item1); w.Int16(x.Item2); });
    }

    private void CreatePartitions(short v, KafkaReader r, KafkaWriter w)
    {
        var topics = r.Array(r => (Name: r.String(), Count: r.Int32(), Assignments: r.NullableArray(r => r.Array(r => r.Int32()))));
        r.Int32(); // timeout_ms
        bool validateOnly = r.Bool();
        var results = new List<(string Name, short Error, string? Message)>();
        lock (_lock)
        {
            foreach (var t in topics)
            {
                if (!_topics.TryGetValue(t.Name, out var topic))
                    results.Add((t.Name, ErrorCode.UnknownTopicOrPartition, $"Topic '{t.Name}' does not exist."));
                else if (t.Count <= topic.Partitions.Count)
                    results.Add((t.Name, ErrorCode.InvalidPartitions,
                        $"Topic currently has {topic.Partitions.Count} partitions, {t.Count} would not be an increase."));
                else
                {
                    if (!validateOnly)
                        while (topic.Partitions.Count < t.Count) topic.Partitions.Add(new PartitionLog());
                    results.Add((t.Name, ErrorCode.None, null));
                }
            }
        }
        w.Int32(0); // throttle_time_ms
        w.Array(results, (w, x) => { w.String(x.Name); w.Int16(x.Error); w.String(x.Message); });
    }

    // ---------------------------------------------------------------- configs

    private static string? ConfigValue(TopicState t, string name) =>
        t.Configs.TryGetValue(name, out var value) ? value : DefaultTopicConfigs.GetValueOrDefault(name);

    /// <summary>An error message when a value is not acceptable for a known numeric topic config; else null.</summary>
    private static string? ValidateConfig(string name, string? value) => name switch
    {
        "retention.ms" or "retention.bytes" when !long.TryParse(value, out long l) || l < -1 =>
            $"Invalid value {value} for configuration {name}: must be a long of at least -1.",
        "max.message.bytes" when !int.TryParse(value, out int i) || i < 0 =>
            $"Invalid value {value} for configuration {name}: must be a non-negative int.",
        _ => null,
    };

    private void DescribeConfigs(short v, KafkaReader r, KafkaWriter w)
    {
        var resources = r.Array(r => (Type: r.Int8(), Name: r.String(), Keys: r.NullableArray(r => r.String())));
        bool synonyms = v >= 1 && r.Bool();
        if (v >= 3) r.Bool(); // include_documentation
        w.Int32(0); // throttle_time_ms
        lock (_lock)
        {
            w.Array(resources, (w, res) =>
            {
                var entries = new List<(string Name, string Value, bool IsDefault)>();
                (short error, string? message) = (ErrorCode.None, null);
                if (res.Type == 2)
                {
                    if (_topics.TryGetValue(res.Name, out var t))
                        entries = DefaultTopicConfigs.Keys.Union(t.Configs.Keys).Order(StringComparer.Ordinal)
                            .Where(k => res.Keys is null || res.Keys.Count == 0 || res.Keys.Contains(k))
                            .Select(k => (k, ConfigValue(t, k)!, !t.Configs.ContainsKey(k))).ToList();
                    else (error, message) = (ErrorCode.UnknownTopicOrPartition, $"Topic '{res.Name}' does not exist.");
                }
                else if (res.Type != 4) (error, message) = (ErrorCode.InvalidRequest, $"Resource type {res.Type} is not supported.");
                w.Int16(error); w.String(message); w.Int8(res.Type); w.String(res.Name);
                w.Array(entries, (w, c) =>
                {
                    sbyte source = c.IsDefault ? (sbyte)5 : (sbyte)1; // DEFAULT_CONFIG : DYNAMIC_TOPIC_CONFIG
                    w.String(c.Name); w.String(c.Value);
                    w.Bool(false); // read_only
                    if (v == 0) w.Bool(c.IsDefault); else w.Int8(source);
                    w.Bool(false); // is_sensitive
                    if (v >= 1)
                        w.Array(synonyms ? [c] : Array.Empty<(string, string, bool)>(),
                            (w, s) => { w.String(s.Item1); w.String(s.Item2); w.Int8(source); });
                    if (v >= 3)
                    {
                        w.Int8(c.Name switch { "retention.ms" or "retention.bytes" => 5, "max.message.bytes" => 3, _ => 2 }); // LONG, INT, STRING
                        w.String(null); // documentation
                    }
                });
            });
        }
    }

    /// <summary>IncrementalAlterConfigs: SET and DELETE of topic configs.</summary>
    private void IncrementalAlterConfigs(short v, KafkaReader r, KafkaWriter w)
    {
        var resources = r.Array(r => (Type: r.Int8(), Name: r.String(),
            Configs: r.Array(r => (Name: r.String(), Op: r.Int8(), Value: r.NullableString()))));
        bool validateOnly = r.Bool();
        w.Int32(0); // throttle_time_ms
        lock (_lock)
        {
            w.Array(resources, (w, res) =>
            {
                (short error, string? message) = (ErrorCode.None, null);
                if (res.Type != 2) (error, message) = (ErrorCode.InvalidRequest, "Only topic configs can be altered here.");
                else if (!_topics.TryGetValue(res.Name, out var t))
                    (error, message) = (ErrorCode.UnknownTopicOrPartition, $"Topic '{res.Name}' does not exist.");
                else
                {
                    var configs = new Dictionary<string, string>(t.Configs);
                    foreach (var c in res.Configs)
                    {
                        switch (c.Op)
                        {
                            case 0 when c.Value != null: configs[c.Name] = c.Value; break;
                            case 1: configs.Remove(c.Name); break;
                            // APPEND (2) and SUBTRACT (3), which Kafka accepts for list-valued
                            // configs, are refused here like any unknown operation.
                            default: (error, message) = (ErrorCode.InvalidRequest, $"Unsupported config operation {c.Op} for {c.Name}."); break;
                        }
                        if (configs.TryGetValue(c.Name, out var value) && ValidateConfig(c.Name, value) is { } invalid)
                            (error, message) = (ErrorCode.InvalidConfig, invalid);
                    }
                    if (error == ErrorCode.None && !validateOnly) t.Configs = configs;
                }
                w.Int16(error); w.String(message); w.Int8(res.Type); w.String(res.Name);
            });
        }
    }

    // ---------------------------------------------------------------- consumer groups (one member at a time)

    private void FindCoordinator(short v, KafkaReader r, KafkaWriter w)
    {
        r.String(); // key
        if (v >= 1) r.Int8(); // key_type
        if (v >= 1) w.Int32(0); // throttle_time_ms
        w.Int16(ErrorCode.None);
        if (v >= 1) w.String(null); // error_message
        w.Int32(NodeId); w.String(Host); w.Int32(Port);
    }

    private void JoinGroup(short v, KafkaReader r, KafkaWriter w, string clientId)
    {
        string groupId = r.String();
        int sessionTimeoutMs = r.Int32();
        if (v >= 1) r.Int32(); // rebalance_timeout_ms
        string memberId = r.String();
        if (v >= 5) r.NullableString(); // group_instance_id
        string protocolType = r.String();
        var protocols = r.Array(r => (Name: r.String(), Metadata: r.NullableBytes() ?? []));
        short error = ErrorCode.None;
        GroupState g;
        lock (_lock)
        {
            g = Group(groupId);
            g.ExpireIfStale();
            // An empty member id gets a generated id and a finished join at once, for every
            // version. Kafka instead answers JoinGroup v4 and later with MEMBER_ID_REQUIRED and
            // waits for the member to rejoin.
            if (groupId.Length == 0) error = ErrorCode.InvalidGroupId;
            else if (memberId.Length > 0 && memberId != g.MemberId) error = ErrorCode.UnknownMemberId;
            else if (protocols.Count == 0) error = 23; // INCONSISTENT_GROUP_PROTOCOL
            else
            {
                // The joining member becomes the only member and the leader; a previous member is evicted.
                if (memberId.Length == 0) memberId = $"{clientId}-{Guid.NewGuid()}";
                g.MemberId = memberId;
                g.Generation++;
                (g.ProtocolType, g.ProtocolName, g.MemberMetadata) = (protocolType, protocols[0].Name, protocols[0].Metadata);
                (g.SessionTimeoutMs, g.LastSeen, g.Assignment) = (sessionTimeoutMs, Environment.TickCount64, []);
            }
            if (v >= 2) w.Int32(0); // throttle_time_ms
            w.Int16(error);
            w.Int32(error == ErrorCode.None ? g.Generation : -1);
            w.String(error == ErrorCode.None ? g.ProtocolName : "");
            w.String(error == ErrorCode.None ? memberId : ""); // leader
            w.String(memberId);
            w.Array(error == ErrorCode.None ? [g.MemberMetadata] : Array.Empty<byte[]>(), (w, metadata) =>
            {
                w.String(memberId);
                if (v >= 5) w.String(null); // group_instance_id
                w.Bytes(metadata);
            });
        }
    }

    /// <summary>Checks that <paramref name="memberId"/> is the group's current member in its current generation.</summary>
    private static short CheckMember(GroupState g, string memberId, int generation)
    {
        g.ExpireIfStale();
        if (g.MemberId is null || g.MemberId != memberId) return ErrorCode.UnknownMemberId;
        if (generation != g.Generation) return ErrorCode.IllegalGeneration;
        g.LastSeen = Environment.TickCount64;
        return ErrorCode.None;
    }

    private void SyncGroup(short v, KafkaReader r, KafkaWriter w)
    {
        string groupId = r.String();
        int generation = r.Int32();
        string memberId = r.String();
        if (v >= 3) r.NullableString(); // group_instance_id
        var assignments = r.Array(r => (Member: r.String(), Assignment: r.NullableBytes() ?? []));
        lock (_lock)
        {
            var g = Group(groupId);
            short error = CheckMember(g, memberId, generation);
            if (error == ErrorCode.None)
                g.Assignment = assignments.FirstOrDefault(a => a.Member == memberId).Assignment ?? g.Assignment;
            if (v >= 1) w.Int32(0); // throttle_time_ms
            w.Int16(error);
            w.Bytes(error == ErrorCode.None ? g.Assignment : []);
        }
    }

    private void Heartbeat(short v, KafkaReader r, KafkaWriter w)
    {
        string groupId = r.String();
        int generation = r.Int32();
        string memberId = r.String();
        if (v >= 3) r.NullableString(); // group_instance_id
        if (v >= 1) w.Int32(0); // throttle_time_ms
        lock (_lock) w.Int16(CheckMember(Group(groupId), memberId, generation));
    }

    private void LeaveGroup(short v, KafkaReader r, KafkaWriter w)
    {
        string groupId = r.String(), memberId = r.String();
        if (v >= 1) w.Int32(0); // throttle_time_ms
        lock (_lock)
        {
            var g = Group(groupId);
            g.ExpireIfStale();
            bool member = g.MemberId != null && g.MemberId == memberId;
            if (member) g.MemberId = null;
            w.Int16(member ? ErrorCode.None : ErrorCode.UnknownMemberId);
        }
    }

    private void OffsetCommit(short v, KafkaReader r, KafkaWriter w)
    {
        string groupId = r.String();
        int generation = v >= 1 ? r.Int32() : -1;
        string memberId = v >= 1 ? r.String() : "";
        if (v >= 7) r.NullableString(); // group_instance_id
        if (v is >= 2 and <= 4) r.Int64(); // retention_time_ms
        var topics = r.Array(r => (Name: r.String(), Parts: r.Array(r =>
        {
            int index = r.Int32();
            long offset = r.Int64();
            if (v >= 6) r.Int32(); // committed_leader_epoch
            if (v == 1) r.Int64(); // commit_timestamp
            return (Index: index, Offset: offset, Metadata: r.NullableString());
        })));
        if (v >= 3) w.Int32(0); // throttle_time_ms
        lock (_lock)
        {
            var g = Group(groupId);
            // Simple consumers (generation -1, no member id) may always commit.
            short groupError = groupId.Length == 0 ? ErrorCode.InvalidGroupId
                : generation < 0 && memberId.Length == 0 ? ErrorCode.None
                : CheckMember(g, memberId, generation);
            w.Array(topics, (w, t) =>
            {
                w.String(t.Name);
                w.Array(t.Parts, (w, p) =>
                {
                    short error = groupError != ErrorCode.None ? groupError
                        : FindPartition(t.Name, p.Index) is null ? ErrorCode.UnknownTopicOrPartition : ErrorCode.None;
                    if (error == ErrorCode.None) g.Offsets[(t.Name, p.Index)] = (p.Offset, p.Metadata);
                    w.Int32(p.Index); w.Int16(error);
                });
            });
        }
    }

    private void OffsetFetch(short v, KafkaReader r, KafkaWriter w)
    {
        string groupId = r.String();
        var topics = r.NullableArray(r => (Name: r.String(), Parts: r.Array(r => r.Int32())));
        if (v >= 3) w.Int32(0); // throttle_time_ms
        lock (_lock)
        {
            var g = Group(groupId);
            topics ??= g.Offsets.Keys.GroupBy(k => k.Topic).Select(x => (x.Key, x.Select(k => k.Partition).ToList())).ToList();
            w.Array(topics, (w, t) =>
            {
                w.String(t.Name);
                w.Array(t.Parts, (w, p) =>
                {
                    var committed = g.Offsets.TryGetValue((t.Name, p), out var c) ? c : (Offset: -1L, Metadata: "");
                    w.Int32(p); w.Int64(committed.Offset);
                    if (v >= 5) w.Int32(-1); // committed_leader_epoch
                    w.String(committed.Metadata ?? "");
                    w.Int16(ErrorCode.None);
                });
            });
            if (v >= 2) w.Int16(groupId.Length == 0 ? ErrorCode.InvalidGroupId : ErrorCode.None);
        }
    }
}
