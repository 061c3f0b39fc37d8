// Stand-in for an Apache Kafka broker, for tests and local runs: keeps everything in memory and speaks
// only the part of the Kafka wire protocol this project's clients need. This file: the big-endian
// reader/writer for non-flexible protocol versions, error codes and record batch header helpers.
using System.Buffers.Binary;
using System.Text;

namespace KafkaBrokerStub;

/// <summary>Kafka error codes used by the stand-in broker.</summary>
internal static class ErrorCode
{
    public const short None = 0, OffsetOutOfRange = 1, CorruptMessage = 2, UnknownTopicOrPartition = 3,
        MessageTooLarge = 10, InvalidTopic = 17, IllegalGeneration = 22, InvalidGroupId = 24,
        UnknownMemberId = 25, InvalidSessionTimeout = 26, UnsupportedVersion = 35, TopicAlreadyExists = 36,
        InvalidPartitions = 37, InvalidReplicationFactor = 38, InvalidConfig = 40, InvalidRequest = 42;
}

/// <summary>Reads the primitive types of the Kafka protocol from a request body.</summary>
internal sealed class KafkaReader(byte[] buffer)
{
    private int _pos;

    public int Remaining => buffer.Length - _pos;

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || count > Remaining) throw new InvalidDataException("request is shorter than its fields");
        var span = buffer.AsSpan(_pos, count);
        _pos += count;
        return span;
    }

    public sbyte Int8() => (sbyte)Take(1)[0];
    public bool Bool() => Take(1)[0] != 0;
    public short Int16() => BinaryPrimitives.ReadInt16BigEndian(Take(2));
    public int Int32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
    public long Int64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));

    public string? NullableString()
    {
        short len = Int16();
        return len < 0 ? null : Encoding.UTF8.GetString(Take(len));
    }

    public string String() => NullableString() ?? "";

    public byte[]? NullableBytes()
    {
        int len = Int32();
        return len < 0 ? null : Take(len).ToArray();
    }

    /// <summary>Reads an array; a null array (length -1) comes back as null.</summary>
    public List<T>? NullableArray<T>(Func<KafkaReader, T> item)
    {
        int count = Int32();
        if (count < 0) return null;
        if (count > Remaining) throw new InvalidDataException("array longer than the request");
        var list = new List<T>(count);
        for (int i = 0; i < count; i++) list.Add(item(this));
        return list;
    }

    public List<T> Array<T>(Func<KafkaReader, T> item) => NullableArray(item) ?? [];
}

/// <summary>Writes a size-prefixed response frame with the primitive types of the Kafka protocol.</summary>
internal sealed class KafkaWriter
{
    private byte[] _buf = new byte[256];
    private int _len = 4; // room for the size prefix

    private Span<byte> Grow(int count)
    {
        if (_len + count > _buf.Length) System.Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + count));
        var span = _buf.AsSpan(_len, count);
        _len += count;
        return span;
    }

    public void Int8(sbyte v) => Grow(1)[0] = (byte)v;
    public void Bool(bool v) => Grow(1)[0] = v ? (byte)1 : (byte)0;
    public void Int16(short v) => BinaryPrimitives.WriteInt16BigEndian(Grow(2), v);
    public void Int32(int v) => BinaryPrimitives.WriteInt32BigEndian(Grow(4), v);
    public void Int64(long v) => BinaryPrimitives.WriteInt64BigEndian(Grow(8), v);

    public void String(string? s)
    {
        if (s is null) { Int16(-1); return; }
        int n = Encoding.UTF8.GetByteCount(s);
        Int16((short)n);
        Encoding.UTF8.GetBytes(s, Grow(n));
    }

    public void Bytes(byte[]? b)
    {
        if (b is null) { Int32(-1); return; }
        Int32(b.Length);
        b.CopyTo(Grow(b.Length));
    }

    /// <summary>Writes the concatenation of several byte arrays as one BYTES/RECORDS field.</summary>
    public void Bytes(IReadOnlyList<byte[]> parts)
    {
        Int32(parts.Sum(p => p.Length));
        foreach (var p in parts) p.CopyTo(Grow(p.Length));
    }

    public void Array<T>(IReadOnlyCollection<T>? items, Action<KafkaWriter, T> item)
    {
        if (items is null) { Int32(-1); return; }
        Int32(items.Count);
        foreach (var x in items) item(this, x);
    }

    /// <summary>The finished frame: size prefix followed by everything written.</summary>
    public ReadOnlyMemory<byte> ToFrame()
    {
        BinaryPrimitives.WriteInt32BigEndian(_buf, _len - 4);
        return _buf.AsMemory(0, _len);
    }
}

/// <summary>Reads the fixed header of a record batch (magic 2) as sent by the client.</summary>
internal static class RecordBatch
{
    public const int HeaderSize = 61; // baseOffset(8) length(4) leaderEpoch(4) magic(1) crc(4) attributes(2)
                                      // lastOffsetDelta(4) baseTs(8) maxTs(8) producerId(8) epoch(2) seq(4) count(4)

    /// <summary>Splits a RECORDS field into the batches it holds; null when it is not a set of magic 2 batches.</summary>
    public static List<byte[]>? Split(byte[] records)
    {
        var batches = new List<byte[]>();
        int pos = 0;
        while (pos < records.Length)
        {
            if (records.Length - pos < HeaderSize) return null;
            int size = 12 + BinaryPrimitives.ReadInt32BigEndian(records.AsSpan(pos + 8));
            if (size < HeaderSize || size > records.Length - pos || records[pos + 16] != 2) return null;
            batches.Add(records.AsSpan(pos, size).ToArray());
            pos += size;
        }
        return batches.Count > 0 ? batches : null;
    }

    public static int LastOffsetDelta(byte[] b) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(23));
    public static void SetBaseOffset(byte[] b, long offset) => BinaryPrimitives.WriteInt64BigEndian(b, offset);
}
