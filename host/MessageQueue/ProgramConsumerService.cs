using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.MessageQueue.Services.Context;

namespace Weltetor.Wildcat.Backend.MessageQueue;

/// <summary>
/// The program's handling of consumed envelopes: each is logged with its data.
/// </summary>
public class ProgramConsumerService(ILogger logger) : IMessageQueueConsumerService
{
    public Task<bool> Handle(IEnvelope envelope, CancellationToken cancellationToken)
    {
        // Reading the data throws for malformed data, which sends the envelope to the failbox.
        var data = envelope.GetData<JToken>();
        logger.Information("Handled envelope from topic {Topic} with type {Type} and event {Event}: {Data}",
            envelope.Topic, envelope.TypeName, envelope.Type.ToString(), JsonConvert.SerializeObject(data));
        return Task.FromResult(true);
    }

    public IMessageConsumeJobContext BuildMessageConsumeJobContext(IEnvelope envelope)
    {
        return new ConsumeJobContext(envelope.GetPayload()!, envelope.Id.ToString());
    }
}
