/*
 * Maps the settings onto any Confluent client configuration: servers, client id, message size, SSL
 * and SASL. The raw Configs entries are applied last.
 */
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Maps the settings onto a Confluent client configuration.
/// </summary>
internal static class KafkaConfig
{
    public static T Apply<T>(T config, IKafkaClientSettings settings) where T : ClientConfig
    {
        // A null list becomes empty, and blank entries are skipped. For example, ["a:9092", "",
        // "b:9092"] gives "a:9092,b:9092".
        config.BootstrapServers = string.Join(",", (settings.BootstrapServers ?? []).Where(i => !string.IsNullOrEmpty(i)));
        config.ClientId = settings.ClientId;
        config.MessageMaxBytes = settings.MessageMaxBytes;

        // SSL is on when a certificate path is given. SASL is on when a mechanism or a username is
        // given.
        var ssl = !string.IsNullOrEmpty(settings.SslCertificate);
        var sasl = settings.SaslMechanism.HasValue || !string.IsNullOrEmpty(settings.SaslUsername);
        if (ssl)
        {
            config.SslCaLocation = settings.SslCertificate;
            config.SslEndpointIdentificationAlgorithm = settings.SslEndpointIdentificationAlgorithm;
        }

        if (sasl)
        {
            config.SaslMechanism = settings.SaslMechanism;
            config.SaslUsername = settings.SaslUsername;
            config.SaslPassword = settings.SaslPassword;
        }

        if (ssl || sasl)
        {
            // Both give SaslSsl, SASL alone gives SaslPlaintext, and SSL alone gives Ssl; with
            // neither, the protocol is left unset.
            config.SecurityProtocol = sasl
                ? ssl ? SecurityProtocol.SaslSsl : SecurityProtocol.SaslPlaintext
                : SecurityProtocol.Ssl;
        }

        // The raw settings come last, so they win over the mapped ones.
        foreach (var (key, value) in settings.Configs ?? new Dictionary<string, string>())
        {
            config.Set(key, value);
        }

        return config;
    }

    public static TimeSpan GetTimeout(IKafkaClientSettings settings)
    {
        // A missing timeout means 20 seconds.
        return settings.Timeout ?? TimeSpan.FromSeconds(20);
    }
}
