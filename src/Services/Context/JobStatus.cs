/*
 * Versioned record, at DTO version 1.0, tying a consume job context to a job id and timestamp;
 * deserializing it restores the context only as far as that context's JSON constructor does.
 */
using System;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.MessageQueue.Services.Context;

public class JobStatus : IVersionableDto
{
    [JsonConstructor]
    public JobStatus(ConsumeJobContext context, string jobId, DateTime timestamp)
    {
        Context = context;
        JobId = jobId;
        Timestamp = timestamp;
    }

    public ConsumeJobContext Context { get; }
    public string JobId { get; }
    public DateTime Timestamp { get; }

    public Version GetDtoVersion()
    {
        return new Version(1, 0);
    }
}
