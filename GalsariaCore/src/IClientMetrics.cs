/*
 * Records one client metric event at a time through Record.
 */
namespace Galsaria.Core;
public interface IClientMetrics
{
    void Record(ClientMetricEvent metric);
}
