namespace Weltetor.Wildcat.Domain.Abstractions.Metrics;

/// <summary>
/// Named gauges of the application.
/// </summary>
public interface IMetricsManager
{
    void InitializeGauge(string name, string description);

    void Set(string name, double value);
}
