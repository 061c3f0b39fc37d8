/*
 * Job context that carries one consumed message into the background job system. The JSON
 * constructor rebuilds only Payload and MutexId. Every other member is excluded from both
 * serializers, so a deserialized context has no consumer, envelope or tokens, and GetEnvelope
 * rebuilds an envelope from the payload. Type name and correlation id are always read from payload
 * headers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.MessageQueue.Services.Context;

public class ConsumeJobContext : IMessageConsumeJobContext
{
    /// <summary>
    /// Used when the job is restored from JSON. The consumer context, consumer and envelope stay
    /// null.
    /// </summary>
    [JsonConstructor]
    public ConsumeJobContext(MessagePayload payload, string mutexId)
    {
        Payload = payload;
        CancellationToken = default;
        TimeoutCancellationToken = default;
        MutexId = mutexId;
    }
    
    /// <summary>
    /// Used for live consumption; MutexId is not set here and stays null.
    /// </summary>
    public ConsumeJobContext(IMessageQueueConsumerContext messageQueueConsumerContext, IConsumer consumer, IEnvelope envelope)
    {
        MessageQueueConsumerContext = messageQueueConsumerContext;
        Consumer = consumer;
        Envelope = envelope;
        Payload = envelope.GetPayload();
        CancellationToken = default;
        TimeoutCancellationToken = default;
    }

    public MessagePayload Payload { get; }
    public string MutexId { get; }
    
    [JsonIgnore]
    [BackgroundWorkerJsonIgnore]
    public IMessageQueueConsumerContext MessageQueueConsumerContext { get; }
    
    [JsonIgnore]
    [BackgroundWorkerJsonIgnore]
    public IConsumer Consumer { get; }
    
    [JsonIgnore]
    [BackgroundWorkerJsonIgnore]
    public CancellationToken CancellationToken { get; internal set; }
    
    [JsonIgnore]
    [BackgroundWorkerJsonIgnore]
    public CancellationToken TimeoutCancellationToken { get; internal set; }
    
    [JsonIgnore]
    [BackgroundWorkerJsonIgnore]
    public IEnvelope Envelope { get; private set; }
    
    [JsonIgnore]
    [BackgroundWorkerJsonIgnore]
    public Guid? CorrelationId
    {
        get
        {
            // Returns null when the header is missing, empty or not a valid GUID.
            var correlationIdString = Payload.GetHeader("XCorrelationId");
            
            return !string.IsNullOrEmpty(correlationIdString) && Guid.TryParse(correlationIdString, out var correlationId)
                ? correlationId
                : null;
        }
    }
    
    [JsonIgnore]
    [BackgroundWorkerJsonIgnore]
    public string TypeName => Payload.GetHeader("Type");

    public bool GetDisallowConcurrentExecution()
    {
        return false;
    }

    public Guid? GetJobId()
    {
        return null;
    }

    public string GetTypeName()
    {
        return TypeName;
    }

    public int GetRetryAttempts()
    {
        // Messages of type "PrintEvent" get 15 retries; every other type gets 100.
        return TypeName == "PrintEvent" ? 15 : 100;
    }

    public IEnvelope GetEnvelope(string topicPrefix)
    {
        if (Envelope is not null)
        {
            return Envelope;
        }

        // A restored context has no Envelope, so one is built from the payload with the given
        // prefix; with no payload this returns null.
        return Payload is null ? null : new Envelope(topicPrefix, Payload);
    }

    public string GetQueueName()
    {
        return "message-queue";
    }

    public IBackgroundJobInfo SetCorrelationId(Guid correlationId)
    {
        // The instance is returned unchanged; the correlation id keeps coming from the payload
        // header.
        return this;
    }

    public IEnumerable<KeyValuePair<string, string>> GetExtraParameters()
    {
        foreach (var header in Payload.Headers)
        {
            // Correlation and type headers are skipped here, compared ignoring case, as are empty
            // values.
            if (!string.IsNullOrEmpty(header.Value) && 
                !string.Equals(header.Key, "XCorrelationId", StringComparison.OrdinalIgnoreCase) && 
                !string.Equals(header.Key, "Type", StringComparison.OrdinalIgnoreCase))
            {
                yield return header;
            }
        }

        if (!string.IsNullOrEmpty(Payload.Metadata?.Topic))
        {
            // Example: topic "orders" on partition 3 yields ("Topic", "orders:3").
            yield return new KeyValuePair<string, string>("Topic", $"{Payload.Metadata.Topic}:{Payload.Metadata.Partition}");
        }
    }

    public string GetSemaphoreId()
    {
        return string.Empty;
    }

    public string GetMutexId()
    {
        return MutexId;
    }
}
